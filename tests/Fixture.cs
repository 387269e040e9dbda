using System;
using System.IO;
using GarreLix.RDB.Data.StackExchange;
using GarreLix.RDB.View.App_Start;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestFramework("BackEnd.Tests.ConfigFirst", "BackEnd.Tests")]

namespace BackEnd.Tests
{
    /// <summary>
    /// The program's own start of the data service (DepInjectBootstrap) over the shipped sample data.
    /// </summary>
    public static class Fixture
    {
        public static readonly string WebRoot = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../006_StackExchangeWeb"));
        public static readonly string SampleData = Path.Combine(WebRoot, "App_Data", "StackExchange", "Data");
        static bool started;

        /// <summary>Starts the family once and (re)loads the sample data.</summary>
        public static void LoadSample()
        {
            if (!started)
            {
                DepInjectBootstrap.RegisterServices();
                started = true;
            }
            StackExchangeServiceImpl.RepoFamily.LoadDatabase(SampleData);
        }

        public static CallContext Cntx()
        {
            return new CallContext();
        }
    }

    /// <summary>
    /// Reads the web config sections before any test: once System.Web is loaded, Mono no longer reads App.config.
    /// </summary>
    public class ConfigFirst : XunitTestFramework
    {
        public ConfigFirst(IMessageSink messageSink) : base(messageSink)
        {
            var config = new object[] { DepInjectBootstrap.ClientsSubConfig, DepInjectBootstrap.PeersSubConfig, DepInjectBootstrap.DataSourceMonitoring };
        }
    }
}
