/*
 * Keeps User entities in a static in-memory list and implements the repository operations over it:
 * add-or-update keyed on the CreationDate and DisplayName pair, lookup by Id or by that pair,
 * filtered queries, counts and page blocks. The query, lookup, write and paging methods take one
 * static lock before touching the list. Each user's child collections are built as queries over
 * the static lists of the Badge, Comment, PostHistory, Post and Vote repositories. RepoAddOrUpdate
 * normalizes dates, inserts or matches the row, rebinds child queries, then saves and clears any
 * pending child arrays through the child repositories. RepoLoadEntityGraphRecurs does the reverse,
 * filling those pending arrays with the user's children and recursing into each child's
 * repository.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using GarreLix.RDB.Data.StackExchange;

namespace GarreLix.RDB.Data.StackExchange.Memory
{
    /// <summary>
    /// Defines the Repo for User entity.
    /// 
    /// The auto-generated repository class is NOT USER-EDITABLE.
    /// </summary>	
    public class UserRepo : UserRepoBase
    {
        #region Static

        /// <summary>
        /// Single lock shared by every UserRepo instance, because the list it guards is static; the
        /// lookup, query, count, write and paging methods all take it before reading or changing
        /// DataList.
        /// </summary>
        static object SyncRoot = new object();

        /// <summary>
        /// Backing store for all users; it stays null until DataList is first read, and
        /// InitRelationship and ResetRelationship do nothing while it is still null.
        /// </summary>
        internal static List<User> _dataList = null;
        internal static List<User> DataList
        {
            get
            {
                // Created on first access, so callers going through the property never see null.
                return _dataList ?? (_dataList = new List<User>());
            }
        }

        /// <summary>
        /// Next Id to hand to a new row; it starts at 1 and only grows, in _repoAddOrUpdate on each
        /// insert and in InitRelationship, which raises it past the largest Id already loaded.
        /// </summary>
        internal static int __maxIdId = 1;

        /// <summary>
        /// Unit Test Helper for fix foreign key complaints.
        /// </summary>
        internal static void InitRelationship()
        {
            if (_dataList != null)
            {
                foreach (var d in _dataList.Select(d => d))
                {
                    // Copied into a loop-local variable so each lambda below compares against this
                    // row's Id rather than a shared value.
                    int e_Id = d.Id;

                    // These are deferred LINQ queries over the child repositories' static lists,
                    // so they run only when enumerated and reflect children added or removed after
                    // this call.
                    d.BadgeEnum = BadgeRepo.DataList.Where(d1 => d1.UserId == e_Id);
                    d.CommentEnum = CommentRepo.DataList.Where(d1 => d1.UserId == e_Id);
                    d.PostHistoryEnum = PostHistoryRepo.DataList.Where(d1 => d1.UserId == e_Id);
                    d.Post_OwnerUserIdEnum = PostRepo.DataList.Where(d1 => d1.OwnerUserId == e_Id);
                    d.Post_LastEditorUserIdEnum = PostRepo.DataList.Where(d1 => d1.LastEditorUserId == e_Id);
                    d.VoteEnum = VoteRepo.DataList.Where(d1 => d1.UserId == e_Id);
                    // Reset to null, as _repoAddOrUpdate also does after each save.
                    d.DistinctString = null;

                    // Keeps the Id counter ahead of loaded rows: with stored Ids 3 and 7 and the
                    // counter at 1, it ends at 8, so the next insert gets 8. A counter already
                    // above every Id is left as it is.
                    if (d.Id >= __maxIdId)
                    {
                        __maxIdId = d.Id + 1;
                    }
                }
            }
        }

        /// <summary>
        /// Unit Test Helper for fix foreign key complaints.
        /// </summary>
        internal static void ResetRelationship()
        {
            if (_dataList != null)
            {
                foreach (var d in _dataList.Select(d => d))
                {
                }
            }
        }

        #endregion



        /// <summary>
        /// override this method for providing your own join string based on configured memberName.
        /// see MEMBER_ constant strings and
        /// see ObjName_ global configuration constant strings.
        /// </summary>		
        public override string NextJoin(string membname, string psetid)
        {
            // No join text is supplied for any member name in the in-memory store.
            return null;
        }

        /// <summary>
        /// Assert if repo does exist.
        /// </summary>		
        public override bool RepoDoesExist(CallContext cntx)
        {
            // The list is created on demand, so the repository is always reported as present.
            return true;
        }

        /// <summary>
        /// Add-or-Update Entity by reading id value from object and finding the persistence row.
        /// 
        /// See RepositoryUpdateSemantics enum for available modes. 
        /// </summary>
        public override UserUpdateResult RepoAddOrUpdate(CallContext cntx, User entity)
        {
            UserUpdateResult updret;

            // The whole save, including the child saves it triggers, runs while this lock is held,
            // so two user saves cannot interleave their Id assignment or list edits.
            lock (SyncRoot)
            {
                updret = _repoAddOrUpdate(cntx, entity);
            }

            return updret;
        }

        /// <summary>
        /// Brings CreationDate and LastAccessDate to UTC and truncates them to whole milliseconds,
        /// so the values compared by the natural-key match are stored in one canonical form.
        /// </summary>
        public static void NormalizeDateTime(User entity)
        {
            DateTime dt;

            
            dt = entity.CreationDate;
            // Utc values are used as they are; Local and Unspecified values go through
            // ToUniversalTime, which in .NET treats Unspecified as local time.
            if (dt.Kind != DateTimeKind.Utc)
            {
                dt = dt.ToUniversalTime();
            }

            // Formatting to millisecond text drops the sub-millisecond ticks: a time whose seconds
            // read 30.1234567 comes back as 30.123.
            var canon = dt.ToString("yyyy-MM-dd HH:mm:ss.fff",
                System.Globalization.CultureInfo.InvariantCulture);
            // Appending +00:00 makes Parse read the text as UTC; Parse returns a local time for
            // text with an offset, so ToUniversalTime turns it back into the same instant with
            // Kind Utc.
            entity.CreationDate= DateTime.Parse(canon + "+00:00").ToUniversalTime();
            
            


            
            // LastAccessDate is nullable; a null value is left unchanged, and any other value gets
            // the same treatment as CreationDate.
            if (entity.LastAccessDate != null)
            {
                dt = entity.LastAccessDate.Value;
                if (dt.Kind != DateTimeKind.Utc)
                {
                    dt = dt.ToUniversalTime();
                }

                var canon4 = dt.ToString("yyyy-MM-dd HH:mm:ss.fff",
                    System.Globalization.CultureInfo.InvariantCulture);
                entity.LastAccessDate= DateTime.Parse(canon4 + "+00:00").ToUniversalTime();
                
            }
            
            
            
        }
        /// <summary>
        /// Does the save under the caller's lock. The order is: normalize values, find a stored row
        /// with the same CreationDate and DisplayName, insert or bind to it, point the entity's
        /// child properties at the child lists, then save and clear each pending child array.
        /// Unless an exception is thrown, UpdatedItem holds the passed entity, even when it was not
        /// stored.
        /// </summary>
        private UserUpdateResult _repoAddOrUpdate(CallContext cntx, User entity)
        {
            UserUpdateResult ret = new UserUpdateResult();

            ret.UpdatedItem = entity;

            #region //_____ val normalization 
            
                // Normalization must run before the lookup below, because the match compares
                // CreationDate exactly and stored rows went through the same normalization.
                NormalizeDateTime(entity);
                entity.NormalizeValues();

            #endregion

            // The natural key is the CreationDate and DisplayName pair. SingleOrDefault returns
            // null when no row has that pair and throws InvalidOperationException if two stored
            // rows share it.
            var curobj = DataList.Where(d=>
                    d.CreationDate == entity.CreationDate 
                 && d.DisplayName == entity.DisplayName
                ).SingleOrDefault();

            // doUpdate stays false in this method, so a matched row always takes the branch below,
            // which ends by rebinding the Id or marking the result Locked and leaves the stored
            // row as it is.
            bool doUpdate = false;
            if (curobj == null)
            {
                int tempid;
                tempid = entity.Id;

                // A new row takes the next counter value whatever Id the caller set: with the
                // counter at 5 the entity gets 5 and the counter moves to 6.
                entity.Id = __maxIdId++; 
                // Renewed_Id is flagged only for an entity that claims to be persisted yet arrived
                // with a different Id, so the caller can see that its key changed.
                if (entity.IsPersisted && tempid != entity.Id)
                {
                    ret.OpStatus |= UpdateOpStatusEnum.Renewed_Id; //id inconsistent, re-assigned new key
                }

                // The caller's instance itself is added to the list, so later changes made through
                // that reference show in the stored row.
                DataList.Add(entity);
                ret.OpStatus |= UpdateOpStatusEnum.Added;
                // Listeners hear of the insert with the status built so far, which can include
                // Renewed_Id as well as Added.
                RDBContext.OnEntityUpdated(EntitySetType.User, ret.OpStatus, entity);
            }
            else if (entity.IsPersisted 
                || cntx.OverrideExisting 
                || !doUpdate
                ) 
            {
                // Walks the list by index so that the matched slot could be overwritten in place.
                for (int i = 0; i < DataList.Count; ++i)
                {
                    // Same key test as the lookup above, used here to find the position of the
                    // matched row.
                    if (DataList[i].CreationDate == entity.CreationDate  && DataList[i].DisplayName == entity.DisplayName )
                    {       
                        // The stored row's Id wins: the entity takes it and the result is flagged
                        // Replaced_Key so the caller can rebind its reference.
                        if (entity.Id != curobj.Id)
                        {
                            entity.Id = curobj.Id;
                            ret.OpStatus |= UpdateOpStatusEnum.Replaced_Key ; //id inconsistent, to be rebound
                        }

                        // On a replace, AboutMe keeps its stored value unless the caller loaded
                        // it, the entity takes the slot, and the old row's child query fields are
                        // cleared.
                        if (doUpdate)
                        {
                            if (!entity.IsAboutMeLoaded)
                            {
                                entity.AboutMe = curobj.AboutMe;
                            }

                            DataList[i] = entity;

                            curobj.BadgeEnum = null;
                            curobj.CommentEnum = null;
                            curobj.PostHistoryEnum = null;
                            curobj.Post_OwnerUserIdEnum = null;
                            curobj.Post_LastEditorUserIdEnum = null;
                            curobj.VoteEnum = null;
                            ret.OpStatus |= UpdateOpStatusEnum.Updated;
                            RDBContext.OnEntityUpdated(EntitySetType.User, ret.OpStatus, entity);

                            break;
                        }
                        else
                        {
                            // When the key was rebound the result already says so, and Locked is
                            // not added.
                            if ((ret.OpStatus & UpdateOpStatusEnum.Replaced_Key) != 0)
                            {
                                break;
                            }

                            // Locked tells the caller that the existing row was kept as stored.
                            ret.OpStatus |= UpdateOpStatusEnum.Locked;
                            break;
                        }
                    }
                }
            }
            else if (cntx.IgnoreInvalideItems)
            {
                //for now, just ignore and mark item
                ret.OpStatus |= UpdateOpStatusEnum.Disabled;
            }
            else
            {
                // This branch is reached only when a match exists, the entity is not persisted,
                // overriding is off, and invalid items are not to be ignored.
                throw new Exception("Overwriting existing entity is not allowed");
            }

            // Every path that does not throw continues here, including the Disabled one: the child
            // properties become deferred queries keyed on the final Id, and the state flags are
            // reset.
            int entity_Id = entity.Id;

            // The lambdas capture the local entity_Id, so these queries stay bound to the Id as it
            // stands now even if entity.Id is changed later.
            entity.BadgeEnum = BadgeRepo.DataList.Where(d => d.UserId == entity_Id);
            entity.CommentEnum = CommentRepo.DataList.Where(d => d.UserId == entity_Id);
            entity.PostHistoryEnum = PostHistoryRepo.DataList.Where(d => d.UserId == entity_Id);
            entity.Post_OwnerUserIdEnum = PostRepo.DataList.Where(d => d.OwnerUserId == entity_Id);
            entity.Post_LastEditorUserIdEnum = PostRepo.DataList.Where(d => d.LastEditorUserId == entity_Id);
            entity.VoteEnum = VoteRepo.DataList.Where(d => d.UserId == entity_Id);
            // Marks the instance as saved and unchanged; IsPersisted is the flag the Renewed_Id
            // and branch checks above read on a later call.
            entity.IsPersisted = true;
            entity.IsEntityChanged = false;
            entity.DistinctString = null;

            // Pending badges are saved through a new BadgeRepo. The loop runs once per original
            // item while chindex walks a shrinking list: a success is removed at chindex, a
            // failure stays and chindex moves past it. Example: with badges A, B and C where only
            // B fails, A is removed, B is skipped, C is removed, and chitems ends as just B.
            if (entity.ChangedBadges != null)
            {
                int chindex = 0;
                var chitems = new List<Badge>(entity.ChangedBadges);
                var chrepo = RDBContext.CreateBadgeRepo();
                for (int i = 0; i < entity.ChangedBadges.Length; ++i)
                {
                    var chitem = chitems[chindex];
                    chitem.UserId = entity.Id; //required to mate children with parent
                    BadgeUpdateResult br = chrepo.RepoAddOrUpdate(cntx, chitem);
                    // A child counts as saved when its repository returns an updated item and no
                    // conflict item; anything else keeps it in the pending list.
                    if (br.ConflictItem == null && br.UpdatedItem != null)
                    {
                        chitems.RemoveAt(chindex);
                    }
                    else
                    {
                        chindex++;
                    }
                }

                entity.ChangedBadges = chitems.ToArray();
            }

            // The leftover array is dropped right after being stored, so the entity never leaves
            // this method with a non-null ChangedBadges.
            if (entity.ChangedBadges != null)
            {
                entity.ChangedBadges = null;
            }

            // Same save-and-drain pattern for comments, through a new CommentRepo with each
            // comment's UserId set to this user.
            if (entity.ChangedComments != null)
            {
                int chindex = 0;
                var chitems = new List<Comment>(entity.ChangedComments);
                var chrepo = RDBContext.CreateCommentRepo();
                for (int i = 0; i < entity.ChangedComments.Length; ++i)
                {
                    var chitem = chitems[chindex];
                    chitem.UserId = entity.Id; //required to mate children with parent
                    CommentUpdateResult br = chrepo.RepoAddOrUpdate(cntx, chitem);
                    if (br.ConflictItem == null && br.UpdatedItem != null)
                    {
                        chitems.RemoveAt(chindex);
                    }
                    else
                    {
                        chindex++;
                    }
                }

                entity.ChangedComments = chitems.ToArray();
            }

            if (entity.ChangedComments != null)
            {
                entity.ChangedComments = null;
            }

            // Same pattern for post histories, through a new PostHistoryRepo keyed on UserId.
            if (entity.ChangedPostHistorys != null)
            {
                int chindex = 0;
                var chitems = new List<PostHistory>(entity.ChangedPostHistorys);
                var chrepo = RDBContext.CreatePostHistoryRepo();
                for (int i = 0; i < entity.ChangedPostHistorys.Length; ++i)
                {
                    var chitem = chitems[chindex];
                    chitem.UserId = entity.Id; //required to mate children with parent
                    PostHistoryUpdateResult br = chrepo.RepoAddOrUpdate(cntx, chitem);
                    if (br.ConflictItem == null && br.UpdatedItem != null)
                    {
                        chitems.RemoveAt(chindex);
                    }
                    else
                    {
                        chindex++;
                    }
                }

                entity.ChangedPostHistorys = chitems.ToArray();
            }

            if (entity.ChangedPostHistorys != null)
            {
                entity.ChangedPostHistorys = null;
            }

            // Posts owned by this user are saved with OwnerUserId set; posts last edited by the
            // user follow in the next block with LastEditorUserId set instead.
            if (entity.ChangedPost_OwnerUserIds != null)
            {
                int chindex = 0;
                var chitems = new List<Post>(entity.ChangedPost_OwnerUserIds);
                var chrepo = RDBContext.CreatePostRepo();
                for (int i = 0; i < entity.ChangedPost_OwnerUserIds.Length; ++i)
                {
                    var chitem = chitems[chindex];
                    chitem.OwnerUserId = entity.Id; //required to mate children with parent
                    PostUpdateResult br = chrepo.RepoAddOrUpdate(cntx, chitem);
                    if (br.ConflictItem == null && br.UpdatedItem != null)
                    {
                        chitems.RemoveAt(chindex);
                    }
                    else
                    {
                        chindex++;
                    }
                }

                entity.ChangedPost_OwnerUserIds = chitems.ToArray();
            }

            if (entity.ChangedPost_OwnerUserIds != null)
            {
                entity.ChangedPost_OwnerUserIds = null;
            }

            // A post object present in both pending arrays is saved twice, once for each foreign
            // key.
            if (entity.ChangedPost_LastEditorUserIds != null)
            {
                int chindex = 0;
                var chitems = new List<Post>(entity.ChangedPost_LastEditorUserIds);
                var chrepo = RDBContext.CreatePostRepo();
                for (int i = 0; i < entity.ChangedPost_LastEditorUserIds.Length; ++i)
                {
                    var chitem = chitems[chindex];
                    chitem.LastEditorUserId = entity.Id; //required to mate children with parent
                    PostUpdateResult br = chrepo.RepoAddOrUpdate(cntx, chitem);
                    if (br.ConflictItem == null && br.UpdatedItem != null)
                    {
                        chitems.RemoveAt(chindex);
                    }
                    else
                    {
                        chindex++;
                    }
                }

                entity.ChangedPost_LastEditorUserIds = chitems.ToArray();
            }

            if (entity.ChangedPost_LastEditorUserIds != null)
            {
                entity.ChangedPost_LastEditorUserIds = null;
            }

            // Same pattern for votes, through a new VoteRepo keyed on UserId.
            if (entity.ChangedVotes != null)
            {
                int chindex = 0;
                var chitems = new List<Vote>(entity.ChangedVotes);
                var chrepo = RDBContext.CreateVoteRepo();
                for (int i = 0; i < entity.ChangedVotes.Length; ++i)
                {
                    var chitem = chitems[chindex];
                    chitem.UserId = entity.Id; //required to mate children with parent
                    VoteUpdateResult br = chrepo.RepoAddOrUpdate(cntx, chitem);
                    if (br.ConflictItem == null && br.UpdatedItem != null)
                    {
                        chitems.RemoveAt(chindex);
                    }
                    else
                    {
                        chindex++;
                    }
                }

                entity.ChangedVotes = chitems.ToArray();
            }

            if (entity.ChangedVotes != null)
            {
                entity.ChangedVotes = null;
            }
            
            // OpStatus reports only the user's own outcome; the results of the child saves are not
            // merged into it.
            return ret;
        }

        

        

        /// <summary>
        /// Lookup UserEntity by Natural Key
        /// </summary> 
        public override User RepoLookupByKey(CallContext cntx, int _Id)
        {
            User ret;
            lock (SyncRoot)
            {
                // Scans by primary key under the lock and passes the match through ShallowCopy;
                // null comes back when no row has that Id, and SingleOrDefault throws if two rows
                // share one.
                ret = DataList.Where(d => d.Id == _Id)
                    .Select(d => d.ShallowCopy())
                    .SingleOrDefault();
            }

            return ret;
        }

        /// <summary>
        /// Builds a user with its AboutMe text and dependent children filled in, returning null
        /// when the Id is unknown; excludedSets and futherDrillSets are passed on to the recursive
        /// loaders.
        /// </summary>
        public override User RepoLoadEntityGraphRecurs(CallContext cntx, int _Id, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
        {
            User ret = RepoLookupByKey(cntx, _Id);
            if (ret == null)
            {
                return null;
            }

            // AboutMe is read again from the stored row by Id and then flagged as loaded.
            ret.AboutMe = RepoLoadEntityAboutMe(cntx, _Id).Item1;
            ret.IsAboutMeLoaded = true;

            // Depend-ons run before dependents; RepoLoadDependOnsRecurs has an empty body for
            // users, so only the dependents call fills anything in.
            RepoLoadDependOnsRecurs(cntx, ret, excludedSets, futherDrillSets);
            RepoLoadDependentsRecurs(cntx, ret, excludedSets, futherDrillSets);

            return ret;
        }







        /// <summary>
        /// List UserEntity rows by Natural Key's Non-Unique part.
        /// </summary>		
        public override List<User> RepoLookupByNature (CallContext cntx
            , DateTime _CreationDate
            , string _DisplayName)
        {
            List<User> ret;
            lock (SyncRoot)
            {
                // DateTime equality compares ticks, so a query value not normalized to whole UTC
                // milliseconds can miss rows that RepoAddOrUpdate stored in normalized form.
                ret = DataList.Where(d => 
                        d.CreationDate == _CreationDate
                     && d.DisplayName == _DisplayName
                    )
                    .Select(d => d.ShallowCopy())
                    .ToList();
            }

            return ret;
        }  
        
        
        
        
        /// <summary>
        /// Client must call the SetLoaded .AboutMe Property to set the state.
        /// </summary> 
        public override System.Tuple<string, bool> RepoLoadEntityAboutMe(CallContext cntx, int _Id)
        {        
            User item;

            lock (SyncRoot)
            {
                // Reads the stored row directly rather than a copy, so the text returned is the
                // current stored value.
                item = DataList.Where(d => 
                    
                           d.Id == _Id
                        
                        ).SingleOrDefault();
            }

            System.Tuple<string, bool> ret;
            // Item2 tells whether the Id was found: (AboutMe, true) for a match and (null, false)
            // otherwise, so a stored null AboutMe can be told apart from a missing row.
            ret = item == null ? new System.Tuple<string, bool>(null, false) : new System.Tuple<string, bool>(item.AboutMe, true);

            return ret;
        }
        
        
        
        
        /// <summary>
        /// Load the Entity with depend-on children set into .ChildName property.
        /// </summary> 
        public void RepoLoadDependOnsRecurs(CallContext cntx, User entity
            , EntitySetType[] excludedSets
            , EntitySetRelation[] futherDrillSets
            )
        {
        }
        

        /// <summary>
        /// Query BadgeRepo Entity on UserId 
        /// </summary> 
        public override IEnumerable<Badge> RepoQueryLowerBadges(CallContext cntx, User entity
                    , SortToken queryptr
            )        
        {
            // Results are the stored Badge instances; RepoQueryAllLowerBadges is the variant that
            // passes each through ShallowCopy.
            return this._QueryLowerBadges(cntx, entity, queryptr, false);
        }

        private IEnumerable<Badge> _QueryLowerBadges(CallContext cntx, User entity
                    , SortToken queryptr
                    , bool shallowCopy
            )
        {
            bool flag;
            // The lock covers only the building of the query. The returned sequence is lazy, so
            // the child list is read when the caller enumerates it, after the lock has been
            // released.
            lock (SyncRoot)
            {
                if (queryptr == null)
                {
                    // Without a SortToken, every badge whose UserId equals entity.Id is returned
                    // in list order.
                    return BadgeRepo.DataList.Where (d => d.UserId == entity.Id).Select (d=> shallowCopy ? d.ShallowCopy() : d);
                }
                else 
                {
                    var source = BadgeRepo.DataList.Where(d => d.UserId == entity.Id);

                    // queryptr.Provider has to be a BadgeRepoBase.QueryProvider; it receives the
                    // per-user subset as Source before GenQuery builds the final query from it.
                    var qp = queryptr.Provider as BadgeRepoBase.QueryProvider;

                    qp.Source = source;

                    // GenQuery gets null where the paging methods pass prevlast; a false flag
                    // means the query could not be built and is reported as a syntax error.
                    source = qp.GenQuery (cntx, null, out flag);
                    if (flag)
                    {
                        return source.Select (d=> shallowCopy ? d.ShallowCopy() : d);
                    }

                    throw new Exception("syntax error");
                }
            }
        }
        
        
        /// <summary>
        /// Query all BadgeRepo Entities on UserId 
        /// </summary> 
        public override IEnumerable<Badge> RepoQueryAllLowerBadges(CallContext cntx, User entity
                    , SortToken queryptr
            )        
        {
            // Same query as RepoQueryLowerBadges, but each result goes through ShallowCopy.
            return this._QueryLowerBadges(cntx, entity, queryptr, true);
        }
        
        /// <summary>
        /// Query CommentRepo Entity on UserId 
        /// </summary> 
        public override IEnumerable<Comment> RepoQueryLowerComments(CallContext cntx, User entity
                    , SortToken queryptr
            )        
        {
            return this._QueryLowerComments(cntx, entity, queryptr, false);
        }

        /// <summary>
        /// Same structure as _QueryLowerBadges, over CommentRepo.DataList filtered on UserId.
        /// </summary>
        private IEnumerable<Comment> _QueryLowerComments(CallContext cntx, User entity
                    , SortToken queryptr
                    , bool shallowCopy
            )
        {
            bool flag;
            lock (SyncRoot)
            {
                if (queryptr == null)
                {
                    return CommentRepo.DataList.Where (d => d.UserId == entity.Id).Select (d=> shallowCopy ? d.ShallowCopy() : d);
                }
                else 
                {
                    var source = CommentRepo.DataList.Where(d => d.UserId == entity.Id);

                    var qp = queryptr.Provider as CommentRepoBase.QueryProvider;

                    qp.Source = source;

                    source = qp.GenQuery (cntx, null, out flag);
                    if (flag)
                    {
                        return source.Select (d=> shallowCopy ? d.ShallowCopy() : d);
                    }

                    throw new Exception("syntax error");
                }
            }
        }
        
        
        /// <summary>
        /// Query all CommentRepo Entities on UserId 
        /// </summary> 
        public override IEnumerable<Comment> RepoQueryAllLowerComments(CallContext cntx, User entity
                    , SortToken queryptr
            )        
        {
            return this._QueryLowerComments(cntx, entity, queryptr, true);
        }
        
        /// <summary>
        /// Query PostHistoryRepo Entity on UserId 
        /// </summary> 
        public override IEnumerable<PostHistory> RepoQueryLowerPostHistorys(CallContext cntx, User entity
                    , SortToken queryptr
            )        
        {
            return this._QueryLowerPostHistorys(cntx, entity, queryptr, false);
        }

        /// <summary>
        /// Same structure as _QueryLowerBadges, over PostHistoryRepo.DataList filtered on UserId.
        /// </summary>
        private IEnumerable<PostHistory> _QueryLowerPostHistorys(CallContext cntx, User entity
                    , SortToken queryptr
                    , bool shallowCopy
            )
        {
            bool flag;
            lock (SyncRoot)
            {
                if (queryptr == null)
                {
                    return PostHistoryRepo.DataList.Where (d => d.UserId == entity.Id).Select (d=> shallowCopy ? d.ShallowCopy() : d);
                }
                else 
                {
                    var source = PostHistoryRepo.DataList.Where(d => d.UserId == entity.Id);

                    var qp = queryptr.Provider as PostHistoryRepoBase.QueryProvider;

                    qp.Source = source;

                    source = qp.GenQuery (cntx, null, out flag);
                    if (flag)
                    {
                        return source.Select (d=> shallowCopy ? d.ShallowCopy() : d);
                    }

                    throw new Exception("syntax error");
                }
            }
        }
        
        
        /// <summary>
        /// Query all PostHistoryRepo Entities on UserId 
        /// </summary> 
        public override IEnumerable<PostHistory> RepoQueryAllLowerPostHistorys(CallContext cntx, User entity
                    , SortToken queryptr
            )        
        {
            return this._QueryLowerPostHistorys(cntx, entity, queryptr, true);
        }
        
        /// <summary>
        /// Query PostRepo Entity on OwnerUserId 
        /// </summary> 
        public override IEnumerable<Post> RepoQueryLowerPost_OwnerUserIds(CallContext cntx, User entity
                    , SortToken queryptr
            )        
        {
            return this._QueryLowerPost_OwnerUserIds(cntx, entity, queryptr, false);
        }

        /// <summary>
        /// Same structure, over PostRepo.DataList filtered on OwnerUserId.
        /// </summary>
        private IEnumerable<Post> _QueryLowerPost_OwnerUserIds(CallContext cntx, User entity
                    , SortToken queryptr
                    , bool shallowCopy
            )
        {
            bool flag;
            lock (SyncRoot)
            {
                if (queryptr == null)
                {
                    return PostRepo.DataList.Where (d => d.OwnerUserId == entity.Id).Select (d=> shallowCopy ? d.ShallowCopy() : d);
                }
                else 
                {
                    var source = PostRepo.DataList.Where(d => d.OwnerUserId == entity.Id);

                    var qp = queryptr.Provider as PostRepoBase.QueryProvider;

                    qp.Source = source;

                    source = qp.GenQuery (cntx, null, out flag);
                    if (flag)
                    {
                        return source.Select (d=> shallowCopy ? d.ShallowCopy() : d);
                    }

                    throw new Exception("syntax error");
                }
            }
        }
        
        
        /// <summary>
        /// Query all PostRepo Entities on OwnerUserId 
        /// </summary> 
        public override IEnumerable<Post> RepoQueryAllLowerPost_OwnerUserIds(CallContext cntx, User entity
                    , SortToken queryptr
            )        
        {
            return this._QueryLowerPost_OwnerUserIds(cntx, entity, queryptr, true);
        }
        
        /// <summary>
        /// Query PostRepo Entity on LastEditorUserId 
        /// </summary> 
        public override IEnumerable<Post> RepoQueryLowerPost_LastEditorUserIds(CallContext cntx, User entity
                    , SortToken queryptr
            )        
        {
            return this._QueryLowerPost_LastEditorUserIds(cntx, entity, queryptr, false);
        }

        /// <summary>
        /// Same structure, over PostRepo.DataList filtered on LastEditorUserId, so a post the user
        /// both owns and last edited is returned here and by the owner query.
        /// </summary>
        private IEnumerable<Post> _QueryLowerPost_LastEditorUserIds(CallContext cntx, User entity
                    , SortToken queryptr
                    , bool shallowCopy
            )
        {
            bool flag;
            lock (SyncRoot)
            {
                if (queryptr == null)
                {
                    return PostRepo.DataList.Where (d => d.LastEditorUserId == entity.Id).Select (d=> shallowCopy ? d.ShallowCopy() : d);
                }
                else 
                {
                    var source = PostRepo.DataList.Where(d => d.LastEditorUserId == entity.Id);

                    var qp = queryptr.Provider as PostRepoBase.QueryProvider;

                    qp.Source = source;

                    source = qp.GenQuery (cntx, null, out flag);
                    if (flag)
                    {
                        return source.Select (d=> shallowCopy ? d.ShallowCopy() : d);
                    }

                    throw new Exception("syntax error");
                }
            }
        }
        
        
        /// <summary>
        /// Query all PostRepo Entities on LastEditorUserId 
        /// </summary> 
        public override IEnumerable<Post> RepoQueryAllLowerPost_LastEditorUserIds(CallContext cntx, User entity
                    , SortToken queryptr
            )        
        {
            return this._QueryLowerPost_LastEditorUserIds(cntx, entity, queryptr, true);
        }
        
        /// <summary>
        /// Query VoteRepo Entity on UserId 
        /// </summary> 
        public override IEnumerable<Vote> RepoQueryLowerVotes(CallContext cntx, User entity
                    , SortToken queryptr
            )        
        {
            return this._QueryLowerVotes(cntx, entity, queryptr, false);
        }

        /// <summary>
        /// Same structure, over VoteRepo.DataList filtered on UserId.
        /// </summary>
        private IEnumerable<Vote> _QueryLowerVotes(CallContext cntx, User entity
                    , SortToken queryptr
                    , bool shallowCopy
            )
        {
            bool flag;
            lock (SyncRoot)
            {
                if (queryptr == null)
                {
                    return VoteRepo.DataList.Where (d => d.UserId == entity.Id).Select (d=> shallowCopy ? d.ShallowCopy() : d);
                }
                else 
                {
                    var source = VoteRepo.DataList.Where(d => d.UserId == entity.Id);

                    var qp = queryptr.Provider as VoteRepoBase.QueryProvider;

                    qp.Source = source;

                    source = qp.GenQuery (cntx, null, out flag);
                    if (flag)
                    {
                        return source.Select (d=> shallowCopy ? d.ShallowCopy() : d);
                    }

                    throw new Exception("syntax error");
                }
            }
        }
        
        
        /// <summary>
        /// Query all VoteRepo Entities on UserId 
        /// </summary> 
        public override IEnumerable<Vote> RepoQueryAllLowerVotes(CallContext cntx, User entity
                    , SortToken queryptr
            )        
        {
            return this._QueryLowerVotes(cntx, entity, queryptr, true);
        }
        
        
        
        /// <summary>
        /// Load the Entity with depended children set into .ChildName property.
        /// </summary> 
        public void RepoLoadDependentsRecurs(CallContext cntx, User entity
                    , EntitySetType[] excludedSets
                    , EntitySetRelation[] futherDrillSets
                    )
        {

            #region Badges
            // Each child set is loaded unless its EntitySetType is listed in excludedSets; a null
            // excludedSets loads all of them.
            if (excludedSets == null || !excludedSets.Contains(EntitySetType.Badge))
            {
                Badge[] lowerItemEnum;
                // The All variant is used, so the badges placed into ChangedBadges come from
                // ShallowCopy rather than being read straight from the list.
                lowerItemEnum = RepoQueryAllLowerBadges(cntx, entity, queryptr: null).ToArray();

                Badge lowerItemEnumItem;
                // One child repository instance serves every badge in the loop.
                var lowerItemEnumItemRepo = new Memory.BadgeRepo();

                for (int des = 0; des < lowerItemEnum.Length; ++des)
                {
                    lowerItemEnumItem = lowerItemEnum[des];
                    // User is added only to the exclusion list passed to the child's depend-ons,
                    // so loading a badge's parents does not walk back into users; the child's own
                    // dependents get the caller's excludedSets unchanged. A fresh list per child
                    // keeps additions from piling up.
                    var relEntitySetExcluded = excludedSets == null ? new List<EntitySetType>() : new List<EntitySetType>(excludedSets);
                    relEntitySetExcluded.Add(EntitySetType.User);
                    lowerItemEnumItemRepo.RepoLoadDependOnsRecurs(cntx, lowerItemEnumItem
                        , relEntitySetExcluded.ToArray()
                        , futherDrillSets
                        );
                
                    lowerItemEnumItemRepo.RepoLoadDependentsRecurs(cntx, lowerItemEnumItem
                        , excludedSets
                        , futherDrillSets
                        );
                }
                // Filling ChangedBadges means a later RepoAddOrUpdate of this entity sends these
                // badges back through BadgeRepo.
                entity.ChangedBadges = lowerItemEnum;
            }
            #endregion

            #region Comments
            if (excludedSets == null || !excludedSets.Contains(EntitySetType.Comment))
            {
                Comment[] lowerItemEnum;
                lowerItemEnum = RepoQueryAllLowerComments(cntx, entity, queryptr: null).ToArray();
            
                Comment lowerItemEnumItem;
                var lowerItemEnumItemRepo = new Memory.CommentRepo();
                for (int des = 0; des < lowerItemEnum.Length; ++des)
                {
                    lowerItemEnumItem = lowerItemEnum[des];
                    // A comment's Text is fetched separately by Id and flagged as loaded before
                    // the recursion.
                    lowerItemEnumItem.Text = lowerItemEnumItemRepo.RepoLoadEntityText(cntx, lowerItemEnumItem.Id).Item1;
                    lowerItemEnumItem.IsTextLoaded = true;
                    var relEntitySetExcluded = excludedSets == null ? new List<EntitySetType>() : new List<EntitySetType>(excludedSets);
                    relEntitySetExcluded.Add(EntitySetType.User);
                    lowerItemEnumItemRepo.RepoLoadDependOnsRecurs(cntx, lowerItemEnumItem
                        , relEntitySetExcluded.ToArray()
                        , futherDrillSets
                        );
                
                    lowerItemEnumItemRepo.RepoLoadDependentsRecurs(cntx, lowerItemEnumItem
                        , excludedSets
                        , futherDrillSets
                        );
                }
                entity.ChangedComments = lowerItemEnum;
            }
            #endregion

            #region PostHistorys
            if (excludedSets == null || !excludedSets.Contains(EntitySetType.PostHistory))
            {
                PostHistory[] lowerItemEnum;
                lowerItemEnum = RepoQueryAllLowerPostHistorys(cntx, entity, queryptr: null).ToArray();

                PostHistory lowerItemEnumItem;
                var lowerItemEnumItemRepo = new Memory.PostHistoryRepo();

                for (int des = 0; des < lowerItemEnum.Length; ++des)
                {
                    lowerItemEnumItem = lowerItemEnum[des];
                    // Post histories get both their Comment and Text fields loaded this way before
                    // the recursion.
                    lowerItemEnumItem.Comment = lowerItemEnumItemRepo.RepoLoadEntityComment(cntx, lowerItemEnumItem.Id).Item1;
                    lowerItemEnumItem.IsCommentLoaded = true;
                    lowerItemEnumItem.Text = lowerItemEnumItemRepo.RepoLoadEntityText(cntx, lowerItemEnumItem.Id).Item1;
                    lowerItemEnumItem.IsTextLoaded = true;
                    var relEntitySetExcluded = excludedSets == null ? new List<EntitySetType>() : new List<EntitySetType>(excludedSets);
                    relEntitySetExcluded.Add(EntitySetType.User);
                    lowerItemEnumItemRepo.RepoLoadDependOnsRecurs(cntx, lowerItemEnumItem
                        , relEntitySetExcluded.ToArray()
                        , futherDrillSets
                        );
                
                    lowerItemEnumItemRepo.RepoLoadDependentsRecurs(cntx, lowerItemEnumItem
                        , excludedSets
                        , futherDrillSets
                        );
                }
                entity.ChangedPostHistorys = lowerItemEnum;
            }
            #endregion

            #region Post_OwnerUserIds
            // Both post relations test EntitySetType.Post, so excluding Post skips owned and
            // last-edited posts together.
            if (excludedSets == null || !excludedSets.Contains(EntitySetType.Post))
            {
                Post[] lowerItemEnum;
                lowerItemEnum = RepoQueryAllLowerPost_OwnerUserIds(cntx, entity, queryptr: null).ToArray();

                Post lowerItemEnumItem;
                var lowerItemEnumItemRepo = new Memory.PostRepo();

                for (int des = 0; des < lowerItemEnum.Length; ++des)
                {
                    lowerItemEnumItem = lowerItemEnum[des];
                    // Body is loaded per post; a post both owned and last edited by this user is
                    // loaded in this section and again in the next one.
                    lowerItemEnumItem.Body = lowerItemEnumItemRepo.RepoLoadEntityBody(cntx, lowerItemEnumItem.Id).Item1;
                    lowerItemEnumItem.IsBodyLoaded = true;
                    var relEntitySetExcluded = excludedSets == null ? new List<EntitySetType>() : new List<EntitySetType>(excludedSets);
                    relEntitySetExcluded.Add(EntitySetType.User);
                    lowerItemEnumItemRepo.RepoLoadDependOnsRecurs(cntx, lowerItemEnumItem
                        , relEntitySetExcluded.ToArray()
                        , futherDrillSets
                        );
                
                    lowerItemEnumItemRepo.RepoLoadDependentsRecurs(cntx, lowerItemEnumItem
                        , excludedSets
                        , futherDrillSets
                        );
                }
                entity.ChangedPost_OwnerUserIds = lowerItemEnum;
            }
            #endregion

            #region Post_LastEditorUserIds
            if (excludedSets == null || !excludedSets.Contains(EntitySetType.Post))
            {
                Post[] lowerItemEnum;
                lowerItemEnum = RepoQueryAllLowerPost_LastEditorUserIds(cntx, entity, queryptr: null).ToArray();

                Post lowerItemEnumItem;
                var lowerItemEnumItemRepo = new Memory.PostRepo();

                for (int des = 0; des < lowerItemEnum.Length; ++des)
                {
                    lowerItemEnumItem = lowerItemEnum[des];
                    lowerItemEnumItem.Body = lowerItemEnumItemRepo.RepoLoadEntityBody(cntx, lowerItemEnumItem.Id).Item1;
                    lowerItemEnumItem.IsBodyLoaded = true;
                    var relEntitySetExcluded = excludedSets == null ? new List<EntitySetType>() : new List<EntitySetType>(excludedSets);
                    relEntitySetExcluded.Add(EntitySetType.User);
                    lowerItemEnumItemRepo.RepoLoadDependOnsRecurs(cntx, lowerItemEnumItem
                        , relEntitySetExcluded.ToArray()
                        , futherDrillSets
                        );
                
                    lowerItemEnumItemRepo.RepoLoadDependentsRecurs(cntx, lowerItemEnumItem
                        , excludedSets
                        , futherDrillSets
                        );
                }
                entity.ChangedPost_LastEditorUserIds = lowerItemEnum;
            }
            #endregion

            #region Votes
            if (excludedSets == null || !excludedSets.Contains(EntitySetType.Vote))
            {
                Vote[] lowerItemEnum;
                // Votes get no extra text fields loaded, only the recursive depend-on and
                // dependent passes.
                lowerItemEnum = RepoQueryAllLowerVotes(cntx, entity, queryptr: null).ToArray();

                Vote lowerItemEnumItem;
                var lowerItemEnumItemRepo = new Memory.VoteRepo();

                for (int des = 0; des < lowerItemEnum.Length; ++des)
                {
                    lowerItemEnumItem = lowerItemEnum[des];
                    var relEntitySetExcluded = excludedSets == null ? new List<EntitySetType>() : new List<EntitySetType>(excludedSets);
                    relEntitySetExcluded.Add(EntitySetType.User);
                    lowerItemEnumItemRepo.RepoLoadDependOnsRecurs(cntx, lowerItemEnumItem
                        , relEntitySetExcluded.ToArray()
                        , futherDrillSets
                        );
                
                    lowerItemEnumItemRepo.RepoLoadDependentsRecurs(cntx, lowerItemEnumItem
                        , excludedSets
                        , futherDrillSets
                        );
                }
                entity.ChangedVotes = lowerItemEnum;
            }
            #endregion

            
        }


        /// <summary>
        /// Query the repository and return the count.
        /// </summary> 

        public override long RepoQueryItemCount(CallContext cntx, SortToken queryptr)
        {
            bool flag;

            long ret;
            lock (SyncRoot)        
            {
                // Select(d => d) gives source the type IEnumerable<User>, so it can be reassigned
                // with the query GenQuery returns.
                var source = DataList.Select (d=> d);

                if (queryptr == null)
                {
                    // Count enumerates at once, so the counting itself happens inside the lock.
                    ret = source.Count ();
                }
                else 
                {
                    // With a token, the count is of the rows produced by its QueryProvider from
                    // the full list; a failed build throws.
                    var qp = queryptr.Provider as UserRepoBase.QueryProvider;

                    qp.Source = source;
                    
                    source = qp.GenQuery (cntx, null, out flag);
                    if (flag)
                    {
                        return source.Count ();
                    }

                    throw new Exception ("syntax error");
                }
            }

            return ret;
        }

        /// <summary>
        /// Query entities in repository based on provided query parameters.
        /// </summary> 

        public override IEnumerable<User> RepoQuery(CallContext cntx
                    , SortToken queryptr
                    , int? maxcount = null
            )
        {
            return this._Query(cntx, queryptr, maxcount, false);
        }

        /// <summary>
        /// Shared by RepoQuery, which yields stored instances, and RepoQueryAll, which yields
        /// ShallowCopy results; either way the sequence is lazy and enumerated after the lock is
        /// released.
        /// </summary>
        private IEnumerable<User> _Query(CallContext cntx
                    , SortToken queryptr
                    , int? maxcount
                    , bool shallowCopy
            )
        {

            bool flag;

            lock (SyncRoot)
            {
                IEnumerable<User> ret;
                if (queryptr == null)
                {
                    ret = DataList.Select (d=> shallowCopy ? d.ShallowCopy() : d);
                    if (maxcount.HasValue)
                    {
                        // maxcount caps the result with Take; a null maxcount returns every row.
                        ret = ret.Take(maxcount.Value);
                    }

                    return ret;
                }
                else 
                {
                    var source = DataList.Select (d=> d);

                    var qp = queryptr.Provider as UserRepoBase.QueryProvider;

                    qp.Source = source;
                    
                    source = qp.GenQuery (cntx, null, out flag);
                    if (flag)
                    {
                        if (maxcount.HasValue)
                        {
                            // The cap is applied after GenQuery, so it limits the filtered rows,
                            // not the input.
                            source = source.Take(maxcount.Value);
                        }

                        return source.Select (d=> shallowCopy ? d.ShallowCopy() : d);
                    }

                    throw new Exception ("syntax error");
                }
            }
         }

        public override IEnumerable<User> RepoQueryAll (CallContext cntx
                    , SortToken queryptr
                    , int? maxcount= null
            )
        {
            // Same as RepoQuery but each returned user passes through ShallowCopy.
            return this._Query(cntx, queryptr, maxcount, true);
        }

        /// <summary>
        /// Retrieve blocks(head) of result records of the repository query by paginating with stable record ordering,
        /// and return the specified properties.
        ///
        /// Returns the last page item as well, in order to help subsequent paginations.
        /// </summary> 

        public override UserPageBlock RepoGetPageBlocks(CallContext cntx
                            , int pagesize
                            , SortToken queryptr
                            , User prevlast
                            , int? maxblocks = null
            )
        {
            bool flag;

            // Splits the query result into blocks of pagesize rows and records, for each, its
            // first and last row. queryptr must be non-null and carry a
            // UserRepoBase.QueryProvider.
            lock (SyncRoot)
            {
                var source = DataList.Select (d=> d);

                var qp = queryptr.Provider as UserRepoBase.QueryProvider;

                qp.Source = source;
                
                // prevlast goes to GenQuery here, where the non-paging queries pass null.
                source = qp.GenQuery(cntx, prevlast, out flag);
                if (!flag)
                {
                    throw new Exception ("syntax error");
                }

                // The count is taken once and drives all the page arithmetic; a pagesize of zero
                // makes the % and / below throw DivideByZeroException.
                int entcount = source.Count();

                int blkcount; 
                int lastpagesize;
                bool islast;
                if (maxblocks.HasValue)
                {
                    // Example, 23 rows, pagesize 10, maxblocks 2: 23 is more than 20, so 2 blocks,
                    // lastpagesize 0 and islast false.
                    if ((entcount) > maxblocks.Value * pagesize)
                    {
                        blkcount = maxblocks.Value;
                        lastpagesize = 0;
                        islast = false;
                    }
                    else
                    {
                        // Example, 23 rows, pagesize 10: lastpagesize 3, blkcount 3, islast true.
                        // With 20 rows lastpagesize is 0 and blkcount 2, both full.
                        lastpagesize = (entcount) % pagesize;
                        blkcount = lastpagesize != 0 ? (entcount / pagesize) + 1 : (entcount / pagesize);
                        islast = true;
                    }
                }
                else
                {
                    lastpagesize = (entcount) % pagesize;
                    blkcount = lastpagesize != 0 ? (entcount / pagesize) + 1 : (entcount / pagesize);
                    islast = true;
                }

                var ret = new UserPageBlock();
                ret.TotalEntities = entcount;
                // TotalPages ignores maxblocks: 23 rows at 10 per page gives 3 even when only 2
                // blocks are returned.
                ret.TotalPages = entcount % pagesize == 0 ? entcount /pagesize : (entcount / pagesize) + 1;

                if (blkcount > 0)
                {
                    var pages=  new List<User>();
                    int i;
                    for (i = 0; i < blkcount; ++i)
                    {
                        // si is the row count of block i: pagesize for every block except a short
                        // final one. For 23 rows at 10, block 2 has si 3.
                        var si = i < blkcount-1
                            ? pagesize
                            : lastpagesize == 0
                                ? pagesize
                                : lastpagesize
                            ;
                        User f, l;
                        // Block i starts at index i * pagesize and ends at i * pagesize + si - 1;
                        // for block 2 of 23 rows that is 20 and 22. Each Skip and Take
                        // re-enumerates source, and Single throws if the index is past the end.
                        f = (i==0) ? source.Take(1).Single() : source.Skip(i * pagesize).Take(1).Single();
                        pages.Add (f.ShallowCopy());
                        l = source.Skip(i * pagesize + si - 1).Take(1).Single();
                        pages.Add (l.ShallowCopy());
                    }

                    var qretp = new List<UserPage>();
                    // pages holds first and last rows in pairs, so entries i and i + 1 make page i
                    // / 2.
                    for (i = 0; i < pages.Count; i+=2)
                    {
                        var item = new UserPage(0);
                        item.Index_ = i/2;
                        item.FirstItem =  pages[i];
                        item.LastItem =  pages[i+1];
                        qretp.Add (item);
                    }

                    ret.IsLastBlock = islast;

                    if (maxblocks.HasValue)
                    {
                        if (!ret.IsLastBlock)
                        {
                            // pages holds two entries per block, so its count here is twice
                            // blkcount.
                            ret.IsLastBlock = pages.Count < maxblocks.Value;
                        }
                    }

                    // Only the final page of a last block is marked IsLastPage.
                    if (ret.IsLastBlock && qretp.Count > 0)
                    {
                        qretp[qretp.Count-1].IsLastPage = true;
                    }

                    ret.Pages = qretp.ToArray();
                    ret.BlockCount = qretp.Count;
                }
                else
                {
                    ret.BlockCount = 0;
                    ret.IsLastBlock = true;
                    // With no rows the result still carries one UserPage(0), with BlockCount 0 and
                    // IsLastBlock true, so Pages is never empty.
                    ret.Pages = new UserPage[] {new UserPage(0) };
                }

                return ret;
            }
        }


        /// <summary>
        /// Retrieve single page of result records of the repository query by paginating with stable record ordering,
        /// and return the specified properties.
        /// </summary> 

        public override IEnumerable<User> RepoGetPageItems(CallContext cntx
                    , int pagesize
                    , SortToken queryptr
                    , User prevlast
            )
        {
            bool flag;

            lock (SyncRoot)
            {        
                var source = DataList.Select (d=> d);

                // queryptr is required here as well; its provider gets the full list and prevlast.
                var qp = queryptr.Provider as UserRepoBase.QueryProvider;

                qp.Source = source;
                
                source = qp.GenQuery(cntx, prevlast, out flag);
                if (!flag)
                {
                    throw new Exception ("syntax error");
                }

                // Both branches yield at most pagesize rows; source is counted first and
                // enumerated again to build the list.
                List<User> list = source.Count () > pagesize 
                    ? source.Select (d=> d).Take (pagesize).ToList ()
                    : source.ToList ()
                    ;
                // ShallowCopy runs lazily as the caller enumerates, after the lock is released,
                // but over a list already built inside it.
                return list.Select (d=> d.ShallowCopy());
            }
        }                    
    }
}
