/*
 * Keeps PostHistory records in one static list shared by every instance of the repository, guarded
 * by a single static lock object. Saving first writes any new or changed PostHistoryType, Post and
 * User references through repositories created by RDBContext. It then checks the foreign keys
 * against those types' static lists, and finally either inserts the record with a fresh id or
 * matches it to a stored one by the natural key of type id, post id, user id and revision GUID.
 * Lookups and queries run LINQ over the list, optionally reshaped by the QueryProvider carried in
 * a sort token, and return either the stored objects or shallow copies. InitRelationship must run
 * after the list is filled, so that lazy loaders are wired and the id counter moves past existing
 * ids; ResetRelationship clears that wiring.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Globalization;
using System.Threading;
using GarreLix.RDB.Data.StackExchange;


namespace GarreLix.RDB.Data.StackExchange.Memory
{
    ///<summary>
    /// In-memory repository of <see cref="PostHistory"/> entities.
    ///</summary>
    public class PostHistoryRepo : PostHistoryRepoBase
    {
        /// <summary>
        /// Static, so one lock serializes access to this entity set across all repository
        /// instances; the methods here that read or write DataList take it, either through
        /// Monitor.Enter with a ref flag or through a lock statement.
        /// </summary>
        static object SyncRoot = new object();

        /// <summary>
        /// Stays null until DataList is first read; InitRelationship and ResetRelationship test
        /// this field directly, so they do nothing before any item has been loaded or added.
        /// </summary>
        internal static List<PostHistory> _dataList = null;

        /// <summary>
        /// Next id handed out on insert; it only grows, by post-increment in the insert path and by
        /// InitRelationship raising it to one past the largest loaded id.
        /// </summary>
        internal static int __maxIdId = 1;

        ///<summary>
        /// This returns a list of all <see cref="PostHistory"/> objects in the database. The list returned is the actual stuff in the database and not a copy.
        ///</summary>
        internal static List<PostHistory> DataList
        {
            get
            {
                // Creates the empty list on first access, so callers never get null. Callers
                // receive the live list, so items added through it skip the foreign key checks and
                // id assignment done by RepoAddOrUpdate.
                return _dataList ?? (_dataList = new List<PostHistory>());
            }
        }

        /// <summary>
        /// Run after this list and the related lists are loaded: gives each stored item lazy
        /// loaders for its three parents and moves the id counter past every loaded id.
        /// </summary>
        internal static void InitRelationship()
        {
            if (_dataList == null)
                return;

            foreach (var d in _dataList.Select(d => d))
            {
                var e_PostHistoryTypeId = d.PostHistoryTypeId;
                // The key is copied into a local before the lambda is built, so the loader looks
                // up the id the item had at wiring time; a later change to PostHistoryTypeId is
                // not seen until the loader is rebuilt, as _repoAddOrUpdate does on each save.
                // SingleOrDefault gives null for a missing parent and throws if two parents share
                // the id.
                d.AutoLoadPostHistoryTypeRef = () => PostHistoryTypeRepo.DataList.Where(d1 => d1.Id == e_PostHistoryTypeId).SingleOrDefault();
                var e_PostId = d.PostId;
                d.AutoLoadPostRef = () => PostRepo.DataList.Where(d1 => d1.Id == e_PostId).SingleOrDefault();
                var e_UserId = d.UserId;
                d.AutoLoadUserRef = () => UserRepo.DataList.Where(d1 => d1.Id == e_UserId).SingleOrDefault();

                d.DistinctString = null;
                // Keeps the counter one past the largest id seen: with loaded ids 4, 9 and 2 and a
                // counter starting at 1, it ends at 10, so the next insert gets 10.
                if (d.Id >= __maxIdId) __maxIdId = d.Id + 1;
            }
        }

        /// <summary>
        /// Drops cached parent objects and lazy loaders from every stored item; InitRelationship is
        /// what puts the loaders back.
        /// </summary>
        internal static void ResetRelationship()
        {
            if (_dataList == null)
                return;

            foreach (var d in _dataList.Select(d => d))
            {
                d.DistinctString = null;
                d.PostHistoryTypeRef = null;
                d.AutoLoadPostHistoryTypeRef = null;
                d.DistinctString = null;
                d.PostRef = null;
                d.AutoLoadPostRef = null;
                d.DistinctString = null;
                d.UserRef = null;
                d.AutoLoadUserRef = null;
            }
        }


        public override string NextJoin(string membname, string psetid)
        {
            return null;
        }

        /// <summary>
        /// Reports the store as existing without checking anything; the static list is created on
        /// demand.
        /// </summary>
        public override bool RepoDoesExist(CallContext cntx)
        {
            return true;
        }
        
        /// <summary>
        /// Entry point for saving; the whole save, including the nested saves of related entities,
        /// runs while SyncRoot is held. The ref flag lets the finally block release the lock only
        /// if Enter actually took it.
        /// </summary>
        public override PostHistoryUpdateResult RepoAddOrUpdate(CallContext cntx, PostHistory entity)
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(SyncRoot, ref lockTaken);

                return _repoAddOrUpdate(cntx, entity);
            }
            finally
            {
                if (lockTaken) Monitor.Exit(SyncRoot);
            }
        }

        /// <summary>
        /// Rewrites CreationDate in place as a UTC value cut to whole milliseconds. For a time
        /// ending 12:34:56.7894567, the string keeps 12:34:56.789. Parsing it with a +00:00 suffix
        /// yields a local time, which ToUniversalTime turns back into a UTC Kind value with the
        /// sub-millisecond ticks dropped.
        /// </summary>
        public static void NormalizeDateTime(PostHistory entity)
        {
            // we assume that created in the .Kind is set to the "correct" time
            // we can normalize into UTC .Kind
            var cdate = entity.CreationDate;
            // Local and Unspecified values are both converted; DateTime.ToUniversalTime treats
            // Unspecified as local time, so such a value is shifted by the machine's UTC offset.
            if (cdate.Kind != DateTimeKind.Utc)
                cdate = cdate.ToUniversalTime();

            // then create string in UTC
            var strd = cdate.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);

            // we can then create a DateTime which is considered UTC
            entity.CreationDate = DateTime.Parse(strd + "+00:00").ToUniversalTime();
        }


        /// <summary>
        /// Does the save under the caller's lock and builds its OpStatus by OR-ing flags along the
        /// way. Every early return happens before anything is added to this list and leaves the
        /// entity's persisted and changed flags as they were, though related entities saved earlier
        /// in the call stay saved.
        /// </summary>
        PostHistoryUpdateResult _repoAddOrUpdate(CallContext cntx, PostHistory entity)
        {
            var updResult = new PostHistoryUpdateResult()
            {
                UpdatedItem = entity,
            };


            // Related entities are written before the foreign key checks below, so a new or edited
            // parent is saved and its id copied into this entity before those checks run. The Post
            // and User blocks repeat the same steps.
            if (entity.PostHistoryTypeRef != null)
            {
                // Only a parent that is new or marked changed is written; an unchanged, persisted
                // parent is left alone, and its id is not copied over the foreign key.
                if (entity.PostHistoryTypeRef.IsEntityChanged || !entity.PostHistoryTypeRef.IsPersisted)
                {
                    var iface = RDBContext.CreatePostHistoryTypeRepo();
                    var updResult1 = iface.RepoAddOrUpdate(cntx, entity.PostHistoryTypeRef);

                    // No saved item, or a conflict item, means the parent could not be written;
                    // this entity is then returned as the conflict item and nothing is stored.
                    if (updResult1.ConflictItem != null || updResult1.UpdatedItem == null)
                    {
                        updResult.OpStatus |= EntityUpdateStatus.UpdateExRelatedEntityFailed;
                        updResult.ConflictItem = entity;
                        return updResult;
                    }
                    else if ((updResult1.OpStatus & EntityUpdateStatus.OpImpossible) != 0
                        || (updResult1.OpStatus & EntityUpdateStatus.ViolateConstraint) != 0
                        || (updResult1.OpStatus & EntityUpdateStatus.UpdateExRelatedEntityFailed) != 0
                        || (updResult1.OpStatus & EntityUpdateStatus.RelatedEntityUpdated) != 0)
                    {
                        // Any of the four flags on the parent's result aborts this save,
                        // RelatedEntityUpdated included; the parent's full flag set is passed back
                        // in RelatedOpStatus for the caller to inspect.
                        updResult.OpStatus |= EntityUpdateStatus.UpdateExRelatedEntityFailed;
                        updResult.RelatedOpStatus = updResult1.OpStatus;
                        return updResult;
                    }
                    else
                    {
                        // Copies the parent's id into the foreign key only when they differ;
                        // RelatedAutoIdChanged is added only if the parent also reported that its
                        // own id was reassigned.
                        if (entity.PostHistoryTypeId != updResult1.UpdatedItem.Id)
                        {
                            entity.PostHistoryTypeId = updResult1.UpdatedItem.Id;
                            if ((updResult1.OpStatus & EntityUpdateStatus.AutoIdChanged) != 0) updResult.OpStatus |= EntityUpdateStatus.RelatedAutoIdChanged;
                        }
                    }
                }
            }


            // Same steps as for the type reference, writing a new or changed Post and copying its
            // id into PostId.
            if (entity.PostRef != null)
            {
                if (entity.PostRef.IsEntityChanged || !entity.PostRef.IsPersisted)
                {
                    var iface = RDBContext.CreatePostRepo();
                    var updResult1 = iface.RepoAddOrUpdate(cntx, entity.PostRef);

                    if (updResult1.ConflictItem != null || updResult1.UpdatedItem == null)
                    {
                        updResult.OpStatus |= EntityUpdateStatus.UpdateExRelatedEntityFailed;
                        updResult.ConflictItem = entity;
                        return updResult;
                    }
                    else if ((updResult1.OpStatus & EntityUpdateStatus.OpImpossible) != 0
                        || (updResult1.OpStatus & EntityUpdateStatus.ViolateConstraint) != 0
                        || (updResult1.OpStatus & EntityUpdateStatus.UpdateExRelatedEntityFailed) != 0
                        || (updResult1.OpStatus & EntityUpdateStatus.RelatedEntityUpdated) != 0)
                    {
                        updResult.OpStatus |= EntityUpdateStatus.UpdateExRelatedEntityFailed;
                        updResult.RelatedOpStatus = updResult1.OpStatus;
                        return updResult;
                    }
                    else
                    {
                        if (entity.PostId != updResult1.UpdatedItem.Id)
                        {
                            entity.PostId = updResult1.UpdatedItem.Id;
                            if ((updResult1.OpStatus & EntityUpdateStatus.AutoIdChanged) != 0) updResult.OpStatus |= EntityUpdateStatus.RelatedAutoIdChanged;
                        }
                    }
                }
            }

            // Same steps again for the User reference, copying its id into UserId.
            if (entity.UserRef != null)
            {
                if (entity.UserRef.IsEntityChanged || !entity.UserRef.IsPersisted)
                {
                    var iface = RDBContext.CreateUserRepo();
                    var updResult1 = iface.RepoAddOrUpdate(cntx, entity.UserRef);

                    if (updResult1.ConflictItem != null || updResult1.UpdatedItem == null)
                    {
                        updResult.OpStatus |= EntityUpdateStatus.UpdateExRelatedEntityFailed;
                        updResult.ConflictItem = entity;
                        return updResult;
                    }
                    else if ((updResult1.OpStatus & EntityUpdateStatus.OpImpossible) != 0
                        || (updResult1.OpStatus & EntityUpdateStatus.ViolateConstraint) != 0
                        || (updResult1.OpStatus & EntityUpdateStatus.UpdateExRelatedEntityFailed) != 0
                        || (updResult1.OpStatus & EntityUpdateStatus.RelatedEntityUpdated) != 0)
                    {
                        updResult.OpStatus |= EntityUpdateStatus.UpdateExRelatedEntityFailed;
                        updResult.RelatedOpStatus = updResult1.OpStatus;
                        return updResult;
                    }
                    else
                    {
                        if (entity.UserId != updResult1.UpdatedItem.Id)
                        {
                            entity.UserId = updResult1.UpdatedItem.Id;
                            if ((updResult1.OpStatus & EntityUpdateStatus.AutoIdChanged) != 0) updResult.OpStatus |= EntityUpdateStatus.RelatedAutoIdChanged;
                        }
                    }
                }
            }



            // With IgnoreInvalideItems set, a missing parent yields ViolateConstraint and a result
            // with nothing stored; otherwise an exception is thrown. SingleOrDefault also throws
            // if two parents share the id.
            if (PostHistoryTypeRepo.DataList.Where(d => d.Id == entity.PostHistoryTypeId).SingleOrDefault() == null)
            {
                if (cntx.IgnoreInvalideItems)
                {
                    updResult.OpStatus |= EntityUpdateStatus.ViolateConstraint;
                    return updResult;
                }
                else
                {
                    throw new Exception("Foreign key invalid!");
                }
            }
        
            // PostId is checked the same way and is always required.
            if (PostRepo.DataList.Where(d => d.Id == entity.PostId).SingleOrDefault() == null)
            {
                if (cntx.IgnoreInvalideItems)
                {
                    updResult.OpStatus |= EntityUpdateStatus.ViolateConstraint;
                    return updResult;
                }
                else
                {
                    throw new Exception("Foreign key invalid!");
                }
            }
        
            // UserId is optional: a null value skips the check, and only a non-null id must match
            // a stored User.
            if (entity.UserId != null && UserRepo.DataList.Where(d => d.Id == entity.UserId).SingleOrDefault() == null)
            {
                if (cntx.IgnoreInvalideItems)
                {
                    updResult.OpStatus |= EntityUpdateStatus.ViolateConstraint;
                    return updResult;
                }
                else
                {
                    throw new Exception("Foreign key invalid!");
                }
            }
        
            // Runs only after the key checks pass, so an entity rejected above keeps its
            // CreationDate untouched.
            NormalizeDateTime(entity);

            entity.NormalizeValues();

            // Matching uses the four natural-key fields, not Id. UserId compares as a nullable, so
            // null matches only null, and RevisionGUID uses ordinal string equality.
            // SingleOrDefault throws if the list already holds two items with the same key.
            var oldValue = DataList.Where(d =>
                d.PostHistoryTypeId == entity.PostHistoryTypeId &&
                d.PostId == entity.PostId &&
                d.UserId == entity.UserId &&
                d.RevisionGUID == entity.RevisionGUID
            ).SingleOrDefault();

            if (oldValue == null)
            {
                // A new item always gets the next counter value, whatever Id it came with;
                // AutoIdChanged is flagged only for an already persisted entity whose id differs.
                // Example: counter at 10, a persisted entity with Id 3 and no match becomes Id 10
                // with AutoIdChanged, and the counter moves to 11.
                var savId = entity.Id;
                entity.Id = __maxIdId++;
                if (entity.IsPersisted && savId != entity.Id)
                {
                    updResult.OpStatus |= EntityUpdateStatus.AutoIdChanged;
                }
                // The entity object itself goes into the list, not a copy, so later changes the
                // caller makes to it change the stored record.
                DataList.Add(entity);

                updResult.OpStatus |= EntityUpdateStatus.Inserted;

                // Notifies the context after the item is in the list, passing every flag collected
                // so far, such as RelatedAutoIdChanged.
                RDBContext.OnEntityUpdated(EntitySetType.PostHistory, updResult.OpStatus, entity);
            }
            else
            {
                // With this flag false, the condition on the next line is always true. A matching
                // stored item is kept as it is, and the incoming entity only takes over its id,
                // reporting KeyChanged if the id differed and Skipped if it did not.
                bool updateEntity = false;

                if (entity.IsPersisted || cntx.OverrideExisting || !updateEntity)
                {
                    // Scans by index for the item already found as oldValue, using the same four
                    // key fields, and stops at the first match.
                    for (int i = 0; i < DataList.Count; i++)
                    {
                        if (
                            DataList[i].PostHistoryTypeId == entity.PostHistoryTypeId &&
                            DataList[i].PostId == entity.PostId &&
                            DataList[i].UserId == entity.UserId &&
                            DataList[i].RevisionGUID == entity.RevisionGUID
                        )
                        {
                            // Aligns the incoming id with the stored one; for example, stored Id 7
                            // and incoming Id 0 gives the entity Id 7 and sets KeyChanged.
                            if (entity.Id != oldValue.Id)
                            {
                                entity.Id = oldValue.Id;
                                updResult.OpStatus |= EntityUpdateStatus.KeyChanged;
                            }

                            if (updateEntity)
                            {
                                if (!entity.IsCommentLoaded)
                                {
                                    entity.Comment = oldValue.Comment;
                                }
                                if (!entity.IsTextLoaded)
                                {
                                    entity.Text = oldValue.Text;
                                }

                                DataList[i] = entity;

                                oldValue.AutoLoadPostHistoryTypeRef = null;
                                oldValue.AutoLoadPostRef = null;
                                oldValue.AutoLoadUserRef = null;

                                updResult.OpStatus |= EntityUpdateStatus.AttributesUpdated;

                                RDBContext.OnEntityUpdated(EntitySetType.PostHistory, updResult.OpStatus, entity);
                            }
                            else
                            {
                                if ((updResult.OpStatus & EntityUpdateStatus.KeyChanged) != 0)
                                {
                                    // do nothing
                                }
                                else
                                {
                                    // Skipped is set only when the ids already matched, so this
                                    // path never reports both KeyChanged and Skipped.
                                    updResult.OpStatus |= EntityUpdateStatus.Skipped;
                                }
                            }

                            break;
                        }
                    }
                }
                else if (cntx.IgnoreInvalideItems)
                {
                    updResult.OpStatus |= EntityUpdateStatus.OpImpossible;
                }
                else
                {
                    throw new Exception("Overwriting existing entity is not allowed");
                }
            }

            // Rebuilds the lazy loaders from the keys as they stand after the save, including any
            // ids copied from the related saves above.
            var fk1_1 = entity.PostHistoryTypeId;
            entity.AutoLoadPostHistoryTypeRef = () => PostHistoryTypeRepo.DataList.Where(d => d.Id == fk1_1).SingleOrDefault();

            var fk2_2 = entity.PostId;
            entity.AutoLoadPostRef = () => PostRepo.DataList.Where(d => d.Id == fk2_2).SingleOrDefault();

            var fk3_3 = entity.UserId;
            entity.AutoLoadUserRef = () => UserRepo.DataList.Where(d => d.Id == fk3_3).SingleOrDefault();


            // Reached for both inserts and key matches; the entity is marked saved and unchanged,
            // and its cached distinct string is cleared so it is rebuilt from the current values.
            entity.IsPersisted = true;
            entity.IsEntityChanged = false;
            entity.DistinctString = null;

            return updResult;
        }


        ///<summary>
        /// This method takes the lookup key and looks after the <see cref="PostHistory"/> whose id matches the lookup key. The result is wrapped by an object of <see cref="PostHistory"/> if the lookup succeeds.
        ///</summary>
        public override PostHistory RepoLookupByKey(CallContext cntx, int _Id)
        {
            // Returns a shallow copy, so changing the result does not touch the stored item; the
            // result is null when no item has the id, and SingleOrDefault throws when two do.
            bool lockTaken = false;
            try
            {
                Monitor.Enter(SyncRoot, ref lockTaken);

                return
                (from d in DataList
                where d.Id == _Id
                select d.ShallowCopy(false, false)).SingleOrDefault();
            }
            finally
            {
                if (lockTaken) Monitor.Exit(SyncRoot);
            }
        }


        public override PostHistory RepoLoadEntityGraphRecurs(CallContext cntx, int _Id, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
        {
            // Goes through RepoLookupByKey, so the entity is a copy; each call below takes and
            // releases the lock on its own instead of holding it across the whole graph load.
            var entity = RepoLookupByKey(cntx, _Id);
            if (entity == null) return null;

            // Fills Comment and Text from the stored item and flags them loaded, taking only
            // Item1; a missing item would give null, but the lookup above has already ruled that
            // out.
            entity.Comment = RepoLoadEntityComment(cntx, _Id).Item1;
            entity.IsCommentLoaded = true;

            entity.Text = RepoLoadEntityText(cntx, _Id).Item1;
            entity.IsTextLoaded = true;

            // Parents are loaded first, then dependents; RepoLoadDependentsRecurs has no body
            // here, so only the parents and whatever their repositories load get attached.
            RepoLoadDependOnsRecurs(cntx, entity, excludedSets, futherDrillSets);
            RepoLoadDependentsRecurs(cntx, entity, excludedSets, futherDrillSets);

            return entity;
        }


        public override List<PostHistory> RepoLookupByNature(CallContext cntx, byte _PostHistoryTypeId, int _PostId, int? _UserId, string _RevisionGUID)
        {
            bool lockTaken = false;
            try
            {
                // Returns copies of every item whose four natural-key fields all match; the list
                // is empty when none match, and a null user id matches only items with no user.
                Monitor.Enter(SyncRoot, ref lockTaken);

                return
                (from d in DataList
                 where
                 d.PostHistoryTypeId == _PostHistoryTypeId &&
                 d.PostId == _PostId &&
                 d.UserId == _UserId &&
                 d.RevisionGUID == _RevisionGUID
                select d.ShallowCopy(false, false)).ToList();
            }
            finally
            {
                if (lockTaken) Monitor.Exit(SyncRoot);
            }
        }


        public override Tuple<string, bool> RepoLoadEntityComment(CallContext cntx, int _Id)
        {
            bool lockTaken = false;
            try
            {
                // Item2 separates a missing record, returned as (null, false), from a stored
                // record whose Comment is null, returned as (null, true).
                Monitor.Enter(SyncRoot, ref lockTaken);

                var entity =
                (from d in DataList
                 where d.Id == _Id
                 select d).SingleOrDefault();

                return entity == null ? new Tuple<string, bool>(null, false) : new Tuple<string, bool>(entity.Comment, true);
            }
            finally
            {
                if (lockTaken) Monitor.Exit(SyncRoot);
            }
        }

        public override Tuple<string, bool> RepoLoadEntityText(CallContext cntx, int _Id)
        {
            bool lockTaken = false;
            try
            {
                // Same pattern as RepoLoadEntityComment, returning the stored Text.
                Monitor.Enter(SyncRoot, ref lockTaken);

                var entity =
                (from d in DataList
                 where d.Id == _Id
                 select d).SingleOrDefault();

                return entity == null ? new Tuple<string, bool>(null, false) : new Tuple<string, bool>(entity.Text, true);
            }
            finally
            {
                if (lockTaken) Monitor.Exit(SyncRoot);
            }
        }

        public override PostHistoryType LoadUpperPostHistoryTypeRef(CallContext cntx, PostHistory entity)
        {
            bool lockTaken = false;
            try
            {
                // Reads the type list while holding this repository's lock and returns a copy of
                // the parent whose id equals the entity's foreign key, or null.
                Monitor.Enter(SyncRoot, ref lockTaken);

                return
                (from d in PostHistoryTypeRepo.DataList
                 where d.Id == entity.PostHistoryTypeId
                 select d.ShallowCopy(false, false)).SingleOrDefault();
            }
            finally
            {
                if (lockTaken) Monitor.Exit(SyncRoot);
            }
        }

        public override Post LoadUpperPostRef(CallContext cntx, PostHistory entity)
        {
            bool lockTaken = false;
            try
            {
                // Same lookup against the Post list using PostId.
                Monitor.Enter(SyncRoot, ref lockTaken);

                return
                (from d in PostRepo.DataList
                 where d.Id == entity.PostId
                 select d.ShallowCopy(false, false)).SingleOrDefault();
            }
            finally
            {
                if (lockTaken) Monitor.Exit(SyncRoot);
            }
        }

        public override User LoadUpperUserRef(CallContext cntx, PostHistory entity)
        {
            bool lockTaken = false;
            try
            {
                // Same lookup against the User list using UserId.
                Monitor.Enter(SyncRoot, ref lockTaken);

                return
                (from d in UserRepo.DataList
                 where d.Id == entity.UserId
                 select d.ShallowCopy(false, false)).SingleOrDefault();
            }
            finally
            {
                if (lockTaken) Monitor.Exit(SyncRoot);
            }
        }


        /// <summary>
        /// Walks upward from one PostHistory. For each parent set not excluded, it fills the
        /// reference if empty and lets that parent's repository load the parent's own parents. When
        /// futherDrillSets names the parent's set, it also loads that parent's dependents. A null
        /// entity returns at once.
        /// </summary>
        public void RepoLoadDependOnsRecurs(CallContext cntx, PostHistory entity, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
        {
            if (entity == null) return;

            if (excludedSets == null || !excludedSets.Contains(EntitySetType.PostHistoryType)) // prevent circular loading
            {
                var iface = new PostHistoryTypeRepo();

                // A reference that is already set is kept and not reloaded, so a caller can pass
                // in a partly built graph.
                if (entity.PostHistoryTypeRef == null)
                    entity.PostHistoryTypeRef = LoadUpperPostHistoryTypeRef(cntx, entity);

                iface.RepoLoadDependOnsRecurs(cntx, entity.PostHistoryTypeRef, excludedSets, futherDrillSets);

                if (futherDrillSets != null)
                {
                    // SingleOrDefault allows at most one drill entry per set type; two entries for
                    // the same type make it throw.
                    var relentdef = futherDrillSets.Where(d => d.SetType == EntitySetType.PostHistoryType).SingleOrDefault();
                    if (relentdef != null)
                    {
                        // The excluded list is copied before it is extended, so the caller's array
                        // stays as it was. Adding PostHistory keeps the parent's dependent load
                        // from walking back into this set, and the entry's RelatedSets are
                        // excluded too. Example: excluded {User} with RelatedSets {Post} becomes
                        // {User, PostHistory, Post}.
                        var exSetList = excludedSets != null ? new List<EntitySetType>(excludedSets) : new List<EntitySetType>();
                        exSetList.Add(EntitySetType.PostHistory);
                        if (relentdef.RelatedSets != null && relentdef.RelatedSets.Length > 0)
                            exSetList.AddRange(relentdef.RelatedSets);

                        iface.RepoLoadDependentsRecurs(cntx, entity.PostHistoryTypeRef, exSetList.ToArray(), futherDrillSets);
                    }
                }
            }

            if (excludedSets == null || !excludedSets.Contains(EntitySetType.Post)) // prevent circular loading
            {
                var iface = new PostRepo();

                if (entity.PostRef == null)
                    entity.PostRef = LoadUpperPostRef(cntx, entity);

                // When Body is not flagged loaded, it is fetched through the Post repository and
                // flagged; a supplied reference whose Body is already loaded is left alone.
                if (!entity.PostRef.IsBodyLoaded)
                {
                    entity.PostRef.Body = iface.RepoLoadEntityBody(cntx, entity.PostRef.Id).Item1;
                    entity.PostRef.IsBodyLoaded = true;
                }

                iface.RepoLoadDependOnsRecurs(cntx, entity.PostRef, excludedSets, futherDrillSets);

                if (futherDrillSets != null)
                {
                    var relentdef = futherDrillSets.Where(d => d.SetType == EntitySetType.Post).SingleOrDefault();
                    if (relentdef != null)
                    {
                        var exSetList = excludedSets != null ? new List<EntitySetType>(excludedSets) : new List<EntitySetType>();
                        exSetList.Add(EntitySetType.PostHistory);
                        if (relentdef.RelatedSets != null && relentdef.RelatedSets.Length > 0)
                            exSetList.AddRange(relentdef.RelatedSets);

                        iface.RepoLoadDependentsRecurs(cntx, entity.PostRef, exSetList.ToArray(), futherDrillSets);
                    }
                }
            }

            if (excludedSets == null || !excludedSets.Contains(EntitySetType.User)) // prevent circular loading
            {
                var iface = new UserRepo();

                // A user is looked up only when UserId is set; with no user reference, the whole
                // branch below is skipped.
                if (entity.UserId != null && entity.UserRef == null)
                    entity.UserRef = LoadUpperUserRef(cntx, entity);

                if (entity.UserRef != null)
                {
                    // AboutMe is fetched the same way as the post body when it is not yet loaded.
                    if (!entity.UserRef.IsAboutMeLoaded)
                    {
                        entity.UserRef.AboutMe = iface.RepoLoadEntityAboutMe(cntx, entity.UserRef.Id).Item1;
                        entity.UserRef.IsAboutMeLoaded = true;
                    }

                    iface.RepoLoadDependOnsRecurs(cntx, entity.UserRef, excludedSets, futherDrillSets);

                    if (futherDrillSets != null)
                    {
                        var relentdef = futherDrillSets.Where(d => d.SetType == EntitySetType.User).SingleOrDefault();
                        if (relentdef != null)
                        {
                            var exSetList = excludedSets != null ? new List<EntitySetType>(excludedSets) : new List<EntitySetType>();
                            exSetList.Add(EntitySetType.PostHistory);
                            if (relentdef.RelatedSets != null && relentdef.RelatedSets.Length > 0)
                                exSetList.AddRange(relentdef.RelatedSets);

                            iface.RepoLoadDependentsRecurs(cntx, entity.UserRef, exSetList.ToArray(), futherDrillSets);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Has no body, so nothing beneath a PostHistory is loaded when a graph walk reaches it.
        /// </summary>
        public void RepoLoadDependentsRecurs(CallContext cntx, PostHistory entity, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
        {
        }




        
        ///<summary>
        /// This is a callback method by the repository engine in response to Count method call.
        ///</summary>
        public override long RepoQueryItemCount(CallContext cntx, SortToken queryptr)
        {
            // Counts every item when no sort token is given. Otherwise the token's provider is
            // pointed at the list and builds the filtered query; assigning Source sets state on
            // the provider object held by the token.
            lock (SyncRoot)
            {
                var queryable =
                    from d in DataList
                    select d;

                if (queryptr == null)
                {
                    return queryable.Count();
                }

                var provider = queryptr.Provider as QueryProvider;
                provider.Source = queryable;

                bool gened;

                // GenQuery receives null where the paging methods pass prevlast, and reports
                // through gened whether it produced a query; if it did not, the exception below is
                // thrown.
                queryable = provider.GenQuery(cntx, null, out gened);

                if (gened)
                {
                    return queryable.Count();
                }

                throw new Exception("syntax error"); // this should never happen
            }
        }

        ///<summary>
        /// This method takes the sort token (as part of the call context) to filter the dataset and produce an enumerable of <see cref="PostHistory"/> objects.
        /// This is a callback method by the repository engine in response to Query method call.
        ///</summary>
        public override IEnumerable<PostHistory> RepoQuery(CallContext cntx, SortToken queryptr, int? maxcount = null)
        {
            // Passes false, so callers receive the stored objects themselves rather than copies
            // and can change live records through them.
            return _Query(cntx, queryptr, maxcount, false);
        }

        IEnumerable<PostHistory> _Query(CallContext cntx, SortToken queryptr, int? maxcount = null, bool shallowCopy = true)
        {
            // LINQ is deferred: the filter, Take and copy step run when the caller enumerates the
            // returned sequence, after this method has returned.
            lock (SyncRoot)
            {
                if (queryptr == null)
                {
                    var query0 =
                    from d in DataList
                    select shallowCopy ? d.ShallowCopy(false, false) : d;

                    // Without a token, Take follows list order, so maxcount 5 yields the first
                    // five stored items.
                    if (maxcount != null)
                        query0 = query0.Take(maxcount.Value);

                    return query0;
                }

                var queryable =
                    from d in DataList
                    select d;


                var provider = queryptr.Provider as QueryProvider;
                provider.Source = queryable;

                bool gened;

                queryable = provider.GenQuery(cntx, null, out gened);

                if (gened)
                {
                    // Take is applied after GenQuery, so maxcount limits the filtered, sorted
                    // result; a null maxcount leaves it unlimited.
                    if (maxcount != null)
                        queryable = queryable.Take(maxcount.Value);
                    var query1 =
                        from d in queryable
                        select shallowCopy ? d.ShallowCopy(false, false) : d;

                    return query1;
                }

                throw new Exception("syntax error"); // this should never happen
            }
        }

        ///<summary>
        /// This method returns shallow copies of the matching <see cref="PostHistory"/> objects.
        ///</summary>
        public override IEnumerable<PostHistory> RepoQueryAll(CallContext cntx, SortToken queryptr, int? maxcount = null)
        {
            // Same query as RepoQuery, but every item is a shallow copy.
            return _Query(cntx, queryptr, maxcount, true);
        }


        public override long RepoConstraintQueryCount(CallContext cntx, PostHistorySetConstraints constraints, SortToken queryptr)
        {
            lock (SyncRoot)
            {
                // A null wrap leaves that column unrestricted, and a set wrap must match its
                // KeyValue exactly; with all three null every item counts. The token's query is
                // then built on top of this filtered set.
                var queryable =
                from d in DataList
                where
                    (constraints.PostHistoryTypeIdWrap != null ? d.PostHistoryTypeId == constraints.PostHistoryTypeIdWrap.KeyValue : true) &&
                    (constraints.PostIdWrap != null ? d.PostId == constraints.PostIdWrap.KeyValue : true) &&
                    (constraints.UserIdWrap != null ? d.UserId == constraints.UserIdWrap.KeyValue : true)
                select d;

                if (queryptr == null)
                {
                    return queryable.Count();
                }

                var provider = queryptr.Provider as QueryProvider;
                provider.Source = queryable;

                bool gened;

                queryable = provider.GenQuery(cntx, null, out gened);

                if (gened)
                {
                    return queryable.Count();
                }

                throw new Exception("syntax error"); // this should never happen
            }
        }


        public override ConstraintsPtr[] RepoConstraintsFindMatches(CallContext cntx, PostHistorySetConstraints[] cnstSets, SortToken queryptr)
        {
            lock (SyncRoot)
            {
                // Only constraint sets with at least one match are recorded, with FkeysIndex
                // pointing back into cnstSets. Example: three sets matching 0, 4 and 2 items give
                // pointers (1, 4) and (2, 2). An empty input array gives an empty result.
                List<ConstraintsPtr> ptrs = new List<ConstraintsPtr>();

                for (int i = 0; i < cnstSets.Length; i++)
                {
                    var constraints = cnstSets[i];

                    var queryable =
                        from d in DataList
                        where
                            (constraints.PostHistoryTypeIdWrap != null ? d.PostHistoryTypeId == constraints.PostHistoryTypeIdWrap.KeyValue : true) &&
                            (constraints.PostIdWrap != null ? d.PostId == constraints.PostIdWrap.KeyValue : true) &&
                            (constraints.UserIdWrap != null ? d.UserId == constraints.UserIdWrap.KeyValue : true )
                        select d;

                    if (queryptr == null)
                    {
                        var found = queryable.Count();
                        if (found > 0)
                        {
                            ptrs.Add(new ConstraintsPtr(){FkeysIndex = i, ItemCount = found});
                        }
                    }
                    else
                    {
                        // The same provider serves every set; its Source is reset to the current
                        // set's filtered items before each GenQuery.
                        var provider = queryptr.Provider as QueryProvider;
                        provider.Source = queryable;

                        bool gened;

                        queryable = provider.GenQuery(cntx, null, out gened);

                        if (gened)
                        {
                            var found = queryable.Count();
                            if (found > 0)
                            {
                                ptrs.Add(new ConstraintsPtr() { FkeysIndex = i, ItemCount = found });
                            }
                        }
                        else throw new Exception("syntax error"); // this should never happen
                    }
                }

                return ptrs.ToArray();
            }
        }


        public override IEnumerable<PostHistory> RepoConstraintQuery(CallContext cntx, PostHistorySetConstraints constraints, SortToken queryptr, int? maxcount = null)
        {
            // Returns live stored items; RepoConstraintQueryAll is the copying variant.
            return _ConstraintQuery(cntx, constraints, queryptr, maxcount, false);
        }

        /// <summary>
        /// Same shape as _Query, with the three foreign key filters applied in both branches.
        /// </summary>
        IEnumerable<PostHistory> _ConstraintQuery(CallContext cntx, PostHistorySetConstraints constraints, SortToken queryptr, int? maxcount = null, bool shallowCopy = true)
        {
            lock (SyncRoot)
            {
                if (queryptr == null)
                {
                    var query0 =
                    from d in DataList
                    where
                        (constraints.PostHistoryTypeIdWrap != null ? d.PostHistoryTypeId == constraints.PostHistoryTypeIdWrap.KeyValue : true) &&
                        (constraints.PostIdWrap != null ? d.PostId == constraints.PostIdWrap.KeyValue : true) &&
                        (constraints.UserIdWrap != null ? d.UserId == constraints.UserIdWrap.KeyValue : true)
                    select
                         shallowCopy ? d.ShallowCopy(false, false) : d;

                    if (maxcount != null)
                        query0 = query0.Take(maxcount.Value);

                    return query0;
                }

                var queryable =
                    from d in DataList
                    where
                        (constraints.PostHistoryTypeIdWrap != null ? d.PostHistoryTypeId == constraints.PostHistoryTypeIdWrap.KeyValue : true) &&
                        (constraints.PostIdWrap != null ? d.PostId == constraints.PostIdWrap.KeyValue : true) &&
                        (constraints.UserIdWrap != null ? d.UserId == constraints.UserIdWrap.KeyValue : true)
                    select d;


                var provider = queryptr.Provider as QueryProvider;
                provider.Source = queryable;

                bool gened;

                queryable = provider.GenQuery(cntx, null, out gened);

                if (gened)
                {
                    if (maxcount != null)
                        queryable = queryable.Take(maxcount.Value);

                    var query1 =
                        from d in queryable
                        select shallowCopy ? d.ShallowCopy(false, false) : d;

                    return query1;
                }

                throw new Exception("syntax error"); // this should never happen
            }
        }


        public override IEnumerable<PostHistory> RepoConstraintQueryAll(CallContext cntx, PostHistorySetConstraints constraints, SortToken queryptr, int? maxcount = null)
        {
            return _ConstraintQuery(cntx, constraints, queryptr, maxcount, true);
        }





        ///<summary>
        /// This method query the database to return a page block. The result is wrapped by an objec of <see cref="PostHistoryPageBlock"/>. Generally speaking, this method can be 
        /// encapsulated by the combination of the methods <see cref="RepoGetPageItems"/> and <see cref="RepoQueryItemCount"/>. However, implementing the method here will derive better performance in general.
        ///</summary>
        public override PostHistoryPageBlock RepoGetPageBlocks(CallContext cntx, int pagesize, SortToken queryptr, PostHistory prevlast, int? maxblocks = null)
        {
            // Unlike the count and query methods, queryptr is used without a null check, so a sort
            // token is required here.
            lock (SyncRoot)
            {
                var src =
                    from d in DataList
                    select d;

                var provider = queryptr.Provider as QueryProvider;
                provider.Source = src;

                bool gened;

                // prevlast is handed to GenQuery here, while the count and plain query methods
                // pass null.
                src = provider.GenQuery(cntx, prevlast, out gened);

                if (!gened) throw new Exception("syntax error");

                int totalCount = src.Count();

                int nPageBlocks;
                int reminder;
                bool isLastBlock;
                
                // Works out how many pages this block holds. If more items remain than maxblocks
                // full pages, the block gets exactly maxblocks full pages and is not the last.
                // Otherwise every item fits, with a short final page. Example: 23 items at
                // pagesize 10 with maxblocks 2 gives 2 pages and isLastBlock false; maxblocks 3 or
                // null gives 3 pages, reminder 3, isLastBlock true.
                if (maxblocks != null)
                {
                    if (totalCount > maxblocks.Value * pagesize)
                    {
                        nPageBlocks = maxblocks.Value;
                        reminder = 0;
                        isLastBlock = false;
                    }
                    else
                    {
                        reminder = totalCount % pagesize;
                        nPageBlocks = reminder != 0 ? (totalCount / pagesize + 1) : (totalCount / pagesize);
                        isLastBlock = true;
                    }
                }
                else
                {
                    reminder = totalCount % pagesize;
                    nPageBlocks = reminder != 0 ? (totalCount / pagesize + 1) : (totalCount / pagesize);
                    isLastBlock = true;
                }

                
                PostHistoryPageBlock pblock = new PostHistoryPageBlock();

                pblock.TotalEntities = totalCount;
                // Ceiling of totalCount over pagesize: 23 items at 10 per page gives 3. A pagesize
                // of zero makes the modulo throw DivideByZeroException.
                pblock.TotalPages = (totalCount % pagesize == 0 ? totalCount / pagesize : totalCount / pagesize + 1);
               

                if (nPageBlocks > 0)
                {
                    List<PostHistory> blist = new List<PostHistory>();

                    for (int i = 0; i < nPageBlocks; i++)
                    {
                        // Every page in the block except the last is full; the last is short only
                        // when reminder is non-zero, so for 23 items at 10 per page the third page
                        // has pSize 3.
                        var pSize = (i < nPageBlocks - 1 ? pagesize : (reminder == 0 ? pagesize : reminder));

                        // Each page is kept only as its first and last item, pushed as a pair: for
                        // 23 items at 10 per page, positions 0 and 9, 10 and 19, 20 and 22. Each
                        // Skip and Take enumerates the query again from its start.
                        var first = i == 0 ? src.Take(1).Single() : src.Skip(i * pagesize).Take(1).Single();
                        blist.Add(first.ShallowCopy(false, false));

                        var last = src.Skip(i * pagesize + pSize - 1).Take(1).Single();
                        blist.Add(last.ShallowCopy(false, false));
                    }

                    var plist = new List<PostHistoryPage>();

                    // first, sum up items
                    for (int i = 0; i < blist.Count; i += 2)
                    {
                        // Pairs are read back two at a time, so Index_ is the page's zero-based
                        // position within this block.
                        var page = new PostHistoryPage(0);
                        page.Index_ = i / 2;
                        page.FirstItem = blist[i];
                        page.LastItem = blist[i + 1];
                        plist.Add(page);
                    }

                    pblock.IsLastBlock = isLastBlock;

                    if (maxblocks != null && pblock.IsLastBlock == false)
                    {
                        pblock.IsLastBlock = (blist.Count < maxblocks.Value);
                    }
                    // Only the final page of a last block is flagged as the last page.
                    if (pblock.IsLastBlock && plist.Count > 0)
                    {
                        plist[plist.Count - 1].IsLastPage = true;
                    }

                    pblock.Pages = plist.ToArray();
                    pblock.BlockCount = plist.Count;
                }
                else
                {
                    // An empty result still returns one empty page, with BlockCount zero,
                    // IsLastBlock true, and TotalEntities and TotalPages both zero.
                    pblock.BlockCount = 0;
                    pblock.IsLastBlock = true;

                    pblock.Pages = new PostHistoryPage[] { new PostHistoryPage(0) };
                }

                return pblock;
            }
        }


        ///<summary>
        /// The method query the database and returns an enumerable of <see cref="PostHistory"/> objects each acts as an item for display in a GUI grid.
        ///</summary>
        public override IEnumerable<PostHistory> RepoGetPageItems(CallContext cntx, int pagesize, SortToken queryptr, PostHistory prevlast)
        {
            // Requires a sort token, as RepoGetPageBlocks does, and returns at most pagesize items
            // of the generated query. With 23 matches and pagesize 10, the first branch takes 10;
            // with 7 matches, the second returns all 7. The items are copied into olist while the
            // lock is held, and the shallow copies are made from that list when the caller
            // enumerates.
            lock (SyncRoot)
            {
                var src =
                    from d in DataList
                    select d;

                var provider = queryptr.Provider as QueryProvider;
                provider.Source = src;

                bool gened;

                src = provider.GenQuery(cntx, prevlast, out gened);

                if (!gened) throw new Exception("syntax error");

                List<PostHistory> olist =
                    src.Count() > pagesize ?
                    src.Select(d => d).Take(pagesize).ToList() :
                    src.ToList();

                return from d in olist
                       select d.ShallowCopy(false, false);
            }
        }
    }
}
