/*
 * Keeps the StackExchange sets in static in-memory lists, one per memory repository. It also acts
 * as the shared family object that hands out a repository per set, reports set sizes, and loads or
 * saves all sets as JSON files. Every per-set repository it creates gets this object as
 * RDBContext, so that repository's change notifications reach the EntityUpdated subscribers wired
 * in the constructor. Loading reads every file first, then swaps list contents, rebuilds cross-set
 * navigation and rewrites the Post and Comment search indexes. Saving strips navigation before
 * writing and restores it afterwards, even when a write throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using GarreLix.RDB.Data.StackExchange;

namespace GarreLix.RDB.Data.StackExchange.Memory
{
    // ********* StackExchange (in-memory repository family) *********

    // The data of every set lives in the static DataList of its memory repository.
    public class StackExchangeRepo : StackExchangeRepoBase
    {
        /// <summary>
        /// Each family instance adds the Post and Comment searchers' handlers to its own
        /// EntityUpdated, so inserts made through the repositories it creates are passed on to
        /// those searchers.
        /// </summary>
        public StackExchangeRepo()
        {
            EntityUpdated += PostLuceneSearcher.OnEntityUpdated;
            EntityUpdated += CommentLuceneSearcher.OnEntityUpdated;
        }

        #region Properties
        public override StackExchangeRepoBase CreateNewRepo()
        {
            // the family holds no per-instance state (no connection, the data is static), so the
            // family itself serves every caller; its EntityUpdated subscribers see every change.
            return this;
        }

        public override bool IsRepoUserPersistable
        {
            get
            {
                return true;
            }
        }
        #endregion

        #region Repo Functions
        public override void InitOperationContext(CallContext cntx)
        {
        }

        public override void OpenRepoConnection(CallContext cntx, string connStr = null)
        {
        }

        /// <summary>
        /// Reports one count per set, keyed by the EntitySetType name. Reading DataList creates an
        /// empty list when none exists yet, so a set that was never loaded reports 0 instead of
        /// failing.
        /// </summary>
        public override DBInformation GetRepoInformation(CallContext cntx)
        {
            DBInformation info = new DBInformation();
            info.Name = "StackExchange";
            info.StoreKind = "Memory";
            info.SetCounts = new Dictionary<string, long>();
            info.SetCounts.Add(EntitySetType.Badge.ToString(), BadgeRepo.DataList.Count);
            info.SetCounts.Add(EntitySetType.Comment.ToString(), CommentRepo.DataList.Count);
            info.SetCounts.Add(EntitySetType.PostHistory.ToString(), PostHistoryRepo.DataList.Count);
            info.SetCounts.Add(EntitySetType.PostHistoryType.ToString(), PostHistoryTypeRepo.DataList.Count);
            info.SetCounts.Add(EntitySetType.Post.ToString(), PostRepo.DataList.Count);
            info.SetCounts.Add(EntitySetType.PostTag.ToString(), PostTagRepo.DataList.Count);
            info.SetCounts.Add(EntitySetType.PostType.ToString(), PostTypeRepo.DataList.Count);
            info.SetCounts.Add(EntitySetType.Tag.ToString(), TagRepo.DataList.Count);
            info.SetCounts.Add(EntitySetType.User.ToString(), UserRepo.DataList.Count);
            info.SetCounts.Add(EntitySetType.Vote.ToString(), VoteRepo.DataList.Count);
            info.SetCounts.Add(EntitySetType.VoteType.ToString(), VoteTypeRepo.DataList.Count);
            return info;
        }

        public override void RepoCreateDatabase(CallContext cntx)
        {
            // the tables of the memory store are the DataLists, created on first use.
        }

        /// <summary>
        /// The transaction methods are empty, like the connection methods, because the lists need
        /// no setup. A change made between BeginRepoTransaction and RollbackRepoAction therefore
        /// stays in the lists.
        /// </summary>
        public override void BeginRepoTransaction(CallContext cntx)
        {
        }

        public override void CommitRepoAction(CallContext cntx)
        {
        }

        public override void RollbackRepoAction(CallContext cntx)
        {
        }

        public override void CloseRepoConnection(CallContext cntx)
        {
        }

        public override IRepoSpecs GetRepoSpecs()
        {
            return new RepoSpecs();
        }
        #endregion

        #region Table Functions
        /// <summary>
        /// Setting RDBContext to this family lets the new repository raise EntityUpdated and create
        /// sibling repositories; VoteTypeRepo, for example, obtains its Vote repository through
        /// RDBContext.CreateVoteRepo.
        /// </summary>
        public override BadgeRepoBase CreateBadgeRepo()
        {
            return new BadgeRepo { RDBContext = this };
        }

        public override CommentRepoBase CreateCommentRepo()
        {
            return new CommentRepo { RDBContext = this };
        }

        public override PostHistoryRepoBase CreatePostHistoryRepo()
        {
            return new PostHistoryRepo { RDBContext = this };
        }

        public override PostHistoryTypeRepoBase CreatePostHistoryTypeRepo()
        {
            return new PostHistoryTypeRepo { RDBContext = this };
        }

        public override PostRepoBase CreatePostRepo()
        {
            return new PostRepo { RDBContext = this };
        }

        public override PostTagRepoBase CreatePostTagRepo()
        {
            return new PostTagRepo { RDBContext = this };
        }

        public override PostTypeRepoBase CreatePostTypeRepo()
        {
            return new PostTypeRepo { RDBContext = this };
        }

        public override TagRepoBase CreateTagRepo()
        {
            return new TagRepo { RDBContext = this };
        }

        public override UserRepoBase CreateUserRepo()
        {
            return new UserRepo { RDBContext = this };
        }

        public override VoteRepoBase CreateVoteRepo()
        {
            return new VoteRepo { RDBContext = this };
        }

        public override VoteTypeRepoBase CreateVoteTypeRepo()
        {
            return new VoteTypeRepo { RDBContext = this };
        }
        #endregion

        #region Load / Save
        // one JSON file per set, named after the set (Badge.json, Comment.json, ...)
        public override void LoadDatabase(string dataPath)
        {
            // All eleven files are read before any list is touched. A missing file (FileMode.Open
            // throws FileNotFoundException) or unreadable JSON therefore aborts the load while the
            // current data stays unchanged.
            List<Badge> badges = loadSet<Badge>(dataPath, EntitySetType.Badge);
            List<Comment> comments = loadSet<Comment>(dataPath, EntitySetType.Comment);
            List<PostHistory> postHistorys = loadSet<PostHistory>(dataPath, EntitySetType.PostHistory);
            List<PostHistoryType> postHistoryTypes = loadSet<PostHistoryType>(dataPath, EntitySetType.PostHistoryType);
            List<Post> posts = loadSet<Post>(dataPath, EntitySetType.Post);
            List<PostTag> postTags = loadSet<PostTag>(dataPath, EntitySetType.PostTag);
            List<PostType> postTypes = loadSet<PostType>(dataPath, EntitySetType.PostType);
            List<Tag> tags = loadSet<Tag>(dataPath, EntitySetType.Tag);
            List<User> users = loadSet<User>(dataPath, EntitySetType.User);
            List<Vote> votes = loadSet<Vote>(dataPath, EntitySetType.Vote);
            List<VoteType> voteTypes = loadSet<VoteType>(dataPath, EntitySetType.VoteType);

            // Relationships are cleared before the swap and rebuilt only after every list holds
            // its new contents, because a set's InitRelationship queries other sets' lists.
            // VoteTypeRepo, for instance, binds each VoteType to the matching entries of
            // VoteRepo.DataList.
            resetRelationships();

            // replaceSet keeps the existing List objects and swaps only their contents, so any
            // code holding a reference to a DataList sees the loaded data.
            replaceSet(BadgeRepo.DataList, badges);
            replaceSet(CommentRepo.DataList, comments);
            replaceSet(PostHistoryRepo.DataList, postHistorys);
            replaceSet(PostHistoryTypeRepo.DataList, postHistoryTypes);
            replaceSet(PostRepo.DataList, posts);
            replaceSet(PostTagRepo.DataList, postTags);
            replaceSet(PostTypeRepo.DataList, postTypes);
            replaceSet(TagRepo.DataList, tags);
            replaceSet(UserRepo.DataList, users);
            replaceSet(VoteRepo.DataList, votes);
            replaceSet(VoteTypeRepo.DataList, voteTypes);

            initRelationships();
            // The search indexes are rebuilt from the fresh Post and Comment lists, because
            // replaceSet raises no EntityUpdated event for the bulk load.
            new PostLuceneSearcher().WriteIndex(PostRepo.DataList, true);
            new CommentLuceneSearcher().WriteIndex(CommentRepo.DataList, true);
        }

        public override void SaveDatabase(string dataPath)
        {
            // the parent references are dropped while writing, so that each file holds its own set only
            resetRelationships();
            // The finally block puts the navigation back whether or not a file write fails, so the
            // in-memory graph stays usable after an I/O error. Files already written by then
            // remain on disk.
            try
            {
                saveSet(dataPath, EntitySetType.Badge, BadgeRepo.DataList);
                saveSet(dataPath, EntitySetType.Comment, CommentRepo.DataList);
                saveSet(dataPath, EntitySetType.PostHistory, PostHistoryRepo.DataList);
                saveSet(dataPath, EntitySetType.PostHistoryType, PostHistoryTypeRepo.DataList);
                saveSet(dataPath, EntitySetType.Post, PostRepo.DataList);
                saveSet(dataPath, EntitySetType.PostTag, PostTagRepo.DataList);
                saveSet(dataPath, EntitySetType.PostType, PostTypeRepo.DataList);
                saveSet(dataPath, EntitySetType.Tag, TagRepo.DataList);
                saveSet(dataPath, EntitySetType.User, UserRepo.DataList);
                saveSet(dataPath, EntitySetType.Vote, VoteRepo.DataList);
                saveSet(dataPath, EntitySetType.VoteType, VoteTypeRepo.DataList);
            }
            finally
            {
                initRelationships();
            }
        }

        private static void resetRelationships()
        {
            BadgeRepo.ResetRelationship();
            CommentRepo.ResetRelationship();
            PostHistoryRepo.ResetRelationship();
            PostHistoryTypeRepo.ResetRelationship();
            PostRepo.ResetRelationship();
            PostTagRepo.ResetRelationship();
            PostTypeRepo.ResetRelationship();
            TagRepo.ResetRelationship();
            UserRepo.ResetRelationship();
            VoteRepo.ResetRelationship();
            VoteTypeRepo.ResetRelationship();
        }

        private static void initRelationships()
        {
            BadgeRepo.InitRelationship();
            CommentRepo.InitRelationship();
            PostHistoryRepo.InitRelationship();
            PostHistoryTypeRepo.InitRelationship();
            PostRepo.InitRelationship();
            PostTagRepo.InitRelationship();
            PostTypeRepo.InitRelationship();
            TagRepo.InitRelationship();
            UserRepo.InitRelationship();
            VoteRepo.InitRelationship();
            VoteTypeRepo.InitRelationship();
        }

        /// <summary>
        /// Example: dataPath "data" with EntitySetType.Badge gives Path.Combine("data",
        /// "Badge.json"), that is data/Badge.json with the platform's separator.
        /// </summary>
        private static string setFile(string dataPath, EntitySetType setType)
        {
            return Path.Combine(dataPath, setType.ToString() + ".json");
        }

        /// <summary>
        /// Deserializes the file as a JSON array into List&lt;T&gt;. The using block closes the
        /// stream even when ReadObject throws.
        /// </summary>
        private static List<T> loadSet<T>(string dataPath, EntitySetType setType)
        {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(List<T>));
            using (FileStream stream = new FileStream(setFile(dataPath, setType), FileMode.Open, FileAccess.Read))
            {
                return serializer.ReadObject(stream) as List<T>;
            }
        }

        /// <summary>
        /// FileMode.Create truncates an existing file or creates a new one, so each save fully
        /// replaces the previous file for that set.
        /// </summary>
        private static void saveSet<T>(string dataPath, EntitySetType setType, List<T> list)
        {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(List<T>));
            using (FileStream stream = new FileStream(setFile(dataPath, setType), FileMode.Create, FileAccess.Write))
            {
                serializer.WriteObject(stream, list);
            }
        }

        /// <summary>
        /// If loaded is null, AddRange throws ArgumentNullException after Clear has already emptied
        /// this list, and the sets replaced before it in LoadDatabase stay replaced.
        /// </summary>
        private static void replaceSet<T>(List<T> dataList, List<T> loaded)
        {
            dataList.Clear();
            dataList.AddRange(loaded);
        }
        #endregion
    }
}
