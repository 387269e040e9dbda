/*
 * Tests run the StackExchange data service classes directly against the in-memory sample data for
 * the Comment, PostHistory and PostHistoryType sets and for whole-database jobs. Every test calls
 * Start first. Several tests add items, save or reload data, so each depends on Start reloading
 * the shared repository family rather than on the order the tests run in. The helpers Q, Direct,
 * Error and Ids build queries and call contexts, turn a failing call into comparable text, and
 * project results to ids with their order kept. Assertions compare ordered id lists, counts and
 * exact fault texts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel.Web;
using System.Threading;
using GarreLix.RDB.Data.StackExchange;
using GarreLix.RDB.View.App_Start;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The data service's jobs for the sets Comment, PostHistory and PostHistoryType, and the database jobs, through the
    /// service classes over the sample data (3 comments, 5 post histories, 4 post history types).
    /// </summary>
    public class JobsCommentTests
    {
        /// <summary>
        /// A non-null filter becomes a single token holding the whole expression text, and each
        /// order word becomes its own token; a null filter gives an empty filter list. For example,
        /// Q(null, "PostRef", "Score", "desc") yields no filter and three order tokens.
        /// </summary>
        static QueryExpresion Q(string filter, params string[] order)
        {
            return new QueryExpresion
            {
                FilterTks = filter == null ? new List<QToken>() : new List<QToken> { new QToken { TkName = filter } },
                OrderTks = order.Select(o => new QToken { TkName = o }).ToList()
            };
        }

        // adds publish through the cud-subscriptions: they are read before the first service call of the run switches
        // ConfigurationManager to System.Web's config system (see NotificationTests); then the sample data is (re)loaded
        static void Start()
        {
            _ = DepInjectBootstrap.ClientsSubConfig;
            _ = DepInjectBootstrap.PeersSubConfig;
            // LoadSample registers the services only on its first call, but it reloads the sample
            // files every time. That way, items added by an earlier test (ids 6 and 7 in
            // PostHistoryAddOrUpdate, type 10 in DatabaseInfoSaveAndLoad) cannot shift this test's
            // counts.
            Fixture.LoadSample();
        }

        /// <summary>
        /// DirectDataAccess is set on every context this helper builds; with ignoreInvalid true, an
        /// item with an invalid key comes back with a ViolateConstraint status instead of the call
        /// faulting (compare the two calls in PostHistoryAddOrUpdate).
        /// </summary>
        static CallContext Direct(bool ignoreInvalid = false)
        {
            return new CallContext { DirectDataAccess = true, IgnoreInvalideItems = ignoreInvalid };
        }

        // the fault a call ends in: a service fault's text, or the type and message of another exception
        static string Error(Func<object> call)
        {
            // The result of the call is discarded; only whether and how it throws matters.
            try { call(); }
            catch (WebFaultException<string> e) { return e.Detail; }
            catch (Exception e) { return e.GetType().Name + ": " + e.Message; }
            // A call that completes gives null, so tests can also use this helper to assert that
            // nothing failed.
            return null;
        }

        /// <summary>
        /// Order is kept, so Assert.Equal on the result checks the sort order as well as
        /// membership.
        /// </summary>
        static int[] Ids<T>(IEnumerable<T> items, Func<T, int> id)
        {
            return items.Select(id).ToArray();
        }

        [Fact]
        public void PostHistorySetInfoAndPaging()
        {
            // the memory repository's count and page queries once ended in a NullReferenceException (provider cast to
            // System.Linq.IQueryProvider)
            Start();
            var ph = new PostHistoryService();
            var info = ph.GetSetInfo(Fixture.Cntx(), null);
            // All 5 sample post histories are counted when no filter is given.
            Assert.Equal(5, info.EntityCount);
            // Index 1 is the second sorter the set info offers.
            Assert.Equal("PostHistoryTypeId", info.Sorters[1].TkName);
            // With a filter, the count covers only the matches: 3 of the 5 histories belong to
            // post 1.
            Assert.Equal(3, ph.GetSetInfo(Fixture.Cntx(), "PostId == 1").EntityCount);

            var set = new PostHistorySet { PageSize_ = 2 };
            // Five items in pages of 2 give pages of 2, 2 and 1 items. Sorted by type id
            // descending, the items run 5, 3, 4, 2, 1, so the first and last ids of the pages are
            // 5-3, 4-2 and 1-1.
            var block = ph.NextPageBlock(Fixture.Cntx(), set, Q(null, "PostHistoryTypeId", "desc"), null);
            Assert.Equal(new[] { "5-3", "4-2", "1-1" }, block.Pages.Select(p => p.FirstItem.Id + "-" + p.LastItem.Id));
            var last = ph.LoadEntityByKey(Fixture.Cntx(), 4);
            // The page after item 4 in that same order 5, 3, 4, 2, 1 holds the next two items, 2
            // and 1.
            Assert.Equal(new[] { 2, 1 }, Ids(ph.GetPageItems(Fixture.Cntx(), set, Q(null, "PostHistoryTypeId", "desc"), last), d => d.Id));

            // A comparison with no right-hand side is rejected with the service's fault text, not
            // an empty result.
            Assert.Equal("Exception\r\nfilter expression error\r\n", Error(() => ph.GetSetInfo(Fixture.Cntx(), "PostId ==")));
        }

        [Fact]
        public void PostHistoryQueries()
        {
            Start();
            var ph = new PostHistoryService();
            var set = new PostHistorySet();
            // The filter reaches through the type reference, and the space after the dot is part
            // of the token text. Only histories whose type name contains "Body" match, listed by
            // Id descending.
            Assert.Equal(new[] { 5, 4, 2 }, Ids(ph.QueryDatabase(Fixture.Cntx(), set, Q("PostHistoryTypeRef. Name contains \"Body\"", "Id", "desc")), d => d.Id));
            // Both conditions are joined by ||; of the matches, only the two newest by
            // CreationDate are kept.
            Assert.Equal(new[] { 5, 3 }, Ids(ph.QueryDatabaseLimited(Fixture.Cntx(), set, Q("PostId == 1 || Comment is not null", "CreationDate", "desc"), 2), d => d.Id));
            // The date literal is written with spaces between its parts and a Utc suffix; it is
            // combined with a condition on the referenced post's score.
            Assert.Equal(2, ph.QueryEntityCount(Fixture.Cntx(), set, Q("CreationDate > 2019 - 03 - 10 11 : 00 : 00 Utc && PostRef. Score >= 2", "Id")));
            // A filter that matches no item gives a count of 0, not a fault.
            Assert.Equal(0, ph.QueryEntityCount(Fixture.Cntx(), set, Q("Text contains \"textBox1.Text\"", "Id")));

            // The same incomplete filter as in the set info test faults in QueryDatabase too.
            Assert.Equal("Exception\r\nfilter expression error\r\n", Error(() => ph.QueryDatabase(Fixture.Cntx(), set, Q("PostId ==", "Id"))));
        }

        [Fact]
        public void PostHistoryConstraints()
        {
            Start();
            var ph = new PostHistoryService();
            var set = new PostHistorySet();
            var byPost = new PostHistorySetConstraints { PostIdWrap = new ForeignKeyData<int> { KeyValue = 1 } };
            // This constraint sets all three foreign keys (type 2, post 1, user 1), so it is
            // narrower than byPost.
            var exact = new PostHistorySetConstraints { PostHistoryTypeIdWrap = new ForeignKeyData<byte> { KeyValue = 2 }, PostIdWrap = new ForeignKeyData<int> { KeyValue = 1 }, UserIdWrap = new ForeignKeyData<int?> { KeyValue = 1 } };
            Assert.Equal(new[] { 3, 2, 1 }, Ids(ph.ConstraintQuery(Fixture.Cntx(), set, byPost, Q(null, "Id", "desc")), d => d.Id));
            Assert.Equal(new[] { 3, 2 }, Ids(ph.ConstraintQueryLimited(Fixture.Cntx(), set, byPost, Q(null, "Id", "desc"), 2), d => d.Id));
            Assert.Equal(2, ph.ConstraintQueryEntityCount(Fixture.Cntx(), set, byPost, Q("PostHistoryTypeId > 1", "Id")));
            // Each match reports the index of its constraint in the array and its item count. The
            // narrower constraint at index 0 matches 1 item, and byPost at index 1 matches 3.
            Assert.Equal(new[] { "0:1", "1:3" }, ph.ConstraintsFindMatches(Fixture.Cntx(), set, new[] { exact, byPost }, null).Select(m => m.FkeysIndex + ":" + m.ItemCount));

            // a filtered set taken as large (5 of 1000 items match), its foreign-key combinations listed 2 at a time
            var filtered = ph.GetSetInfo(Fixture.Cntx(), "PostId >= 1");
            filtered.EntityCount = 1000;
            // Page size 2 with a null page id asks for the first page; AllCounts still reports all
            // 5 key combinations.
            var first = ph.QuerySetConstraints(Fixture.Cntx(), filtered, Q(null, "Id"), 2, null);
            Assert.Equal(5, first.AllCounts);
            Assert.Equal(2, first.AvailableOnes.Length);
            // Passing the previous result's NextPageId continues the listing, again 2 combinations
            // at a time.
            Assert.Equal(2, ph.QuerySetConstraints(Fixture.Cntx(), filtered, null, 2, first.NextPageId).AvailableOnes.Length);

            // A plain new set, with no filter or count given, is refused by this job.
            Assert.Equal("Exception: Unlimited set is not handled.", Error(() => ph.QuerySetConstraints(Fixture.Cntx(), set, null, 2, null)));
        }

        [Fact]
        public void PostHistoryLoadByKeyAndNature()
        {
            Start();
            var ph = new PostHistoryService();
            // LoadEntityByKey returns the stored item with its natural-key fields filled in, such
            // as the revision GUID.
            Assert.Equal("b2d9e7c0-3a41-4f6e-8c12-5e7a9d0f4c22", ph.LoadEntityByKey(Fixture.Cntx(), 4).RevisionGUID);
            // Lookup by natural key finds item 4 when every argument matches its stored values.
            Assert.Equal(new[] { 4 }, Ids(ph.LoadEntityByNature(Fixture.Cntx(), 2, 2, 2, "b2d9e7c0-3a41-4f6e-8c12-5e7a9d0f4c22"), d => d.Id));
            // Changing only the first argument from 2 to 5 makes the lookup find nothing, so that
            // argument takes part in the match.
            Assert.Empty(ph.LoadEntityByNature(Fixture.Cntx(), 5, 2, 2, "b2d9e7c0-3a41-4f6e-8c12-5e7a9d0f4c22"));
            // An unknown key gives null rather than a fault.
            Assert.Null(ph.LoadEntityByKey(Fixture.Cntx(), 99));
        }

        [Fact]
        public void PostHistoryTypeChildrenAndGraph()
        {
            Start();
            var pt = new PostHistoryTypeService();
            var ph = new PostHistoryService();
            var body = pt.LoadEntityByKey(Fixture.Cntx(), 2);
            // MaterializePostHistorys returns a set described by a filter on the foreign key, not
            // the items themselves.
            Assert.Equal("PostHistoryTypeId == 2", pt.MaterializePostHistorys(Fixture.Cntx(), body).SetFilter);
            // The All variant returns the child items themselves: histories 2 and 4 have type 2.
            Assert.Equal(new[] { 2, 4 }, Ids(pt.MaterializeAllPostHistorys(Fixture.Cntx(), body), d => d.Id));
            Assert.Equal("Edit Body", ph.MaterializePostHistoryTypeRef(Fixture.Cntx(), ph.LoadEntityByKey(Fixture.Cntx(), 5)).Name);

            // With no excluded sets and no drill relations, the graph carries the type's
            // histories, each with its post reference.
            var graph = pt.LoadEntityGraphRecurs(Fixture.Cntx(), 2, null, null);
            // The expected pairs are history 2 on post 1 and history 4 on post 2.
            Assert.Equal(new[] { "2:1", "4:2" }, graph.ChangedPostHistorys.Select(d => d.Id + ":" + d.PostRef.Id));
            // Listing PostHistory among the excluded sets leaves ChangedPostHistorys null.
            Assert.Null(pt.LoadEntityGraphRecurs(Fixture.Cntx(), 2, new[] { EntitySetType.PostHistory }, null).ChangedPostHistorys);
            // A graph load that drills into posts runs first, and its result is discarded. The
            // next line then checks that a later plain load does not carry comments on those same
            // posts.
            pt.LoadEntityGraphRecurs(Direct(), 2, null, new[] { new EntitySetRelation { SetType = EntitySetType.Post } });
            Assert.All(pt.LoadEntityGraphRecurs(Direct(), 2, null, null).ChangedPostHistorys, d => Assert.Null(d.PostRef.ChangedComments));
            // The graph loader answers null for a key that does not exist.
            Assert.Null(new CommentService().LoadEntityGraphRecurs(Fixture.Cntx(), 99, null, null));
            // drilling from a post history's post into the post's own children, votes left out
            var drill = ph.LoadEntityGraphRecurs(Fixture.Cntx(), 5, null, new[] { new EntitySetRelation { SetType = EntitySetType.Post, RelatedSets = new[] { EntitySetType.Vote } } });
            // Drilling from history 5 into its post brings that post's comments (only comment 2),
            // while RelatedSets keeps votes out.
            Assert.Equal(new[] { 2 }, Ids(drill.PostRef.ChangedComments, d => d.Id));
            Assert.Null(drill.PostRef.ChangedVotes);
        }

        [Fact]
        public void PostHistoryTextAndCommentOnDemand()
        {
            Start();
            var ph = new PostHistoryService();
            var item = ph.LoadEntityByKey(Fixture.Cntx(), 5);
            // A load by key leaves both the Text and the Comment fields unloaded; each one is
            // fetched by its own call.
            Assert.False(item.IsTextLoaded || item.IsCommentLoaded);
            Assert.Equal("added a code sample", ph.LoadEntityComment(Fixture.Cntx(), 5));
            Assert.Equal("<c#><json><serialization>", ph.LoadEntityText(Fixture.Cntx(), 3));
            // Fetching a field for an unknown key gives null.
            Assert.Null(ph.LoadEntityComment(Fixture.Cntx(), 99));
        }

        [Fact]
        public void CommentNextTokens()
        {
            Start();
            var cs = new CommentService();
            // A filter ending in a comparison operator cannot be closed yet, and no continuation
            // tokens are offered for it.
            var open = cs.GetNextFilterOps(Fixture.Cntx(), Q("PostRef. Score >", "Id"), "");
            Assert.False(open.CanBeClosed);
            Assert.Empty(open.Options);
            // Once the comparison has a value, the filter can be closed and the logical connectors
            // are offered.
            var closable = cs.GetNextFilterOps(Fixture.Cntx(), Q("PostRef. Score > 1", "Id"), "");
            Assert.True(closable.CanBeClosed);
            Assert.Equal(new[] { "&&", "||" }, closable.Options.Select(o => o.TkName));

            // After a sort field, only the two directions can follow.
            Assert.Equal(new[] { "asc", "desc" }, cs.GetNextSorterOps(Fixture.Cntx(), new List<QToken> { new QToken { TkName = "Score" } }).Options.Select(o => o.TkName));
            // An unknown field name faults with "syntax error", which differs from the texts for
            // bad filters and bad sorts.
            Assert.Equal("Exception\r\nsyntax error\r\n", Error(() => cs.GetNextFilterOps(Fixture.Cntx(), Q("Nope", "Id"), "")));
        }

        [Fact]
        public void PostHistoryAddOrUpdate()
        {
            Start();
            var ph = new PostHistoryService();
            var set = new PostHistorySet();
            // The new item gets id 6, the next one after the sample's five histories.
            var added = ph.AddOrUpdateEntities(Direct(), set, new[] { new PostHistory { PostHistoryTypeId = 5, PostId = 4, UserId = 2, CreationDate = new DateTime(2019, 3, 16, 10, 0, 0, DateTimeKind.Utc), RevisionGUID = "e-1", Text = "t" } });
            Assert.Equal(EntityUpdateStatus.Inserted, added.ChangedEntities[0].OpStatus);
            Assert.Equal(6, added.ChangedEntities[0].UpdatedItem.Id);

            // the same natural key under another id merges into the stored item
            var twin = ph.LoadEntityByKey(Direct(), 5);
            twin.Id = 77;
            twin.IsPersisted = false;
            // Setting the id to 77 and clearing IsPersisted makes the copy look new. Its natural
            // key still matches item 5, so the save reports KeyChanged and returns id 5 instead of
            // storing a second item.
            var merged = ph.AddOrUpdateEntities(Direct(), set, new[] { twin }).ChangedEntities[0];
            Assert.Equal(EntityUpdateStatus.KeyChanged, merged.OpStatus);
            Assert.Equal(5, merged.UpdatedItem.Id);

            var orphan = new PostHistory { PostHistoryTypeId = 4, PostId = 1, UserId = 1, CreationDate = DateTime.UtcNow, RevisionGUID = "e-2" };
            // One of this item's foreign keys has no match in the sample, so without
            // IgnoreInvalideItems the whole call faults.
            Assert.Equal("Exception\r\nForeign key invalid!\r\n", Error(() => ph.AddOrUpdateEntities(Direct(), set, new[] { orphan })));
            Assert.Equal(EntityUpdateStatus.ViolateConstraint, ph.AddOrUpdateEntities(Direct(true), set, new[] { orphan }).ChangedEntities[0].OpStatus);
            // Count is 6: one insert, the merged twin adds nothing, and the invalid item was not
            // stored.
            Assert.Equal(6, ph.QueryEntityCount(Direct(), set, null));

            // queued: written by the caller's update thread about 5 s later
            ph.EnqueueNewOrUpdateEntities(new CallContext { CallerID = "jobs-comment-tests" }, set, new[] { new PostHistory { PostHistoryTypeId = 1, PostId = 4, UserId = 2, CreationDate = DateTime.UtcNow, RevisionGUID = "e-3" } });
            // The queued write happens later on another thread, so the test polls every 500 ms for
            // up to 20 s instead of asserting at once.
            var until = DateTime.UtcNow.AddSeconds(20);
            while (ph.QueryEntityCount(Direct(), set, Q("RevisionGUID == \"e-3\"", "Id")) == 0 && DateTime.UtcNow < until)
            {
                Thread.Sleep(500);
            }
            // The queued item raises the count from 6 to 7.
            Assert.Equal(7, ph.QueryEntityCount(Direct(), set, null));
        }

        [Fact]
        public void DatabaseInfoSaveAndLoad()
        {
            Start();
            var svc = new StackExchangeService();
            var info = svc.GetDatabaseInfo(Fixture.Cntx());
            // The set counts are keyed by set name and match the sample: 3 comments, 5 histories,
            // 4 types.
            Assert.Equal(new long[] { 3, 5, 4 }, new[] { "Comment", "PostHistory", "PostHistoryType" }.Select(s => info.SetCounts[s]));
            Assert.True(svc.CreateDatabase(Fixture.Cntx()));

            string dir = Path.Combine(Path.GetTempPath(), "jobs-comment-db");
            // The folder is emptied and recreated so that files from an earlier run cannot be
            // loaded back.
            if (Directory.Exists(dir)) { Directory.Delete(dir, true); }
            Directory.CreateDirectory(dir);
            // Type 10 exists only in the memory store, so finding it after the reload proves the
            // saved folder was read.
            new PostHistoryTypeService().AddOrUpdateEntities(Direct(), new PostHistoryTypeSet(), new[] { new PostHistoryType { Id = 10, Name = "Post Closed" } });
            StackExchangeServiceImpl.RepoFamily.SaveDatabase(dir);
            // Reloading the sample first drops type 10, because the sample data has no such type.
            Fixture.LoadSample();
            StackExchangeServiceImpl.RepoFamily.LoadDatabase(dir);
            Assert.Equal("Post Closed", new PostHistoryTypeService().LoadEntityByKey(Direct(), 10).Name);

            // a folder without data fails before any set is replaced
            Assert.Equal("DirectoryNotFoundException", Error(() => { StackExchangeServiceImpl.RepoFamily.LoadDatabase(Path.Combine(dir, "missing")); return null; }).Split(':')[0]);
            // The PostHistoryType count is still 5, with type 10 from the saved folder, which
            // shows the failed load replaced no set.
            Assert.Equal(5, svc.GetDatabaseInfo(Fixture.Cntx()).SetCounts["PostHistoryType"]);
            // The sample data is restored so that type 10 does not stay in the shared store.
            Fixture.LoadSample();
        }

        [Fact]
        public void ReferenceSortFollowsItsDirection()
        {
            // "PostRef Score desc": by the post's score, highest first (ties by Id in the same direction), and the
            // page after a given last item continues that order
            Start();
            var cs = new CommentService();
            // Comments sort by their post's score, highest first: 2, 3, 1.
            Assert.Equal(new[] { 2, 3, 1 }, Ids(cs.QueryDatabase(Fixture.Cntx(), new CommentSet(), Q(null, "PostRef", "Score", "desc")), d => d.Id));
            var last = cs.LoadEntityByKey(Fixture.Cntx(), 3);
            // With page size 1, the page after comment 3 in that order holds comment 1 only.
            Assert.Equal(new[] { 1 }, Ids(cs.GetPageItems(Fixture.Cntx(), new CommentSet { PageSize_ = 1 }, Q(null, "PostRef", "Score", "desc"), last), d => d.Id));
        }
    }
}
