/*
 * End-to-end tests run the web application through run.sh and exercise it over HTTP. EndToEndHost
 * is the xUnit class fixture shared by every test in EndToEndTests. It deletes any old web copy,
 * starts the servers on a fresh copy and waits until the stylesheet is served; Dispose stops the
 * servers and deletes the copy. The tests compare the REST and SOAP services' entity counts with
 * the sample JSON files and check the error answers. They also save and reload the database, check
 * each page's title, check that start fails when a port is taken, and check ETag revalidation of
 * the stylesheet.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using GarreLix.RDB.Data.StackExchange;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The web application as a user meets it: run.sh start (nginx on 8080 + fastcgi-mono-server4) on a copy of the web root
    /// (SaveDatabase and the search indices write into App_Data), then the REST and SOAP services and the pages over HTTP.
    /// </summary>
    public sealed class EndToEndHost : IDisposable
    {
        public const string Url = "http://127.0.0.1:8080/";
        /// <summary>
        /// run.sh is run from this parent folder of Fixture.WebRoot, as the working directory in
        /// RunSh.
        /// </summary>
        public static readonly string RepoRoot = Path.GetFullPath(Path.Combine(Fixture.WebRoot, ".."));
        public static readonly string WebCopy = Path.Combine(Path.GetTempPath(), "backend-e2e-web");
        /// <summary>
        /// The 90 s per-request timeout leaves room for the first request, which can take about 40
        /// s while ASP.NET compiles the application.
        /// </summary>
        public readonly HttpClient Http = new HttpClient { BaseAddress = new Uri(Url), Timeout = TimeSpan.FromSeconds(90) };

        public EndToEndHost()
        {
            // A copy left by an interrupted run is removed first, so the servers start on fresh
            // files.
            if (Directory.Exists(WebCopy)) { Directory.Delete(WebCopy, true); }
            // dotnet test has just built BackEnd.csproj: NO_BUILD keeps run.sh from building the shared tree again
            string log = RunSh("start", "NO_BUILD=1 WEB_COPY=" + WebCopy);
            // the first request starts the application (ASP.NET compiles it): up to ~40 s
            var until = DateTime.UtcNow.AddSeconds(120);
            while (true)
            {
                try
                {
                    // Any status other than 200 counts as not ready, and so does a connection
                    // failure, which .Result wraps in AggregateException. The loop retries once a
                    // second until the 120 s deadline.
                    if (Http.GetAsync("Content/Site.css").Result.StatusCode == HttpStatusCode.OK) { return; }
                }
                catch (AggregateException) { }
                // The run.sh start log goes into the exception, to show why the server never
                // answered.
                if (DateTime.UtcNow > until) { throw new TimeoutException("no answer from " + Url + "\n" + log); }
                Thread.Sleep(1000);
            }
        }

        internal static string RunSh(string command, string env)
        {
            // One log per command, for example backend-e2e-start.log in the temp folder. The >
            // redirect overwrites it on each run.
            string log = Path.Combine(Path.GetTempPath(), "backend-e2e-" + command + ".log");
            // output to a file: the servers run.sh leaves running would keep a pipe open
            using (var p = Process.Start(new ProcessStartInfo("bash", "-c \"" + env + " ./run.sh " + command + " > " + log + " 2>&1\"")
            { WorkingDirectory = RepoRoot, UseShellExecute = false }))
            {
                // Waits at most 180 000 ms, that is 3 minutes, for run.sh to exit.
                if (!p.WaitForExit(180000)) { throw new TimeoutException("run.sh " + command); }
                // Read only after exit, so the log is complete both for the returned output and
                // for the failure message.
                string output = File.ReadAllText(log);
                if (p.ExitCode != 0) { throw new Exception("run.sh " + command + " failed:\n" + output); }
                return output;
            }
        }

        public void Dispose()
        {
            Http.Dispose();
            // The servers are stopped before the copy is deleted, because they write into its
            // App_Data.
            RunSh("stop", "");
            Directory.Delete(WebCopy, true);
        }
    }

    public class EndToEndTests : IClassFixture<EndToEndHost>
    {
        /// <summary>
        /// Eleven set names. Each has a {Set}Service REST endpoint and a {Set}.json sample file.
        /// </summary>
        static readonly string[] Sets = { "Badge", "Comment", "Post", "PostHistory", "PostHistoryType", "PostTag", "PostType", "Tag", "User", "Vote", "VoteType" };
        /// <summary>
        /// Raised from JavaScriptSerializer's default length limit, which throws on longer input,
        /// so large sample files and answers can be read.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        readonly HttpClient http;

        public EndToEndTests(EndToEndHost host)
        {
            http = host.Http;
        }

        static int SampleCount(string dataDir, string set)
        {
            // The file must hold a JSON array; the count is its element count. Any other top-level
            // value makes the cast throw.
            return ((object[])Json.DeserializeObject(File.ReadAllText(Path.Combine(dataDir, set + ".json")))).Length;
        }

        HttpResponseMessage Post(string service, string operation, string body)
        {
            // Posts the body as UTF-8 application/json to Services/{service}.svc/{operation} and
            // blocks on .Result.
            return http.PostAsync("Services/" + service + ".svc/" + operation, new StringContent(body, Encoding.UTF8, "application/json")).Result;
        }

        // the REST answer {"{operation}Result": ...}
        object Call(string service, string operation, string body)
        {
            var response = Post(service, operation, body);
            string text = response.Content.ReadAsStringAsync().Result;
            // The status code and body go into the failure message, so a 400 or 500 shows the
            // server's error text.
            Assert.True(response.StatusCode == HttpStatusCode.OK, operation + ": " + (int)response.StatusCode + " " + text);
            Assert.Equal("application/json", response.Content.Headers.ContentType.MediaType);
            // The wrapped answer keys the value by operation name: GetSetInfo gives
            // "GetSetInfoResult".
            return ((Dictionary<string, object>)Json.DeserializeObject(text))[operation + "Result"];
        }

        int EntityCount(string set)
        {
            // An empty cntx with a null filter counts the whole set. EntityCount is read from the
            // returned object.
            return (int)((Dictionary<string, object>)Call(set + "Service", "GetSetInfo", "{\"cntx\":{},\"filter\":null}"))["EntityCount"];
        }

        [Fact]
        public void RestServicesAnswerWithTheSampleCounts()
        {
            // Tests share one server, and DatabaseIsCreatedSavedAndLoaded changes its data, so
            // counting starts with a fresh LoadDatabase.
            Assert.Equal(true, Call("StackExchangeService", "LoadDatabase", "{\"cntx\":{}}"));
            foreach (var set in Sets)
            {
                Assert.True(SampleCount(Fixture.SampleData, set) == EntityCount(set), set);
            }
            var tags = (object[])Json.DeserializeObject(File.ReadAllText(Path.Combine(Fixture.SampleData, "Tag.json")));
            // The expected count is computed locally from Tag.json: ids 1 to 5 would give 2
            // entities with Id > 3. The server must answer the same for the filter "Id > 3".
            Assert.Equal(tags.Cast<Dictionary<string, object>>().Count(t => (int)t["Id"] > 3),
                (int)((Dictionary<string, object>)Call("TagService", "GetSetInfo", "{\"cntx\":{},\"filter\":\"Id > 3\"}"))["EntityCount"]);

            // An invalid filter expression must give 400. The body is a JSON string, which is why
            // it is deserialized to string before the text check.
            var bad = Post("BadgeService", "GetSetInfo", "{\"cntx\":{},\"filter\":\"Nonsense == 1\"}");
            Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
            string message = (string)Json.DeserializeObject(bad.Content.ReadAsStringAsync().Result);
            Assert.True(message.Contains("filter expression error"), message);

            // An entity carrying only Id must be refused with 400, with a body that mentions
            // TagName.
            var unreadable = Post("TagService", "AddOrUpdateEntities", "{\"cntx\":{},\"set\":{},\"entities\":[{\"Id\":0}]}");
            Assert.Equal(HttpStatusCode.BadRequest, unreadable.StatusCode);
            Assert.True(unreadable.Content.ReadAsStringAsync().Result.Contains("TagName"));
        }

        [Fact]
        public void SoapClientGetsTheSameAnswer()
        {
            Assert.Equal(true, Call("StackExchangeService", "LoadDatabase", "{\"cntx\":{}}"));
            // The SOAP endpoint is the Service2.svc variant, reached with BasicHttpBinding through
            // the IBadgeService2 contract.
            var factory = new ChannelFactory<IBadgeService2>(new BasicHttpBinding(), new EndpointAddress(EndToEndHost.Url + "Services/BadgeService2.svc"));
            try
            {
                // A null filter counts the whole set, as in EntityCount. The answer must match
                // both the REST count and the sample file.
                var set = factory.CreateChannel().GetSetInfo(new CallContext(), null);
                Assert.Equal(EntityCount("Badge"), set.EntityCount);
                Assert.Equal(SampleCount(Fixture.SampleData, "Badge"), set.EntityCount);
            }
            finally
            {
                // Abort, unlike Close, does not throw when the channel is faulted, so a failed
                // assertion is not masked.
                factory.Abort();
            }
        }

        [Fact]
        public void DatabaseIsCreatedSavedAndLoaded()
        {
            // A snapshot of the sample files' write times. The last assertion requires them
            // unchanged, so saving must touch only the web copy.
            var shipped = Directory.GetFiles(Fixture.SampleData).ToDictionary(f => f, File.GetLastWriteTimeUtc);
            string saved = Path.Combine(EndToEndHost.WebCopy, "App_Data", "StackExchange", "Data");
            Assert.Equal(true, Call("StackExchangeService", "CreateDatabase", "{\"cntx\":{}}"));
            Assert.Equal(true, Call("StackExchangeService", "LoadDatabase", "{\"cntx\":{}}"));
            var old = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Backdating to 2000-01-01 means a later write time proves that SaveDatabase rewrote
            // each file.
            foreach (var f in Directory.GetFiles(saved)) { File.SetLastWriteTimeUtc(f, old); }

            Assert.Equal(true, Call("StackExchangeService", "SaveDatabase", "{\"cntx\":{}}"));
            Assert.Equal(true, Call("StackExchangeService", "LoadDatabase", "{\"cntx\":{}}"));
            var info = (Dictionary<string, object>)Call("StackExchangeService", "GetDatabaseInfo", "{\"cntx\":{}}");
            // SetCounts arrives as an array of {Key, Value} objects and is turned into a map of
            // set name to count.
            var counts = ((object[])info["SetCounts"]).Cast<Dictionary<string, object>>().ToDictionary(kv => (string)kv["Key"], kv => (int)kv["Value"]);
            foreach (var set in Sets)
            {
                // For each set the file must be rewritten, its entity count must equal the
                // sample's, and the reported count must agree.
                Assert.True(File.GetLastWriteTimeUtc(Path.Combine(saved, set + ".json")) > old, set + ".json not written");
                Assert.True(SampleCount(Fixture.SampleData, set) == SampleCount(saved, set), set);
                Assert.True(SampleCount(Fixture.SampleData, set) == counts[set], set);
            }
            // xUnit compares the dictionaries entry by entry: the same sample files with the same
            // write times.
            Assert.Equal(shipped, Directory.GetFiles(Fixture.SampleData).ToDictionary(f => f, File.GetLastWriteTimeUtc));
        }

        [Fact]
        public void EachActionHasItsPage()
        {
            // Each page is paired with its expected title. Filters are percent-encoded, so
            // "Id%20%3E%201" is "Id > 1" and appears in the title.
            var pages = new Dictionary<string, string>
            {
                { "Badge/MainView", "Badges View" },
                { "Comment/QueryComposer", "Comments View" },
                { "Tag/MainFilteredView?filter=Id%20%3E%201", "Tags Subset View(Id > 1)" },
                { "Badge/SelectView?filter=Id%20%3E%201", "Badges Subset View(Id > 1)" },
                { "User/EditView", "Users Operations" },
                { "Post/EditFilteredView?filter=Id%20%3E%201", "Posts Subset Operations(Id > 1)" },
                { "Vote/EntityView", "Vote View" },
                { "VoteType/NewEntity", "Create a new VoteType" },
                { "Badge/LoadEntityView/1", "Badge View" },
                { "PostTag/LoadEntityView?PostId=1&TagId=1", "PostTag View" },
            };
            foreach (var page in pages)
            {
                var response = http.GetAsync(page.Key).Result;
                string html = response.Content.ReadAsStringAsync().Result;
                Assert.True(response.StatusCode == HttpStatusCode.OK, page.Key + ": " + (int)response.StatusCode);
                // The title is matched HTML-encoded, so "Id > 1" must appear as "Id &gt; 1".
                Assert.True(html.Contains("<title>" + WebUtility.HtmlEncode(page.Value) + "</title>"), page.Key + ": " + html);
            }
        }

        // mended: run.sh said "started" when the FastCGI server had failed (here: its port was taken)
        [Fact]
        public void StartFailsWhenTheHostCannotListen()
        {
            // A separate PORT and RUN_DIR keep this start away from the fixture's server on 8080.
            string env = "PORT=8091 RUN_DIR=" + Path.Combine(Path.GetTempPath(), "backend-e2e-taken");
            var taken = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 9091);
            // Port 9091 on loopback stays taken while run.sh start runs with PORT=8091.
            taken.Start();
            string started = null;
            // run.sh must exit non-zero, which makes RunSh throw and leaves started null. Stop
            // always runs with the same environment to clean up a partly started server.
            try { started = EndToEndHost.RunSh("start", env + " NO_BUILD=1"); }
            catch (Exception) { }
            finally { taken.Stop(); EndToEndHost.RunSh("stop", env); }
            Assert.Null(started);
        }

        [Fact]
        public void StylesheetIsRevalidatedByETag()
        {
            var first = http.GetAsync("Content/Site.css").Result;
            Assert.Equal(HttpStatusCode.OK, first.StatusCode);
            Assert.Equal("text/css", first.Content.Headers.ContentType.MediaType);
            // the handler sends the ETag unquoted: read it raw, send it back as received (as browsers do)
            string etag = first.Headers.GetValues("ETag").Single();
            var lastModified = first.Content.Headers.LastModified;
            // Without Last-Modified the conditional request below could not carry
            // If-Modified-Since.
            Assert.NotNull(lastModified);

            var again = new HttpRequestMessage(HttpMethod.Get, "Content/Site.css");
            again.Headers.TryAddWithoutValidation("If-None-Match", etag);
            again.Headers.IfModifiedSince = lastModified;
            // With both conditions taken from the first answer, the handler must answer 304 with
            // no body.
            Assert.Equal(HttpStatusCode.NotModified, http.SendAsync(again).Result.StatusCode);

            var oddDate = new HttpRequestMessage(HttpMethod.Get, "Content/Site.css");
            // An unparseable If-Modified-Since, with no If-None-Match, must give the full 200
            // answer rather than 304 or an error.
            oddDate.Headers.TryAddWithoutValidation("If-Modified-Since", "yesterday");
            Assert.Equal(HttpStatusCode.OK, http.SendAsync(oddDate).Result.StatusCode);
        }
    }
}
