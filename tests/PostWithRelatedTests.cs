/*
 * Adds a post together with a new owner user and a post type in one call. It then reads each one
 * back through its own service. The post's Body is not filled by a key load and has to be fetched
 * with LoadEntityBody.
 */
using System;
using System.Linq;
using GarreLix.RDB.Data.StackExchange;
using Xunit;

namespace BackEnd.Tests
{
    public class PostWithRelatedTests
    {
        [Fact]
        public void APostAddedWithItsNewUserAndPostTypeIsReadBackWithItsBodyOnDemand()
        {
            Fixture.LoadSample();
            var cntx = new CallContext { DirectDataAccess = true };
            var post = new Post
            {
                Title = "A wiki post",
                Body = "<p>wiki text</p>",
                CreationDate = new DateTime(2019, 5, 1, 0, 0, 0, DateTimeKind.Utc),
                PostTypeId = 3,
                PostTypeRef = new PostType { Id = 3, Name = "Wiki" },
                OwnerUserId = 0,
                User_OwnerUserId = new User { DisplayName = "newcomer", CreationDate = new DateTime(2019, 4, 30, 0, 0, 0, DateTimeKind.Utc) }
            };
            var svc = new PostService();
            // The post's id is taken from the returned item, since it is assigned on add.
            var added = svc.AddOrUpdateEntities(cntx, new PostSet(), new[] { post }).ChangedEntities.Single().UpdatedItem;

            var read = svc.LoadEntityByKey(cntx, added.Id);
            Assert.Equal("A wiki post", read.Title);
            Assert.Null(read.Body);
            Assert.Equal("<p>wiki text</p>", svc.LoadEntityBody(cntx, added.Id));
            Assert.Equal("Wiki", new PostTypeService().LoadEntityByKey(cntx, read.PostTypeId).Name);
            Assert.Equal("newcomer", new UserService().LoadEntityByKey(cntx, read.OwnerUserId.Value).DisplayName);
        }
    }
}
