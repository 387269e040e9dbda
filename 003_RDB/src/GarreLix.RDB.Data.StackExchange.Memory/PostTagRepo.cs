/*
 * Keeps PostTag link records, each keyed by a PostId and TagId pair, in one static in-memory list
 * shared by every instance and guarded by one static lock object. Writes go through
 * RepoAddOrUpdate. It first saves any unsaved or changed Post and Tag attached to the entity
 * through their own repositories. It then checks both foreign keys against PostRepo.DataList and
 * TagRepo.DataList before adding the link. Reads filter the list by key, by constraint wrappers or
 * through the QueryProvider carried by a SortToken, and InitRelationship and ResetRelationship
 * attach and detach the lazy loaders that resolve each record's Post and Tag by id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;


namespace GarreLix.RDB.Data.StackExchange.Memory
{
	// Item TagRef
	// Item PostRef

    /// <summary>
    /// Repository class for the relation PostTag
	/// </summary>
    public partial class PostTagRepo: PostTagRepoBase
	{
        /// <summary>
        /// Single lock shared by all instances; every locked method enters it with Monitor.Enter
        /// and exits in finally only when lockTaken was set, so a failed Enter never leads to an
        /// unmatched Exit.
        /// </summary>
        private static object SyncRoot = new object();
		/// <summary>
		/// Backing store for every PostTag record, created on first DataList access;
		/// InitRelationship and ResetRelationship read the field itself, so they do nothing until
		/// something has touched DataList.
		/// </summary>
		internal static List<PostTag> _dataList = null;
		internal static List<PostTag> DataList
		{
			get
			{
				if( _dataList == null ) _dataList = new List<PostTag>();
				return _dataList;
			}
		}
		#region Auto Load Relationship

		/// <summary>
		/// Rebinds AutoLoadPostRef and AutoLoadTagRef on every stored record so each resolves its
		/// Post or Tag on demand from the other repositories' static lists; SingleOrDefault there
		/// throws if two parents share an id.
		/// </summary>
		internal static void InitRelationship()
		{
			if( _dataList == null ) return;
			foreach( var dval in _dataList.Select(d=>d) )
			{
				// The id is copied into a local so the delegate keeps the value read now; a later
				// change to the record's PostId does not change which Post this loader returns.
				var e_PostId = dval.PostId;
				dval.AutoLoadPostRef = delegate()
				{
					return PostRepo.DataList.Where(d => d.Id==e_PostId).SingleOrDefault();
				};
				var e_TagId = dval.TagId;
				dval.AutoLoadTagRef = delegate()
				{
					return TagRepo.DataList.Where(d => d.Id==e_TagId).SingleOrDefault();
				};
				
				// DistinctString is reset whenever loaders are rebound, as ResetRelationship and
				// the end of _repoAddOrUpdate also do.
				dval.DistinctString = null; /*DistinctString change*/
			}
		}
        /// <summary>
        /// Undoes InitRelationship: every record loses its loaded Post and Tag and both loaders,
        /// keeping only PostId and TagId.
        /// </summary>
        internal static void ResetRelationship()
        {
            if (_dataList == null) return;
            foreach (var dval in _dataList.Select(d=>d))
            {
                dval.DistinctString = null; /*DistinctString change*/
				dval.PostRef = null;
				dval.AutoLoadPostRef = null;
				dval.DistinctString = null; /*DistinctString change*/
				dval.TagRef = null;
				dval.AutoLoadTagRef = null;
				
            }
        }
		#endregion Auto Load Relationship
		#region Join Helper

		/// <summary>
		/// The switch has no cases, so every member name returns null.
		/// </summary>
		public override string NextJoin( string membname , string psetid)
		{
			switch(membname)
			{
				default: return null;
			}
		}
		#endregion Join Helper
		#region RepoMisc

		/// <summary>
		/// The store is an in-process list, so it is reported as existing without any check.
		/// </summary>
		public override 
		bool RepoDoesExist( CallContext cntx )
		{
			return true;
		}
		#endregion RepoMisc
		#region Repo AddOrUpdate

		/// <summary>
		/// The whole save, including the nested Post and Tag saves, runs while SyncRoot is held.
		/// </summary>
		public override 
		PostTagUpdateResult RepoAddOrUpdate( CallContext cntx, PostTag entity )
		{
			bool lockTaken = false;
			try
			{
				System.Threading.Monitor.Enter( SyncRoot, ref lockTaken );
				return _repoAddOrUpdate( cntx, entity );
			}
			finally
			{
				if(lockTaken == true) System.Threading.Monitor.Exit( SyncRoot );
			}
		}
        PostTagUpdateResult _repoAddOrUpdate( CallContext cntx, PostTag entity )
		{
			var result = new PostTagUpdateResult{ UpdatedItem = entity };
			
			// Only a Post that is unsaved or flagged as changed is written; a failed parent save
			// becomes FKViolation on this result, with the link entity as ConflictItem, and
			// nothing else is saved.
			if(entity.PostRef != null && (entity.PostRef.IsEntityChanged || !entity.PostRef.IsPersisted))
			{
				var pColl = base.RDBContext.CreatePostRepo();
				var pRslt = pColl.RepoAddOrUpdate(cntx,entity.PostRef);
				if(pRslt.ConflictItem != null || pRslt.UpdatedItem == null)
				{
					result.OpStatus |= EntityUpdateStatus.FKViolation;
					result.ConflictItem = entity;
					return result;
				}
				// Any of these four parent flags also stops the save, with the parent's flags kept
				// in RelatedOpStatus; a parent result carrying Updated stops the link too, so the
				// link proceeds only past a parent result with none of them.
				if( (pRslt.OpStatus & EntityUpdateStatus.KeySetConflict ) != 0 || 
					(pRslt.OpStatus & EntityUpdateStatus.NotFound ) != 0 || 
					(pRslt.OpStatus & EntityUpdateStatus.FKViolation ) != 0 || 
					(pRslt.OpStatus & EntityUpdateStatus.Updated ) != 0 )
				{
					result.OpStatus |= EntityUpdateStatus.FKViolation;
					result.RelatedOpStatus = pRslt.OpStatus;
					return result;
				}
				// The parent repository may return a different id, and the link takes it over;
				// e.g. PostId 0 with a returned Id of 17 sets PostId to 17, and an AutoCorrected
				// parent adds ChildAutoCorrected here.
				if(entity.PostId != pRslt.UpdatedItem.Id)
				{
					entity.PostId = pRslt.UpdatedItem.Id;
					if((pRslt.OpStatus & EntityUpdateStatus.AutoCorrected) != 0)
					{
						result.OpStatus |= EntityUpdateStatus.ChildAutoCorrected;
					}
				}
			}
			// Same steps for the Tag, run after the Post so a Post failure returns before any Tag
			// is written.
			if(entity.TagRef != null && (entity.TagRef.IsEntityChanged || !entity.TagRef.IsPersisted))
			{
				var pColl = base.RDBContext.CreateTagRepo();
				var pRslt = pColl.RepoAddOrUpdate(cntx,entity.TagRef);
				if(pRslt.ConflictItem != null || pRslt.UpdatedItem == null)
				{
					result.OpStatus |= EntityUpdateStatus.FKViolation;
					result.ConflictItem = entity;
					return result;
				}
				if( (pRslt.OpStatus & EntityUpdateStatus.KeySetConflict ) != 0 || 
					(pRslt.OpStatus & EntityUpdateStatus.NotFound ) != 0 || 
					(pRslt.OpStatus & EntityUpdateStatus.FKViolation ) != 0 || 
					(pRslt.OpStatus & EntityUpdateStatus.Updated ) != 0 )
				{
					result.OpStatus |= EntityUpdateStatus.FKViolation;
					result.RelatedOpStatus = pRslt.OpStatus;
					return result;
				}
				if(entity.TagId != pRslt.UpdatedItem.Id)
				{
					entity.TagId = pRslt.UpdatedItem.Id;
					if((pRslt.OpStatus & EntityUpdateStatus.AutoCorrected) != 0)
					{
						result.OpStatus |= EntityUpdateStatus.ChildAutoCorrected;
					}
				}
			}
			{
				// Both foreign keys are checked even when no parent object was attached; a missing
				// one returns NotFound without storing when IgnoreInvalideItems is set, and throws
				// otherwise.
				var pFkeySource_Fld = entity.PostId;
				var fkFound = PostRepo.DataList.Where(d => d.Id == pFkeySource_Fld).SingleOrDefault();
				if(fkFound == null)
				{
					if(cntx.IgnoreInvalideItems)
					{
						result.OpStatus |= EntityUpdateStatus.NotFound;
						return result;
					}
					throw new System.Exception("Foreign key invalid!");
				}
			}
			{
				var pFkeySource_Fld = entity.TagId;
				var fkFound = TagRepo.DataList.Where(d => d.Id == pFkeySource_Fld).SingleOrDefault();
				if(fkFound == null)
				{
					if(cntx.IgnoreInvalideItems)
					{
						result.OpStatus |= EntityUpdateStatus.NotFound;
						return result;
					}
					throw new System.Exception("Foreign key invalid!");
				}
			}
			entity.NormalizeValues();
			// The PostId and TagId pair is the key, so at most one stored record should match;
			// SingleOrDefault throws if the list already holds duplicates.
			var recordExisting = DataList.Where(d=>d.PostId == entity.PostId && d.TagId == entity.TagId).SingleOrDefault();
			if(recordExisting == null)
			{
				DataList.Add( entity );
				result.OpStatus |= EntityUpdateStatus.New;
				base.RDBContext.OnEntityUpdated(EntitySetType.PostTag, result.OpStatus, entity);
			}
			else
			{
				// With updatable set to false the first branch is always taken; the stored record
				// stays in place, the incoming entity is not added, and the result gets Existed
				// unless Ignored is already set.
				bool updatable = false;
				if(entity.IsPersisted || cntx.OverrideExisting || !updatable )
				{
					for(int index = 0; index < DataList.Count; index++)
					{
						if(DataList[index].PostId == entity.PostId && DataList[index].TagId == entity.TagId)
						{
							if(updatable)
							{
								DataList[index] = entity;
								recordExisting.AutoLoadPostRef = null;
								recordExisting.AutoLoadTagRef = null;
								result.OpStatus |= EntityUpdateStatus.Replaced;
								base.RDBContext.OnEntityUpdated(EntitySetType.PostTag, result.OpStatus, entity);
							}
							else if( (result.OpStatus & EntityUpdateStatus.Ignored) == 0 )
							{
								result.OpStatus |= EntityUpdateStatus.Existed;
							}
							break;
						}
					}
				}
				else if(cntx.IgnoreInvalideItems)
				{
					result.OpStatus |= EntityUpdateStatus.KeySetConflict;
				}
				else throw new System.Exception("Overwriting existing entity is not allowed");
			}

			// Whether added or found existing, the entity gets loaders bound to its final ids and
			// is marked persisted and unchanged.
			var PostId_Copy = entity.PostId;
			entity.AutoLoadPostRef = delegate()
			{
				return PostRepo.DataList.Where(d => d.Id==PostId_Copy).SingleOrDefault();
			};
			var TagId_Copy = entity.TagId;
			entity.AutoLoadTagRef = delegate()
			{
				return TagRepo.DataList.Where(d => d.Id==TagId_Copy).SingleOrDefault();
			};

			entity.IsPersisted = true;
			entity.IsEntityChanged = false;
			entity.DistinctString = null;
			return result;
		}
		#endregion Repo AddOrUpdate
		#region Repo Select
		
		/// <summary>
		/// Returns ShallowCopy(false,false) of the record matching both keys, or null when none
		/// matches.
		/// </summary>
		public override 
		PostTag RepoLookupByKey( CallContext cntx , int  _PostId, int  _TagId)
		{
			bool lockTaken = false;
			try
			{
				System.Threading.Monitor.Enter( SyncRoot, ref lockTaken );
				var _dataFound = DataList.Where(d=>d.PostId == _PostId && d.TagId == _TagId);
				return _dataFound.Select(d=>d.ShallowCopy(false,false)).SingleOrDefault();
			}
			finally
			{
				if(lockTaken == true) System.Threading.Monitor.Exit( SyncRoot );
			}
		}
		/// <summary>
		/// Looks the record up, then loads its parents; the dependents step has an empty body. A
		/// missing key gives null, which RepoLoadDependOnsRecurs returns on at once.
		/// </summary>
		public override
		PostTag RepoLoadEntityGraphRecurs( CallContext cntx, int _PostId, int _TagId, EntitySetType[] excludedSets = null, EntitySetRelation[] futherDrillSets = null )
		{
			var entity = RepoLookupByKey(cntx,_PostId,_TagId);
			RepoLoadDependOnsRecurs( cntx, entity, excludedSets, futherDrillSets );
			RepoLoadDependentsRecurs( cntx, entity, excludedSets, futherDrillSets );
			return entity;
		}

		/// <summary>
		/// Same filter as RepoLookupByKey but returns a list of copies, empty when nothing matches.
		/// </summary>
		public override 
		List<PostTag> RepoLookupByNature( CallContext cntx , int  _PostId, int  _TagId)
		{
			bool lockTaken = false;
			try
			{
				System.Threading.Monitor.Enter( SyncRoot, ref lockTaken );
				var _dataFound = DataList.Where(d=>d.PostId == _PostId && d.TagId == _TagId);
				return _dataFound.Select(d=>d.ShallowCopy(false,false)).ToList();
			}
			finally
			{
				if(lockTaken == true) System.Threading.Monitor.Exit( SyncRoot );
			}
		}

		/// <summary>
		/// Holds this repository's SyncRoot while reading PostRepo.DataList and returns a copy of
		/// the matching Post, or null.
		/// </summary>
		public override
		Post LoadUpperPostRef( CallContext cntx, PostTag entity)
		{
			bool lockTaken = false;
			try
			{
				System.Threading.Monitor.Enter( SyncRoot, ref lockTaken );
				var _dataFound = PostRepo.DataList.Where(d => d.Id==entity.PostId );
				return _dataFound.Select(d=>d.ShallowCopy(false,false)).SingleOrDefault();
			}
			finally
			{
				if(lockTaken == true) System.Threading.Monitor.Exit( SyncRoot );
			}
		}
		/// <summary>
		/// Tag counterpart of LoadUpperPostRef, keyed by TagId.
		/// </summary>
		public override
		Tag LoadUpperTagRef( CallContext cntx, PostTag entity)
		{
			bool lockTaken = false;
			try
			{
				System.Threading.Monitor.Enter( SyncRoot, ref lockTaken );
				var _dataFound = TagRepo.DataList.Where(d => d.Id==entity.TagId );
				return _dataFound.Select(d=>d.ShallowCopy(false,false)).SingleOrDefault();
			}
			finally
			{
				if(lockTaken == true) System.Threading.Monitor.Exit( SyncRoot );
			}
		}

		/// <summary>
		/// Walks upward. For each parent set not excluded it loads the parent if absent and, for a
		/// Post, its body when IsBodyLoaded is false. It then recurses into that parent's own
		/// parents. When futherDrillSets names the parent set, it also loads the parent's
		/// dependents, with PostTag added to the exclusions so the walk does not come back to this
		/// set.
		/// </summary>
		public void RepoLoadDependOnsRecurs( CallContext cntx, PostTag entity, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets )
		{
			if(entity == null) return;
			if(excludedSets == null || !excludedSets.Contains(EntitySetType.Post))
			{
				var repo = new PostRepo();
				if(entity.PostRef == null) entity.PostRef = LoadUpperPostRef( cntx, entity );
				if(!entity.PostRef.IsBodyLoaded)
				{
					entity.PostRef.Body = repo.RepoLoadEntityBody( cntx , entity.PostRef.Id).Item1;
					entity.PostRef.IsBodyLoaded = true;
				}
				repo.RepoLoadDependOnsRecurs( cntx, entity.PostRef, excludedSets, futherDrillSets );
				if(futherDrillSets != null)
				{
					// SingleOrDefault throws if futherDrillSets lists the Post set more than once.
					var matchedEset = futherDrillSets.Where(d=>d.SetType == EntitySetType.Post).SingleOrDefault();
					if(matchedEset != null)
					{
						// A new list is built so the caller's excludedSets array stays as it was;
						// e.g. excludedSets {Tag} with no RelatedSets gives {Tag, PostTag} for
						// this branch only.
						var excludedSets2 = excludedSets != null ? new List<EntitySetType>(excludedSets) : new List<EntitySetType>();
						excludedSets2.Add( EntitySetType.PostTag );
						if(matchedEset.RelatedSets != null && matchedEset.RelatedSets.Length > 0)
							excludedSets2.AddRange( matchedEset.RelatedSets );
						repo.RepoLoadDependentsRecurs( cntx, entity.PostRef, excludedSets2.ToArray(), futherDrillSets );
					}
				}
			}
			if(excludedSets == null || !excludedSets.Contains(EntitySetType.Tag))
			{
				var repo = new TagRepo();
				// Unlike Post, the Tag has no separate body loaded here.
				if(entity.TagRef == null) entity.TagRef = LoadUpperTagRef( cntx, entity );
				repo.RepoLoadDependOnsRecurs( cntx, entity.TagRef, excludedSets, futherDrillSets );
				if(futherDrillSets != null)
				{
					var matchedEset = futherDrillSets.Where(d=>d.SetType == EntitySetType.Tag).SingleOrDefault();
					if(matchedEset != null)
					{
						var excludedSets2 = excludedSets != null ? new List<EntitySetType>(excludedSets) : new List<EntitySetType>();
						excludedSets2.Add( EntitySetType.PostTag );
						if(matchedEset.RelatedSets != null && matchedEset.RelatedSets.Length > 0)
							excludedSets2.AddRange( matchedEset.RelatedSets );
						repo.RepoLoadDependentsRecurs( cntx, entity.TagRef, excludedSets2.ToArray(), futherDrillSets );
					}
				}
			}
		}
		/// <summary>
		/// Empty: no set below PostTag is loaded.
		/// </summary>
		public void RepoLoadDependentsRecurs( CallContext cntx, PostTag entity, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets  )
		{
		}
		/// <summary>
		/// Counts all records, or those the SortToken's query keeps; when the provider reports the
		/// query as not applied, a syntax error exception is thrown.
		/// </summary>
		public override 
		long RepoQueryItemCount( CallContext cntx , SortToken queryptr)
		{
			bool lockTaken = false;
			try
			{
				System.Threading.Monitor.Enter( SyncRoot, ref lockTaken );
				var _dataFound = DataList.Select(d=>d);
				if(queryptr == null)
				{
					return _dataFound.Count();
				}
				// The provider's Source is replaced before GenQuery, so the same SortToken is
				// rebound to this list on every call.
				var qprov = queryptr.Provider as QueryProvider;
				qprov.Source = _dataFound;
				bool pApplied;
				_dataFound = qprov.GenQuery( cntx, null, out pApplied);
				if(pApplied) return _dataFound.Count();
				throw new Exception("syntax error");
			}
			finally
			{
				if(lockTaken == true) System.Threading.Monitor.Exit( SyncRoot );
			}
		}
		public override 
		IEnumerable<PostTag> RepoQuery( CallContext cntx , SortToken queryptr, int? maxcount = null)
		{
			return _Query(cntx,queryptr,maxcount,false/*no copy*/);
		}
		/// <summary>
		/// shallowCopy decides whether callers get the stored objects (RepoQuery) or copies
		/// (RepoQueryAll); maxcount is applied after the provider's query.
		/// </summary>
		IEnumerable<PostTag> _Query( CallContext cntx , SortToken queryptr, int? maxcount, bool shallowCopy )
		{
			bool lockTaken = false;
			try
			{
				System.Threading.Monitor.Enter( SyncRoot, ref lockTaken );
				if(queryptr == null)
				{                    
					IEnumerable<PostTag> result1 = DataList.Select(d=> shallowCopy ? d.ShallowCopy(false,false) : d);
					if(maxcount != null) result1 = result1.Take((int)maxcount);
					return result1;
				}
				var _dataFound = DataList.Select(d=>d);
				var qprov = queryptr.Provider as QueryProvider;
				qprov.Source = _dataFound;
				bool pApplied;
				_dataFound = qprov.GenQuery( cntx, null, out pApplied);
				if(pApplied)
				{
					if(maxcount != null) _dataFound = _dataFound.Take((int)maxcount);
					return _dataFound.Select(d=> shallowCopy ? d.ShallowCopy(false,false) : d);
				}
				throw new Exception("syntax error");
			}
			finally
			{
				if(lockTaken == true) System.Threading.Monitor.Exit( SyncRoot );
			}
		}
		public override 
		IEnumerable<PostTag> RepoQueryAll( CallContext cntx , SortToken queryptr, int? maxcount = null)
		{
			return _Query(cntx,queryptr,maxcount,true/*copy*/);
		}
		/// <summary>
		/// A null wrapper does not filter; e.g. PostIdWrap with KeyValue 5 and no TagIdWrap counts
		/// every link of post 5.
		/// </summary>
		public override 
		long RepoConstraintQueryCount( CallContext cntx, PostTagSetConstraints constraints, SortToken queryptr )
		{
			bool lockTaken = false;
			try
			{
				System.Threading.Monitor.Enter( SyncRoot, ref lockTaken );
				var _dataFound = DataList.Where(d=>( constraints.PostIdWrap != null ? d.PostId == constraints.PostIdWrap.KeyValue : true)&&( constraints.TagIdWrap != null ? d.TagId == constraints.TagIdWrap.KeyValue : true));
				if(queryptr == null)
				{
					return _dataFound.Count();
				}
				var qprov = queryptr.Provider as QueryProvider;
				qprov.Source = _dataFound;
				bool pApplied;
				_dataFound = qprov.GenQuery( cntx, null, out pApplied);
				if(pApplied) return _dataFound.Count();
				throw new Exception("syntax error");
			}
			finally
			{
				if(lockTaken == true) System.Threading.Monitor.Exit( SyncRoot );
			}
		}
		/// <summary>
		/// Runs each constraint set on its own and reports only those with at least one match,
		/// keeping the set's position in FkeysIndex; e.g. three sets matching 2, 0 and 4 records
		/// give entries for indexes 0 and 2 only.
		/// </summary>
		public override 
		ConstraintsPtr[] RepoConstraintsFindMatches( CallContext cntx , PostTagSetConstraints[] cnstSets, SortToken queryptr)
		{
			bool lockTaken = false;
			try
			{
				System.Threading.Monitor.Enter( SyncRoot, ref lockTaken );
				var result = new List<ConstraintsPtr>();
				for(int index = 0; index < cnstSets.Length; index++)
				{
					PostTagSetConstraints constraints = cnstSets[index];
					var _dataFound = DataList.Where(d=>( constraints.PostIdWrap != null ? d.PostId == constraints.PostIdWrap.KeyValue : true)&&( constraints.TagIdWrap != null ? d.TagId == constraints.TagIdWrap.KeyValue : true));
					if(queryptr == null)
					{
						var count = _dataFound.Count();
						if(count > 0) result.Add( new ConstraintsPtr{ FkeysIndex = index,ItemCount = count });
						continue;
					}
					var qprov = queryptr.Provider as QueryProvider;
					qprov.Source = _dataFound;
					bool pApplied;
					_dataFound = qprov.GenQuery( cntx, null, out pApplied);
					if(pApplied)
					{
						var count = _dataFound.Count();
						if(count > 0) result.Add( new ConstraintsPtr{ FkeysIndex = index,ItemCount = count });
						continue;
					}
					throw new Exception("syntax error");
				}
				return result.ToArray();
			}
			finally
			{
				if(lockTaken == true) System.Threading.Monitor.Exit( SyncRoot );
			}
		}
		public override 
		IEnumerable<PostTag> RepoConstraintQuery( CallContext cntx , PostTagSetConstraints constraints, SortToken queryptr, int? maxcount = null)
		{
			return _ConstraintQuery(cntx,constraints,queryptr,maxcount,false);
		}
		/// <summary>
		/// Same as _Query, but the constraint filter is applied before the provider's query and
		/// before maxcount.
		/// </summary>
		IEnumerable<PostTag> _ConstraintQuery( CallContext cntx , PostTagSetConstraints constraints, SortToken queryptr, int? maxcount, bool shallowCopy )
		{
			bool lockTaken = false;
			try
			{
				System.Threading.Monitor.Enter( SyncRoot, ref lockTaken );
				if(queryptr == null)
				{                    
					var result1 = DataList.Where(d=>( constraints.PostIdWrap != null ? d.PostId == constraints.PostIdWrap.KeyValue : true)&&( constraints.TagIdWrap != null ? d.TagId == constraints.TagIdWrap.KeyValue : true)).Select(d=> shallowCopy ? d.ShallowCopy(false,false) : d);
					if(maxcount != null) result1 = result1.Take((int)maxcount);
					return result1;
				}
				var _dataFound = DataList.Where(d=>( constraints.PostIdWrap != null ? d.PostId == constraints.PostIdWrap.KeyValue : true)&&( constraints.TagIdWrap != null ? d.TagId == constraints.TagIdWrap.KeyValue : true));
				var qprov = queryptr.Provider as QueryProvider;
				qprov.Source = _dataFound;
				bool pApplied;
				_dataFound = qprov.GenQuery( cntx, null, out pApplied);
				if(pApplied)
				{
					if(maxcount != null) _dataFound = _dataFound.Take((int)maxcount);
					return _dataFound.Select(d=> shallowCopy ? d.ShallowCopy(false,false) : d);
				}
				throw new Exception("syntax error");
			}
			finally
			{
				if(lockTaken == true) System.Threading.Monitor.Exit( SyncRoot );
			}
		}
		public override 
		IEnumerable<PostTag> RepoConstraintQueryAll( CallContext cntx , PostTagSetConstraints constraints, SortToken queryptr, int? maxcount = null)
		{
			return _ConstraintQuery(cntx,constraints,queryptr,maxcount,true);
		}
		/// <summary>
		/// Splits the query result, starting after prevlast, into blocks of pagesize items and
		/// returns each block's first and last item as a page. queryptr must be set here, and
		/// pagesize must be above zero because it is a divisor.
		/// </summary>
		public override 
		PostTagPageBlock RepoGetPageBlocks(CallContext cntx, int pagesize, SortToken queryptr, PostTag prevlast, int? maxblocks = null )
		{
			bool lockTaken = false;
			try
			{
				System.Threading.Monitor.Enter( SyncRoot, ref lockTaken );
                var _dataFound = DataList.Select(d => d);
				var qprov = queryptr.Provider as QueryProvider;
				qprov.Source = _dataFound;
				bool pApplied;
				_dataFound = qprov.GenQuery( cntx, prevlast, out pApplied);
				if(!pApplied) throw new Exception("syntax error");

				//====== totals =====//
				int totalItems = _dataFound.Count();
				int totalBlocks;
				int remBlocks;
				bool isLastBlock;
				// E.g. 25 items, pagesize 10, no maxblocks: remBlocks 5 and totalBlocks 3,
				// covering items 0-9, 10-19 and 20-24. With maxblocks 2, 25 exceeds 20, so two
				// full blocks are built and isLastBlock starts false.
				if(maxblocks != null)
				{
					if(totalItems > (int)maxblocks * pagesize)
					{
						totalBlocks = (int)maxblocks;
						remBlocks = 0;
						isLastBlock = false;
					}
					else
					{
						remBlocks = totalItems % pagesize;
						totalBlocks = remBlocks != 0 ? ( totalItems / pagesize + 1 ) : ( totalItems / pagesize );
						isLastBlock = true;
					}
				}
				else
				{
					remBlocks = totalItems % pagesize;
					totalBlocks = remBlocks != 0 ? ( totalItems / pagesize + 1 ) : ( totalItems / pagesize );
					isLastBlock = true;
					
				}
				PostTagPageBlock result = new PostTagPageBlock();
				
				result.TotalEntities = totalItems;
				// TotalPages counts every page of the query result, including pages beyond
				// maxblocks.
				result.TotalPages = totalItems % pagesize == 0 ? totalItems / pagesize : totalItems / pagesize + 1;
				if(totalBlocks > 0 )
				{

					var blockKeys = new List<PostTag>();
					for(int blockIdx = 0; blockIdx < totalBlocks; blockIdx++ )
					{
						var cntToTake = blockIdx < totalBlocks - 1 ? pagesize : ( remBlocks == 0 ? pagesize : remBlocks );
						// First and last keys are fetched by Skip and Take over the query, so it
						// is enumerated again for each key.
						var firstKey = blockIdx == 0 ? _dataFound.Take(1).Single() : _dataFound.Skip(blockIdx * pagesize).Take(1).Single();
						blockKeys.Add( firstKey.ShallowCopy(false,false) );
						var lastKey = _dataFound.Skip( blockIdx * pagesize + cntToTake - 1 ).Take(1).Single();
						blockKeys.Add( lastKey.ShallowCopy(false,false) );
					}
					var pagesList = new List<PostTagPage>();
					for(int keyIdx = 0; keyIdx < blockKeys.Count; keyIdx +=2 )
					{
						var page = new PostTagPage(0);
						page.Index_ = keyIdx/2;
						page.FirstItem = blockKeys[keyIdx];
						page.LastItem = blockKeys[keyIdx+1];
						pagesList.Add( page );
					}
					// handle maxblocks
					result.IsLastBlock = isLastBlock;
					// blockKeys holds two keys per block; its count is compared with maxblocks,
					// e.g. maxblocks 2 and 4 keys leave IsLastBlock false.
					if(maxblocks != null && !result.IsLastBlock )
					{
						result.IsLastBlock = blockKeys.Count < (int)maxblocks;
					}
					if(result.IsLastBlock && pagesList.Count > 0)
						pagesList[pagesList.Count-1].IsLastPage = true;
					result.Pages = pagesList.ToArray();
					result.BlockCount = pagesList.Count;
				}
				else
				{
					// An empty result still yields one empty page with BlocksCount 0 and
					// IsLastBlock true.
					result.BlockCount = 0;
					result.IsLastBlock = true;
					result.Pages = new PostTagPage[]{ new PostTagPage(0) };
				}
				return result;
			}
			finally
			{
				if(lockTaken == true) System.Threading.Monitor.Exit( SyncRoot );
			}
		}
		/// <summary>
		/// Returns copies of at most pagesize items from the query started after prevlast; the
		/// Count check only chooses between taking pagesize items and taking all of them.
		/// </summary>
		public override 
		IEnumerable<PostTag> RepoGetPageItems(CallContext cntx, int pagesize, SortToken queryptr, PostTag prevlast )
		{
			bool lockTaken = false;
			try
			{
				System.Threading.Monitor.Enter( SyncRoot, ref lockTaken );
				var _dataFound = DataList.Select(d => d);
				var qprov = queryptr.Provider as QueryProvider;
				qprov.Source = _dataFound;
				bool pApplied;
				_dataFound = qprov.GenQuery( cntx, prevlast, out pApplied);
				if(!pApplied) throw new Exception("syntax error");
				var pageItems = _dataFound.Count() > pagesize ? 
					_dataFound.Select(d=>d).Take(pagesize).ToList() :
					_dataFound.ToList();
				return pageItems.Select(d=>d.ShallowCopy(false,false));
			}
			finally
			{
				if(lockTaken == true) System.Threading.Monitor.Exit( SyncRoot );
			}
		}
		#endregion Repo Select
	}
}
