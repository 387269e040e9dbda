/*
 * Tests the data service jobs for users, badges, votes and vote types against the sample data.
 * Most tests first reload that data with Fixture.LoadSample. The helpers build query expressions,
 * token lists, contexts with direct data access and vote constraints. Error turns an expected
 * failure into text, so each test can chain service calls and compare ids, counts, op statuses or
 * error messages.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.ServiceModel.Web;
using System.Threading;
using GarreLix.RDB.Data.StackExchange;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The data service's jobs for the sets User, Badge, Vote and VoteType, through the service classes over the sample data
    /// (3 users; badges 1, 2 of user 1, 3 of user 2, 4 of user 3; 7 votes on posts 1, 2, 3, 5; vote types 1, 2, 3, 5).
    /// </summary>
    public class JobsUserTests
    {
        /// <summary>
        /// The whole filter text goes into a single token. A null filter gives an empty filter
        /// list, so only ordering applies. For example, Q(null, "Reputation", "desc") has no filter
        /// tokens and two order tokens.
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
        /// Makes one token per name, in the order given. This is the partial sorter path that
        /// GetNextSorterOps continues from.
        /// </summary>
        static List<QToken> T(params string[] names)
        {
            return names.Select(n => new QToken { TkName = n }).ToList();
        }

        /// <summary>
        /// ignoreInvalid is true only in the orphan vote case. There the test expects an
        /// FKMissingRef status instead of an exception.
        /// </summary>
        static CallContext Direct(bool ignoreInvalid = false)
        {
            return new CallContext { DirectDataAccess = true, IgnoreInvalideItems = ignoreInvalid };
        }

        /// <summary>
        /// Returns the Detail of a WebFaultException&lt;string&gt;, the Message of any other
        /// exception, or null if the call succeeds. A test that expected an error but got none
        /// therefore fails on the string comparison. The specific catch has to come before the
        /// general one.
        /// </summary>
        static string Error(Action call)
        {
            try { call(); }
            catch (WebFaultException<string> e) { return e.Detail; }
            catch (Exception e) { return e.Message; }
            return null;
        }

        /// <summary>
        /// A null argument leaves that wrapper null, so only the keys given constrain the query.
        /// For example, Vc(post: 2) sets only PostIdWrap. The user key is wrapped as a nullable
        /// int.
        /// </summary>
        static VoteSetConstraints Vc(int? post = null, byte? type = null, int? user = null)
        {
            return new VoteSetConstraints
            {
                PostIdWrap = post == null ? null : new ForeignKeyData<int> { KeyValue = post.Value },
                VoteTypeIdWrap = type == null ? null : new ForeignKeyData<byte> { KeyValue = type.Value },
                UserIdWrap = user == null ? null : new ForeignKeyData<int?> { KeyValue = user }
            };
        }

        [Fact]
        public void UserSetInfoAndPagesInOrderTks()
        {
            // Reloads the sample so that writes from other tests do not shift these counts.
            Fixture.LoadSample();
            var svc = new UserService();
            // Two of the three sample users have a reputation above 100. The service reports 11
            // sorters for the user set.
            var info = svc.GetSetInfo(Direct(), "Reputation > 100");
            Assert.Equal(2, info.EntityCount);
            Assert.Equal(11, info.Sorters.Count);

            // A page size of 2 over 3 users, sorted by reputation descending, gives a first page
            // from id 1 to id 2. The second page holds only id 3 and is flagged as the last page.
            var block = svc.NextPageBlock(Direct(), new UserSet { PageSize_ = 2 }, Q(null, "Reputation", "desc"), null);
            Assert.Equal(new[] { "1-2", "3-3" }, block.Pages.Select(p => p.FirstItem.Id + "-" + p.LastItem.Id));
            Assert.True(block.Pages[1].IsLastPage);
            var alice = svc.LoadEntityByKey(Direct(), 1);
            // Passing user 1 as the last item already seen makes GetPageItems continue after it in
            // the same order, giving ids 2 and 3.
            Assert.Equal(new[] { 2, 3 }, svc.GetPageItems(Direct(), new UserSet(), Q(null, "Reputation", "desc"), alice).Select(u => u.Id));
            // An unknown sort member is rejected with a sort syntax error rather than ignored.
            Assert.Equal("Exception\r\nsort syntax error\r\n", Error(() => svc.GetPageItems(Direct(), new UserSet(), Q(null, "Karma"), null)));
        }

        [Fact]
        public void VoteQueriesWithOperatorsAndMemberAccess()
        {
            Fixture.LoadSample();
            var svc = new VoteService();
            // Combines member access through three references, a starts with test and a
            // parenthesized OR. Sorted by Id descending, the matches are votes 7, 4 and 1.
            var hits = svc.QueryDatabase(Direct(), new VoteSet(), Q("VoteTypeRef.Name == \"UpMod\" && ( UserRef.DisplayName starts with \"C\" || PostRef.Id == 5 )", "Id", "desc"));
            Assert.Equal(new[] { 7, 4, 1 }, hits.Select(v => v.Id));
            // The limit of 2 keeps only the first two null-bounty matches in Id order.
            Assert.Equal(new[] { 1, 2 }, svc.QueryDatabaseLimited(Direct(), new VoteSet(), Q("BountyAmount is null", "Id"), 2).Select(v => v.Id));
            // With the fixture's context and no query at all, the limit still caps the result at
            // 2.
            Assert.Equal(2, svc.QueryDatabaseLimited(Fixture.Cntx(), new VoteSet(), null, 2).Count());
            // The date range includes its start and excludes its end. Three sample votes fall
            // inside it.
            Assert.Equal(3, svc.QueryEntityCount(Direct(), new VoteSet(), Q("CreationDate >= 2019-03-11 00:00:00.000 Utc && CreationDate < 2019-03-16 00:00:00.000 Utc", "Id")));
            // An unknown member in a filter gives a filter expression error.
            Assert.Equal("Exception\r\nfilter expression error\r\n", Error(() => svc.QueryEntityCount(Direct(), new VoteSet(), Q("Karma > 1", "Id"))));
        }

        [Fact]
        public void VoteConstraintQueries()
        {
            Fixture.LoadSample();
            var svc = new VoteService();
            // Only the post key is set, so every vote on post 2 matches: ids 3, 4 and 5.
            Assert.Equal(new[] { 3, 4, 5 }, svc.ConstraintQuery(Direct(), new VoteSet(), Vc(post: 2), Q(null, "Id")).Select(v => v.Id));
            // Type 2 votes in descending Id order, cut to two by the limit.
            Assert.Equal(new[] { 7, 4 }, svc.ConstraintQueryLimited(Direct(), new VoteSet(), Vc(type: 2), Q(null, "Id", "desc"), 2).Select(v => v.Id));
            // The constraint and the filter both apply: votes of user 1 that also have type 2, two
            // in all.
            Assert.Equal(2, svc.ConstraintQueryEntityCount(Direct(), new VoteSet(), Vc(user: 1), Q("VoteTypeId == 2", "Id")));
            // Each constraint is matched separately. A result names its constraint by array index,
            // with its item count. Post 9 has no votes, so only index 0 (2 votes) and index 1 (1
            // vote) appear.
            var found = svc.ConstraintsFindMatches(Direct(), new VoteSet(), new[] { Vc(post: 1), Vc(type: 3), Vc(post: 9) }, Q(null, "Id"));
            Assert.Equal(new[] { "0:2", "1:1" }, found.Select(c => c.FkeysIndex + ":" + c.ItemCount));

            // This set has a SetFilter and an EntityCount. The plain VoteSet used at the end is
            // refused as unlimited.
            var set = new VoteSet { SetFilter = "PostId > 0", EntityCount = 100 };
            // Asks for up to 3 constraint combinations per page. The first page reports 4 in all
            // and lists post keys 1, 2 and 2, so two combinations share post 2.
            var first = svc.QuerySetConstraints(Direct(), set, Q("VoteTypeId == 2", "Id"), 3, null);
            Assert.Equal(4, first.AllCounts);
            Assert.Equal(new[] { 1, 2, 2 }, first.AvailableOnes.Select(c => c.PostIdWrap.KeyValue));
            // Passing NextPageId resumes after the first page, which yields the remaining
            // combination, on post 5.
            Assert.Equal(new[] { 5 }, svc.QuerySetConstraints(Direct(), set, null, 3, first.NextPageId).AvailableOnes.Select(c => c.PostIdWrap.KeyValue));
            Assert.Equal("Unlimited set is not handled.", Error(() => svc.QuerySetConstraints(Direct(), new VoteSet(), null, 3, null)));
        }

        [Fact]
        public void BadgeLoadByKeyAndNature()
        {
            Fixture.LoadSample();
            var svc = new BadgeService();
            // A missing key such as 99 yields null rather than an exception.
            var scholar = svc.LoadEntityByKey(Direct(), 2);
            Assert.Equal("Scholar", scholar.Name);
            Assert.Null(svc.LoadEntityByKey(Direct(), 99));
            // User, date and name must all match, so the same date and name for user 2 find
            // nothing.
            Assert.Equal(new[] { 2 }, svc.LoadEntityByNature(Direct(), 1, scholar.Date, "Scholar").Select(b => b.Id));
            Assert.Empty(svc.LoadEntityByNature(Direct(), 2, scholar.Date, "Scholar"));
        }

        [Fact]
        public void MaterializeRefsChildrenAndGraph()
        {
            Fixture.LoadSample();
            var votes = new VoteService();
            // Each Materialize call loads one reference of vote 3: post 2, its user and the UpMod
            // vote type.
            var v3 = votes.LoadEntityByKey(Direct(), 3);
            Assert.Equal(2, votes.MaterializePostRef(Direct(), v3).Id);
            Assert.Equal("Alice Chen", votes.MaterializeUserRef(Direct(), v3).DisplayName);
            Assert.Equal("UpMod", votes.MaterializeVoteTypeRef(Direct(), v3).Name);

            var users = new UserService();
            var alice = users.LoadEntityByKey(Direct(), 1);
            // MaterializeBadges returns a set scoped by a user-key filter, not badge items.
            // MaterializeAllVotes returns the items themselves, votes 3, 5 and 7.
            Assert.Equal("UserId == 1", users.MaterializeBadges(Direct(), alice).SetFilter);
            Assert.Equal(new[] { 3, 5, 7 }, users.MaterializeAllVotes(Direct(), alice).Select(v => v.Id));

            // the badge's user, drilled further into the user's own sets but for comments and post histories
            var drill = new[] { new EntitySetRelation { SetType = EntitySetType.User, RelatedSets = new[] { EntitySetType.Comment, EntitySetType.PostHistory } } };
            // Starts from badge 3 with post sets excluded. The assertions show that the user's
            // votes are loaded. Its badges, the set the graph came from, are not loaded, and
            // neither are its comments.
            var graph = new BadgeService().LoadEntityGraphRecurs(Direct(), 3, new[] { EntitySetType.Post }, drill);
            Assert.Equal("Bob Martin", graph.UserRef.DisplayName);
            Assert.Equal(new[] { 2 }, graph.UserRef.ChangedVotes.Select(v => v.Id));
            Assert.Null(graph.UserRef.ChangedBadges);
            Assert.Null(graph.UserRef.ChangedComments);
        }

        [Fact]
        public void UserGraphExcludesParentSetsOfItsChildren()
        {
            Fixture.LoadSample();
            // Loads user 1 with posts, comments and post histories excluded. The badges come back
            // without UserRef, which would point back to the user being loaded. The votes come
            // back without PostRef, because posts are excluded. VoteTypeRef is still filled in.
            var graph = new UserService().LoadEntityGraphRecurs(Direct(), 1, new[] { EntitySetType.Post, EntitySetType.Comment, EntitySetType.PostHistory }, null);
            Assert.Equal(new[] { 1, 2 }, graph.ChangedBadges.Select(b => b.Id));
            Assert.All(graph.ChangedBadges, b => Assert.Null(b.UserRef));
            Assert.All(graph.ChangedVotes, v => Assert.Null(v.PostRef));
            Assert.All(graph.ChangedVotes, v => Assert.NotNull(v.VoteTypeRef));
        }

        [Fact]
        public void MemberIdSortPagesThroughTies()
        {
            Fixture.LoadSample();
            var svc = new BadgeService();
            var first = svc.LoadEntityByKey(Direct(), 1);
            // Badges 1 and 2 share user 1, so the Id key breaks the tie. Resuming after badge 1
            // must give badge 2 before moving on to users 2 and 3: 2, 3, 4.
            Assert.Equal(new[] { 2, 3, 4 }, svc.GetPageItems(Direct(), new BadgeSet(), Q(null, "UserRef", "Id"), first).Select(b => b.Id));
        }

        [Fact]
        public void AboutMeLoadedOnDemand()
        {
            Fixture.LoadSample();
            var svc = new UserService();
            // A key load leaves AboutMe null. It is read through its own call, which returns null
            // for an unknown user.
            Assert.Null(svc.LoadEntityByKey(Direct(), 1).AboutMe);
            Assert.Equal("Backend developer, mostly C# on Linux.", svc.LoadEntityAboutMe(Direct(), 1));
            Assert.Null(svc.LoadEntityAboutMe(Direct(), 99));
        }

        [Fact]
        public void BadgeNextSorterAndFilterTokens()
        {
            var svc = new BadgeService();
            // After UserRef the sorter may end or step into a member such as DisplayName. After a
            // member, only the directions remain.
            var member = svc.GetNextSorterOps(Direct(), T("UserRef"));
            Assert.True(member.CanBeClosed && member.Options.Any(o => o.TkName == "DisplayName"));
            Assert.Equal(new[] { "asc", "desc" }, svc.GetNextSorterOps(Direct(), T("UserRef", "DisplayName")).Options.Select(o => o.TkName));

            // After "UserRef.", the typed prefix "Re" narrows the member options to Reputation
            // alone.
            Assert.Equal(new[] { "Reputation" }, svc.GetNextFilterOps(Direct(), Q("UserRef.", "Id"), "Re").Options.Select(o => o.TkName));
            // A complete comparison may end the filter, so the next options are the two logical
            // joins.
            var closable = svc.GetNextFilterOps(Direct(), Q("Name == \"Student\"", "Id"), "");
            Assert.True(closable.CanBeClosed);
            Assert.Equal(new[] { "&&", "||" }, closable.Options.Select(o => o.TkName));
            // An unknown first token is reported as a syntax error.
            Assert.Equal("Exception\r\nsyntax error\r\n", Error(() => svc.GetNextFilterOps(Direct(), Q("Karma", "Id"), "")));
        }

        [Fact]
        public void VoteAddOrUpdateRules()
        {
            Fixture.LoadSample();
            var svc = new VoteService();
            var fresh = new Vote { PostId = 3, VoteTypeId = 2, UserId = 2, CreationDate = new DateTime(2019, 3, 20, 0, 0, 0, DateTimeKind.Utc) };
            // A new vote with valid keys is added and can be read back by the id it was given.
            var added = svc.AddOrUpdateEntities(Direct(), new VoteSet(), new[] { fresh }).ChangedEntities.Single();
            Assert.Equal((int)EntityOpStatus.Added, added.OpStatus);
            Assert.Equal(2, svc.LoadEntityByKey(Direct(), added.UpdatedItem.Id).UserId);

            var v1 = svc.LoadEntityByKey(Direct(), 1);
            // Sending the persisted vote 1 again with a changed bounty gives UniqueKeyViolation.
            // The stored bounty stays null.
            v1.BountyAmount = 50;
            Assert.Equal((int)EntityOpStatus.UniqueKeyViolation, svc.AddOrUpdateEntities(Direct(), new VoteSet(), new[] { v1 }).ChangedEntities.Single().OpStatus);
            Assert.Null(svc.LoadEntityByKey(Direct(), 1).BountyAmount);
            // With a new id and IsPersisted cleared, the service still matches the vote to stored
            // vote 1. It reports KeyMismatched and keeps id 1.
            v1.Id = 70;
            v1.IsPersisted = false;
            var merged = svc.AddOrUpdateEntities(Direct(), new VoteSet(), new[] { v1 }).ChangedEntities.Single();
            Assert.Equal((int)EntityOpStatus.KeyMismatched, merged.OpStatus);
            Assert.Equal(1, merged.UpdatedItem.Id);

            // Vote type 9 is not among the sample types 1, 2, 3 and 5. By default the add throws.
            // With IgnoreInvalideItems set, the item gets FKMissingRef instead.
            var orphan = new Vote { PostId = 3, VoteTypeId = 9, UserId = 2, CreationDate = DateTime.UtcNow };
            Assert.Equal("Exception\r\nForeign key invalid!\r\n", Error(() => svc.AddOrUpdateEntities(Direct(), new VoteSet(), new[] { orphan })));
            Assert.Equal((int)EntityOpStatus.FKMissingRef, svc.AddOrUpdateEntities(Direct(true), new VoteSet(), new[] { orphan }).ChangedEntities.Single().OpStatus);
            // Only the first add created a row, so the 7 sample votes became 8.
            Assert.Equal(8, svc.GetSetInfo(Direct(), null).EntityCount);

            // The finally block sets the flag back to false, so a failed assertion does not leave
            // adds disabled for later tests.
            ConfigurationManager.AppSettings["DisableAddOrUpdateOp"] = "true";
            try
            {
                Assert.Equal("Add or update is disabled for the service!", Error(() => new VoteService().AddOrUpdateEntities(Direct(), new VoteSet(), new[] { fresh })));
            }
            finally
            {
                ConfigurationManager.AppSettings["DisableAddOrUpdateOp"] = "false";
            }

            // queued: written by the caller's update thread about 5 s later
            var queued = new Vote { PostId = 5, VoteTypeId = 3, UserId = 2, CreationDate = new DateTime(2019, 3, 22, 0, 0, 0, DateTimeKind.Utc) };
            svc.EnqueueNewOrUpdateEntities(new CallContext { CallerID = "jobs-user-tests" }, new VoteSet(), new[] { queued });
            // Polls every half second, for up to 20 s, until the count reaches 9. Then it finds
            // the queued vote by the values it was queued with.
            var until = DateTime.UtcNow.AddSeconds(20);
            while (svc.GetSetInfo(Direct(), null).EntityCount < 9 && DateTime.UtcNow < until)
            {
                Thread.Sleep(500);
            }
            Assert.Single(svc.LoadEntityByNature(Direct(), 5, 3, 2, queued.CreationDate));
        }

        [Fact]
        public void VoteTakesTheIdOfItsMergedVoteTypeRef()
        {
            Fixture.LoadSample();
            // The vote has no VoteTypeId, only a reference with the unknown id 9 and the name
            // UpMod. The added vote ends up with the stored type's id, 2.
            var vote = new Vote { PostId = 3, UserId = 2, CreationDate = new DateTime(2019, 3, 21, 0, 0, 0, DateTimeKind.Utc), VoteTypeRef = new VoteType { Id = 9, Name = "UpMod" } };
            var added = new VoteService().AddOrUpdateEntities(Direct(), new VoteSet(), new[] { vote }).ChangedEntities.Single();
            Assert.Equal((int)EntityOpStatus.Added, added.OpStatus);
            Assert.Equal(2, added.UpdatedItem.VoteTypeId);
        }
    }
}
