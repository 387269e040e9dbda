/*
 * Runs full-text pattern queries over posts and comments in the sample. The helpers open the
 * pattern with the TextContent prefix and sort the returned ids, so the assertions do not depend
 * on search ranking. Each pattern closes the brace and then chooses how many hits to return: all,
 * the first one, or a page of a given size. Fault returns a FaultException<string> detail, or "no
 * fault" when the search succeeds.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.ServiceModel;
using GarreLix.RDB.Data.StackExchange;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// Full-text search ("TextContent matches pattern { ... }") of posts and comments over the Lucene index
    /// that LoadDatabase writes.
    /// </summary>
    public class SearchTests
    {
        static QueryExpresion Q(string filter)
        {
            return new QueryExpresion { FilterTks = new List<QToken> { new QToken { TkName = filter } }, OrderTks = new List<QToken> { new QToken { TkName = "Id" } } };
        }

        static int[] Posts(string pattern)
        {
            return new PostService().QueryDatabase(new CallContext { DirectDataAccess = true }, new PostSet(), Q("TextContent matches pattern { " + pattern)).Select(d => d.Id).OrderBy(d => d).ToArray();
        }

        static int[] Comments(string pattern)
        {
            return new CommentService().QueryDatabase(new CallContext { DirectDataAccess = true }, new CommentSet(), Q("TextContent matches pattern { " + pattern)).Select(d => d.Id).OrderBy(d => d).ToArray();
        }

        static string Fault(Func<int[]> search)
        {
            try { search(); }
            catch (FaultException<string> e) { return e.Detail; }
            return "no fault";
        }

        [Fact]
        public void PostSearch()
        {
            Fixture.LoadSample();
            // An asterisk searches every field, a field name such as Title restricts the search to
            // that field, and OR joins field terms. Escaped quotes put a quoted word inside the
            // phrase.
            Assert.Equal(new[] { 4, 5 }, Posts("* \"SingleOrDefault\" } take max"));
            Assert.Equal(new[] { 4 }, Posts("Title \"SingleOrDefault\" } take max"));
            Assert.Equal(new[] { 1, 3 }, Posts("Title \"json\" OR Body \"file\" } take max"));
            Assert.Equal(new[] { 1 }, Posts("Title \"JSON \\\"file\\\"\" } take max"));
            // The first hit plus page 2 of size 1 must give the same two posts as take max, one
            // each.
            var first = Posts("* \"SingleOrDefault\" } first 1");
            var page2 = Posts("* \"SingleOrDefault\" } at page 2 where size of pages is 1");
            Assert.Single(first);
            Assert.Single(page2);
            Assert.Equal(new[] { 4, 5 }, first.Concat(page2).OrderBy(d => d).ToArray());
        }

        [Fact]
        public void CommentSearch()
        {
            Fixture.LoadSample();
            // Comment patterns name no field, only the quoted term.
            Assert.Equal(new[] { 1, 3 }, Comments("\"NET\" } take max"));
            Assert.Equal(new[] { 2 }, Comments("\"locked\" } take max"));
            var first = Comments("\"NET\" } first 1");
            var page2 = Comments("\"NET\" } at page 2 where size of pages is 1");
            Assert.Single(first);
            Assert.Single(page2);
            Assert.Equal(new[] { 1, 3 }, first.Concat(page2).OrderBy(d => d).ToArray());
        }

        [Fact]
        public void SearchWithoutIndexGivesSearchersError()
        {
            Fixture.LoadSample();
            // Deleting the post index directory makes both post and comment searches fail with the
            // same error. The reload in finally rebuilds the indexes, which the last assertion
            // checks.
            Directory.Delete(new PostLuceneSearcher().CurrIndexDir, true);
            try
            {
                Assert.Equal("Exception\r\nSearch indices have not been built!\r\n", Fault(() => Posts("* \"json\" } take max")));
                Assert.Equal("Exception\r\nSearch indices have not been built!\r\n", Fault(() => Comments("\"NET\" } take max")));
            }
            finally
            {
                Fixture.LoadSample();
            }
            Assert.Equal(new[] { 1, 3 }, Comments("\"NET\" } take max"));
        }
    }
}
