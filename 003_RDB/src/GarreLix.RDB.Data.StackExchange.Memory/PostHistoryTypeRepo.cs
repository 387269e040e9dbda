/*
 * Keeps PostHistoryType entities in a static in-memory list that every instance of the repository
 * shares, and the public save and query methods take a static lock while they use it. Saves match
 * entities by Name: a new Name is appended, while a known Name keeps the stored entry and only
 * passes its Id to the incoming entity. Each saved entity gets PostHistoryEnum as a deferred LINQ
 * query over PostHistoryRepo.DataList filtered by its Id, and its ChangedPostHistorys are saved
 * through the PostHistory repository under that Id. Filtered reads give the base sequence to the
 * SortToken's QueryProvider as Source before calling GenQuery, and paging walks the result to
 * report the first and last item of each page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Data;
using System.Data.SqlClient;
using System.Data.Common;
#pragma warning disable 1591

namespace GarreLix.RDB.Data.StackExchange.Memory
{
	public class PostHistoryTypeRepo : PostHistoryTypeRepoBase
	{
		/// <summary>
		/// Static, so the lock is shared by all instances, just as the list it guards is.
		/// </summary>
		private static object SyncRoot = new object();

		/// <summary>
		/// Stays null until DataList is first read, and the relationship methods treat null as
		/// "nothing stored" and return early.
		/// </summary>
		internal static List<PostHistoryType> _dataList = null;

		internal static List<PostHistoryType> DataList
		{
			get { return _dataList ?? (_dataList = new List<PostHistoryType>()); }
		}

		/// <summary>
		/// Rebinds every stored type's PostHistoryEnum to a deferred query, so it reflects later
		/// changes to PostHistoryRepo.DataList when enumerated, and clears DistinctString. It takes
		/// no lock.
		/// </summary>
		internal static void InitRelationship ()
		{
			if (_dataList == null) {
				return;
			}

			foreach (var item in from d in _dataList
					     select d)
			{
				// The Id is copied into a local that is declared inside the loop, so each query
				// keeps the Id of its own item.
				var e_Id = item.Id;
				item.PostHistoryEnum = from d in PostHistoryRepo.DataList
						       where d.PostHistoryTypeId == e_Id
						       select d;
						       item.DistinctString = null;
			}
		}

		internal static void ResetRelationship ()
		{
			if (_dataList == null) {
				return;
			}

			foreach (var item in from d in _dataList
					     select d)
			{
			}
		}



		public override string NextJoin(string membname, string psetid)
		{
			return null;
		}

		public override bool RepoDoesExist (CallContext cntx)
		{
			return true;
		}

		/// <summary>
		/// Holds the shared lock for the whole save, including the nested saves of child
		/// PostHistory items.
		/// </summary>
		public override PostHistoryTypeUpdateResult RepoAddOrUpdate(CallContext cntx, PostHistoryType @entity)
		{
			lock (SyncRoot)
			{
				return _repoAddOrUpdate (cntx, @entity);
			}
		}
 
		/// <summary>
		/// Name is the natural key. For example, with {Id 1, Name "A"} stored, saving {Id 5, Name
		/// "A"} turns the incoming Id into 1 and reports Key_Mutated. Saving {Id 1, Name "B"}
		/// either throws or reports Invalid, because Id 1 is taken.
		/// </summary>
		private PostHistoryTypeUpdateResult _repoAddOrUpdate (CallContext cntx, PostHistoryType @entity)
		{
			PostHistoryTypeUpdateResult result = new PostHistoryTypeUpdateResult { UpdatedItem = @entity };
			
			entity.NormalizeValues ();

			// SingleOrDefault would throw on duplicate Names. The add path below appends only when
			// no Name matches, which keeps Names unique.
			var existing = DataList.Where(d => d.Name == @entity.Name).SingleOrDefault();
			if (existing == null)
			{
				// Rejects a new Name whose Id already belongs to another entry, which keeps Ids
				// unique. This early return skips the relationship and persisted-flag steps below.
				if (DataList.Any(d => d.Id == @entity.Id))
				{
					if (!cntx.IgnoreInvalideItems)
						throw new Exception("Overwriting existing entity is not allowed");
					result.OpStatus |= OperationResult.Invalid;
					return result;
				}
				DataList.Add(@entity);
				result.OpStatus |= OperationResult.Created;
				RDBContext.OnEntityUpdated(EntitySetType.PostHistoryType, result.OpStatus, entity);
			}
			else
			{
				// Because doUpdate is false, the stored entry is never replaced here. The loop
				// only copies its Id and sets Key_Mutated or Unchanged.
				var doUpdate = false;
					   
				if (!@entity.IsPersisted && !cntx.OverrideExisting && doUpdate) {
					if (cntx.IgnoreInvalideItems) {
						result.OpStatus |= OperationResult.Invalid;
					} else {
						throw new Exception ("Overwriting existing entity is not allowed");
					}
				} else {
					for (int i=0; i<DataList.Count; i++){
						if (DataList[i].Name == @entity.Name)
						{
							if (@entity.Id != existing.Id)
							{
								@entity.Id = existing.Id;
								result.OpStatus |= OperationResult.Key_Mutated;
							}
							   
							if (doUpdate)
							{
								DataList[i] = @entity;
								existing.PostHistoryEnum = null;
								result.OpStatus |= OperationResult.Updated;
								RDBContext.OnEntityUpdated(EntitySetType.PostHistoryType, result.OpStatus, entity);
							}
							else if ((result.OpStatus & OperationResult.Key_Mutated) == 0)
								result.OpStatus |= OperationResult.Unchanged;
							
							break;
						}
					}
				}
			}
			// Runs for both the created and the matched-Name paths, so the caller's entity ends up
			// bound to children under its final, possibly mutated, Id.
			var entity_Id = @entity.Id;
		               @entity.PostHistoryEnum = from d in PostHistoryRepo.DataList
			               where d.PostHistoryTypeId == entity_Id
				               select d;
				               
			@entity.IsPersisted = true;
			@entity.IsEntityChanged = false;
			
			entity.DistinctString = null;
   
		             // Saves each pending child under this type's Id through the PostHistory
		             // repository. Children saved with no ConflictItem and a non-null UpdatedItem
		             // are dropped from childList, and the others stay.
		             if (entity.ChangedPostHistorys != null) {
				             var cnt = 0;
				var childList = new List<PostHistory> (entity.ChangedPostHistorys);
				var repo = RDBContext.CreatePostHistoryRepo ();
				             for (int i=0; i< entity.ChangedPostHistorys.Length; i++)
				             {
					               // Uses cnt rather than i because removals shift childList. For
					               // example, with three children, if the first succeeds it is
					               // removed and the second moves to index 0, where cnt still
					               // points.
					               var csub = childList[cnt];

					csub.PostHistoryTypeId = entity.Id;

					var subres = repo.RepoAddOrUpdate (cntx, csub);
					if (subres.ConflictItem == null && subres.UpdatedItem != null) {
						childList.RemoveAt (cnt);
					} else
						cnt++;
				}
				entity.ChangedPostHistorys = childList.ToArray ();
				entity.ChangedPostHistorys = null;
		             }                                            

			return result;
		}

		/// <summary>
		/// Returns a ShallowCopy(false, false) of the stored item, or null when no Id matches.
		/// </summary>
		public override PostHistoryType RepoLookupByKey (CallContext cntx, byte _Id) // [Id]
		{
			lock (SyncRoot)
			{
				return DataList.Where(d => d.Id == _Id).Select(d => d.ShallowCopy (false, false)).SingleOrDefault();
			}
		}

		/// <summary>
		/// Returns null for an unknown Id. Otherwise it fills the dependents of the copy that
		/// RepoLookupByKey returned.
		/// </summary>
		public override PostHistoryType RepoLoadEntityGraphRecurs (CallContext cntx, byte _Id, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets) // [Id]
		{
			PostHistoryType _current = RepoLookupByKey (cntx, _Id);
			if (_current == null) return null;

			RepoLoadDependOnsRecurs (cntx, _current, excludedSets, futherDrillSets);

			RepoLoadDependentsRecurs (cntx, _current, excludedSets, futherDrillSets);
			
			return _current;
		}

		public override List<PostHistoryType> RepoLookupByNature(CallContext cntx, string _Name) // [Name]
		{
			lock (SyncRoot)
			{
				return DataList.Where(d => d.Name == _Name).Select(d => d.ShallowCopy (false, false)).ToList();
			}
		}

		public void RepoLoadDependOnsRecurs (CallContext cntx, PostHistoryType entity, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
		{
		}
		public override IEnumerable<PostHistory> RepoQueryLowerPostHistorys(CallContext cntx, PostHistoryType @entity, SortToken queryptr)
		{
			return _QueryLowerPostHistorys(cntx, @entity, queryptr, false);
		}
		/// <summary>
		/// The child PostHistory rows are those whose PostHistoryTypeId equals entity.Id. The
		/// shallowCopy flag is false for RepoQueryLowerPostHistorys, which yields the stored
		/// instances, and true for RepoQueryAllLowerPostHistorys, which yields copies.
		/// </summary>
		private IEnumerable<PostHistory> _QueryLowerPostHistorys(CallContext cntx, PostHistoryType @entity, SortToken queryptr, bool shallowCopy)
		{
			IEnumerable<PostHistory> result;
			lock (SyncRoot)
			{
				if (queryptr == null)
				{
					result = from d in PostHistoryRepo.DataList
							 where d.PostHistoryTypeId == entity.Id
							 select shallowCopy ? d.ShallowCopy(false, false) : d;
						 return result;
				}

				var reblist = from d in PostHistoryRepo.DataList
						 where d.PostHistoryTypeId == entity.Id
						 select d;
				// The Source has to be set before GenQuery, which builds its query from it. A
				// provider of another type makes the as-cast yield null.
				var query_provider = queryptr.Provider as PostHistoryRepoBase.QueryProvider;
				query_provider.Source = reblist;

				// A failed parse of the sort token becomes the "syntax error" exception.
				reblist = (query_provider.GenQuery (cntx, default(PostHistory), out bool tok_parsed_sucess));
				if (tok_parsed_sucess)
				{
					result = from d in reblist 
							 select shallowCopy ? d.ShallowCopy(false, false) : d;
				} else throw new Exception ("syntax error");
			}
			return result;
		}

		public override IEnumerable<PostHistory> RepoQueryAllLowerPostHistorys(CallContext cntx, PostHistoryType @entity, SortToken queryptr)
		{
			return _QueryLowerPostHistorys(cntx, @entity, queryptr, true);
		}

		/// <summary>
		/// Skipped when PostHistory is in excludedSets. Otherwise it loads copies of the children
		/// and fills their Comment and Text through a PostHistoryRepo, then recurses into each
		/// child's related sets.
		/// </summary>
		public void RepoLoadDependentsRecurs (CallContext cntx, PostHistoryType entity, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
		{
			if (excludedSets == null || !excludedSets.Contains(EntitySetType.PostHistory)) {
				var childList = RepoQueryAllLowerPostHistorys (cntx, entity, null).ToArray ();
				var repo = new PostHistoryRepo ();
				List<EntitySetType> _excludes;
				foreach (var item in childList) {
					item.Comment = repo.RepoLoadEntityComment (cntx, item.Id).Item1;
					item.IsCommentLoaded = true;
					item.Text = repo.RepoLoadEntityText (cntx, item.Id).Item1;
					item.IsTextLoaded = true;
					// A fresh list is built for each child, so adding PostHistoryType never grows
					// across iterations or changes the caller's array. Excluding it stops the
					// child's depend-on walk from coming back to this type.
					_excludes = (excludedSets != null) ? new List<EntitySetType> (excludedSets) : new List<EntitySetType> ();
					_excludes.Add (EntitySetType.PostHistoryType);
					repo.RepoLoadDependOnsRecurs (cntx, item, _excludes.ToArray (), futherDrillSets);
					repo.RepoLoadDependentsRecurs (cntx, item, excludedSets, futherDrillSets);
				}
				// Attaching the children as ChangedPostHistorys means a later RepoAddOrUpdate of
				// this entity saves them again.
				entity.ChangedPostHistorys = childList;
			}
		}
		/// <summary>
		/// Counts all stored types, or only those that GenQuery keeps when a sort token is given.
		/// </summary>
		public override long RepoQueryItemCount(CallContext cntx, SortToken queryptr)
		{
                        long total;
			lock (SyncRoot)
			{
				var base_set = from d in DataList
						 select d;
				if (queryptr == null)
				{
					 total = base_set.Count();
					 return total;
				}


				var query_provider = queryptr.Provider as PostHistoryTypeRepoBase.QueryProvider;
				query_provider.Source = base_set;

				base_set = (query_provider.GenQuery (cntx, default(PostHistoryType), out bool tok_parsed_sucess));
				if (tok_parsed_sucess)
				{
					total = base_set.Count();
					 return total;
				} else throw new Exception ("syntax error");

			}
		}
		public override IEnumerable<PostHistoryType> RepoQuery(CallContext cntx, SortToken queryptr, int? maxcount = null)
		{
			return _Query(cntx, queryptr, maxcount, false);
		}
		/// <summary>
		/// maxcount limits the result through Take. The returned sequence is deferred and is
		/// evaluated when the caller enumerates it.
		/// </summary>
		private IEnumerable<PostHistoryType> _Query(CallContext cntx, SortToken queryptr, int? maxcount = null, bool shallowCopy = true)
		{
			IEnumerable<PostHistoryType> result;
			lock (SyncRoot)
			{
				if (queryptr == null)
				{
					result = DataList.Select (d => shallowCopy ? d.ShallowCopy (false, false) : d);
					if (maxcount.HasValue)
						result = result.Take (maxcount.Value);
					return result;
				}
				var base_set = from d in DataList
						 select d;

				var query_provider = queryptr.Provider as PostHistoryTypeRepoBase.QueryProvider;
				query_provider.Source = base_set;

				base_set = (query_provider.GenQuery (cntx, default(PostHistoryType), out bool tok_parsed_sucess));
				if (tok_parsed_sucess)
				{
					if (maxcount.HasValue)
						base_set = base_set.Take (maxcount.Value);
					result = base_set.Select (d => shallowCopy ? d.ShallowCopy (false, false) : d);
					return result;
				} else throw new Exception ("syntax error");
				
			}
		}

		public override IEnumerable<PostHistoryType> RepoQueryAll(CallContext cntx, SortToken queryptr, int? maxcount = null)
		{
			return _Query(cntx, queryptr, maxcount, true);
		}

		/// <summary>
		/// queryptr is dereferenced without a null check, and pagesize must be positive because it
		/// is used with % and /. prevlast is passed to GenQuery together with the query.
		/// </summary>
		public override PostHistoryTypePageBlock RepoGetPageBlocks(CallContext cntx, int pagesize, SortToken queryptr, PostHistoryType prevlast, int? maxblocks = null)
		{
			lock (SyncRoot)
			{
				var bset = from d in DataList
						 select d;
				var query_provider = queryptr.Provider as PostHistoryTypeRepoBase.QueryProvider;
				query_provider.Source = bset;

				bset = query_provider.GenQuery (cntx, prevlast, out bool tok_sucess);
				if (!tok_sucess)
					throw new Exception ("syntax error");

				var size = bset.Count();
				var numOfBlocks = 0;
				var rem = 0;
				var morePages = false;
				PostHistoryTypePageBlock result = null;
				// For example, with size 25 and pagesize 10 and no maxblocks: rem is 5,
				// numOfBlocks is 3 and morePages is true. When size exceeds maxblocks × pagesize,
				// only maxblocks blocks are built and rem stays 0, so every block uses the full
				// pagesize.
				if (maxblocks != null)
				{
					if (size > maxblocks.Value * pagesize)
					{
						numOfBlocks = maxblocks.Value;
						morePages = false;
					}
					else
					{
						rem = size % pagesize;
						numOfBlocks = (rem == 0) ? size / pagesize : (size / pagesize) + 1;
						morePages = true;
					}
				} else
				{
					rem = size % pagesize;
					numOfBlocks = (rem == 0) ? size / pagesize : (size / pagesize) + 1;
					morePages = true;
				}

				result = new PostHistoryTypePageBlock();
				result.TotalEntities = size;
				result.TotalPages = (size % pagesize == 0) ? size / pagesize : (size / pagesize) + 1;

				if (numOfBlocks > 0)
				{
					var innerres = new List<PostHistoryType>();
					for (int i = 0; i < numOfBlocks; i++)
					{
						// Only the final block uses rem. In the 25/10 example, blocks 0 to 2 pair
						// items (0, 9), (10, 19) and (20, 24).
						int _pagesize = (i < numOfBlocks - 1) ? pagesize : (rem == 0) ? pagesize : rem;
						// Each Skip/Take enumerates the deferred bset again from the start.
						var _curr_first = (i == 0) ? bset.Take(1).Single() : bset.Skip(i * pagesize).Take(1).Single();
						innerres.Add(_curr_first.ShallowCopy (false, false));
						var _curr_lastitem = bset.Skip(i * pagesize + _pagesize - 1).Take(1).Single();
						innerres.Add(_curr_lastitem.ShallowCopy (false, false));
					}

					//Convert
					var pageRes = new List<PostHistoryTypePage>();
					// innerres holds a first-item and last-item pair for each page, so each step
					// of two becomes one page with Index_ i/2.
					for (int i = 0; i < innerres.Count; i += 2)
					{
						var page = new PostHistoryTypePage (0);
						page.Index_ = i / 2;
						page.FirstItem = innerres[i];
						page.LastItem = innerres[i + 1];
						pageRes.Add(page);
					}
					// IsLastBlock ends true when every matched item falls inside these pages. For
					// a positive maxblocks that truncated the result, it ends false, since
					// innerres then has 2 × maxblocks entries.
					result.IsLastBlock = morePages;
					if (maxblocks != null && !result.IsLastBlock) {
						result.IsLastBlock = innerres.Count < maxblocks.Value;
					}
					if (result.IsLastBlock && pageRes.Count > 0) {
						pageRes [pageRes.Count - 1].IsLastPage = true;
					}
					
					result.Pages = pageRes.ToArray ();
					result.BlockCount = pageRes.Count;
				}
				else
				{
					// With no matching items, the result holds a single empty page, a BlockCount
					// of 0 and IsLastBlock set to true.
					result.BlockCount = 0;
					result.IsLastBlock = true;
					result.Pages = new PostHistoryTypePage[] { new PostHistoryTypePage(0) };
				}               
				return result;
			}
		}

		public override IEnumerable<PostHistoryType> RepoGetPageItems(CallContext cntx, int pagesize, SortToken queryptr, PostHistoryType prevlast)
		{
			lock (SyncRoot)
			{
				var bset = from d in DataList
						 select d;
				var query_provider = queryptr.Provider as PostHistoryTypeRepoBase.QueryProvider;
				query_provider.Source = bset;

				bset = query_provider.GenQuery (cntx, prevlast, out bool tok_sucess);
				if (!tok_sucess)
					throw new Exception ("syntax error");

				// Takes at most pagesize items after GenQuery applies prevlast, and materializes
				// them while the lock is held. The copies are made lazily as the caller
				// enumerates.
				var innerres = (bset.Count () > pagesize) ? bset.Select (d => d).Take (pagesize).ToList () : bset.ToList ();
				return innerres.Select (d => d.ShallowCopy (false, false));
			}
		}
	}
}
#pragma warning restore 1591
