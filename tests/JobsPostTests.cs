/*
 * Tests run the data service jobs for the Post, PostType and PostTag sets directly against the
 * sample data. Each test reloads the sample through Fixture.LoadSample and mostly uses Direct
 * contexts. The helpers build query and sorter tokens, turn faults into comparable text, and
 * format items as ids or "PostId-TagId" keys so that ordered lists can be compared. One test
 * changes an app setting and restores it in a finally block, and another waits on a queued write,
 * so later tests see the sample state again.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.ServiceModel.Web;
using System.Threading;
using GarreLix.RDB.Data.StackExchange;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The data service's jobs for the sets Post, PostType, PostTag and Tag, through the service classes over the sample
    /// data (5 posts: questions 1 and 4, answers 2, 3 to 1 and 5 to 4; 2 post types; 6 post tags; 5 tags).
    /// </summary>
    public class JobsPostTests
    {
        /// <summary>
        /// The whole filter text is one token; each order word is a separate token, and a null
        /// filter gives an empty list.
        /// </summary>
        static QueryExpresion Q(string filter, params string[] order)
        {
            return new QueryExpresion
            {
                FilterTks = filter == null ? new List<QToken>() : new List<QToken> { new QToken { TkName = filter } },
                OrderTks = order.Select(o => new QToken { TkName = o }).ToList()
            };
        }

        /// <summary>
        /// T builds a bare sorter token list, as GetNextSorterOps takes, without a filter.
        /// </summary>
        static List<QToken> T(params string[] names)
        {
            return names.Select(n => new QToken { TkName = n }).ToList();
        }

        static CallContext Direct(bool ignoreInvalid = false)
        {
            return new CallContext { DirectDataAccess = true, IgnoreInvalideItems = ignoreInvalid };
        }

        /// <summary>
        /// Returns null when the call succeeds, the detail text of a service fault, or "TypeName:
        /// message" for any other exception.
        /// </summary>
        static string Error(Func<object> call)
        {
            try { call(); return null; }
            catch (WebFaultException<string> e) { return e.Detail; }
            catch (Exception e) { return e.GetType().Name + ": " + e.Message; }
        }

        static int[] Ids(IEnumerable<Post> posts)
        {
            return posts.Select(p => p.Id).ToArray();
        }

        /// <summary>
        /// Post tags have a two-part key, so an item is shown as PostId-TagId; for example, post 4
        /// with tag 1 gives "4-1".
        /// </summary>
        static string Key(PostTag pt)
        {
            return pt.PostId + "-" + pt.TagId;
        }

        [Fact]
        public void PostTagSetInfoAndPaging()
        {
            Fixture.LoadSample();
            var svc = new PostTagService();
            var info = svc.GetSetInfo(Direct(), null);
            Assert.Equal(6, info.EntityCount);
            // The sorters list both key fields first, then the two references.
            Assert.Equal(new[] { "PostId", "TagId", "PostRef", "TagRef" }, info.Sorters.Select(s => s.TkName));

            var set = new PostTagSet { PageSize_ = 4 };
            var block = svc.NextPageBlock(Direct(), set, Q(null, "TagId", "desc"), null);
            // Six items in pages of 4, sorted by TagId descending, give two pages. The first page
            // runs from 4-5 to 1-2, and the second holds the last two items, 4-1 and 1-1.
            Assert.Equal(new[] { "4-5/1-2", "4-1/1-1" }, block.Pages.Select(p => Key(p.FirstItem) + "/" + Key(p.LastItem)));
            // LoadEntityByKey takes both key parts here (post 4, tag 1). In ascending TagId order,
            // the next four items after it are listed.
            var after = svc.GetPageItems(Direct(), set, Q(null, "TagId"), svc.LoadEntityByKey(Direct(), 4, 1));
            Assert.Equal(new[] { "1-2", "1-3", "4-4", "4-5" }, after.Select(Key));
            // An unknown sort field faults with "sort syntax error".
            Assert.Equal("Exception\r\nsort syntax error\r\n", Error(() => svc.GetPageItems(Direct(), set, Q(null, "Nope"), null)));
        }

        [Fact]
        public void PostQueriesWithMemberAccessDatesAndLogic()
        {
            Fixture.LoadSample();
            var svc = new PostService();
            var set = new PostSet();
            // Reference members may be written without a space after the dot. UpperRef is the
            // parent post, so this picks the answers whose question has more than 30 views.
            Assert.Equal(new[] { 2, 3 }, Ids(svc.QueryDatabase(Direct(), set, Q("PostTypeRef.Name == \"Answer\" && UpperRef.ViewCount > 30", "Id"))));
            // The direction word is accepted in upper case.
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, Ids(svc.QueryDatabase(Direct(), set, Q(null, "Id", "ASC"))));
            var limited = svc.QueryDatabaseLimited(Direct(), set, Q("Title contains \"JSON\" || CreationDate > 2019-03-15 00:00:00 Utc", "Id", "desc"), 2);
            // Either condition qualifies a post; of the matches, only the two highest ids are
            // kept.
            Assert.Equal(new[] { 5, 4 }, Ids(limited));
            Assert.Equal(2, svc.QueryEntityCount(Direct(), set, Q("Score >= 1 && PostTypeId == 2", "Id")));
            // A comparison without a value faults before any counting is done.
            Assert.Equal("Exception\r\nfilter expression error\r\n", Error(() => svc.QueryEntityCount(Direct(), set, Q("Score >", "Id"))));
        }

        [Fact]
        public void PostTagConstraintQueries()
        {
            Fixture.LoadSample();
            var svc = new PostTagService();
            var set = new PostTagSet();
            var tag1 = new PostTagSetConstraints { TagIdWrap = new ForeignKeyData<int> { KeyValue = 1 } };
            // A null query still returns every item matching the tag-1 constraint.
            Assert.Equal(new[] { "1-1", "4-1" }, svc.ConstraintQuery(Direct(), set, tag1, null).Select(Key));
            // Limited to 1 item and sorted by PostId descending, only 4-1 is left.
            Assert.Equal(new[] { "4-1" }, svc.ConstraintQueryLimited(Direct(), set, tag1, Q(null, "PostId", "desc"), 1).Select(Key));
            // The query's filter is applied on top of the constraint, so just one tag-1 item has a
            // post scoring 0.
            Assert.Equal(1, svc.ConstraintQueryEntityCount(Direct(), set, tag1, Q("PostRef.Score == 0", "PostId")));
            var post2 = new PostTagSetConstraints { PostIdWrap = new ForeignKeyData<int> { KeyValue = 2 } };
            var post4 = new PostTagSetConstraints { PostIdWrap = new ForeignKeyData<int> { KeyValue = 4 } };
            var found = svc.ConstraintsFindMatches(Direct(), set, new[] { tag1, post2, post4 }, null);
            // Constraints with no matches are left out: post 2 (index 1) has no tags, so only
            // index 0 with 2 items and index 2 with 3 items appear.
            Assert.Equal(new[] { "0:2", "2:3" }, found.Select(p => p.FkeysIndex + ":" + p.ItemCount));

            // A set built with a filter and a large EntityCount is treated as limited, so
            // QuerySetConstraints accepts it.
            var filtered = new PostTagSet { SetFilter = "PostId > 0", EntityCount = 1000 };
            var coll = svc.QuerySetConstraints(Direct(), filtered, Q("TagId == 1", "PostId"), 10, null);
            Assert.Equal(2, coll.AllCounts);
            // Each combination lists both key values; they are the same two pairs that the
            // constraint query found.
            Assert.Equal(new[] { "1-1", "4-1" }, coll.AvailableOnes.Select(c => c.PostIdWrap.KeyValue + "-" + c.TagIdWrap.KeyValue));
            Assert.Equal("Exception: Unlimited set is not handled.", Error(() => svc.QuerySetConstraints(Direct(), set, null, 10, null)));
        }

        [Fact]
        public void PostLoadByKeyAndNature()
        {
            Fixture.LoadSample();
            var svc = new PostService();
            var p1 = svc.LoadEntityByKey(Direct(), 1);
            Assert.Equal("Alice Chen", p1.OwnerDisplayName);
            Assert.Null(svc.LoadEntityByKey(Direct(), 99));
            // Matching the stored natural values finds post 1, and changing only the first
            // argument from 1 to 2 finds nothing.
            Assert.Equal(new[] { 1 }, Ids(svc.LoadEntityByNature(Direct(), 1, 1, p1.Title, p1.CreationDate)));
            Assert.Empty(svc.LoadEntityByNature(Direct(), 2, 1, p1.Title, p1.CreationDate));
        }

        [Fact]
        public void PostMaterializeAndGraph()
        {
            Fixture.LoadSample();
            var svc = new PostService();
            var p1 = svc.LoadEntityByKey(Direct(), 1);
            var p2 = svc.LoadEntityByKey(Direct(), 2);
            Assert.Equal(1, svc.MaterializeUpperRef(Direct(), p2).Id);
            // A question has no parent, so its UpperRef materializes as null.
            Assert.Null(svc.MaterializeUpperRef(Fixture.Cntx(), p1));
            Assert.Equal("Answer", svc.MaterializePostTypeRef(Direct(), p2).Name);
            Assert.Equal("Bob Martin", svc.MaterializeUser_LastEditorUserId(Direct(), p2).DisplayName);
            // The child posts come back as a set filtered on ParentId, not as items.
            Assert.Equal("ParentId == 1", svc.MaterializePosts(Direct(), p1).SetFilter);
            Assert.Equal(new[] { 2, 3 }, Ids(svc.MaterializeAllPosts(Direct(), p1)));
            // Post 1 has 3 of the 6 post tags.
            Assert.Equal(3, svc.MaterializeAllPostTags(Direct(), p1).Count());

            var graph = svc.LoadEntityGraphRecurs(Direct(), 1, new[] { EntitySetType.Vote }, null);
            // The graph includes the Body, which a plain load by key leaves null.
            Assert.NotNull(graph.Body);
            // Excluding Vote leaves ChangedVotes null, while the other child sets are filled.
            Assert.Null(graph.ChangedVotes);
            Assert.Equal(new[] { 2, 3 }, Ids(graph.ChangedPosts));
            Assert.Equal(3, graph.ChangedPostTags.Length);
            var drill = new[] { new EntitySetRelation { SetType = EntitySetType.Post, RelatedSets = new[] { EntitySetType.Vote } } };
            // Drilling through the Post relation loads the parent's own children, except votes,
            // which RelatedSets excludes.
            var upper = svc.LoadEntityGraphRecurs(Direct(), 2, null, drill).UpperRef;
            Assert.Equal(1, upper.Id);
            Assert.Single(upper.ChangedComments);
            Assert.Null(upper.ChangedVotes);
        }

        [Fact]
        public void PostTree()
        {
            Fixture.LoadSample();
            var svc = new PostService();
            var roots = svc.LoadEntitySetRoots(Direct()).ToList();
            // The roots are the posts without a parent, the two questions.
            Assert.Equal(new[] { 1, 4 }, roots.Select(r => r.DataBehind.Id));
            var answers = svc.LoadEntityChildren(Direct(), roots[0]).ToList();
            Assert.Equal(new[] { 2, 3 }, answers.Select(a => a.DataBehind.Id));
            // An answer has no children, so the result is empty, not null.
            Assert.Empty(svc.LoadEntityChildren(Direct(), answers[0]));
            Assert.Equal(1, svc.LoadEntityParent(Direct(), answers[0]).DataBehind.Id);

            // With arguments 1 and 0, the result is rooted at the parent, post 4, and holds post 5
            // as its only child.
            var part = svc.LoadEntityHierarchyRecurs(Direct(), svc.LoadEntityByKey(Direct(), 5), 1, 0);
            Assert.Equal(4, part.DataBehind.Id);
            Assert.Equal(new[] { 5 }, part.ChildEntities.Select(c => c.DataBehind.Id));
            // Starting from answer 2, the full hierarchy climbs to question 1 and lists both of
            // its answers.
            var full = svc.LoadEntityFullHierarchyRecurs(Direct(), svc.LoadEntityByKey(Direct(), 2));
            Assert.Equal(1, full.DataBehind.Id);
            Assert.Equal(new[] { 2, 3 }, full.ChildEntities.Select(c => c.DataBehind.Id));
            // The answers have no children of their own, so ChildExists is false on each.
            Assert.All(full.ChildEntities, c => Assert.False(c.ChildExists));
        }

        [Fact]
        public void PostBodyLoadedOnDemand()
        {
            Fixture.LoadSample();
            var svc = new PostService();
            Assert.Null(svc.LoadEntityByKey(Direct(), 2).Body);
            // The body is served by its own call, separate from the item load.
            Assert.StartsWith("<p>Create the serializer", svc.LoadEntityBody(Direct(), 2));
            Assert.Null(svc.LoadEntityBody(Direct(), 99));
        }

        [Fact]
        public void PostTypeNextSorterAndFilterOps()
        {
            Fixture.LoadSample();
            var svc = new PostTypeService();
            // NameValues gives type names in id order; only the first three are checked.
            Assert.Equal(new[] { "Question", "Answer", "Wiki" }, svc.GetSetInfo(Direct(), null).NameValues.Take(3));
            var sorter = svc.GetNextSorterOps(Direct(), T("Name"));
            // A sort field alone is not a complete sorter; a direction has to follow it.
            Assert.False(sorter.CanBeClosed);
            Assert.Equal(new[] { "asc", "desc" }, sorter.Options.Select(o => o.TkName));
            Assert.True(svc.GetNextSorterOps(Direct(), T("Name", "desc")).CanBeClosed);
            Assert.Equal("Exception\r\nsort syntax error\r\n", Error(() => svc.GetNextSorterOps(Direct(), T("Nope"))));

            var value = svc.GetNextFilterOps(Direct(), Q("Name ==", "Id"), "");
            Assert.False(value.CanBeClosed);
            // After "Name ==", the type names themselves are offered as values.
            Assert.Equal(new[] { "Question", "Answer" }, value.Options.Take(2).Select(o => o.TkName));
            // The typed prefix "Wi" narrows the offered values to names starting with it.
            Assert.Equal(new[] { "Wiki", "WikiPlaceholder" }, svc.GetNextFilterOps(Direct(), Q("Name ==", "Id"), "Wi").Options.Select(o => o.TkName));
            var closed = svc.GetNextFilterOps(Direct(), Q("Name == \"Answer\"", "Id"), "");
            Assert.True(closed.CanBeClosed);
            Assert.Equal(new[] { "&&", "||" }, closed.Options.Select(o => o.TkName));
            // After a field name, the prefix "st" narrows the operators to "starts with".
            Assert.Equal(new[] { "starts with" }, svc.GetNextFilterOps(Direct(), Q("Name", "Id"), "st").Options.Select(o => o.TkName));
        }

        [Fact]
        public void PostAddOrUpdateAndQueue()
        {
            Fixture.LoadSample();
            var svc = new PostService();
            var question = new Post { PostTypeId = 1, OwnerUserId = 3, Title = "New question", Body = "<p>b</p>", CreationDate = new DateTime(2019, 4, 1, 0, 0, 0, DateTimeKind.Utc) };
            var added = svc.AddOrUpdateEntities(Direct(), new PostSet(), new[] { question }).ChangedEntities.Single();
            // A post without an id is inserted and reported as Added.
            Assert.Equal(UpdateOperationStatus.Added, added.OpStatus);
            Assert.Equal("New question", svc.LoadEntityByKey(Direct(), added.UpdatedItem.Id).Title);

            var p4 = svc.LoadEntityByKey(Direct(), 4);
            p4.AcceptedAnswerId = 5;
            // Changing a stored post's field and saving it again reports Updated, and the new
            // value is stored.
            Assert.Equal(UpdateOperationStatus.Updated, svc.AddOrUpdateEntities(Direct(), new PostSet(), new[] { p4 }).ChangedEntities.Single().OpStatus);
            Assert.Equal(5, svc.LoadEntityByKey(Direct(), 4).AcceptedAnswerId);

            var p1 = svc.LoadEntityByKey(Direct(), 1);
            var same = new Post { PostTypeId = 1, OwnerUserId = 1, Title = p1.Title, CreationDate = p1.CreationDate };
            var merged = svc.AddOrUpdateEntities(Direct(), new PostSet(), new[] { same }).ChangedEntities.Single();
            // A new post with the same natural values as post 1 is merged into it and reports id 1
            // instead of being stored as a new post.
            Assert.Equal(UpdateOperationStatus.PrimaryKeyNormalized, merged.OpStatus);
            Assert.Equal(1, merged.UpdatedItem.Id);

            var badType = new Post { PostTypeId = 9, Title = "x", CreationDate = p1.CreationDate };
            // Type 9 does not exist, so the save faults unless invalid items are ignored.
            Assert.Equal("Exception\r\nForeign key invalid!\r\n", Error(() => svc.AddOrUpdateEntities(Direct(), new PostSet(), new[] { badType })));
            Assert.Equal(UpdateOperationStatus.InvalidKeyIgnored, svc.AddOrUpdateEntities(Direct(true), new PostSet(), new[] { badType }).ChangedEntities.Single().OpStatus);
            // Count is 6: the five sample posts plus the one added question.
            Assert.Equal(6, svc.GetSetInfo(Direct(), null).EntityCount);

            ConfigurationManager.AppSettings["DisableAddOrUpdateOp"] = "true";
            try
            {
                // With DisableAddOrUpdateOp set, a new service instance refuses to add or update.
                Assert.Equal("Exception: Add or update is disabled for the service!", Error(() => new PostService().AddOrUpdateEntities(Direct(), new PostSet(), new[] { question })));
            }
            finally
            {
                // The setting is restored in finally, so the tests that follow can still write.
                ConfigurationManager.AppSettings["DisableAddOrUpdateOp"] = "false";
            }

            var answer = new Post { PostTypeId = 2, ParentId = 4, OwnerUserId = 3, CreationDate = new DateTime(2019, 4, 2, 0, 0, 0, DateTimeKind.Utc) };
            // Enqueuing with a context that has no CallerID fails.
            Assert.NotNull(Error(() => { svc.EnqueueNewOrUpdateEntities(new CallContext(), new PostSet(), new[] { answer }); return null; }));
            // A read from another thread has to finish within 10 s, which checks that the failed
            // enqueue left the set usable.
            Assert.True(System.Threading.Tasks.Task.Run(() => svc.GetSetInfo(Fixture.Cntx(), null)).Wait(10000), "the set's lock is still taken");
            svc.EnqueueNewOrUpdateEntities(new CallContext { CallerID = "jobs-post" }, new PostSet(), new[] { answer });
            // The queued answer is written later, so the test polls up to 30 times, 500 ms apart,
            // until the count reaches 7.
            for (int i = 0; i < 30 && svc.GetSetInfo(Direct(), null).EntityCount < 7; i++)
            {
                Thread.Sleep(500);
            }
            var answers = Ids(svc.MaterializeAllPosts(Direct(), svc.LoadEntityByKey(Direct(), 4)));
            Assert.Equal(2, answers.Length);
            // Question 4 now has two answers, and post 5 is listed first.
            Assert.Equal(5, answers[0]);
        }

        // mended: PostType answered Updated for an unchanged save, and stored a renamed type beside the old one under its Id
        [Fact]
        public void PostTypeSaveKeepsItemsAndKeys()
        {
            Fixture.LoadSample();
            var svc = new PostTypeService();
            Assert.Equal(1024, svc.AddOrUpdateEntities(Direct(), new PostTypeSet(), new[] { new PostType { Id = 2, Name = "Answer" } }).ChangedEntities.Single().OpStatus);
            // Saving a different name under an existing PostType Id faults.
            Assert.Equal("Exception\r\nOverwriting existing entity is not allowed\r\n", Error(() => svc.AddOrUpdateEntities(Direct(), new PostTypeSet(), new[] { new PostType { Id = 2, Name = "Answers" } })));
            // After that fault, the stored name is unchanged.
            Assert.Equal("Answer", svc.LoadEntityByKey(Direct(), 2).Name);
        }

        // mended: the last page of a Post page block ended at the wrong item (index (i + 1) * take - 1)
        [Fact]
        public void PostPageBlockLastPageEndsAtLastItem()
        {
            Fixture.LoadSample();
            var block = new PostService().NextPageBlock(Direct(), new PostSet { PageSize_ = 2 }, Q(null, "Score", "desc"), null);
            // Five posts in pages of 2, sorted by score descending, make three pages; the last one
            // holds a single item, so it starts and ends at post 3.
            Assert.Equal(new[] { "2-5", "1-4", "3-3" }, block.Pages.Select(p => p.FirstItem.Id + "-" + p.LastItem.Id));
        }

        // mended: the graph loaders put the stored (self-linking) entities into the graph: cycles, and changes to the store
        [Fact]
        public void EntityGraphsAreDetachedFromTheStore()
        {
            Fixture.LoadSample();
            var graph = new PostTypeService().LoadEntityGraphRecurs(Direct(), 2, null, null);
            // Serializing the graph to JSON has to complete.
            new DataContractJsonSerializer(typeof(PostType)).WriteObject(new MemoryStream(), graph);
            var post1 = new PostService().LoadEntityGraphRecurs(Direct(), 1, new[] { EntitySetType.Comment }, null);
            // With comments excluded, none of the child posts in the graph carries comments.
            Assert.All(post1.ChangedPosts, p => Assert.Null(p.ChangedComments));
        }

        // mended: the parent of a root went into the cache as null (ArgumentNullException) instead of answering null
        [Fact]
        public void PostParentOfRootIsNull()
        {
            Fixture.LoadSample();
            var svc = new PostService();
            var root = svc.LoadEntitySetRoots(Direct()).First();
            // Asking for a root's parent, here with the default context, answers null.
            Assert.Null(svc.LoadEntityParent(Fixture.Cntx(), root));
        }
    }
}
