/*
 * Keeps Comment entities in a static in-memory list and implements the repository contract over
 * it: add-or-update, key and natural-key lookups, filtered queries, counts and paging. Writes go
 * through RepoAddOrUpdate, which takes the static SyncRoot lock, first saves any changed or
 * unsaved post and user references through their own repositories, checks that the foreign keys
 * exist, then matches on the natural key PostId, UserId and CreationDate. Reads filter the shared
 * DataList, optionally hand the sequence to the sort token's QueryProvider through its Source
 * property and GenQuery, and mostly return ShallowCopy results. New Ids come from the static
 * __maxIdId counter, which InitRelationship also raises.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GarreLix.RDB.Data.StackExchange;

namespace GarreLix.RDB.Data.StackExchange.Memory
{
    public partial class CommentRepo : CommentRepoBase
    {
        /// <summary>
        /// Static, so one lock guards the comment list for every CommentRepo instance; most methods
        /// below take it before reading or writing DataList.
        /// </summary>
        static System.Object SyncRoot = new System.Object();
        /// <summary>
        /// Stays null until first read through the DataList property.
        /// </summary>
        internal static List<Comment> _dataList = null;
        /// <summary>
        /// Next Id handed to a new comment; incremented after each insert.
        /// </summary>
        internal static int __maxIdId = 1;


        public override string NextJoin(string membname,string psetid)
        {
            return null;
        }
        public override bool RepoDoesExist(CallContext cntx)
        {
            return true;
        }


        /// <summary>
        /// Serializes the whole add-or-update, including the cascaded saves of referenced posts and
        /// users, under the comment lock.
        /// </summary>
        public override CommentUpdateResult RepoAddOrUpdate(CallContext cntx, Comment entity)
        {
            lock (SyncRoot)
            {
                return _repoAddOrUpdate(cntx,entity);
            }
        }

        /// <summary>
        /// Truncates CreationDate to whole milliseconds in UTC so stored values and lookup values
        /// compare equal. Example: with a local zone of UTC+2, a local 12:00:00.1234567 becomes
        /// 10:00:00.123 UTC. A Kind of Unspecified is treated as local by ToUniversalTime.
        /// </summary>
        public static void NormalizeDateTime(Comment entity)
        {
            DateTime dt = entity.CreationDate;
            if (dt.Kind != DateTimeKind.Utc)
                dt = dt.ToUniversalTime();
            string str = dt.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
            // Parsing with an explicit +00:00 offset yields a local-time value, so ToUniversalTime
            // brings the result back to UTC Kind.
            entity.CreationDate = DateTime.Parse(str + "+00:00").ToUniversalTime();
        }

        /// <summary>
        /// The result's OpStatus bit flags describe the outcome; many failures return early with
        /// flags set, while a missing foreign key throws unless cntx.IgnoreInvalideItems is set.
        /// </summary>
        CommentUpdateResult _repoAddOrUpdate(CallContext cntx, Comment entity)
        {
            CommentUpdateResult r = new CommentUpdateResult() { UpdatedItem = entity };

            // A referenced post is saved first only when it is new or changed, so its possibly new
            // Id can be written into PostId before the foreign-key check below.
            if (entity.PostRef != null)
            {
                if (entity.PostRef.IsEntityChanged || !entity.PostRef.IsPersisted)
                {
                    PostRepoBase irepo = RDBContext.CreatePostRepo();
                    PostUpdateResult vr = irepo.RepoAddOrUpdate(cntx, entity.PostRef);
                    // A conflict or no saved item on the post side marks this comment as the
                    // conflicting item and stops before anything is stored.
                    if (vr.ConflictItem != null || vr.UpdatedItem == null)
                    {
                        r.OpStatus |= (int)EntityOpStatus.RefIntegrityViolation;
                        r.ConflictItem = entity;
                        return r;
                    }
                    // Any of these failure flags from the post save is passed back in
                    // RelatedOpStatus so the caller can see why the reference failed.
                    if ((vr.OpStatus & (int)EntityOpStatus.NotUpdated) != 0 || (vr.OpStatus & (int)EntityOpStatus.FKMissingRef) != 0 || (vr.OpStatus & (int)EntityOpStatus.RefIntegrityViolation) != 0 || (vr.OpStatus & (int)EntityOpStatus.OperationDenied) != 0)
                    {
                        r.OpStatus |= (int)EntityOpStatus.RefIntegrityViolation;
                        r.RelatedOpStatus = vr.OpStatus;
                        return r;
                    }
                    else
                    {
                        // Example: a post saved with Id 0 and given Id 42 sets PostId to 42;
                        // ForeignKeyRefRegenerated is added only when the post repository reported
                        // KeyRegenerated.
                        if (entity.PostId != vr.UpdatedItem.Id)
                        {
                            entity.PostId = vr.UpdatedItem.Id;
                            if ((vr.OpStatus & (int)EntityOpStatus.KeyRegenerated) != 0)
                                r.OpStatus |= (int)EntityOpStatus.ForeignKeyRefRegenerated;
                        }
                    }
                }
            }

            // Same cascade as for the post, applied to the optional user reference.
            if (entity.UserRef != null)
            {
                if (entity.UserRef.IsEntityChanged || !entity.UserRef.IsPersisted)
                {
                    UserRepoBase irepo = RDBContext.CreateUserRepo();
                    UserUpdateResult vr = irepo.RepoAddOrUpdate(cntx, entity.UserRef);
                    if (vr.ConflictItem != null || vr.UpdatedItem == null)
                    {
                        r.OpStatus |= (int)EntityOpStatus.RefIntegrityViolation;
                        r.ConflictItem = entity;
                        return r;
                    }
                    if ((vr.OpStatus & (int)EntityOpStatus.NotUpdated) != 0 || (vr.OpStatus & (int)EntityOpStatus.FKMissingRef) != 0 || (vr.OpStatus & (int)EntityOpStatus.RefIntegrityViolation) != 0 || (vr.OpStatus & (int)EntityOpStatus.OperationDenied) != 0)
                    {
                        r.OpStatus |= (int)EntityOpStatus.RefIntegrityViolation;
                        r.RelatedOpStatus = vr.OpStatus;
                        return r;
                    }
                    else
                    {
                        if (entity.UserId != vr.UpdatedItem.Id)
                        {
                            entity.UserId = vr.UpdatedItem.Id;
                            if ((vr.OpStatus & (int)EntityOpStatus.KeyRegenerated) != 0)
                                r.OpStatus |= (int)EntityOpStatus.ForeignKeyRefRegenerated;
                        }
                    }
                }
            }
            // PostId is required, so a post with that Id must already be in the post list; with
            // IgnoreInvalideItems the comment is skipped with FKMissingRef, otherwise an exception
            // is thrown.
            if (PostRepo.DataList.Where(d=>d.Id==entity.PostId).SingleOrDefault() == null)
            {
                if (cntx.IgnoreInvalideItems)
                {
                    r.OpStatus |= (int)EntityOpStatus.FKMissingRef;
                    return r;
                }
                throw new Exception("Foreign key invalid!");
            }
            // UserId is nullable and only checked when set, so a comment without a user passes.
            if (entity.UserId != null && UserRepo.DataList.Where(d=>d.Id==entity.UserId).SingleOrDefault() == null)
            {
                if (cntx.IgnoreInvalideItems)
                {
                    r.OpStatus |= (int)EntityOpStatus.FKMissingRef;
                    return r;
                }
                throw new Exception("Foreign key invalid!");
            }

            // Normalize DateTime to UTC
            NormalizeDateTime(entity);

            entity.NormalizeValues();
            // PostId, UserId and CreationDate together identify a comment; they are compared after
            // normalization so millisecond-truncated dates match. SingleOrDefault throws if more
            // than one stored comment shares that key.
            Comment updatedEntity = DataList.Where(d=>
                    (d.PostId == entity.PostId) &&
                    (d.UserId == entity.UserId) &&
                    (d.CreationDate == entity.CreationDate)
                    ).SingleOrDefault();
            if(updatedEntity==null)
            {
                int origEntity_Id = entity.Id;
                // Any incoming Id is replaced by the counter value. Example: a persisted entity
                // with Id 5 and the counter at 12 gets Id 12, the counter moves to 13, and
                // KeyRegenerated is reported.
                entity.Id = __maxIdId++;
                if (entity.IsPersisted && origEntity_Id != entity.Id)
                {
                    r.OpStatus |= (int)EntityOpStatus.KeyRegenerated;
                }
                // The entity instance itself is stored, and listeners are told through
                // OnEntityUpdated with the New flag.
                DataList.Add(entity);
                    r.OpStatus |= (int)EntityOpStatus.New;
                    RDBContext.OnEntityUpdated(EntitySetType.Comment, r.OpStatus, entity);
            }
            else
            {
                bool doUpdate = false;
                if (entity.IsPersisted || cntx.OverrideExisting || !doUpdate)
                {
                    // Locates the stored match found above by the same natural-key test.
                    for (int i = 0; i < DataList.Count; i++)
                    {
                        if (DataList[i].PostId == entity.PostId &&
                            DataList[i].UserId == entity.UserId &&
                            DataList[i].CreationDate == entity.CreationDate)
                        {
                            // The caller's entity takes the stored Id so the returned item carries
                            // the key already in the list; KeyMismatched records that the Ids
                            // differed.
                            if (entity.Id != updatedEntity.Id)
                            {
                                entity.Id = updatedEntity.Id;
                                r.OpStatus |= (int)EntityOpStatus.KeyMismatched;
                            }
                            if (doUpdate)
                            {
                                if(!entity.IsTextLoaded)
                                {
                                    entity.Text = updatedEntity.Text;
                                }
                                DataList[i] = entity;
                                updatedEntity.AutoLoadPostRef = null;
                                updatedEntity.AutoLoadUserRef = null;
                                    r.OpStatus |= (int)EntityOpStatus.Modified;
                                    RDBContext.OnEntityUpdated(EntitySetType.Comment, r.OpStatus, entity);
                                break;
                            }
                            else
                            {
                                // A key mismatch is reported on its own; otherwise the match is
                                // reported as UniqueKeyViolation.
                                if ((r.OpStatus & (int)EntityOpStatus.KeyMismatched) != 0)
                                    break;
                                    r.OpStatus |= (int)EntityOpStatus.UniqueKeyViolation;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    if (cntx.IgnoreInvalideItems)
                    {
                        r.OpStatus |= (int)EntityOpStatus.NotUpdated;
                    }
                    else
                        throw new Exception("Overwriting existing entity is not allowed");
                }
            }
            // Loaders are rebuilt from the final key values, captured in locals so they keep
            // pointing at the post and user this comment had when saved. The entity is then marked
            // persisted and unchanged on both the new and the matched-existing path.
            int f_entity_PostId = entity.PostId;
            entity.AutoLoadPostRef = ()=>PostRepo.DataList.Where(d=>d.Id==f_entity_PostId).SingleOrDefault();
            int? f_entity_UserId = entity.UserId;
            entity.AutoLoadUserRef = ()=>UserRepo.DataList.Where(d=>d.Id==f_entity_UserId).SingleOrDefault();
            entity.IsPersisted = true;
            entity.IsEntityChanged = false;
            entity.DistinctString = null;
            return r;
        }

        /// <summary>
        /// Lookup by the generated Id returns the ShallowCopy result instead of the list element
        /// itself.
        /// </summary>
        public override Comment RepoLookupByKey(CallContext cntx,int _Id)
        {
            lock (SyncRoot)
            {
                return (DataList.Where(d=>d.Id==_Id).Select(d=>d)).Select(d=>d.ShallowCopy(false, false)).SingleOrDefault();
            }
        }



        /// <summary>
        /// Returns null when the Id is unknown; otherwise fills Text and marks it loaded, then
        /// loads the post and user this comment points to according to excludedSets and
        /// futherDrillSets.
        /// </summary>
        public override Comment RepoLoadEntityGraphRecurs(CallContext cntx, int _Id, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
        {
            Comment entity = RepoLookupByKey(cntx,_Id);
            if (entity == null) return null;
            entity.Text = RepoLoadEntityText(cntx,_Id).Item1;
                entity.IsTextLoaded = true;
            RepoLoadDependOnsRecurs(cntx,entity, excludedSets, futherDrillSets);
            RepoLoadDependentsRecurs(cntx,entity, excludedSets, futherDrillSets);
            return entity;
        }



        public override List<Comment> RepoLookupByNature(CallContext cntx, int _PostId, int? _UserId, DateTime _CreationDate)
        {
            lock (SyncRoot)
            {
                // Matches the full natural key; a null _UserId matches only comments with no user.
                return (DataList.Where(d=>
                    (d.PostId == _PostId) &&
                    (d.UserId == _UserId) &&
                    (d.CreationDate == _CreationDate)
                    ).Select(d=>d)).Select(d=>d.ShallowCopy(false, false)).ToList();
            }
        }

        public override Tuple<string, bool> RepoLoadEntityText(CallContext cntx,int _Id)
        {
            lock(SyncRoot)
            {
                Comment e = DataList.Where(d=>d.Id==_Id).SingleOrDefault();
                // Item2 tells whether the comment exists, so a null Item1 with true means a stored
                // comment whose Text is null.
                return e == null ? new Tuple<string, bool>(null, false): new Tuple<string, bool>(e.Text, true);
            }
        }

        public override Post LoadUpperPostRef(CallContext cntx, Comment entity)
        {
            lock (SyncRoot)
            {
                return (PostRepo.DataList.Where(d=>d.Id==entity.PostId).Select(d=>d)).Select(d=>d.ShallowCopy(false, false)).SingleOrDefault();
            }
        }

        public override User LoadUpperUserRef(CallContext cntx, Comment entity)
        {
            lock (SyncRoot)
            {
                // With a null UserId no user matches and null is returned.
                return (UserRepo.DataList.Where(d=>d.Id==entity.UserId).Select(d=>d)).Select(d=>d.ShallowCopy(false, false)).SingleOrDefault();
            }
        }

        /// <summary>
        /// Loads upward references only: the post unless Post is excluded, and the user unless User
        /// is excluded or UserId is null.
        /// </summary>
        public void RepoLoadDependOnsRecurs(CallContext cntx, Comment entity, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
        {
            // Protect against NullReference exception
            if (entity == null)
                return;
            if (excludedSets != null && excludedSets.Contains(EntitySetType.Post) == true)
            {
            }
            else
            {
                PostRepo irepo = new PostRepo();

                // An already attached PostRef is reused; its body is loaded only if not loaded
                // yet.
                if(entity.PostRef == null)
                    entity.PostRef = LoadUpperPostRef(cntx,  entity);
                if (!entity.PostRef.IsBodyLoaded)
                {
                    entity.PostRef.Body = irepo.RepoLoadEntityBody(cntx,entity.PostRef.Id).Item1;
                    entity.PostRef.IsBodyLoaded = true;
                }

                irepo.RepoLoadDependOnsRecurs(cntx, entity.PostRef, excludedSets, futherDrillSets);
                // When futherDrillSets names Post, the post's own dependents are loaded as well,
                // with Comment added to the exclusions so the drill does not come back into
                // comments, plus any RelatedSets of that entry. Example: excludedSets {User}
                // becomes {User, Comment} followed by the entry's RelatedSets.
                if (futherDrillSets != null)
                {
                    // SingleOrDefault throws if futherDrillSets holds more than one Post entry.
                    EntitySetRelation depItem = futherDrillSets.Where(d => d.SetType == EntitySetType.Post).SingleOrDefault();
                    if (depItem != null)
                    {
                        var depPostFurtherDrillSets = excludedSets != null? new List<EntitySetType>(excludedSets):new List<EntitySetType>();
                        depPostFurtherDrillSets.Add(EntitySetType.Comment);
                        if (depItem.RelatedSets != null && depItem.RelatedSets.Length > 0)
                        {
                            depPostFurtherDrillSets.AddRange(depItem.RelatedSets);
                        }
                        irepo.RepoLoadDependentsRecurs(cntx, entity.PostRef, depPostFurtherDrillSets.ToArray(), futherDrillSets);
                    }
                }
            }
            if (excludedSets != null && excludedSets.Contains(EntitySetType.User) == true)
            {
            }
            else
            {
                UserRepo irepo = new UserRepo();

                // UserRef stays null for a comment without a user, and the block below is then
                // skipped.
                if (entity.UserId != null && entity.UserRef == null)
                    entity.UserRef = LoadUpperUserRef(cntx,  entity);
                if (entity.UserRef != null)
                {
                    if (!entity.UserRef.IsAboutMeLoaded)
                    {
                        entity.UserRef.AboutMe = irepo.RepoLoadEntityAboutMe(cntx,entity.UserRef.Id).Item1;
                        entity.UserRef.IsAboutMeLoaded = true;
                    }

                    irepo.RepoLoadDependOnsRecurs(cntx, entity.UserRef, excludedSets, futherDrillSets);
                    if (futherDrillSets != null)
                    {
                        EntitySetRelation depItem = futherDrillSets.Where(d => d.SetType == EntitySetType.User).SingleOrDefault();
                        if (depItem != null)
                        {
                            var depUserFurtherDrillSets = excludedSets != null? new List<EntitySetType>(excludedSets):new List<EntitySetType>();
                            depUserFurtherDrillSets.Add(EntitySetType.Comment);
                            if (depItem.RelatedSets != null && depItem.RelatedSets.Length > 0)
                            {
                                depUserFurtherDrillSets.AddRange(depItem.RelatedSets);
                            }
                            irepo.RepoLoadDependentsRecurs(cntx, entity.UserRef, depUserFurtherDrillSets.ToArray(), futherDrillSets);
                        }
                    }
                }
            }
        }

        public void RepoLoadDependentsRecurs(CallContext cntx, Comment entity, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
        {
        }

        /// <summary>
        /// Without a sort token the whole list is counted; with one, the provider's generated query
        /// is counted, and a generation that reports refAvailable false raises the syntax-error
        /// exception.
        /// </summary>
        public override long RepoQueryItemCount(CallContext cntx,SortToken queryptr)
        {
            bool refAvailable = true;
            long retint = 0;
            lock (SyncRoot)
            {
                IEnumerable<Comment> query = DataList.Select(d => d);
                if (queryptr != null)
                {
                    CommentRepoBase.QueryProvider retval = queryptr.Provider as CommentRepoBase.QueryProvider;
                    retval.Source = query;
                    query = retval.GenQuery(cntx, null, out refAvailable);
                    if (refAvailable)
                        retint = query.Count();
                    else throw new Exception("syntax error");
                }
                else retint = query.Count();
            }
            return retint;
        }

        public override IEnumerable<Comment> RepoQuery(CallContext cntx,  SortToken queryptr, int? maxcount = null)
        {
            return _Query(cntx,queryptr, maxcount, false);
        }


        /// <summary>
        /// shallowCopy chooses between ShallowCopy results and the stored elements; RepoQuery
        /// passes false and RepoQueryAll passes true.
        /// </summary>
        IEnumerable<Comment> _Query(CallContext cntx,SortToken queryptr, int? maxcount = null, bool shallowCopy = true)
        {
            lock (SyncRoot)
            {
                if (queryptr == null)
                {
                    // With no sort token this returns a deferred LINQ query over DataList, so the
                    // projection and Take run when the caller enumerates it, not here.
                    var query = DataList.Select(d=>shallowCopy ? d.ShallowCopy(false, false) : d);
                    if (maxcount != null)
                        query = query.Take(maxcount.Value);
                    return query;
                }
                else
                {
                    var query = DataList.Select(d=>d);
                    CommentRepoBase.QueryProvider retval = queryptr.Provider as CommentRepoBase.QueryProvider;
                    retval.Source = query;
                    bool refAvailable = false;
                    query = retval.GenQuery(cntx,null, out refAvailable);
                    if (refAvailable)
                    {
                        if (maxcount != null)
                            query = query.Take(maxcount.Value);
                        // With a sort token the result is materialized with ToList before
                        // returning.
                        return query.Select(d=>shallowCopy?d.ShallowCopy(false, false):d).ToList();
                    }
                    else throw new Exception("syntax error");
                }
            }
        }

        public override IEnumerable<Comment> RepoQueryAll(CallContext cntx,SortToken queryptr, int? maxcount = null)
        {
            return _Query(cntx,queryptr, maxcount, true);
        }

        public override long RepoConstraintQueryCount(CallContext cntx, CommentSetConstraints constraints,SortToken queryptr)
        {
            bool refAvailable = true;
            long retint = 0;
            lock (SyncRoot)
            {
                // A null wrap means no filter on that column. Example: a PostIdWrap with key 9 and
                // a null UserIdWrap counts every comment on post 9, whatever its user.
                IEnumerable<Comment> query = DataList.Where(d=>
                    ((constraints.PostIdWrap == null) ? true :
                        (d.PostId == constraints.PostIdWrap.KeyValue)) &&
                    ((constraints.UserIdWrap == null) ? true :
                        (d.UserId == constraints.UserIdWrap.KeyValue)));
                if (queryptr != null)
                {
                    CommentRepoBase.QueryProvider retval = queryptr.Provider as CommentRepoBase.QueryProvider;
                    retval.Source = query;
                    query = retval.GenQuery(cntx,null, out refAvailable);
                    if (refAvailable)
                        retint = query.Count();
                    else throw new Exception("syntax error");
                }
                else retint = query.Count();
            }
            return retint;
        }

        /// <summary>
        /// Reports, for each constraint set, how many comments match; sets with zero matches are
        /// left out, and FkeysIndex keeps the position in cnstSets. Example: counts 2, 0 and 5 give
        /// two entries with FkeysIndex 0 and 2.
        /// </summary>
        public override ConstraintsPtr[] RepoConstraintsFindMatches(CallContext cntx, CommentSetConstraints[] cnstSets, SortToken queryptr)
        {
            bool refAvailable = true;
            List<ConstraintsPtr> retvals;
            lock (SyncRoot)
            {
                retvals = new List<ConstraintsPtr>();
                for (int cnstIndx = 0; cnstIndx < cnstSets.Length; cnstIndx++)
                {
                    CommentSetConstraints constraints = cnstSets[cnstIndx];


                    IEnumerable<Comment> query = DataList.Where(d=>
                    ((constraints.PostIdWrap == null) ? true :
                        (d.PostId == constraints.PostIdWrap.KeyValue)) &&
                    ((constraints.UserIdWrap == null) ? true :
                        (d.UserId == constraints.UserIdWrap.KeyValue)));
                    if (queryptr == null)
                    {
                        int resultLength = query.Count();
                        if(resultLength>0)
                            retvals.Add(new ConstraintsPtr() { FkeysIndex = cnstIndx, ItemCount = resultLength });
                    }
                    else
                    {
                        // The same provider is reused for every constraint set, its Source being
                        // replaced each time before GenQuery.
                        CommentRepoBase.QueryProvider retval = queryptr.Provider as CommentRepoBase.QueryProvider;
                        retval.Source = query;
                        query = retval.GenQuery(cntx,null, out refAvailable);
                        if (refAvailable)
                        {
                            int resultLength = query.Count();
                            if (resultLength > 0)
                                retvals.Add(new ConstraintsPtr(){ FkeysIndex = cnstIndx, ItemCount = resultLength});
                        }
                        else throw new Exception("syntax error");
                    }
                }
            }
            return retvals.ToArray();
        }

        public override IEnumerable<Comment> RepoConstraintQuery(CallContext cntx, CommentSetConstraints constraints,SortToken queryptr, int? maxcount = null)
        {
            return _ConstraintQuery(cntx,  constraints, queryptr, maxcount, false);
        }

        /// <summary>
        /// Mirrors _Query with the constraint filter applied first; the branch without a sort token
        /// also returns a deferred query.
        /// </summary>
        IEnumerable<Comment> _ConstraintQuery(CallContext cntx, CommentSetConstraints constraints,SortToken queryptr, int? maxcount = null, bool shallowCopy = true)
        {
            lock (SyncRoot)
            {
                if (queryptr == null)
                {
                    var query = DataList.Where(d=>
                    ((constraints.PostIdWrap == null) ? true :
                        (d.PostId == constraints.PostIdWrap.KeyValue)) &&
                    ((constraints.UserIdWrap == null) ? true :
                        (d.UserId == constraints.UserIdWrap.KeyValue))).Select(d=>shallowCopy ? d.ShallowCopy(false, false) : d);
                    if (maxcount != null)
                        query = query.Take(maxcount.Value);
                    return query;
                }
                else
                {
                    var query = DataList.Where(d=>
                    ((constraints.PostIdWrap == null) ? true :
                        (d.PostId == constraints.PostIdWrap.KeyValue)) &&
                    ((constraints.UserIdWrap == null) ? true :
                        (d.UserId == constraints.UserIdWrap.KeyValue)));
                    CommentRepoBase.QueryProvider retval = queryptr.Provider as CommentRepoBase.QueryProvider;
                    retval.Source = query;
                    bool refAvailable = false;
                    query = retval.GenQuery(cntx,null, out refAvailable);
                    if (refAvailable)
                    {
                        if (maxcount != null)
                            query = query.Take(maxcount.Value);
                        // AsEnumerable does not materialize, so this branch too runs when the
                        // caller enumerates.
                        return query.Select(d=>shallowCopy ? d.ShallowCopy(false, false) : d).AsEnumerable();
                    }
                    else throw new Exception("syntax error");
                }
            }
        }

        public override IEnumerable<Comment> RepoConstraintQueryAll(CallContext cntx, CommentSetConstraints constraints,SortToken queryptr, int? maxcount = null)
        {
            return _ConstraintQuery(cntx, constraints, queryptr, maxcount, true);
        }

        /// <summary>
        /// Splits the generated query, built by GenQuery with prevlast, into pages of pagesize and
        /// returns the first and last item of each page, up to maxblocks pages.
        /// </summary>
        public override CommentPageBlock RepoGetPageBlocks(CallContext cntx, int pagesize,SortToken queryptr, Comment prevlast, int? maxblocks = null)
        {
            lock (SyncRoot)
            {
                var query = DataList.Select(d=>d);
                CommentRepoBase.QueryProvider provider = queryptr.Provider as CommentRepoBase.QueryProvider;
                provider.Source = query;
                bool refAvailable = false;
                query = provider.GenQuery(cntx,prevlast, out refAvailable);
                if (!refAvailable)
                    throw new Exception("syntax error");

                int totalitems = query.Count();
                int blockCount, lastBlockItemCount;
                bool lastBlock;
                // Example: 23 items, pagesize 10, no maxblocks gives lastBlockItemCount 3,
                // blockCount 3 and lastBlock true. With maxblocks 2, 23 exceeds 20, so two full
                // pages are returned and lastBlock is false.
                if (maxblocks != null)
                {
                    if (totalitems > maxblocks.Value * pagesize)
                    {
                        blockCount = maxblocks.Value;
                        lastBlockItemCount = 0;
                        lastBlock = false;
                    }
                    else
                    {
                        lastBlockItemCount = totalitems % pagesize;
                        blockCount = lastBlockItemCount != 0 ? (totalitems / pagesize + 1): totalitems / pagesize;
                        lastBlock = true;
                    }
                }
                else
                {
                    lastBlockItemCount = totalitems % pagesize;
                    blockCount = lastBlockItemCount != 0 ? (totalitems / pagesize + 1) : totalitems / pagesize;
                    lastBlock = true;
                }
                // TotalPages counts every page of the query even when maxblocks limits the
                // returned blocks; 23 items at 10 per page give 3.
                CommentPageBlock retval = new CommentPageBlock() { TotalEntities = totalitems, TotalPages = (totalitems % pagesize == 0)? (totalitems/pagesize): (totalitems/pagesize + 1) };
                if (blockCount > 0)
                {
                    List<Comment> items = new List<Comment>();
                    for (int i = 0; i < blockCount; i++)
                    {
                        // Only the final block can be short, and lastBlockItemCount 0 means it is
                        // full. Example: the third block of 23 items at 10 per page spans
                        // positions 20 to 22.
                        int itemCount = (i < blockCount - 1) ? pagesize : ((lastBlockItemCount == 0) ? pagesize : lastBlockItemCount);

                        // items holds two entries per block, first then last, which the next loop
                        // pairs back into pages.
                        Comment firstItem = (i == 0) ? query.Take(1).Single() : query.Skip(i * pagesize).Take(1).Single();
                        items.Add(firstItem.ShallowCopy(false, false));

                        Comment lastItem = query.Skip(i * pagesize + itemCount - 1).Take(1).Single();
                        items.Add(lastItem.ShallowCopy(false, false));
                    }
                    List<CommentPage> blocks = new List<CommentPage>();
                    for (int i = 0; i < items.Count; i+=2)
                    {
                        CommentPage block = new CommentPage(0);
                        block.Index_ = i / 2;
                        block.FirstItem = items[i];
                        block.LastItem = items[i + 1];
                        blocks.Add(block);
                    }
                    retval.IsLastBlock = lastBlock;
                    if (maxblocks != null && !retval.IsLastBlock)
                    {
                        retval.IsLastBlock = items.Count < maxblocks.Value;
                    }
                    if (retval.IsLastBlock && blocks.Count > 0)
                        blocks[blocks.Count - 1].IsLastPage = true;
                    retval.Pages = blocks.ToArray();
                    retval.BlockCount = blocks.Count;
                }
                else
                {
                    // With no items the result still carries one empty page, marked as the last
                    // block.
                    retval.BlockCount = 0;
                    retval.IsLastBlock = true;
                    retval.Pages = new CommentPage[] { new CommentPage(0) };
                }
                return retval;
            }
        }

        /// <summary>
        /// Returns at most pagesize items of the query GenQuery builds from prevlast, each passed
        /// through ShallowCopy.
        /// </summary>
        public override IEnumerable<Comment> RepoGetPageItems(CallContext cntx, int pagesize,SortToken queryptr, Comment prevlast)
        {
            lock (SyncRoot)
            {
                var query = DataList.Select(d=>d);
                CommentRepoBase.QueryProvider retval = queryptr.Provider as CommentRepoBase.QueryProvider;
                retval.Source = query;
                bool refAvailable = false;
                query = retval.GenQuery(cntx,prevlast, out refAvailable);
                if (!refAvailable)
                    throw new Exception("syntax error");

                List<Comment> items = query.Count() > pagesize ? query.Select(d=>d).Take(pagesize).ToList() : query.ToList();

                return items.Select(d=>d.ShallowCopy(false, false)).AsEnumerable();
            }
        }
    }
}
