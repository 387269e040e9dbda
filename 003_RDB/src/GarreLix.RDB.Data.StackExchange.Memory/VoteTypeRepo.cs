/*
 * Stores VoteType entities in a static list shared by every VoteTypeRepo instance, with a static
 * SyncRoot lock around each lookup, query, page and insert. A VoteType's Vote children are found
 * by matching VoteRepo.DataList entries on VoteTypeId, both when relationships are rebuilt and
 * after each add or update. Queries hand the list to the caller's SortToken provider and throw
 * "syntax error" when GenQuery reports the query cannot run. Lookups, RepoQueryAll,
 * RepoQueryAllLowerVotes and paging return shallow copies, while RepoQuery and RepoQueryLowerVotes
 * return the stored objects themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarreLix.RDB.Data.StackExchange.Memory
{
	public class VoteTypeRepo: VoteTypeRepoBase
	{
		/// <summary>
		/// Static like the list, so every repository instance locks on the same object.
		/// </summary>
		private static object SyncRoot = new object();

		/// <summary>
		/// Created on first access. InitRelationship and ResetRelationship read _dataList directly,
		/// so they do nothing until something has touched DataList.
		/// </summary>
		internal static System.Collections.Generic.List<VoteType> DataList
		{
			get
			{
				if (_dataList == null)
				{
					_dataList = new System.Collections.Generic.List<VoteType>();
				}
				return _dataList;
			}
		}

		internal static System.Collections.Generic.List<VoteType> _dataList = null;

		internal static void InitRelationship()
		{
			if (_dataList == null) return;
			foreach (VoteType each in _dataList.Select(d1 => d1))
			{
				// The Id is copied into a local, so the VoteEnum filter keeps the Id held at this
				// moment. VoteEnum stays a deferred query and picks up votes added to VoteRepo
				// later.
				byte entityId = each.Id;
				each.VoteEnum = VoteRepo.DataList.Where(d2 => d2.VoteTypeId == entityId);
				each.DistinctString = null;
			}
		}

		internal static void ResetRelationship()
		{
			if (_dataList == null) return;
			foreach (VoteType each in _dataList.Select(d1 => d1))
			{

			}
		}

		public override string NextJoin(string membname, string psetid)
		{
			return null;
		}
		/// <summary>
		/// Always true, because the in-memory set exists from its first use.
		/// </summary>
		public override bool RepoDoesExist(CallContext cntx)
		{
			return true;
		}

		public override VoteTypeUpdateResult RepoAddOrUpdate(CallContext cntx, VoteType entity)
		{
			lock (SyncRoot) { return this._repoAddOrUpdate(cntx, entity); }
		}

		/// <summary>
		/// Entities are matched by Name, the same field RepoLookupByNature searches, and not by Id.
		/// Example: with {Id 2, Name "A"} stored, an incoming {Id 5, Name "A"} ends with entity.Id
		/// set to 2 and OpStatus KeyModified, and nothing is inserted.
		/// </summary>
		private VoteTypeUpdateResult _repoAddOrUpdate(CallContext cntx, VoteType entity)
		{
			VoteTypeUpdateResult res = new VoteTypeUpdateResult
			{
				UpdatedItem = entity
			};
			entity.NormalizeValues();
			// SingleOrDefault throws InvalidOperationException if two stored entries share the
			// incoming name.
			VoteType existingitem = DataList.Where(d1 => d1.Name == entity.Name).SingleOrDefault();
			if (existingitem == null)
			{
				// The name is new but the Id is already taken, for example an incoming {Id 2, Name
				// "B"} when Id 2 is stored. The call throws unless IgnoreInvalideItems is set; in
				// that case it returns Ignored at once and skips the child handling below.
				if (DataList.Any(d1 => d1.Id == entity.Id))
				{
					if (!cntx.IgnoreInvalideItems)
						throw new System.Exception("Overwriting existing entity is not allowed");
					res.OpStatus = res.OpStatus | RepoOperationStatus.Ignored;
					return res;
				}
				DataList.Add(entity);
				res.OpStatus = res.OpStatus | RepoOperationStatus.Inserted;
				// Inserts notify the family's EntityUpdated subscribers through RDBContext. The
				// stored object is the caller's own entity, not a copy.
				RDBContext.OnEntityUpdated(EntitySetType.VoteType, res.OpStatus, entity);
			}
			else {
				// With doUpdate false, the following condition holds for every name match and the
				// stored entry is kept. The incoming entity only adopts the stored Id, giving
				// KeyModified when the Ids differed or Untouch when they already agreed.
				bool doUpdate = false;
				if( entity.IsPersisted || cntx.OverrideExisting || ! doUpdate)
				{
					for (int i = 0; i < DataList.Count; i++)
					{
						if (DataList[i].Name == entity.Name)
						{
							if (entity.Id != existingitem.Id)
							{
								entity.Id = existingitem.Id;
								res.OpStatus = res.OpStatus | RepoOperationStatus.KeyModified;
							}
							if (doUpdate)
							{
								DataList[i] = entity;
								existingitem.VoteEnum = null;
								res.OpStatus = res.OpStatus | RepoOperationStatus.Overridden;
								RDBContext.OnEntityUpdated(EntitySetType.VoteType, res.OpStatus, entity);
								break;
							}
							if ((res.OpStatus & RepoOperationStatus.KeyModified) != 0)
							{
								break;
							}
							res.OpStatus = res.OpStatus | RepoOperationStatus.Untouch;
							break;
						}
					}
				}
				else if (cntx.IgnoreInvalideItems)
				{
					res.OpStatus = res.OpStatus | RepoOperationStatus.Ignored;
				}
				else
				{
					throw new System.Exception("Overwriting existing entity is not allowed");
				}
			}
			// On both paths the entity is then bound to its votes by its final Id, marked
			// persisted and unchanged, and has its DistinctString cleared.
			byte tmpId = entity.Id;
			entity.VoteEnum = VoteRepo.DataList.Where(d2 => d2.VoteTypeId == tmpId);
			entity.IsPersisted = true;
			entity.IsEntityChanged = false;
			entity.DistinctString = null;
			// Each pending child vote is stamped with this VoteType's Id and saved through a Vote
			// repository from the same family. index does not advance after a removal, because the
			// next vote has shifted into that slot. Example: with three votes where only the
			// second conflicts, tmpList ends holding just the second one.
			if (entity.ChangedVotes != null)
			{
				int index = 0;
				List<Vote> tmpList = new System.Collections.Generic.List<Vote>(entity.ChangedVotes);
				VoteRepoBase subRepo = RDBContext.CreateVoteRepo();
				for (int i = 0; i < entity.ChangedVotes.Length; i++)
				{
					Vote element = tmpList[index];
					element.VoteTypeId = entity.Id;
					VoteUpdateResult subRes = subRepo.RepoAddOrUpdate(cntx, element);
					if (subRes.ConflictItem == null && subRes.UpdatedItem != null)
					{
						tmpList.RemoveAt(index);
					}
					else
					{
						index++;
					}
				}
				entity.ChangedVotes = tmpList.ToArray();
				entity.ChangedVotes = null;
			}
			return res;
		}

		public override VoteType RepoLookupByKey(CallContext cntx, byte _Id)
		{
			lock (SyncRoot)
			{
				// Returns a shallow copy of the match instead of the stored object.
				// SingleOrDefault gives null for an unknown Id and throws if two entries share it.
				System.Collections.Generic.IEnumerable<VoteType> readCollection = DataList.Where(d1 => d1.Id == _Id).Select(d2 => d2.ShallowCopy(false, false));
				return readCollection.SingleOrDefault();
			}
		}

		public override VoteType RepoLoadEntityGraphRecurs(CallContext cntx, byte _Id, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
		{
			// Returns null for an unknown Id before any graph loading. Otherwise the copy gets its
			// depend-ons, which are none for VoteType, and then its Vote dependents.
			VoteType entity = RepoLookupByKey(cntx, _Id);
			if (entity == null) return null;
			RepoLoadDependOnsRecurs(cntx, entity, excludedSets, futherDrillSets);
			RepoLoadDependentsRecurs(cntx, entity, excludedSets, futherDrillSets);
			return entity;
		}

		public override List<VoteType> RepoLookupByNature(CallContext cntx, string _Name)
		{
			lock (SyncRoot)
			{
				return DataList.Where(d1 => d1.Name == _Name).Select(d2 => d2.ShallowCopy(false, false)).ToList();
			}
		}

		public void RepoLoadDependOnsRecurs(CallContext cntx, VoteType entity, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
		{

		}

		public override IEnumerable<Vote> RepoQueryLowerVotes(CallContext cntx, VoteType entity, SortToken queryptr)
		{
			return this._QueryLowerVotes(cntx, entity, queryptr, false);
		}

		/// <summary>
		/// Without a SortToken, all votes with this VoteTypeId are returned; with one, that
		/// filtered sequence becomes the provider's Source and GenQuery builds the final query.
		/// queryptr.Provider must be a VoteRepoBase.QueryProvider, otherwise the as cast yields
		/// null and setting Source throws NullReferenceException. The Where and Select are
		/// deferred, so VoteRepo.DataList is read when the caller enumerates, after SyncRoot is
		/// released.
		/// </summary>
		private IEnumerable<Vote> _QueryLowerVotes(CallContext cntx, VoteType entity, SortToken queryptr, bool shallowCopy)
		{
			lock (SyncRoot)
			{
				if (queryptr == null)
				{
					return VoteRepo.DataList.Where(d1 => d1.VoteTypeId == entity.Id).Select(d2 => (shallowCopy ? d2.ShallowCopy(false, false) : d2));
				}
				IEnumerable<Vote> collection = VoteRepo.DataList.Where(d1 => d1.VoteTypeId == entity.Id);
				VoteRepoBase.QueryProvider qprovider = queryptr.Provider as VoteRepoBase.QueryProvider;
				qprovider.Source = collection;
				bool toExec;
				collection = qprovider.GenQuery(cntx, null, out toExec);
				if (toExec)
				{
					return collection.Select(d1 => (shallowCopy ? d1.ShallowCopy(false, false) : d1));
				}
				throw new System.Exception("syntax error");
			}
		}

		public override IEnumerable<Vote> RepoQueryAllLowerVotes(CallContext cntx, VoteType entity, SortToken queryptr)
		{
			return this._QueryLowerVotes(cntx, entity, queryptr, true);
		}

		public void RepoLoadDependentsRecurs(CallContext cntx, VoteType entity, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
		{
			// Skipped when the caller excluded Vote. Each child vote loads its own depend-ons with
			// VoteType added to a fresh copy of the exclusions, so the walk does not climb back to
			// this parent, and loads its dependents with the caller's exclusions unchanged. The
			// children, shallow copies from RepoQueryAllLowerVotes, end up in ChangedVotes.
			if (excludedSets == null || !excludedSets.Contains(EntitySetType.Vote))
			{
				Vote[] @subset = this.RepoQueryAllLowerVotes(cntx, entity, null).ToArray();
				VoteRepo subRepo = new VoteRepo();
				foreach (Vote each in @subset)
				{
					List<EntitySetType> excludedlist;
					excludedlist = (excludedSets != null) ? (new List<EntitySetType>(excludedSets)) : (new List<EntitySetType>());
					excludedlist.Add(EntitySetType.VoteType);
					subRepo.RepoLoadDependOnsRecurs(cntx, each, excludedlist.ToArray(), futherDrillSets);
					subRepo.RepoLoadDependentsRecurs(cntx, each, excludedSets, futherDrillSets);
				}
				entity.ChangedVotes = @subset;
			}
		}

		/// <summary>
		/// Counts the whole set when queryptr is null, and otherwise the rows left after the
		/// provider's query. Unlike the sequences returned by the query methods, Count() runs
		/// inside the lock.
		/// </summary>
		public override long RepoQueryItemCount(CallContext cntx, SortToken queryptr)
		{
			lock (SyncRoot)
			{
				IEnumerable<VoteType> collection = DataList.Select(d1 => d1);
				if (queryptr == null)
				{
					return collection.Count();
				}
				VoteTypeRepoBase.QueryProvider qprovider = queryptr.Provider as VoteTypeRepoBase.QueryProvider;
				qprovider.Source = collection;
				bool toExec;
				collection = qprovider.GenQuery(cntx, null, out toExec);
				if (toExec)
				{
					return collection.Count();
				}
				throw new System.Exception("syntax error");
			}
		}

		public override IEnumerable<VoteType> RepoQuery(CallContext cntx, SortToken queryptr, int? maxcount = null)
		{
			return this._Query(cntx, queryptr, maxcount, false);
		}

		/// <summary>
		/// maxcount is applied with Take before copying, so at most that many items are copied; a
		/// null maxcount returns everything. The result is deferred, so copies are made as the
		/// caller enumerates, outside SyncRoot. RepoQuery passes false and RepoQueryAll passes
		/// true.
		/// </summary>
		private IEnumerable<VoteType> _Query(CallContext cntx, SortToken queryptr, int? maxcount = null, bool shallowCopy = true)
		{
			lock (SyncRoot)
			{
				if (queryptr == null)
				{
					System.Collections.Generic.IEnumerable<VoteType> readCollection = DataList.Select(d1 => shallowCopy ? d1.ShallowCopy(false, false) : d1);
					if (maxcount != null)
					{
						readCollection = readCollection.Take(maxcount.Value);
					}
					return readCollection;
				}
				IEnumerable<VoteType> collection = DataList.Select(d1 => d1);
				VoteTypeRepoBase.QueryProvider qprovider = queryptr.Provider as VoteTypeRepoBase.QueryProvider;
				qprovider.Source = collection;
				bool toExec;
				collection = qprovider.GenQuery(cntx, null, out toExec);
				if (toExec)
				{
					if (maxcount != null)
					{
						collection = collection.Take(maxcount.Value);
					}
					return collection.Select(d1 => shallowCopy ? d1.ShallowCopy(false, false) : d1);
				}
				throw new System.Exception("syntax error");
			}
		}

		public override IEnumerable<VoteType> RepoQueryAll(CallContext cntx, SortToken queryptr, int? maxcount = null)
		{
			return this._Query(cntx, queryptr, maxcount, true);
		}

		/// <summary>
		/// Splits the query result into pages of pagesize and records only each page's first and
		/// last item as shallow copies. queryptr must not be null, and pagesize must be positive,
		/// since totalhits % pagesize throws DivideByZeroException for 0. prevlast is handed to
		/// GenQuery along with the query.
		/// </summary>
		public override VoteTypePageBlock RepoGetPageBlocks(CallContext cntx, int pagesize, SortToken queryptr, VoteType prevlast, int? maxblocks = null)
		{
			lock (SyncRoot)
			{
				System.Collections.Generic.IEnumerable<VoteType> collection = DataList.Select(d1 => d1);
				VoteTypeRepoBase.QueryProvider qprovider = queryptr.Provider as VoteTypeRepoBase.QueryProvider;
				qprovider.Source = collection;
				bool toExec;
				collection = qprovider.GenQuery(cntx, prevlast, out toExec);
				if (!toExec)
				{
					throw new System.Exception("syntax error");
				}
				int totalhits = collection.Count();
				int numpages;
                int reminder;
                bool isfinalpage;
				// Example with 23 hits and pagesize 10: without maxblocks, reminder is 3, numpages
				// is 3 and the block is final. With maxblocks 2, 23 exceeds 20, so only 2 full
				// pages are described and the block is not final. TotalPages is 3 in both cases
				// because it ignores maxblocks.
				if (maxblocks != null)
				{
					if (totalhits > maxblocks.Value * pagesize)
					{
						numpages = maxblocks.Value;
                        reminder = 0;
                        isfinalpage = false;
                    }else{
                        reminder = totalhits % pagesize;
						numpages = (reminder != 0) ? ((totalhits / pagesize) + 1) : (totalhits / pagesize);
                        isfinalpage = true;
                    }				
				}else{
					reminder = totalhits % pagesize;
					numpages = (reminder != 0) ? ((totalhits / pagesize) + 1) : (totalhits / pagesize);
                    isfinalpage = true;
				}
				VoteTypePageBlock block = new VoteTypePageBlock();
				block.TotalEntities = totalhits;
				block.TotalPages = (totalhits % pagesize == 0) ? (totalhits / pagesize) : ((totalhits / pagesize) + 1);
				if (numpages > 0)
				{
					List<VoteType> pagesplitter = new List<VoteType>();
					for (int i = 0; i < numpages; i++)
					{
						// The last page holds reminder items when the total is not a multiple of
						// pagesize; for page 2 of the 23-hit example the first index is 20 and the
						// last is 20 + 3 - 1 = 22. Each Skip and Take reruns the deferred query
						// from the start. pagesplitter stores first/last pairs, which the next
						// loop turns into pages with Index_ k / 2.
						int actualpagesize = (i < numpages - 1) ? pagesize : ((reminder == 0) ? pagesize : reminder);
						VoteType firstitem = (i == 0) ? collection.Take(1).Single() : collection.Skip(i * pagesize).Take(1).Single();
						pagesplitter.Add(firstitem.ShallowCopy(false, false));
						VoteType lastitem = collection.Skip((i * pagesize) + actualpagesize - 1).Take(1).Single();
						pagesplitter.Add(lastitem.ShallowCopy(false, false));
					}
					List<VoteTypePage> pagelist = new List<VoteTypePage>();
					for (int k = 0; k < pagesplitter.Count; k += 2)
					{
						VoteTypePage each = new VoteTypePage(0);
						each.Index_ = k / 2;
						each.FirstItem = pagesplitter[k];
						each.LastItem = pagesplitter[k + 1];
						pagelist.Add(each);
					}
					block.IsLastBlock = isfinalpage;
                    if (maxblocks != null && block.IsLastBlock == false) { block.IsLastBlock = pagesplitter.Count < maxblocks.Value; }
                    if (block.IsLastBlock && pagelist.Count > 0) { pagelist[pagelist.Count - 1].IsLastPage = true; }
					block.Pages = pagelist.ToArray();
					block.BlockCount = pagelist.Count;
				}else{
					// With no hits the block is final and holds a single empty page, so Pages is
					// never an empty array.
					block.BlockCount = 0;
					block.IsLastBlock = true;
					block.Pages = new VoteTypePage[] { new VoteTypePage(0) };
				}
				return block;
			}
		}

		public override IEnumerable<VoteType> RepoGetPageItems(CallContext cntx, int pagesize, SortToken queryptr, VoteType prevlast)
		{
			lock (SyncRoot)
			{
				System.Collections.Generic.IEnumerable<VoteType> collection = DataList.Select(d1 => d1);
				VoteTypeRepoBase.QueryProvider qprovider = queryptr.Provider as VoteTypeRepoBase.QueryProvider;
				qprovider.Source = collection;
				bool toExec;
				collection = qprovider.GenQuery(cntx, prevlast, out toExec);
				if (!toExec)
				{
					throw new System.Exception("syntax error");
				}
				// Takes the first pagesize items of the query. Count() and ToList enumerate it
				// separately inside the lock, while the shallow copies are made lazily when the
				// caller enumerates.
				List<VoteType> arr = (collection.Count() > pagesize) ? collection.Select(d1 => d1).Take(pagesize).ToList() : collection.ToList();
				IEnumerable<VoteType> readCollection = arr.Select(d1 => d1.ShallowCopy(false, false));
				return readCollection;
			}
		}

	}
}
