/*
 * Keeps badges in a process-wide static list and serves them as an in-memory repository for
 * saving, lookup by key and by natural key, filtered queries, counts and paging. A save runs under
 * a static lock. It first saves a new or changed UserRef through the user repository, then checks
 * that UserId names a stored user, normalizes Date to UTC milliseconds, and inserts or matches on
 * the triple UserId, Date and Name. Ids come from the shared counter __maxIdId, which
 * InitRelationship raises above every loaded Id and which each insert advances. Queries set the
 * token provider's Source to a filtered sequence before calling GenQuery, and several lookups read
 * UserRepo.DataList directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using GarreLix.RDB.Data.StackExchange;
using GarreLix.RDB.Data.StackExchange.Memory;

namespace GarreLix.RDB.Data.StackExchange.Memory
{
    // ********* Badge *********

    // Parent Reference Properties: UserRef
    public partial class BadgeRepo : BadgeRepoBase
    {
        /// <summary>
        /// Backing store shared by every BadgeRepo instance; it stays null until DataList is first
        /// read, which lets InitRelationship and ResetRelationship do nothing before any badge
        /// exists.
        /// </summary>
        internal static List<Badge> _dataList = null;

        internal static List<Badge> DataList
        {   
            get { return _dataList ?? (_dataList = new List<Badge>()); }
        }
        /// <summary>
        /// Next Id to hand out. It starts at 1, InitRelationship lifts it to one above the largest
        /// loaded Id (Ids 3 and 7 give 8), and each insert takes its value and then increments it;
        /// nothing here lowers it.
        /// </summary>
        internal static int __maxIdId = 1;

        /// <summary>
        /// Run this after DataList holds its loaded items, so that the counter sees every Id and
        /// each item gets a lazy UserRef loader and a cleared DistinctString.
        /// </summary>
        internal static void InitRelationship()
        {
            if(_dataList == null) return ;

            foreach(var _item in _dataList.Select(d=> d))
            {
                // Copying UserId into a per-iteration local fixes the value the loader searches
                // for, so later edits to the item's UserId do not change which user it loads until
                // the loader is rebuilt.
                var _UserId = _item.UserId;
                // SingleOrDefault yields null when no user has that Id and throws if two users
                // share it.
                _item.AutoLoadUserRef = ()=> UserRepo.DataList.Where(d=> d.Id == _UserId).SingleOrDefault();

                _item.DistinctString = null;

                // Id maximal value + 1
                if(_item.Id >= BadgeRepo.__maxIdId) BadgeRepo.__maxIdId = _item.Id + 1;             
            }
        }

        /// <summary>
        /// Drops each badge's cached UserRef, its lazy loader and its DistinctString, so that items
        /// no longer hold User objects; InitRelationship can attach fresh loaders afterwards.
        /// </summary>
        internal static void ResetRelationship()
        {
            if(_dataList == null) return ;

            foreach(var _item in _dataList.Select(d=> d))
            {
                _item.DistinctString = null;
                _item.UserRef = null;
                _item.AutoLoadUserRef = null;
            }
        }

        /// <summary>
        /// Always returns null.
        /// </summary>
        public override string NextJoin(string membname, string psetid)
        {
            return null;
        }
        
        /// <summary>
        /// Reports true without checking anything, because the store is this static list.
        /// </summary>
        public override bool RepoDoesExist(CallContext cntx)
        {
            return true;
        }

        /// <summary>
        /// Because this field is static, one lock serializes saves, lookups and queries across all
        /// BadgeRepo instances.
        /// </summary>
        private static object SyncRoot = new object();

        /// <summary>
        /// The lock covers the whole save, including the nested user save, so the duplicate check
        /// and the insert cannot interleave with another save made through this method.
        /// </summary>
        public override BadgeUpdateResult RepoAddOrUpdate(CallContext cntx, Badge entity)
        {
            lock(SyncRoot)
            {
                return _repoAddOrUpdate(cntx, entity);
            }
        }

        /// <summary>
        /// Brings Date to UTC at millisecond precision so that stored values and natural-key
        /// comparisons agree. A Local or Unspecified value is converted with ToUniversalTime. The
        /// "fff" format then truncates, so 12:00:00.1234567 UTC becomes 12:00:00.123.
        /// </summary>
        public static void NormalizeDateTime(Badge entity)
        {
            DateTime v = entity.Date;
            if(v.Kind != DateTimeKind.Utc) v = v.ToUniversalTime();  

            // shrink it to milliseconds
            var _dtstr = v.ToString("yyyy-MM-dd HH:mm:ss.fff",CultureInfo.InvariantCulture);
            // Parsing with the explicit +00:00 offset gives a local-kind result, and
            // ToUniversalTime turns it back into the same instant with Kind Utc.
            entity.Date = DateTime.Parse(_dtstr+@"+00:00").ToUniversalTime();
        }

        /// <summary>
        /// Reports the outcome as OR-ed DbOperationStatus flags instead of throwing, except for an
        /// invalid foreign key or a refused overwrite. UpdatedItem is always the passed entity,
        /// which this method changes in place (Id, UserId, Date and flags).
        /// </summary>
        private BadgeUpdateResult _repoAddOrUpdate(CallContext cntx, Badge entity)
        {
            BadgeUpdateResult _result = new BadgeUpdateResult { UpdatedItem = entity };
                            
            // A referenced user that is new or edited is saved first, so the badge's UserId can
            // take whatever Id that save assigns.
            if(entity.UserRef != null)
            {
                if(entity.UserRef.IsEntityChanged || !entity.UserRef.IsPersisted)
                {
                    var _repo = RDBContext.CreateUserRepo();
                    var upd = _repo.RepoAddOrUpdate(cntx, entity.UserRef);

                    // A conflicting or missing user result stops the badge save with
                    // ValidationError and sets the badge itself as ConflictItem; the badge is not
                    // added.
                    if(upd.ConflictItem != null || upd.UpdatedItem == null)
                    {
                        _result.OpStatus |= DbOperationStatus.ValidationError;
                        _result.ConflictItem = entity;
                        return _result;
                    }
                    
                    // Any of these failure flags on the user save also stops here, and
                    // RelatedOpStatus passes the user's flags on so the caller can see the cause.
                    if((upd.OpStatus & DbOperationStatus.AlreadyExists) != 0 || 
                        (upd.OpStatus & DbOperationStatus.DescendantFailure) != 0 || 
                        (upd.OpStatus & DbOperationStatus.ValidationError) != 0 ||
                        (upd.OpStatus & DbOperationStatus.PersistenceFailure) != 0)
                    {
                        _result.OpStatus |= DbOperationStatus.ValidationError;
                        _result.RelatedOpStatus = upd.OpStatus;
                        return _result;
                    }
                    
                    if(entity.UserId != upd.UpdatedItem.Id) // should go first
                    {
                        entity.UserId = upd.UpdatedItem.Id; // foreign-key

                        // Example: a user persisted as Id 5 that the user save renumbers to 9 sets
                        // UserId to 9 and flags ForeignKeyChanged. A user that was new gets its
                        // UserId updated without this flag.
                        if((upd.OpStatus & DbOperationStatus.PrimaryKeyChanged) != 0) 
                        {
                            _result.OpStatus |= DbOperationStatus.ForeignKeyChanged;
                        }
                    }
                }
            }
                                            
            // Foreign key pre check
            if( UserRepo.DataList.Where(d=> d.Id == entity.UserId).SingleOrDefault() == null)
            {
                // The check reads UserRepo.DataList directly, so the user must already be stored,
                // either beforehand or by the save above. With IgnoreInvalideItems the badge is
                // skipped with DescendantFailure; otherwise the save throws.
                if(cntx.IgnoreInvalideItems)
                {
                    _result.OpStatus |= DbOperationStatus.DescendantFailure;
                    return _result;
                }
                else throw new Exception("Foreign key invalid!");
            }
                        
                        
            // Normalize values
            NormalizeDateTime(entity);

            // Date is normalized before the natural-key search below, so a value that differs only
            // below a millisecond matches the stored one.
            entity.NormalizeValues();
                        
            // UserId, Date and Name form the natural key. Inserts happen only when this search
            // finds nothing, so this method never adds a second item with the same triple;
            // SingleOrDefault would throw if the list held one.
            var mitm = DataList.Where(d=> d.UserId == entity.UserId && d.Date == entity.Date && d.Name == entity.Name ).SingleOrDefault();
            if(mitm == null)
            {
                var oldid = entity.Id;
                // New items always take the next counter value, which replaces whatever Id the
                // caller set.
                entity.Id = __maxIdId++;

                // Example: a badge marked persisted with Id 12 that is stored as new Id 40 gets
                // PrimaryKeyChanged.
                if(entity.IsPersisted && oldid != entity.Id) {
                    _result.OpStatus |= DbOperationStatus.PrimaryKeyChanged;
                }
                
                DataList.Add(entity);

                _result.OpStatus |= DbOperationStatus.InsertedNew;

                // RDBContext.OnEntityUpdated is called only after the item is in DataList, and it
                // receives the flags gathered so far.
                RDBContext.OnEntityUpdated(EntitySetType.Badge, _result.OpStatus, entity);
            }
            else
            {
                // With this flag false, a match never replaces the stored item: the entity only
                // takes over the stored Id, and the stored item keeps its own fields.
                bool _overwriteMode = false; // may not be as precise.. hence manual handling is eager

                // Entity is positively persisted or OverwriteExisting requested
                if(entity.IsPersisted || cntx.OverrideExisting || !_overwriteMode)
                {
                    // The loop finds the stored position of the matched triple, using the same
                    // natural-key test that produced mitm.
                    for(int i=0; i < DataList.Count; i++)
                    {
                        if(DataList[i].UserId == entity.UserId && DataList[i].Date == entity.Date && DataList[i].Name == entity.Name )
                        {
                            // Example: an entity with Id 12 that matches a stored item with Id 4
                            // becomes Id 4 and is flagged PrimaryKeyMerged.
                            if(entity.Id != mitm.Id)
                            {                        
                                entity.Id = mitm.Id;
                                _result.OpStatus |= DbOperationStatus.PrimaryKeyMerged;
                            }
                            
                            if(_overwriteMode) //changes made even if it doesnt incure invalid counters
                            {  
                                // Puts the caller's entity in place of the stored instance and
                                // clears the loader on the displaced one.
                                DataList[i] = entity;
                                mitm.AutoLoadUserRef = null;

                                _result.OpStatus |= DbOperationStatus.UpdatedExisting;

                                RDBContext.OnEntityUpdated(EntitySetType.Badge, _result.OpStatus, entity);
                            } 
                            else
                            {
                                // Primary Key has changed => with the manual handling, we may never hit here
                                if( (_result.OpStatus & DbOperationStatus.PrimaryKeyMerged) != 0) {
                                    // A merged key leaves PrimaryKeyMerged as the only match flag;
                                    // only a match whose Id already agreed is marked
                                    // ProcessedAlready.
                                    break;
                                }

                                _result.OpStatus |= DbOperationStatus.ProcessedAlready;
                            }
                            
                            break;
                        }
                    }
                }
                // Non-Positively persisted with OverwriteExisting false
                else if (cntx.IgnoreInvalideItems) 
                {
                    // Reports the clash without changing the store or throwing.
                    _result.OpStatus |= DbOperationStatus.AlreadyExists;
                }
                else
                {
                    throw new Exception("Overwriting existing entity is not allowed");
                }
            }
                        
            // Output Processing..
            var _dbUser = entity.UserId;
            // The loader is rebuilt from the final UserId, which the user save above may have
            // changed, so it looks up the user the badge now points at.
            entity.AutoLoadUserRef = ()=> UserRepo.DataList.Where(d=> d.Id == _dbUser).SingleOrDefault();
                                    
            // Every path that reaches here, including a merge, ProcessedAlready and AlreadyExists,
            // leaves the entity persisted and unchanged, which is the state this method's UserRef
            // check treats as needing no save.
            entity.IsPersisted = true; 
            entity.IsEntityChanged = false;      

            entity.DistinctString = null;    
            
            return _result;
        }    
        
        /// <summary>
        /// Returns null when no badge has the Id; a found item is returned through
        /// ShallowCopy(false, false).
        /// </summary>
        public override Badge RepoLookupByKey(CallContext cntx, int _Id)
        {
            lock(SyncRoot)
            {
                return DataList.Where(d=> d.Id == _Id).Select(d => d.ShallowCopy(false, false)).SingleOrDefault();
            }
        }
        
        /// <summary>
        /// A missing Id gives null, and the loading steps that follow accept null and simply
        /// return.
        /// </summary>
        public override Badge RepoLoadEntityGraphRecurs(CallContext cntx, int _Id, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
        {
            var _Item = RepoLookupByKey(cntx, _Id);       
            
            // Load dependon-items
            RepoLoadDependOnsRecurs(cntx, _Item, excludedSets, futherDrillSets);
                
            // Load Dependent-items
            RepoLoadDependentsRecurs(cntx, _Item, excludedSets, futherDrillSets);
                
            return _Item;
        }
  
        /// <summary>
        /// Matches on the exact natural-key triple. Saved dates are normalized to UTC milliseconds,
        /// so _Date must be in that form to match. No match gives an empty list.
        /// </summary>
        public override List<Badge> RepoLookupByNature(CallContext cntx, int _UserId, DateTime _Date, string _Name)
        {      
            lock(SyncRoot)
            {
                return DataList.Where(d=> d.UserId == _UserId && d.Date == _Date && d.Name == _Name).Select(d => d.ShallowCopy(false, false)).ToList();
            }
        }
        
        /// <summary>
        /// Reads UserRepo.DataList under this repository's lock and returns null when no user has
        /// the badge's UserId.
        /// </summary>
        public override User LoadUpperUserRef(CallContext cntx, Badge entity)
        {
            lock(SyncRoot)
            {
                return UserRepo.DataList.Where(d=> d.Id == entity.UserId).Select(d => d.ShallowCopy(false, false)).SingleOrDefault();
            }
        }
        
        /// DEPENDON
        public void RepoLoadDependOnsRecurs(CallContext cntx, Badge entity, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
        {
            // Null entities are ignored, so RepoLoadEntityGraphRecurs can pass a failed lookup
            // straight in.
            if(entity == null) return ;
            
            // Load UserRef
            if(excludedSets == null || !excludedSets.Contains(EntitySetType.User)) 
            {
                var _refRepo = new UserRepo();
            
                // A UserRef that is already attached is kept and not reloaded.
                if(entity.UserRef == null) 
                {
                    entity.UserRef = LoadUpperUserRef(cntx, entity);
                }

                // AboutMe is fetched through the user repository once and then flagged as loaded,
                // so repeated graph loads skip it.
                if(!entity.UserRef.IsAboutMeLoaded) 
                {
                    entity.UserRef.AboutMe = _refRepo.RepoLoadEntityAboutMe(cntx, entity.UserRef.Id).Item1;
                    entity.UserRef.IsAboutMeLoaded = true;
                }
                                        
                // Cascade load dependons
                _refRepo.RepoLoadDependOnsRecurs(cntx, entity.UserRef, excludedSets, futherDrillSets);

                // Reversal Dependent Cascade
                if(futherDrillSets != null)
                {                    
                    // SingleOrDefault throws if the drill list names User more than once.
                    var setinfo = futherDrillSets.Where(d=> d.SetType == EntitySetType.User).SingleOrDefault();                    
                    
                    if(setinfo != null) 
                    {
                        // Working on a copy leaves the caller's array untouched while Badge and
                        // the drill's related sets are added as exclusions for loading the user's
                        // dependents.
                        var _excludedSets = excludedSets != null? new List<EntitySetType>(excludedSets) : new List<EntitySetType>();
                        _excludedSets.Add(EntitySetType.Badge); // already loaded

                        if(setinfo.RelatedSets != null && setinfo.RelatedSets.Length > 0) 
                        {
                            _excludedSets.AddRange(setinfo.RelatedSets);
                        }

                        _refRepo.RepoLoadDependentsRecurs(cntx, entity.UserRef, _excludedSets.ToArray(), futherDrillSets);
                    }
                }
            }            
        }
        
        /// <summary>
        /// Has no body, so loading a badge graph fills only the depend-on side.
        /// </summary>
        public void RepoLoadDependentsRecurs(CallContext cntx, Badge entity, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
        {                        
        }
        
        /// <summary>
        /// With no token, every badge is counted. With a token, its provider filters the list, and
        /// when GenQuery reports no query expression the call throws "syntax error". The provider
        /// must be a BadgeRepoBase.QueryProvider.
        /// </summary>
        public override long RepoQueryItemCount(CallContext cntx, SortToken queryptr)
        {
            lock(SyncRoot)
            {
                var _items = DataList.Select(d=> d);
                if(queryptr == null) return _items.Count();
 
                var qProvider = queryptr.Provider as BadgeRepoBase.QueryProvider;
                // Setting Source binds the token's provider to this list, so each call that uses
                // the same token retargets it.
                qProvider.Source = _items;

                _items = qProvider.GenQuery(cntx, null, out var hasQExpr);
                if(hasQExpr) return _items.Count();
                else throw new Exception("syntax error"); 
            }           
        }
 
        public override IEnumerable<Badge> RepoQuery(CallContext cntx, SortToken queryptr, int? maxcount=null)
        {
            // Passes shallowCopy false, so the items yielded are the stored instances themselves.
            return _Query(cntx, queryptr, maxcount, false);
        }
 
        /// <summary>
        /// Without a token, the whole list is returned, optionally cut to maxcount. With a token,
        /// the filter runs first and maxcount applies to its result; for example, maxcount 5 over
        /// 12 matches yields the first 5 in the provider's order.
        /// </summary>
        private IEnumerable<Badge> _Query(CallContext cntx, SortToken queryptr, int? maxcount=null, bool shallowCopy = true)
        {
            lock(SyncRoot)
            {
                if(queryptr == null) 
                {
                    var _itemsAll = DataList.Select(d => shallowCopy ? d.ShallowCopy(false, false) : d );
                    if(maxcount == null) return _itemsAll;
                    else return _itemsAll.Take(maxcount.Value);
                }
                
                var _items = DataList.Select(d=> d);
                
                var qProvider = queryptr.Provider as BadgeRepoBase.QueryProvider;
                qProvider.Source = _items;
                
                _items = qProvider.GenQuery(cntx, null, out var hasQExpr);
                if(hasQExpr)
                {
                    if(maxcount != null) _items = _items.Take(maxcount.Value);

                    return _items.Select(d=> shallowCopy ? d.ShallowCopy(false, false) : d);
                }
                else throw new Exception("syntax error");                
            }            
        }
        
        public override IEnumerable<Badge> RepoQueryAll(CallContext cntx, SortToken queryptr, int? maxcount=null)
        {
            // Passes shallowCopy true, so each yielded item goes through ShallowCopy(false,
            // false).
            return _Query(cntx, queryptr, maxcount, true);
        }
        
        // Set Specific handlers
        public override long RepoConstraintQueryCount(CallContext cntx, BadgeSetConstraints constraints, SortToken queryptr)
        {
            lock(SyncRoot)
            {
                // A null UserIdWrap places no restriction, so every badge passes; otherwise only
                // that user's badges are counted.
                var _items = DataList.Where(d=> (constraints.UserIdWrap != null) ? (d.UserId == constraints.UserIdWrap.KeyValue) : true );
                
                if(queryptr == null) return _items.Count();
 
                var qProvider = queryptr.Provider as BadgeRepoBase.QueryProvider;
                qProvider.Source = _items;

                _items = qProvider.GenQuery(cntx, null, out var hasQExpr);
                if(hasQExpr) return _items.Count();
                else throw new Exception("syntax error"); 
            }           
        }
        
        /// <summary>
        /// Counts the matches for each constraint set and records only the non-empty ones with
        /// their position. For example, counts 0, 4 and 2 give {FkeysIndex 1, ItemCount 4} and
        /// {FkeysIndex 2, ItemCount 2}.
        /// </summary>
        public override ConstraintsPtr[] RepoConstraintsFindMatches(CallContext cntx, BadgeSetConstraints[] cnstSets, SortToken queryptr)
        {
            lock(SyncRoot)
            {
               List<ConstraintsPtr> dset = new List<ConstraintsPtr>();
               for(int ctr=0; ctr < cnstSets.Length; ctr++)
               {
                    var constraints = cnstSets[ctr];
                    var _items = DataList.Where(d=> (constraints.UserIdWrap != null) ? (d.UserId == constraints.UserIdWrap.KeyValue) : true  );
                     
                    if(queryptr == null)
                    {
                        var itemCount = _items.Count();
                        if(itemCount > 0) dset.Add(new ConstraintsPtr { FkeysIndex = ctr, ItemCount = itemCount});
                    }
                    else 
                    {
                        // The same provider gets a new Source for each constraint set, and Count
                        // runs before the next set reassigns it.
                        var qProvider = queryptr.Provider as BadgeRepoBase.QueryProvider;
                        qProvider.Source = _items;

                        _items = qProvider.GenQuery(cntx, null, out var hasQExpr);
                        if(hasQExpr) 
                        {
                            var itemCount = _items.Count();
                            if(itemCount > 0) dset.Add(new ConstraintsPtr { FkeysIndex = ctr, ItemCount = itemCount});
                        }
                        else throw new Exception("syntax error"); 
                    }
               }
               
               return dset.ToArray();
            }           
        }        
        
        public override IEnumerable<Badge> RepoConstraintQuery(CallContext cntx, BadgeSetConstraints constraints, SortToken queryptr, int? maxcount=null)
        {
            return  _ConstraintQuery(cntx, constraints, queryptr, maxcount, false);
        }
        
        /// <summary>
        /// Follows the same shape as _Query, with the UserIdWrap filter applied before the optional
        /// token and maxcount.
        /// </summary>
        private IEnumerable<Badge> _ConstraintQuery(CallContext cntx, BadgeSetConstraints constraints, SortToken queryptr, int? maxcount=null, bool shallowCopy = true)
        {
            lock(SyncRoot)
            {
                if(queryptr == null) 
                {
                    var _itemsAll = DataList.Where(d=> (constraints.UserIdWrap != null) ? (d.UserId == constraints.UserIdWrap.KeyValue) : true ).Select(d => shallowCopy ? d.ShallowCopy(false, false) : d );
                    if(maxcount == null) return _itemsAll;
                    else return _itemsAll.Take(maxcount.Value);
                }
                
                var _items = DataList.Where(d=> (constraints.UserIdWrap != null) ? (d.UserId == constraints.UserIdWrap.KeyValue) : true );
                
                var qProvider = queryptr.Provider as BadgeRepoBase.QueryProvider;
                qProvider.Source = _items;
                
                _items = qProvider.GenQuery(cntx, null, out var hasQExpr);
                if(hasQExpr)
                {
                    if(maxcount != null) _items = _items.Take(maxcount.Value);

                    return _items.Select(d=> shallowCopy ? d.ShallowCopy(false, false) : d);
                }
                else throw new Exception("syntax error");                
            }            
        }  
        
        public override IEnumerable<Badge> RepoConstraintQueryAll(CallContext cntx, BadgeSetConstraints constraints, SortToken queryptr, int? maxcount=null)
        {
            return  _ConstraintQuery(cntx, constraints, queryptr, maxcount, true);
        }                
        
        /// <summary>
        /// Splits the query result into pages of pagesize and returns the first and last items of
        /// each page, up to maxblocks pages. queryptr must be non-null and pagesize non-zero,
        /// because the counts divide by it.
        /// </summary>
        public override BadgePageBlock RepoGetPageBlocks(CallContext cntx, int pagesize, SortToken queryptr, Badge prevlast, int? maxblocks=null)
        {
            lock(SyncRoot)
            {              
                var _items = DataList.Select(d=> d);
                              
                var qProvider = queryptr.Provider as BadgeRepoBase.QueryProvider;
                qProvider.Source = _items;
                
                _items = qProvider.GenQuery(cntx, prevlast, out var hasQExpr);
                if(!hasQExpr) throw new Exception("syntax error");

                // Continue Pages
                int totalCount = _items.Count();
                int availableBlocks, itemsOnLastBlock;
                bool isLastBlockEnum;

                if(maxblocks != null)
                {
                    // Example: 23 items, pagesize 10 and maxblocks 2 give 2 full blocks that are
                    // not the last, because 23 exceeds 20. Exactly 20 items take the else branch
                    // instead.
                    if(totalCount > (maxblocks.Value * pagesize))
                    {
                        availableBlocks = maxblocks.Value;
                        itemsOnLastBlock = 0;
                        isLastBlockEnum = false;
                    }
                    else 
                    {
                        itemsOnLastBlock = totalCount % pagesize;                        
                        // Example: with pagesize 10, 23 items give 3 items on the last block and 3
                        // blocks, while 20 items give 0 and 2 blocks, where the last block is
                        // full.
                        availableBlocks = (itemsOnLastBlock != 0)? ((int)(totalCount / pagesize)) + 1 : (int)(totalCount / pagesize);
                        isLastBlockEnum = true;
                    }
                }
                else
                {
                    itemsOnLastBlock = totalCount % pagesize;                    
                    availableBlocks = (itemsOnLastBlock != 0)? ((int)(totalCount / pagesize)) + 1 : (int)(totalCount / pagesize);
                    isLastBlockEnum = true;
                }
                        
                // Start preparing result
                var pgResult = new BadgePageBlock();                
                pgResult.TotalEntities = totalCount;
                // TotalPages counts every page of the result regardless of maxblocks; 23 items at
                // pagesize 10 give 3.
                pgResult.TotalPages = (totalCount % pagesize == 0) ? (int)(totalCount / pagesize) : (int)(totalCount / pagesize) + 1;
                
               if(availableBlocks > 0 )
               {
                    var lnpItems = new List<Badge>();
                    for(int bi = 0; bi < availableBlocks; bi++)
                    {
                        // Every block except the last is full, and the last one has
                        // itemsOnLastBlock items unless that value is 0.
                        var _blockSize = ( (bi < (availableBlocks-1)) || itemsOnLastBlock == 0) ? pagesize : itemsOnLastBlock;
                        
                        // Block bi starts at index bi*pagesize and ends at bi*pagesize + size - 1.
                        // With 23 items and pagesize 10, the index pairs are 0/9, 10/19 and 20/22.
                        var _bpfi = (bi == 0) ? _items.Take(1).Single() : _items.Skip(bi * pagesize).Take(1).Single();
                        lnpItems.Add(_bpfi.ShallowCopy(false, false));
                                                
                        var _bpli = _items.Skip( (bi * pagesize) + _blockSize - 1).Take(1).Single();
                        lnpItems.Add(_bpli.ShallowCopy(false, false));
                    }
                
                    var list = new List<BadgePage>();
                    // lnpItems holds first and last items in pairs, so each step of two builds one
                    // page, whose Index_ is the pair number.
                    for(int bpi=0; bpi < lnpItems.Count; bpi += 2 )
                    {
                        var _bp = new BadgePage(0);

                        _bp.Index_ = (int)(bpi / 2);
                        _bp.FirstItem = lnpItems[bpi];
                        _bp.LastItem = lnpItems[bpi+1];
                        
                        list.Add(_bp);
                    }

                    pgResult.IsLastBlock = isLastBlockEnum;
                    // When maxblocks cut the blocks off, IsLastBlock is recomputed from the number
                    // of collected boundary items, which is two per block.
                    if(maxblocks != null && !pgResult.IsLastBlock && lnpItems.Count > 0)
                    {
                        // Is Block limit reached, its not, so..
                        pgResult.IsLastBlock = (lnpItems.Count < maxblocks.Value);
                    }
                    // Only a final block marks its last page with IsLastPage.
                    if(pgResult.IsLastBlock && list.Count > 0) list[list.Count-1].IsLastPage = true;

                    pgResult.Pages = list.ToArray();
                    pgResult.BlockCount = list.Count;
               }
               else
               {
                   pgResult.BlockCount = 0;
                   pgResult.IsLastBlock = true;
                   // An empty result still carries one blank page, so Pages always has at least
                   // one entry.
                   pgResult.Pages = new BadgePage[]{ new BadgePage(0) };
               }
                
                return pgResult;
            }               
        }
        
        /// <summary>
        /// Returns at most pagesize items from what GenQuery yields for prevlast; for example, 23
        /// items with pagesize 10 give the first 10. queryptr must be non-null.
        /// </summary>
        public override IEnumerable<Badge> RepoGetPageItems(CallContext cntx, int pagesize, SortToken queryptr, Badge prevlast)
        {
            lock(SyncRoot)
            {              
                var _items = DataList.Select(d=> d);
                              
                var qProvider = queryptr.Provider as BadgeRepoBase.QueryProvider;
                qProvider.Source = _items;
                
                _items = qProvider.GenQuery(cntx, prevlast, out var hasQExpr);
                if(!hasQExpr) throw new Exception("syntax error");

                var _othrItems = (_items.Count() > pagesize) ? _items.Select(d=> d).Take(pagesize).ToList() : _items.ToList();
                
                return _othrItems.Select(d=> d.ShallowCopy(false, false));
            }                
        }
    }
}
