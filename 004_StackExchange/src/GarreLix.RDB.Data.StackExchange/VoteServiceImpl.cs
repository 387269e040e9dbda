/*
 * Serves Vote records from a data store through a shared in-memory cache and funnels writes into
 * per-caller background batches. Each public query builds a key from the call context and its
 * arguments, hashes it, and looks in one static cache under a shared reader/writer lock; on a miss
 * it calls its private twin, which opens a repository connection, runs a single repository call
 * and closes the connection. Callers with DirectDataAccess set skip the cache and call the private
 * twin directly. Writes either run at once through AddOrUpdateEntities or are queued per CallerID
 * in an UpdateManager, whose worker task flushes the queue every few seconds through the same
 * method. Failures are passed to the abstract HandleException, and the method then returns null, 0
 * or -1.
 */
#region *** Using Directives ***

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Data.Common;


#endregion


namespace GarreLix.RDB.Data.StackExchange
{
	/// <summary>
	/// Derives from MarshalByRefObject, so instances can be called across application domain
	/// boundaries by reference. The cache, its lock, the update-manager table and the constraint
	/// page table are static and shared by every instance and subclass in the process.
	/// </summary>
	public abstract class VoteServiceImpl : MarshalByRefObject
	{
		#region *** Creation ***

		protected VoteServiceImpl() { }

		/// <summary>
		/// Every failure on the data paths below is reported here before the method returns null, 0
		/// or -1. What happens to the exception after that is up to the subclass.
		/// </summary>
		internal abstract void HandleException(Exception e);


		#endregion


		#region *** DB Context ***

		/// <summary>
		/// When set, gives this instance its own repository family. When left null, the static
		/// StackExchangeServiceImpl.RepoFamily is used.
		/// </summary>
		public StackExchangeRepoBase InstanceRepoFamily { get; set; }
		/// <summary>
		/// Resolves the repository family used for every database call. InstanceRepoFamily wins
		/// when it is non-null; otherwise the shared StackExchangeServiceImpl.RepoFamily is read
		/// while holding this instance's monitor.
		/// </summary>
		internal StackExchangeRepoBase datastore
		{
			get
			{
				if (InstanceRepoFamily == null)
				{
					lock (this)
					{
						return StackExchangeServiceImpl.RepoFamily;
					}
				}
				else
				{
					return InstanceRepoFamily;
				}
			}
		}

		#endregion

		#region *** File Cache ***
		/// <summary>
		/// Turns an arbitrarily long composite key into a fixed-size cache key. It hashes the UTF-8
		/// bytes of the string with SHA-256 and appends each of the 32 hash bytes as two lowercase
		/// hex digits, so the result is always 64 characters long.
		/// </summary>
		private static string Md5Key(string s)
		{
			System.Security.Cryptography.SHA256 sha256 = System.Security.Cryptography.SHA256.Create();
			byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(s);
			byte[] hash = sha256.ComputeHash(inputBytes);

			string r = "";
			foreach (byte b in hash)
			{
				r += b.ToString("x2");
			}
			return r;
		}

		/// <summary>
		/// One MemoryCache holds results for all query kinds; each caller puts its method name at
		/// the front of its key so that entries from different methods stay apart.
		/// </summary>
		internal static System.Runtime.Caching.MemoryCache cache = new System.Runtime.Caching.MemoryCache("cccache-Vote");
		/// <summary>
		/// Guards the cache lookups and fills below and also UpdateManagerTable. Queries take it in
		/// read mode to look and in write mode to fill, so only one cache miss is loaded from the
		/// database at a time across the whole process.
		/// </summary>
		internal static System.Threading.ReaderWriterLockSlim _lock = new System.Threading.ReaderWriterLockSlim();
		#endregion


		/// <summary>
		/// Returns the set description: the filter in use, how many entities match it and the list
		/// of sort options. Results are cached under the context's key plus the raw filter text.
		/// </summary>
		public VoteSet GetSetInfo(CallContext cntx, string filter)
		{
			if (cntx.DirectDataAccess)
			{
				return _GetSetInfo(cntx, filter);
			}
			bool isRead = false;
			bool isWrite = false;
			bool hasExceptionReported = true;
			// A null filter is concatenated as an empty string, so a null filter and an empty
			// filter share one cache entry.
			string key = Md5Key("GetSetInfo::" + cntx.CacheKey("Vote") + "_" + filter);
			try
			{
				// Cheap first look under a shared read lock. The isRead flag tells the finally
				// block whether the lock still has to be released if the cast or lookup throws.
				_lock.EnterReadLock();
				isRead = true;
				var ret = cache[key] as VoteSet;
				_lock.ExitReadLock();
				isRead = false;
				if (ret == null)
				{
					// Upgrade by taking the write lock and looking again: another thread may have
					// filled the entry between releasing the read lock and getting the write lock,
					// and the second check stops the database call from running twice.
					_lock.EnterWriteLock();
					isWrite = true;
					ret = cache[key] as VoteSet;
					if (ret == null)
					{
						// While the loader runs, the flag is false, so any exception that escapes
						// it (for example one thrown from HandleException inside the loader) is
						// rethrown by the catch below rather than reported a second time.
						hasExceptionReported = false;
						ret = _GetSetInfo(cntx, filter);
						hasExceptionReported = true;
						// Lifetime in seconds, 10 by default. A VoteCacheTime app setting
						// overrides it; a value int.Parse cannot read throws here, after the flag
						// has been set back to true, so the catch reports it and the method
						// returns null.
						int cacheTime = 10;
						if (!String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["VoteCacheTime"]))
						{
							cacheTime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["VoteCacheTime"]);
						}
						System.Runtime.Caching.CacheItem val = new System.Runtime.Caching.CacheItem(key);
						val.Value = ret;
						System.Runtime.Caching.CacheItemPolicy val2 = new System.Runtime.Caching.CacheItemPolicy();
						// Absolute expiry measured from the moment of the fill, e.g. with
						// VoteCacheTime 30 an entry added at 12:00:00 is dropped at 12:00:30
						// however often it is read.
						val2.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
						val2.Priority = System.Runtime.Caching.CacheItemPriority.Default;
						cache.Add(val, val2);
					}
					_lock.ExitWriteLock();
					isWrite = false;
				}
				return ret;
			}
			catch (Exception e)
			{
				// Failures outside the loader (lock, key or cache operations) are reported and
				// turned into a null result; failures from inside the loader propagate to the
				// caller.
				if (hasExceptionReported)
				{
					this.HandleException(e);
					return null;
				}
				else
				{
					throw;
				}
			}
			finally
			{
				// Releases whichever lock mode is still held when an exception cut the normal path
				// short; on the normal path both flags are already false and nothing is released
				// here.
				if (isRead)
				{
					_lock.ExitReadLock();
				}
				else if (isWrite)
				{
					_lock.ExitWriteLock();
				}
			}
		}

		/// <summary>
		/// Builds a VoteSet from scratch. It uses the first sort option returned by
		/// VoteRepoBase.GetSortOptions(false) to parse and apply the filter and to count matching
		/// rows, then copies every sort option into the set as a QToken.
		/// </summary>
		private VoteSet _GetSetInfo(CallContext cntx, string filter)
		{
			StackExchangeRepoBase repo = null;
			VoteRepoBase repor = null;
			try
			{
				repo = datastore;
				// The context is pointed at this repository family before setup, so later
				// repository calls made with cntx work against the same store.
				cntx.CurrentDBContext = repo;

				RepoLoader.SetupRepoDatabase(cntx, repo);
				repor = repo.CreateVoteRepo();
				repo.OpenRepoConnection(cntx);
				VoteSet set = new VoteSet();
				set.Sorters = new List<QToken>();
				List<SortToken> sorters = VoteRepoBase.GetSortOptions(false);
				// With no sort options the filter is not parsed, EntityCount is never assigned,
				// and the set comes back with an empty Sorters list.
				SortToken sk = sorters.Count > 0 ? sorters[0] : null;
				if (sk != null)
				{
					if (filter != null)
					{
						IExpressionNode fnode = new VoteFilter();
						// The parser must hand back the same VoteFilter root it was given; any
						// other node means the text did not reduce to one complete filter
						// expression, and the method throws instead of counting.
						IExpressionNode node = sk.Provider.ParseBlock(fnode, filter);
						if (node != fnode)
						{
							throw new Exception("filter expression error");
						}
						(sk.Provider as VoteRepoBase.QueryProvider).InitQuery(fnode);
						set.SetFilter = filter;
					}
					set.EntityCount = repor.RepoQueryItemCount(cntx, sk);
				}
				// All sort options, including the first one used for counting, become tokens
				// carrying name, display label and entity-access flag.
				foreach (SortToken sorter in sorters)
				{
					QToken tk = new QToken();
					tk.TkName = sorter.Name;
					tk.DisplayAs = sorter.DisplayLabel;
					tk.IsEntityAccess = sorter.IsEntityAccess;
					set.Sorters.Add(tk);
				}
				return set;
			}
			catch (Exception exp)
			{
				this.HandleException(exp);
				return null;
			}
			finally
			{
				// Runs after both success and handled failure, so the connection opened above is
				// always asked to close.
				repo.CloseRepoConnection(cntx);
			}
		}


		#region *** Update Queue Management ***

		// updating dispatch
		private static Dictionary<string, UpdateManager> UpdateManagerTable = new Dictionary<string, UpdateManager>();
		/// <summary>
		/// Queues Vote changes for one caller and writes them in batches on a background task. One
		/// instance per CallerID is kept in the static UpdateManagerTable, created by
		/// EnqueueNewOrUpdateEntities and removed by the worker once its queue stays empty.
		/// </summary>
		internal class UpdateManager
		{
			/// <summary>
			/// The owning service; the worker writes through its AddOrUpdateEntities and asks it to
			/// remove this manager from the table.
			/// </summary>
			VoteServiceImpl svc;
			public UpdateManager(VoteServiceImpl svc)
			{
				this.svc = svc;
			}

			/// <summary>
			/// Protects the update list and the enqueue handshake between callers and the worker
			/// task.
			/// </summary>
			object SyncRoot = new object();
			/// <summary>
			/// Handshake signal: an enqueuer resets it and then waits on it until either a new
			/// worker task has started or the running worker has been poked.
			/// </summary>
			System.Threading.ManualResetEventSlim evt = new System.Threading.ManualResetEventSlim(false);
			/// <summary>
			/// The call context captured when the manager was created; every batch the worker
			/// writes uses it, and its CallerID is the key used to remove the manager.
			/// </summary>
			public CallContext CContext { get; set; }

			/// <summary>
			/// Checked by RemoveUpdateManager so that a manager is taken out of the table only when
			/// nothing is waiting to be written.
			/// </summary>
			public bool IsQueueEmpty 
			{ 
				get 
				{ 
					lock (SyncRoot) 
						return updates.Count == 0; 
				} 
			}

			List<Vote> _updates = null;
			/// <summary>
			/// Created lazily on first access; afterwards the same list is reused and cleared after
			/// each flush.
			/// </summary>
			List<Vote> updates 
			{ 
				get 
				{
					if (_updates == null)
						_updates = new List<Vote>();
					return _updates;
				} 
			}

			/// <summary>
			/// Adds a batch to the queue, coalescing it with changes already waiting for the same
			/// entity. A null or empty batch returns at once without starting or waking the worker.
			/// </summary>
			public void EnqueueUpdates(Vote[] entities)
			{
				lock (SyncRoot)
				{
					if (entities == null || entities.Length == 0)
						return;
					// Reset before the worker is started or poked, so the Wait below blocks until
					// the worker side signals again rather than passing on an earlier signal.
					evt.Reset();

					List<Vote> ens = new List<Vote>(entities);

					// Each queued item is matched against the first incoming entity it is the same
					// as; that incoming entity is removed from the incoming list, so it can match
					// at most one queued item. Example: queued [A1, B1] and incoming [B2, C2] give
					// B1 and B2 passed to Vote.MergeChanges, the B1 slot replaced by B2, and C2
					// appended, ending as [A1, B2, C2].
					for (int i = 0; i < updates.Count; i++)
					{
						for (int j = 0, cnt = ens.Count; j < cnt; j++)
						{
							if (updates[i].IsEntityTheSame(ens[j]))
							{
								Vote.MergeChanges(updates[i], ens[j]);
								// The incoming object takes the queued object's place, so it is
								// the one written in the next flush.
								updates[i] = ens[j];
								ens.RemoveAt(j);
								break;
							}
						}
					}

					// Entities that matched nothing already queued are appended in their incoming
					// order.
					foreach (Vote entity in ens)
					{
						updates.Add(entity);
					}

					TryActivateUpdateThread();

					// Blocks the enqueuing caller, still holding SyncRoot, until the worker side
					// sets the event.
					evt.Wait();
				}
			}

			/// <summary>
			/// Set by the worker when it starts and cleared when it exits after removing itself
			/// from the table.
			/// </summary>
			bool IsUpdateThreadRunning = false;
			System.Threading.Tasks.Task _updateTask = null;
			/// <summary>
			/// Starts a new worker task when none is marked running, or when the last task's status
			/// is anything other than Running; otherwise it only sets the event to release the
			/// waiting enqueuer.
			/// </summary>
			private void TryActivateUpdateThread()
			{
				if (!IsUpdateThreadRunning || (_updateTask != null && _updateTask.Status != System.Threading.Tasks.TaskStatus.Running))
				{
					_updateTask = new System.Threading.Tasks.Task(UpdateThread);
					_updateTask.Start();
				}
				else
				{
					evt.Set();
				}
			}

			/// <summary>
			/// Worker loop: wait 5 seconds, write everything queued in one AddOrUpdateEntities
			/// call, wait 5 more seconds, then leave only if the queue is still empty and the
			/// manager could be removed from the table. A batch is therefore written about 5
			/// seconds after the worker starts or after the previous pass.
			/// </summary>
			private void UpdateThread()
			{
				IsUpdateThreadRunning = true;
				// Releases the caller blocked in EnqueueUpdates that started this task.
				evt.Set();

				bool clean;
				do
				{
					System.Threading.Thread.Sleep(5000);

					// update current items
					lock (SyncRoot)
					{
						try
						{
							// The whole queue is sent as one array with a fresh, empty VoteSet,
							// using the context captured when the manager was created.
							svc.AddOrUpdateEntities(CContext, new VoteSet(), updates.ToArray());
						}
						catch 
						{
						}
						finally
						{
							// The queue is cleared even when the write threw, so a failed batch is
							// dropped and not retried.
							updates.Clear();
						}
					}

					System.Threading.Thread.Sleep(5000);

					// remove self from updating collection if queue is empty
					lock (SyncRoot)
					{
						// Only the emptiness check is done under SyncRoot; RemoveUpdateManager
						// checks again under the service lock before it removes anything.
						clean = updates.Count == 0;
					}
					// If new items arrived, or the manager was not removed, the loop runs again
					// and flushes them on the next pass.
					if (clean)
						clean = svc.RemoveUpdateManager(CContext.CallerID);
				} while (!clean);

				// finished update thread.
				IsUpdateThreadRunning = false;
			}
		}

		/// <summary>
		/// Returns true when the manager is gone from the table: either it was not there, or it was
		/// there with an empty queue and has just been removed. A false result keeps the worker
		/// looping.
		/// </summary>
		internal bool RemoveUpdateManager(string ManagerId)
		{
			bool r = true;
			_lock.EnterWriteLock();
			UpdateManager mg = null;
			if (UpdateManagerTable.TryGetValue(ManagerId, out mg))
			{
				r = mg.IsQueueEmpty;
				if (r)
				{
					UpdateManagerTable.Remove(ManagerId);
				}
			}
			_lock.ExitWriteLock();
			return r;
		}

		/// <summary>
		/// Queues entities for background writing instead of writing them now. The
		/// DisableAddOrUpdateOp app setting is read on every call here, so the check sees
		/// configuration changes without restarting.
		/// </summary>
		public void EnqueueNewOrUpdateEntities(CallContext cntx, VoteSet set, Vote[] entities)
		{
			if (!String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["DisableAddOrUpdateOp"])
				&& (System.Configuration.ConfigurationManager.AppSettings["DisableAddOrUpdateOp"] == "true"))
			{
				throw new Exception("Add or update is disabled for the service!");
			}

			// The service-wide lock is held in write mode while the manager is found or created
			// and while EnqueueUpdates runs, so cache readers and other enqueuers wait during that
			// time.
			_lock.EnterWriteLock();
			try {
			UpdateManager mg = null;
			// Keyed by CallerID: a caller's later contexts are not stored, and the context from
			// the first call that created the manager keeps being used for its writes.
			if (!UpdateManagerTable.TryGetValue(cntx.CallerID, out mg))
			{
				mg = new UpdateManager(this);
				mg.CContext = cntx;
				UpdateManagerTable.Add(cntx.CallerID, mg);
			}
			mg.EnqueueUpdates(entities);
			} finally { _lock.ExitWriteLock(); }
		}
		#endregion

		/// <summary>
		/// Lazily cached copy of the DisableAddOrUpdateOp setting, read once per instance; changes
		/// to the setting after the first read are not seen by this instance.
		/// </summary>
		bool? _disableAddOrUpdateOp = null;
		/// <summary>
		/// True only when the DisableAddOrUpdateOp setting is exactly the lowercase string "true";
		/// a missing value, "True" or "1" all count as false.
		/// </summary>
		private bool DisableAddOrUpdateOp
		{
			get
			{
				if (!_disableAddOrUpdateOp.HasValue)
				{
					_disableAddOrUpdateOp = (!String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["DisableAddOrUpdateOp"])
				&& (System.Configuration.ConfigurationManager.AppSettings["DisableAddOrUpdateOp"] == "true"));
				}
				return _disableAddOrUpdateOp.Value;
			}
		}
		/// <summary>
		/// Writes each entity through the repository in array order and splits the results into
		/// changed and conflicting ones. Entries already in the read cache are left as they are and
		/// expire on their own timer.
		/// </summary>
		public ChangeOpResults<VoteUpdateResult> AddOrUpdateEntities(CallContext cntx, VoteSet set, Vote[] entities)
		{
			if (DisableAddOrUpdateOp)
			{
				throw new Exception("Add or update is disabled for the service!");
			}

			StackExchangeRepoBase repo = null;
			VoteRepoBase repor = null;
			try
			{
				repo = datastore;
				cntx.CurrentDBContext = repo;

				RepoLoader.SetupRepoDatabase(cntx, repo);
				repor = repo.CreateVoteRepo();
				repor.RDBContext.OpenRepoConnection(cntx);
				// With UpdateTransaction set, all entities are written in one transaction that is
				// committed after the last one or rolled back on the first failure; without it,
				// each write stands on its own.
				if (cntx.UpdateTransaction)
				{
					repor.RDBContext.BeginRepoTransaction(cntx);
				}

				List<VoteUpdateResult> rs = new List<VoteUpdateResult>();
				List<VoteUpdateResult> rcs = new List<VoteUpdateResult>();
				foreach (Vote item in entities)
				{
					var r = repor.RepoAddOrUpdate(cntx, item);
					// A result with a ConflictItem goes into ConflictEntities; every other result
					// goes into ChangedEntities, so the two arrays together hold one result per
					// input entity.
					if (r.ConflictItem != null)
					{
						rcs.Add(r);
					}
					else
					{
						rs.Add(r);
					}
				}

				if (cntx.UpdateTransaction)
				{
					repor.RDBContext.CommitRepoAction(cntx);
				}

				// OpMsgs carries whatever the repository calls recorded in cntx.OpResults during
				// this run.
				ChangeOpResults<VoteUpdateResult> ccrs = new ChangeOpResults<VoteUpdateResult>
				{
					OpMsgs = cntx.OpResults,
					ChangedEntities = rs.ToArray(),
					ConflictEntities = rcs.ToArray()
				};

				return ccrs;
			}
			catch (Exception exp)
			{
				// The rollback runs before the exception is reported, and a null result tells the
				// caller that no results are available.
				if (cntx.UpdateTransaction)
				{
					repor.RDBContext.RollbackRepoAction(cntx);
				}
				this.HandleException(exp);
				return null;
			}
			finally
			{
				// Closes the connection after both commit and rollback.
				repo.CloseRepoConnection(cntx);
			}
		}

		/// <summary>
		/// Returns the page-block description for a query, starting after prevlast, or from the
		/// beginning when prevlast is null. The result is cached per context, set, query and
		/// previous item.
		/// </summary>
		public VotePageBlock NextPageBlock(CallContext cntx, VoteSet set, QueryExpresion qexpr, Vote prevlast)
		{
			if (cntx.DirectDataAccess)
			{
				return _NextPageBlock(cntx, set, qexpr, prevlast);
			}

			bool isRead = false;
			bool isWrite = false;
			bool hasExceptionReported = true;
			// These parts are evaluated before the try block, so a null set throws to the caller
			// instead of going through HandleException. A null qexpr adds an empty segment and a
			// null prevlast adds the text "null".
			string key = Md5Key("NextPageBlock::" + cntx.CacheKey("Vote") + "_" + set.CacheKey + "_" +
				(qexpr == null ? "" : qexpr.CacheKey) + "_" +
				(prevlast == null ? "null" : prevlast.CacheKey));
			try
			{
				_lock.EnterReadLock();
				isRead = true;
				var ret = cache[key] as VotePageBlock;
				_lock.ExitReadLock();
				isRead = false;
				if (ret == null)
				{
					_lock.EnterWriteLock();
					isWrite = true;
					ret = cache[key] as VotePageBlock;
					if (ret == null)
					{
						hasExceptionReported = false;
						ret = _NextPageBlock(cntx, set, qexpr, prevlast);
						hasExceptionReported = true;
						int cacheTime = 10;
						if (!String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["VoteCacheTime"]))
						{
							cacheTime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["VoteCacheTime"]);
						}
						System.Runtime.Caching.CacheItem val = new System.Runtime.Caching.CacheItem(key);
						val.Value = ret;
						System.Runtime.Caching.CacheItemPolicy val2 = new System.Runtime.Caching.CacheItemPolicy();
						val2.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
						val2.Priority = System.Runtime.Caching.CacheItemPriority.Default;
						cache.Add(val, val2);
					}
					_lock.ExitWriteLock();
					isWrite = false;
				}
				return ret;
			}
			catch (Exception e)
			{
				if (hasExceptionReported)
				{
					this.HandleException(e);
					return null;
				}
				else
				{
					throw;
				}
			}
			finally
			{
				if (isRead)
				{
					_lock.ExitReadLock();
				}
				else if (isWrite)
				{
					_lock.ExitWriteLock();
				}
			}
		}

		/// <summary>
		/// Turns the query expression and set into one sort token, then asks the repository for
		/// page blocks using the set's page size and page block size, starting after prevlast.
		/// </summary>
		private VotePageBlock _NextPageBlock(CallContext cntx, VoteSet set, QueryExpresion qexpr, Vote prevlast)
		{
			StackExchangeRepoBase repo = null;
			VoteRepoBase repor = null;
			try
			{
				repo = datastore;
				cntx.CurrentDBContext = repo;

				RepoLoader.SetupRepoDatabase(cntx, repo);
				repor = repo.CreateVoteRepo();
				repor.RDBContext.OpenRepoConnection(cntx);
				SortToken sk = repor.GetRepoQuery(qexpr, set);
				var rs = repor.RepoGetPageBlocks(cntx, set.PageSize_, sk, prevlast, set.PageBlockSize);
				return rs;
			}
			catch (Exception exp)
			{
				this.HandleException(exp);
				return null;
			}
			finally
			{
				repor.RDBContext.CloseRepoConnection(cntx);
			}
		}

		/// <summary>
		/// Returns one page of entities after prevlast, cached under the same key parts as
		/// NextPageBlock but with its own method prefix.
		/// </summary>
		public IEnumerable<Vote> GetPageItems(CallContext cntx, VoteSet set, QueryExpresion qexpr, Vote prevlast)
		{
			if (cntx.DirectDataAccess)
			{
				return _GetPageItems(cntx, set, qexpr, prevlast);
			}

			bool isRead = false;
			bool isWrite = false;
			bool hasExceptionReported = true;
			string key = Md5Key("GetPageItems::" + cntx.CacheKey("Vote") + "_" + set.CacheKey + "_" +
				(qexpr == null ? "" : qexpr.CacheKey) + "_" +
				(prevlast == null ? "null" : prevlast.CacheKey));
			try
			{
				_lock.EnterReadLock();
				isRead = true;
				var rs = cache[key] as IEnumerable<Vote>;
				_lock.ExitReadLock();
				isRead = false;
				if (rs == null)
				{
					_lock.EnterWriteLock();
					isWrite = true;
					rs = cache[key] as IEnumerable<Vote>;
					if (rs == null)
					{
						hasExceptionReported = false;
						rs = _GetPageItems(cntx, set, qexpr, prevlast);
						hasExceptionReported = true;
						int cacheTime = 10;
						if (!String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["VoteCacheTime"]))
						{
							cacheTime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["VoteCacheTime"]);
						}
						System.Runtime.Caching.CacheItem val = new System.Runtime.Caching.CacheItem(key);
						val.Value = rs;
						System.Runtime.Caching.CacheItemPolicy val2 = new System.Runtime.Caching.CacheItemPolicy();
						val2.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
						val2.Priority = System.Runtime.Caching.CacheItemPriority.Default;
						cache.Add(val, val2);
					}
					_lock.ExitWriteLock();
					isWrite = false;
				}
				return rs;
			}
			catch (Exception e)
			{
				if (hasExceptionReported)
				{
					this.HandleException(e);
					return null;
				}
				else
				{
					throw;
				}
			}
			finally
			{
				if (isRead)
				{
					_lock.ExitReadLock();
				}
				else if(isWrite)
				{
					_lock.ExitWriteLock();
				}
			}
		}

		/// <summary>
		/// Same steps as _NextPageBlock, but it asks for the items of one page of set.PageSize_
		/// entries rather than for block information.
		/// </summary>
		private IEnumerable<Vote> _GetPageItems(CallContext cntx, VoteSet set, QueryExpresion qexpr, Vote prevlast)
		{
			StackExchangeRepoBase repo = null;
			VoteRepoBase repor = null;
			try
			{
				repo = datastore;
				cntx.CurrentDBContext = repo;

				RepoLoader.SetupRepoDatabase(cntx, repo);
				repor = repo.CreateVoteRepo();
				repor.RDBContext.OpenRepoConnection(cntx);
				SortToken sk = repor.GetRepoQuery(qexpr, set);
				var rs = repor.RepoGetPageItems(cntx, set.PageSize_, sk, prevlast);
				return rs;
			}
			catch (Exception exp)
			{
				this.HandleException(exp);
				return null;
			}
			finally
			{
				repor.RDBContext.CloseRepoConnection(cntx);
			}
		}

		/// <summary>
		/// Counts the entities matching the set and query. The count is cached as a boxed long and
		/// unboxed on return.
		/// </summary>
		public long QueryEntityCount(CallContext cntx, VoteSet set, QueryExpresion qexpr)
		{
			if (cntx.DirectDataAccess)
			{
				return _QueryEntityCount(cntx, set, qexpr);
			}
			bool isRead = false;
			bool isWrite = false;
			bool hasExceptionReported = true;
			string key = Md5Key("QueryEntityCount::" + cntx.CacheKey("Vote") + "_" + set.CacheKey + "_" +
				(qexpr == null ? "" : qexpr.CacheKey));
			try
			{
				_lock.EnterReadLock();
				isRead = true;
				// The raw cache object is read without a type test, because a long cannot be
				// tested with as; a miss gives null.
				var rc = cache[key];
				_lock.ExitReadLock();
				isRead = false;
				if (rc == null)
				{
					_lock.EnterWriteLock();
					isWrite = true;
					rc = cache[key];
					if (rc == null)
					{
						hasExceptionReported = false;
						rc = _QueryEntityCount(cntx, set, qexpr);
						hasExceptionReported = true;
						int cacheTime = 10;
						if (!String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["VoteCacheTime"]))
						{
							cacheTime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["VoteCacheTime"]);
						}
						System.Runtime.Caching.CacheItem val = new System.Runtime.Caching.CacheItem(key);
						val.Value = rc;
						System.Runtime.Caching.CacheItemPolicy val2 = new System.Runtime.Caching.CacheItemPolicy();
						val2.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
						val2.Priority = System.Runtime.Caching.CacheItemPriority.Default;
						cache.Add(val, val2);
					}
					_lock.ExitWriteLock();
					isWrite = false;
				}
				// A handled -1 from the loader is cached and returned like any other count, while
				// a failure in this method itself returns 0.
				return (long)rc;
			}
			catch (Exception e)
			{
				if (hasExceptionReported)
				{
					this.HandleException(e);
					return 0L;
				}
				else
				{
					throw;
				}
			}
			finally
			{
				if (isRead)
				{
					_lock.ExitReadLock();
				}
				else if (isWrite)
				{
					_lock.ExitWriteLock();
				}
			}
		}
		/// <summary>
		/// Counts matching rows through the sort token built from the query and set; a handled
		/// failure returns -1.
		/// </summary>
		private long _QueryEntityCount(CallContext cntx, VoteSet set, QueryExpresion qexpr)
		{
			StackExchangeRepoBase repo = null;
			VoteRepoBase repor = null;
			try
			{
				repo = datastore;
				cntx.CurrentDBContext = repo;

				RepoLoader.SetupRepoDatabase(cntx, repo);
				repor = repo.CreateVoteRepo();
				repor.RDBContext.OpenRepoConnection(cntx);
				SortToken sk = repor.GetRepoQuery(qexpr, set);
				var rc = repor.RepoQueryItemCount(cntx, sk);
				return rc;
			}
			catch (Exception exp)
			{
				this.HandleException(exp);
				return -1;
			}
			finally
			{
				repor.RDBContext.CloseRepoConnection(cntx);
			}
		}

		/// <summary>
		/// Returns every entity matching the set and query, cached as whatever enumerable the
		/// repository hands back.
		/// </summary>
		public IEnumerable<Vote> QueryDatabase(CallContext cntx, VoteSet set, QueryExpresion qexpr)
		{
			if (cntx.DirectDataAccess)
			{
				return _QueryDatabase(cntx, set, qexpr);
			}
			bool isRead = false;
			bool isWrite = false;
			bool hasExceptionReported = true;
			string key = Md5Key("QueryDatabase::" + cntx.CacheKey("Vote") + "_" + set.CacheKey + "_" +
				(qexpr == null ? "" : qexpr.CacheKey));
			try
			{
				_lock.EnterReadLock();
				isRead = true;
				var rs = cache[key] as IEnumerable<Vote>;
				_lock.ExitReadLock();
				isRead = false;
				if (rs == null)
				{
					_lock.EnterWriteLock();
					isWrite = true;
					rs = cache[key] as IEnumerable<Vote>;
					if (rs == null)
					{
						hasExceptionReported = false;
						rs = _QueryDatabase(cntx, set, qexpr);
						hasExceptionReported = true;
						int cacheTime = 10;
						if (!String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["VoteCacheTime"]))
						{
							cacheTime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["VoteCacheTime"]);
						}
						System.Runtime.Caching.CacheItem val = new System.Runtime.Caching.CacheItem(key);
						val.Value = rs;
						System.Runtime.Caching.CacheItemPolicy val2 = new System.Runtime.Caching.CacheItemPolicy();
						val2.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
						val2.Priority = System.Runtime.Caching.CacheItemPriority.Default;
						cache.Add(val, val2);
					}
					_lock.ExitWriteLock();
					isWrite = false;
				}
				return rs;
			}
			catch (Exception e)
			{
				if (hasExceptionReported)
				{
					this.HandleException(e);
					return null;
				}
				else
				{
					throw;
				}
			}
			finally
			{
				if (isRead)
				{
					_lock.ExitReadLock();
				}
				else if (isWrite)
				{
					_lock.ExitWriteLock();
				}
			}
		}
		/// <summary>
		/// Runs the full query with no row limit through RepoQueryAll.
		/// </summary>
		private IEnumerable<Vote> _QueryDatabase(CallContext cntx, VoteSet set, QueryExpresion qexpr)
		{
			StackExchangeRepoBase repo = null;
			VoteRepoBase repor = null;
			try
			{
				repo = datastore;
				cntx.CurrentDBContext = repo;

				RepoLoader.SetupRepoDatabase(cntx, repo);
				repor = repo.CreateVoteRepo();
				repor.RDBContext.OpenRepoConnection(cntx);
				SortToken sk = repor.GetRepoQuery(qexpr, set);
				var rs = repor.RepoQueryAll(cntx, sk);
				return rs;
			}
			catch (Exception exp)
			{
				this.HandleException(exp);
				return null;
			}
			finally
			{
				repor.RDBContext.CloseRepoConnection(cntx);
			}
		}

		/// <summary>
		/// Like QueryDatabase but capped at maxRecords; the cap is part of the cache key, so
		/// different limits are cached separately.
		/// </summary>
		public IEnumerable<Vote> QueryDatabaseLimited(CallContext cntx, VoteSet set, QueryExpresion qexpr, int maxRecords)
		{
			if (cntx.DirectDataAccess)
			{
				return _QueryDatabaseLimited(cntx, set, qexpr, maxRecords);
			}
			bool isRead = false;
			bool isWrite = false;
			bool hasExceptionReported = true;
			// Example: maxRecords 50 ends the key text with "_max:50" before hashing.
			string key = Md5Key("QueryDatabaseLimited::" + cntx.CacheKey("Vote") + "_" + set.CacheKey + "_" +
				(qexpr == null ? "" : qexpr.CacheKey) + "_max:" + maxRecords);
			try
			{
				_lock.EnterReadLock();
				isRead = true;
				var rs = cache[key] as IEnumerable<Vote>;
				_lock.ExitReadLock();
				isRead = false;
				if (rs == null)
				{
					_lock.EnterWriteLock();
					isWrite = true;
					rs = cache[key] as IEnumerable<Vote>;
					if (rs == null)
					{
						hasExceptionReported = false;
						rs = _QueryDatabaseLimited(cntx, set, qexpr, maxRecords);
						hasExceptionReported = true;
						int cacheTime = 10;
						if (!String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["VoteCacheTime"]))
						{
							cacheTime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["VoteCacheTime"]);
						}
						System.Runtime.Caching.CacheItem val = new System.Runtime.Caching.CacheItem(key);
						val.Value = rs;
						System.Runtime.Caching.CacheItemPolicy val2 = new System.Runtime.Caching.CacheItemPolicy();
						val2.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
						val2.Priority = System.Runtime.Caching.CacheItemPriority.Default;
						cache.Add(val, val2);
					}
					_lock.ExitWriteLock();
					isWrite = false;
				}
				return rs;
			}
			catch (Exception e)
			{
				if (hasExceptionReported)
				{
					this.HandleException(e);
					return null;
				}
				else
				{
					throw;
				}
			}
			finally
			{
				if (isRead)
				{
					_lock.ExitReadLock();
				}
				else if (isWrite)
				{
					_lock.ExitWriteLock();
				}
			}
		}

		/// <summary>
		/// Passes maxRecords to the repository overload of RepoQueryAll that takes a row limit.
		/// </summary>
		private IEnumerable<Vote> _QueryDatabaseLimited(CallContext cntx, VoteSet set, QueryExpresion qexpr, int maxRecords)
		{
			StackExchangeRepoBase repo = null;
			VoteRepoBase repor = null;
			try
			{
				repo = datastore;
				cntx.CurrentDBContext = repo;

				RepoLoader.SetupRepoDatabase(cntx, repo);
				repor = repo.CreateVoteRepo();
				repor.RDBContext.OpenRepoConnection(cntx);
				SortToken sk = repor.GetRepoQuery(qexpr, set);
				var rs = repor.RepoQueryAll(cntx, sk, maxRecords);
				return rs;
			}
			catch (Exception exp)
			{
				this.HandleException(exp);
				return null;
			}
			finally
			{
				repor.RDBContext.CloseRepoConnection(cntx);
			}
		}

		/// <summary>
		/// Counts the entities that match the query and also a set of foreign-key constraints.
		/// </summary>
		public long ConstraintQueryEntityCount(CallContext cntx, VoteSet set, VoteSetConstraints constraints, QueryExpresion qexpr)
		{
			if (cntx.DirectDataAccess)
			{
				return _ConstraintQueryEntityCount(cntx, set, constraints, qexpr);
			}
			bool isRead = false;
			bool isWrite = false;
			bool hasExceptionReported = true;
			// The constraint key is joined straight to the query key without a separator.
			string key = Md5Key("ConstraintQueryEntityCount::" + cntx.CacheKey("Vote") + "_" + set.CacheKey + "_" +
				constraints.CacheKey + (qexpr == null ? "" : qexpr.CacheKey));
			try
			{
				_lock.EnterReadLock();
				isRead = true;
				var rc = cache[key];
				_lock.ExitReadLock();
				isRead = false;
				if (rc == null)
				{
					_lock.EnterWriteLock();
					isWrite = true;
					rc = cache[key];
					if (rc == null)
					{
						hasExceptionReported = false;
						rc = _ConstraintQueryEntityCount(cntx, set, constraints, qexpr);
						hasExceptionReported = true;
						int cacheTime = 10;
						if (!String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["VoteCacheTime"]))
						{
							cacheTime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["VoteCacheTime"]);
						}
						System.Runtime.Caching.CacheItem val = new System.Runtime.Caching.CacheItem(key);
						val.Value = rc;
						System.Runtime.Caching.CacheItemPolicy val2 = new System.Runtime.Caching.CacheItemPolicy();
						val2.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
						val2.Priority = System.Runtime.Caching.CacheItemPriority.Default;
						cache.Add(val, val2);
					}
					_lock.ExitWriteLock();
					isWrite = false;
				}
				return (long)rc;
			}
			catch (Exception e)
			{
				if (hasExceptionReported)
				{
					this.HandleException(e);
					return 0L;
				}
				else
				{
					throw;
				}
			}
			finally
			{
				if (isRead)
				{
					_lock.ExitReadLock();
				}
				else if (isWrite)
				{
					_lock.ExitWriteLock();
				}
			}
		}
		/// <summary>
		/// Builds the sort token from the query and set, then counts rows under the given
		/// constraints; a handled failure returns -1.
		/// </summary>
		private long _ConstraintQueryEntityCount(CallContext cntx, VoteSet set, VoteSetConstraints constraints, QueryExpresion qexpr)
		{
			StackExchangeRepoBase repo = null;
			VoteRepoBase repor = null;
			try
			{
				repo = datastore;
				cntx.CurrentDBContext = repo;

				RepoLoader.SetupRepoDatabase(cntx, repo);
				repor = repo.CreateVoteRepo();
				repor.RDBContext.OpenRepoConnection(cntx);
				SortToken sk = repor.GetRepoQuery(qexpr, set);
				var rc = repor.RepoConstraintQueryCount(cntx, constraints, sk);
				return rc;
			}
			catch (Exception exp)
			{
				this.HandleException(exp);
				return -1;
			}
			finally
			{
				repor.RDBContext.CloseRepoConnection(cntx);
			}
		}

		/// <summary>
		/// For several constraint sets, asks the repository which of them match entities under the
		/// query; the result is cached per combination of all sets.
		/// </summary>
		public ConstraintsPtr[] ConstraintsFindMatches(CallContext cntx, VoteSet set, VoteSetConstraints[] cnstSets, QueryExpresion qexpr)
		{
			if (cntx.DirectDataAccess)
			{
				return _ConstraintsFindMatches(cntx, set, cnstSets, qexpr);
			}
			bool isRead = false;
			bool isWrite = false;
			bool hasExceptionReported = true;
			// The composite key for the constraint sets is built before the try block, so anything
			// it throws reaches the caller directly.
			string key = Md5Key("ConstraintsFindMatches::" + cntx.CacheKey("Vote") + "_" + set.CacheKey + "_" +
				_constraintSetsKey(cnstSets) + (qexpr == null ? "" : qexpr.CacheKey));
			try
			{
				_lock.EnterReadLock();
				isRead = true;
				var rs = cache[key] as ConstraintsPtr[];
				_lock.ExitReadLock();
				isRead = false;
				if (rs == null)
				{
					_lock.EnterWriteLock();
					isWrite = true;
					rs = cache[key] as ConstraintsPtr[];
					if (rs == null)
					{
						hasExceptionReported = false;
						rs = _ConstraintsFindMatches(cntx, set, cnstSets, qexpr);
						hasExceptionReported = true;
						int cacheTime = 10;
						if (!String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["VoteCacheTime"]))
						{
							cacheTime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["VoteCacheTime"]);
						}
						System.Runtime.Caching.CacheItem val = new System.Runtime.Caching.CacheItem(key);
						val.Value = rs;
						System.Runtime.Caching.CacheItemPolicy val2 = new System.Runtime.Caching.CacheItemPolicy();
						val2.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
						val2.Priority = System.Runtime.Caching.CacheItemPriority.Default;
						cache.Add(val, val2);
					}
					_lock.ExitWriteLock();
					isWrite = false;
				}
				return rs;
			}
			catch (Exception e)
			{
				if (hasExceptionReported)
				{
					this.HandleException(e);
					return null;
				}
				else
				{
					throw;
				}
			}
			finally
			{
				if (isRead)
				{
					_lock.ExitReadLock();
				}
				else if (isWrite)
				{
					_lock.ExitWriteLock();
				}
			}
		}

		/// <summary>
		/// Joins each constraint set's CacheKey with a trailing ", " in array order, e.g. keys k1
		/// and k2 give "k1, k2, "; an empty array gives an empty string.
		/// </summary>
		private string _constraintSetsKey(VoteSetConstraints[] cnstSets)
		{
			string r = "";
			foreach (var s in cnstSets)
			{
				r += s.CacheKey + ", ";
			}
			return r;
		}

		/// <summary>
		/// Hands all constraint sets and the single sort token to one repository call that returns
		/// the matches.
		/// </summary>
		private ConstraintsPtr[] _ConstraintsFindMatches(CallContext cntx, VoteSet set, VoteSetConstraints[] cnstSets, QueryExpresion qexpr)
		{
			StackExchangeRepoBase repo = null;
			VoteRepoBase repor = null;
			try
			{
				repo = datastore;
				cntx.CurrentDBContext = repo;

				RepoLoader.SetupRepoDatabase(cntx, repo);
				repor = repo.CreateVoteRepo();
				repor.RDBContext.OpenRepoConnection(cntx);
				SortToken sk = repor.GetRepoQuery(qexpr, set);
				var rs = repor.RepoConstraintsFindMatches(cntx, cnstSets, sk);
				return rs;
			}
			catch (Exception exp)
			{
				this.HandleException(exp);
				return null;
			}
			finally
			{
				repor.RDBContext.CloseRepoConnection(cntx);
			}
		}

		/// <summary>
		/// Returns every entity matching both the query and one constraint set.
		/// </summary>
		public IEnumerable<Vote> ConstraintQuery(CallContext cntx, VoteSet set, VoteSetConstraints constraints, QueryExpresion qexpr)
		{
			if (cntx.DirectDataAccess)
			{
				return _ConstraintQuery(cntx, set, constraints, qexpr);
			}
			bool isRead = false;
			bool isWrite = false;
			bool hasExceptionReported = true;
			string key = Md5Key("ConstraintQuery::" + cntx.CacheKey("Vote") + "_" + set.CacheKey + "_" +
				constraints.CacheKey + (qexpr == null ? "" : qexpr.CacheKey));
			try
			{
				_lock.EnterReadLock();
				isRead = true;
				var rs = cache[key] as IEnumerable<Vote>;
				_lock.ExitReadLock();
				isRead = false;
				if (rs == null)
				{
					_lock.EnterWriteLock();
					isWrite = true;
					rs = cache[key] as IEnumerable<Vote>;
					if (rs == null)
					{
						hasExceptionReported = false;
						rs = _ConstraintQuery(cntx, set, constraints, qexpr);
						hasExceptionReported = true;
						int cacheTime = 10;
						if (!String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["VoteCacheTime"]))
						{
							cacheTime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["VoteCacheTime"]);
						}
						System.Runtime.Caching.CacheItem val = new System.Runtime.Caching.CacheItem(key);
						val.Value = rs;
						System.Runtime.Caching.CacheItemPolicy val2 = new System.Runtime.Caching.CacheItemPolicy();
						val2.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
						val2.Priority = System.Runtime.Caching.CacheItemPriority.Default;
						cache.Add(val, val2);
					}
					_lock.ExitWriteLock();
					isWrite = false;
				}
				return rs;
			}
			catch (Exception e)
			{
				if (hasExceptionReported)
				{
					this.HandleException(e);
					return null;
				}
				else
				{
					throw;
				}
			}
			finally
			{
				if (isRead)
				{
					_lock.ExitReadLock();
				}
				else if (isWrite)
				{
					_lock.ExitWriteLock();
				}
			}
		}
		/// <summary>
		/// Runs the constrained query without a row limit.
		/// </summary>
		private IEnumerable<Vote> _ConstraintQuery(CallContext cntx, VoteSet set, VoteSetConstraints constraints, QueryExpresion qexpr)
		{
			StackExchangeRepoBase repo = null;
			VoteRepoBase repor = null;
			try
			{
				repo = datastore;
				cntx.CurrentDBContext = repo;

				RepoLoader.SetupRepoDatabase(cntx, repo);
				repor = repo.CreateVoteRepo();
				repor.RDBContext.OpenRepoConnection(cntx);
				SortToken sk = repor.GetRepoQuery(qexpr, set);
				var rs = repor.RepoConstraintQueryAll(cntx, constraints, sk);
				return rs;
			}
			catch (Exception exp)
			{
				this.HandleException(exp);
				return null;
			}
			finally
			{
				repor.RDBContext.CloseRepoConnection(cntx);
			}
		}

		/// <summary>
		/// Constrained query capped at maxRecords, with the cap included in the cache key.
		/// </summary>
		public IEnumerable<Vote> ConstraintQueryLimited(CallContext cntx, VoteSet set, VoteSetConstraints constraints, QueryExpresion qexpr, int maxRecords)
		{
			if (cntx.DirectDataAccess)
			{
				return _ConstraintQueryLimited(cntx, set, constraints, qexpr, maxRecords);
			}
			bool isRead = false;
			bool isWrite = false;
			bool hasExceptionReported = true;
			string key = Md5Key("ConstraintQueryLimited::" + cntx.CacheKey("Vote") + "_" + set.CacheKey + "_" +
				constraints.CacheKey + (qexpr == null ? "" : qexpr.CacheKey) + "_max:" + maxRecords);
			try
			{
				_lock.EnterReadLock();
				isRead = true;
				var rs = cache[key] as IEnumerable<Vote>;
				_lock.ExitReadLock();
				isRead = false;
				if (rs == null)
				{
					_lock.EnterWriteLock();
					isWrite = true;
					rs = cache[key] as IEnumerable<Vote>;
					if (rs == null)
					{
						hasExceptionReported = false;
						rs = _ConstraintQueryLimited(cntx, set, constraints, qexpr, maxRecords);
						hasExceptionReported = true;
						int cacheTime = 10;
						if (!String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["VoteCacheTime"]))
						{
							cacheTime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["VoteCacheTime"]);
						}
						System.Runtime.Caching.CacheItem val = new System.Runtime.Caching.CacheItem(key);
						val.Value = rs;
						System.Runtime.Caching.CacheItemPolicy val2 = new System.Runtime.Caching.CacheItemPolicy();
						val2.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
						val2.Priority = System.Runtime.Caching.CacheItemPriority.Default;
						cache.Add(val, val2);
					}
					_lock.ExitWriteLock();
					isWrite = false;
				}
				return rs;
			}
			catch (Exception e)
			{
				if (hasExceptionReported)
				{
					this.HandleException(e);
					return null;
				}
				else
				{
					throw;
				}
			}
			finally
			{
				if (isRead)
				{
					_lock.ExitReadLock();
				}
				else if (isWrite)
				{
					_lock.ExitWriteLock();
				}
			}
		}

		/// <summary>
		/// Passes maxRecords to the limited overload of RepoConstraintQueryAll.
		/// </summary>
		private IEnumerable<Vote> _ConstraintQueryLimited(CallContext cntx, VoteSet set, VoteSetConstraints constraints, QueryExpresion qexpr, int maxRecords)
		{
			StackExchangeRepoBase repo = null;
			VoteRepoBase repor = null;
			try
			{
				repo = datastore;
				cntx.CurrentDBContext = repo;

				RepoLoader.SetupRepoDatabase(cntx, repo);
				repor = repo.CreateVoteRepo();
				repor.RDBContext.OpenRepoConnection(cntx);
				SortToken sk = repor.GetRepoQuery(qexpr, set);
				var rs = repor.RepoConstraintQueryAll(cntx, constraints, sk, maxRecords);
				return rs;
			}
			catch (Exception exp)
			{
				this.HandleException(exp);
				return null;
			}
			finally
			{
				repor.RDBContext.CloseRepoConnection(cntx);
			}
		}

		/// <summary>
		/// Loads the Post that the given vote refers to, cached per vote CacheKey.
		/// </summary>
		public Post MaterializePostRef(CallContext cntx, Vote entity)
		{
			if (cntx.DirectDataAccess)
			{
				return _MaterializePostRef(cntx, entity);
			}
			bool isRead = false;
			bool isWrite = false;
			bool hasExceptionReported = true;
			string key = Md5Key("MaterializePostRef::" + cntx.CacheKey("Vote") + "_" + entity.CacheKey);
			try
			{
				_lock.EnterReadLock();
				isRead = true;
				var ret = cache[key] as Post;
				_lock.ExitReadLock();
				isRead = false;
				if (ret == null)
				{
					_lock.EnterWriteLock();
					isWrite = true;
					ret = cache[key] as Post;
					if (ret == null)
					{
						hasExceptionReported = false;
						ret = _MaterializePostRef(cntx, entity);
						hasExceptionReported = true;
						int cacheTime = 10;
						if (!String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["VoteCacheTime"]))
						{
							cacheTime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["VoteCacheTime"]);
						}
						System.Runtime.Caching.CacheItem val = new System.Runtime.Caching.CacheItem(key);
						val.Value = ret;
						System.Runtime.Caching.CacheItemPolicy val2 = new System.Runtime.Caching.CacheItemPolicy();
					
						val2.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
						val2.Priority = System.Runtime.Caching.CacheItemPriority.Default;
						cache.Add(val, val2);
					}
					_lock.ExitWriteLock();
					isWrite = false;
				}
				return ret;
			}
			catch (Exception e)
			{
				if (hasExceptionReported)
				{
					this.HandleException(e);
					return null;
				}
				else
				{
					throw;
				}
			}
			finally
			{
				if (isRead)
				{
					_lock.ExitReadLock();
				}
				else if (isWrite)
				{
					_lock.ExitWriteLock();
				}
			}
		}
		/// <summary>
		/// Resolves the post reference of one vote through the repository's LoadUpperPostRef.
		/// </summary>
		private Post _MaterializePostRef(CallContext cntx, Vote entity)
		{
			StackExchangeRepoBase repo = null;
			VoteRepoBase repor = null;
			try
			{
				repo = datastore;
				cntx.CurrentDBContext = repo;

				RepoLoader.SetupRepoDatabase(cntx, repo);
				repor = repo.CreateVoteRepo();
				repor.RDBContext.OpenRepoConnection(cntx);
				var r = repor.LoadUpperPostRef(cntx, entity);
				return r;
			}
			catch (Exception exp)
			{
				this.HandleException(exp);
				return null;
			}
			finally
			{
				repor.RDBContext.CloseRepoConnection(cntx);
			}
		}

		/// <summary>
		/// Loads the User that the given vote refers to. Unlike the post and vote-type lookups, a
		/// null result is not cached, so a missing user is looked up again on every call.
		/// </summary>
		public User MaterializeUserRef(CallContext cntx, Vote entity)
		{
			if (cntx.DirectDataAccess)
			{
				return _MaterializeUserRef(cntx, entity);
			}
			bool isRead = false;
			bool isWrite = false;
			bool hasExceptionReported = true;
			string key = Md5Key("MaterializeUserRef::" + cntx.CacheKey("Vote") + "_" + entity.CacheKey);
			try
			{
				_lock.EnterReadLock();
				isRead = true;
				var ret = cache[key] as User;
				_lock.ExitReadLock();
				isRead = false;
				if (ret == null)
				{
					_lock.EnterWriteLock();
					isWrite = true;
					ret = cache[key] as User;
					if (ret == null)
					{
						hasExceptionReported = false;
						ret = _MaterializeUserRef(cntx, entity);
						hasExceptionReported = true;
						int cacheTime = 10;
						if (!String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["VoteCacheTime"]))
						{
							cacheTime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["VoteCacheTime"]);
						}
						// Only non-null users are stored; a null result returns null without
						// adding an entry.
						if (ret != null) // cache only valid reference
						{
							System.Runtime.Caching.CacheItem val = new System.Runtime.Caching.CacheItem(key);
							val.Value = ret;
							System.Runtime.Caching.CacheItemPolicy val2 = new System.Runtime.Caching.CacheItemPolicy();
							val2.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
							val2.Priority = System.Runtime.Caching.CacheItemPriority.Default;
							cache.Add(val, val2);
						}
					}
					_lock.ExitWriteLock();
					isWrite = false;
				}
				return ret;
			}
			catch (Exception e)
			{
				if (hasExceptionReported)
				{
					this.HandleException(e);
					return null;
				}
				else
				{
					throw;
				}
			}
			finally
			{
				if (isRead)
				{
					_lock.ExitReadLock();
				}
				else if (isWrite)
				{
					_lock.ExitWriteLock();
				}
			}
		}
		/// <summary>
		/// Resolves the user reference of one vote through LoadUpperUserRef.
		/// </summary>
		private User _MaterializeUserRef(CallContext cntx, Vote entity)
		{
			StackExchangeRepoBase repo = null;
			VoteRepoBase repor = null;
			try
			{
				repo = datastore;
				cntx.CurrentDBContext = repo;

				RepoLoader.SetupRepoDatabase(cntx, repo);
				repor = repo.CreateVoteRepo();
				repor.RDBContext.OpenRepoConnection(cntx);
				var r = repor.LoadUpperUserRef(cntx, entity);
				return r;
			}
			catch (Exception exp)
			{
				this.HandleException(exp);
				return null;
			}
			finally
			{
				repor.RDBContext.CloseRepoConnection(cntx);
			}
		}

		/// <summary>
		/// Loads the VoteType that the given vote refers to, cached per vote CacheKey.
		/// </summary>
		public VoteType MaterializeVoteTypeRef(CallContext cntx, Vote entity)
		{
			if (cntx.DirectDataAccess)
			{
				return _MaterializeVoteTypeRef(cntx, entity);
			}
			bool isRead = false;
			bool isWrite = false;
			bool hasExceptionReported = true;
			string key = Md5Key("MaterializeVoteTypeRef::" + cntx.CacheKey("Vote") + "_" + entity.CacheKey);
			try
			{
				_lock.EnterReadLock();
				isRead = true;
				var ret = cache[key] as VoteType;
				_lock.ExitReadLock();
				isRead = false;
				if (ret == null)
				{
					_lock.EnterWriteLock();
					isWrite = true;
					ret = cache[key] as VoteType;
					if (ret == null)
					{
						hasExceptionReported = false;
						ret = _MaterializeVoteTypeRef(cntx, entity);
						hasExceptionReported = true;
						int cacheTime = 10;
						if (!String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["VoteCacheTime"]))
						{
							cacheTime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["VoteCacheTime"]);
						}
						System.Runtime.Caching.CacheItem val = new System.Runtime.Caching.CacheItem(key);
						val.Value = ret;
						System.Runtime.Caching.CacheItemPolicy val2 = new System.Runtime.Caching.CacheItemPolicy();
						
						val2.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
						val2.Priority = System.Runtime.Caching.CacheItemPriority.Default;
						cache.Add(val, val2);
					}
					_lock.ExitWriteLock();
					isWrite = false;
				}
				return ret;
			}
			catch (Exception e)
			{
				if (hasExceptionReported)
				{
					this.HandleException(e);
					return null;
				}
				else
				{
					throw;
				}
			}
			finally
			{
				if (isRead)
				{
					_lock.ExitReadLock();
				}
				else if (isWrite)
				{
					_lock.ExitWriteLock();
				}
			}
		}
		/// <summary>
		/// Resolves the vote type reference of one vote through LoadUpperVoteTypeRef.
		/// </summary>
		private VoteType _MaterializeVoteTypeRef(CallContext cntx, Vote entity)
		{
			StackExchangeRepoBase repo = null;
			VoteRepoBase repor = null;
			try
			{
				repo = datastore;
				cntx.CurrentDBContext = repo;

				RepoLoader.SetupRepoDatabase(cntx, repo);
				repor = repo.CreateVoteRepo();
				repor.RDBContext.OpenRepoConnection(cntx);
				var r = repor.LoadUpperVoteTypeRef(cntx, entity);
				return r;
			}
			catch (Exception exp)
			{
				this.HandleException(exp);
				return null;
			}
			finally
			{
				repor.RDBContext.CloseRepoConnection(cntx);
			}
		}

		/// <summary>
		/// Holds later pages of a constraint listing, each under a new GUID string, until a caller
		/// asks for them by that id; each page can be fetched only once.
		/// </summary>
		static Dictionary<string, VoteSetConstraintsColl> __dicConstr = new Dictionary<string, VoteSetConstraintsColl>();

		/// <summary>
		/// Lists the distinct PostId, VoteTypeId and UserId combinations among entities matching a
		/// filtered set, with how many entities share each combination, split into pages of up to
		/// max entries. A call with nextId returns a stored later page instead.
		/// </summary>
		public VoteSetConstraintsColl QuerySetConstraints(CallContext cntx, VoteSet set, QueryExpresion qexpr, int max, string nextId)
		{
			VoteSetConstraintsColl ret = null;
			if (!String.IsNullOrEmpty(nextId))
			{
				// A known id returns its page and removes it; an unknown or already used id
				// returns null.
				if (__dicConstr.TryGetValue(nextId, out ret))
				{
					__dicConstr.Remove(nextId);
					return ret;
				}
				else
				{
					return null;
				}
			}

			// Only sets with a filter can be listed; GetSetInfo is what records the filter on the
			// set.
			if (String.IsNullOrEmpty(set.SetFilter))
				throw new Exception("Unlimited set is not handled.");

			ret = new VoteSetConstraintsColl();
			// Goes through the cached QueryEntityCount, so a count loaded in the last few seconds
			// can be reused here.
			ret.AllCounts = QueryEntityCount(cntx, set, qexpr);
			var ret2 = ret;
			if (ret.AllCounts > 0)
			{
				// When matches exceed 5% of the set, only the count is returned and no
				// combinations are listed. Example: 60 of 1000 gives 0.06 and returns early, while
				// 40 of 1000 gives 0.04 and goes on. An EntityCount of 0 makes the double division
				// infinite, which also returns early.
				if ((((double)ret.AllCounts) / ((double)set.EntityCount)) > 0.05)
				{
					return ret;
				}
				// qnt keeps every distinct combination across all pages for counting; ava holds
				// only the ones for the page being filled.
				var qnt = new List<VoteSetConstraints>();
				var ava = new List<VoteSetConstraints>();
				// get all quot items
				var _qitems = QueryDatabase(cntx, set, qexpr);
				string nextKey = null;
				foreach (var item in _qitems)
				{
					// Projects an entity onto its three foreign keys; entities with equal keys
					// fold into one constraint entry.
					var cit = new VoteSetConstraints
					{					
						PostIdWrap = new ForeignKeyData<Int32> { KeyValue = item.PostId },						
						VoteTypeIdWrap = new ForeignKeyData<byte> { KeyValue = item.VoteTypeId },						
						UserIdWrap = new ForeignKeyData<Int32?> { KeyValue = item.UserId },						
					};

					// A new entry is added only when none matches, so qnt never holds two entries
					// for the same combination.
					var exist = qnt.Where(d => d.IsTheSameAs(cit)).SingleOrDefault();
					if (exist == null)
					{
						cit.ItemCount = 1;
						qnt.Add(cit);
						ava.Add(cit);
						// Once a page is full it is closed. Example with max 2: combinations A, B,
						// C give a first page [A, B] whose NextPageId leads to a stored second
						// page [C]. Counts keep rising on closed pages, because their entries are
						// the same objects still kept in qnt.
						if (ava.Count >= max)
						{
							nextKey = System.Guid.NewGuid().ToString();
							ret.NextPageId = nextKey;
							ret.AvailableOnes = ava.ToArray();
							ava = new List<VoteSetConstraints>();
							ret = new VoteSetConstraintsColl();
							// The new, still empty collection is stored by reference, so items
							// added to it afterwards still show up when a caller fetches it by id.
							__dicConstr[nextKey] = ret;
						}
					}
					else
					{
						exist.ItemCount++;
					}
				}
				// The last page gets the leftovers; when the final page closed exactly at max,
				// this is an empty array.
				ret.AvailableOnes = ava.ToArray();
			}
			// Always returns the first page; later pages can be reached only through the
			// NextPageId chain.
			return ret2;
		}

		/// <summary>
		/// Looks up one vote by its integer key. A null result is not cached, so a missing key is
		/// queried again on each call.
		/// </summary>
		public Vote LoadEntityByKey(CallContext cntx, Int32 _Id)
		{
			if (cntx.DirectDataAccess)
			{
				return _LoadEntityByKey(cntx, _Id);
			}
			bool isRead = false;
			bool isWrite = false;
			bool hasExceptionReported = true;
			string key = Md5Key("LoadEntityByKey::" + cntx.CacheKey("Vote") + "_" + _Id);
			try
			{
				_lock.EnterReadLock();
				isRead = true;
				var ret = cache[key] as Vote;
				_lock.ExitReadLock();
				isRead = false;
				if (ret == null)
				{
					_lock.EnterWriteLock();
					isWrite = true;
					ret = cache[key] as Vote;
					if (ret == null)
					{
						hasExceptionReported = false;
						ret = _LoadEntityByKey(cntx, _Id);
						hasExceptionReported = true;
						int cacheTime = 10;
						if (!String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["VoteCacheTime"]))
						{
							cacheTime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["VoteCacheTime"]);
						}
						if (ret != null) // cache only valid item
						{
							System.Runtime.Caching.CacheItem val = new System.Runtime.Caching.CacheItem(key);
							val.Value = ret;
							System.Runtime.Caching.CacheItemPolicy val2 = new System.Runtime.Caching.CacheItemPolicy();
							val2.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
							val2.Priority = System.Runtime.Caching.CacheItemPriority.Default;
							cache.Add(val, val2);
						}
					}
					_lock.ExitWriteLock();
					isWrite = false;
				}
				return ret;
			}
			catch (Exception e)
			{
				if (hasExceptionReported)
				{
					this.HandleException(e);
					return null;
				}
				else
				{
					throw;
				}
			}
			finally
			{
				if (isRead)
				{
					_lock.ExitReadLock();
				}
				else if (isWrite)
				{
					_lock.ExitWriteLock();
				}
			}
		}
		/// <summary>
		/// Single-row lookup by key through RepoLookupByKey.
		/// </summary>
		private Vote _LoadEntityByKey(CallContext cntx, Int32 _Id)
		{
			StackExchangeRepoBase repo = null;
			VoteRepoBase repor = null;
			try
			{
				repo = datastore;
				cntx.CurrentDBContext = repo;

				RepoLoader.SetupRepoDatabase(cntx, repo);
				repor = repo.CreateVoteRepo();
				repor.RDBContext.OpenRepoConnection(cntx);
				Vote rt = repor.RepoLookupByKey(cntx, _Id);
				return rt;
			}
			catch (Exception exp)
			{
				this.HandleException(exp);
				return null;
			}
			finally
			{
				repo.CloseRepoConnection(cntx);
			}
		}

		/// <summary>
		/// Loads a vote together with related entity sets, excluding some sets and drilling further
		/// into others. The cached result is keyed on a text form of both set lists.
		/// </summary>
		public Vote LoadEntityGraphRecurs(CallContext cntx, Int32 _Id, EntitySetType[] excludedSets, 
			EntitySetRelation[] futherDrillSets)
		{
			if (cntx.DirectDataAccess)
			{
				return _LoadEntityGraphRecurs(cntx, _Id, excludedSets, futherDrillSets);
			}
			// Encodes the two set lists for the key. Example: both lists null gives
			// "::ALL::futher::NONE"; an empty excludedSets array adds nothing before "::futher",
			// so null and empty give different keys. A relation whose RelatedSets is null adds its
			// SetType and then ">>ALL".
			string sets = "";
			if (excludedSets != null)
			{
				foreach (var item in excludedSets)
				{
					sets = sets + "::" + item.ToString();
				}
			}
			else
			{
				sets += "::ALL";
			}
			sets += "::futher";
			if (futherDrillSets != null)
			{
				foreach (var item in futherDrillSets)
				{
					sets = sets + "::" + item.SetType.ToString();
					if (item.RelatedSets != null)
					{
						sets += ">>";
						foreach (var itemset in item.RelatedSets)
						{
							sets = sets + "::" + itemset.ToString();
						}
					}
					else
					{
						sets += ">>ALL";
					}
				}
			}
			else
			{
				sets += "::NONE";
			}
			bool isRead = false;
			bool isWrite = false;
			bool hasExceptionReported = true;
			string key = Md5Key("LoadEntityGraphRecurs::" + cntx.CacheKey("Vote") + "_" + _Id + sets);
			try
			{
				_lock.EnterReadLock();
				isRead = true;
				var ret = cache[key] as Vote;
				_lock.ExitReadLock();
				isRead = false;
				if (ret == null)
				{
					_lock.EnterWriteLock();
					isWrite = true;
					ret = cache[key] as Vote;
					if (ret == null)
					{
						hasExceptionReported = false;
						ret = _LoadEntityGraphRecurs(cntx, _Id, excludedSets, futherDrillSets);
						hasExceptionReported = true;
						int cacheTime = 10;
						if (!String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["VoteCacheTime"]))
						{
							cacheTime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["VoteCacheTime"]);
						}
						if (ret != null) // cache only valid item
						{
							System.Runtime.Caching.CacheItem val = new System.Runtime.Caching.CacheItem(key);
							val.Value = ret;
							System.Runtime.Caching.CacheItemPolicy val2 = new System.Runtime.Caching.CacheItemPolicy();
							val2.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
							val2.Priority = System.Runtime.Caching.CacheItemPriority.Default;
							cache.Add(val, val2);
						}
					}
					_lock.ExitWriteLock();
					isWrite = false;
				}
				return ret;
			}
			catch (Exception e)
			{
				if (hasExceptionReported)
				{
					this.HandleException(e);
					return null;
				}
				else
				{
					throw;
				}
			}
			finally
			{
				if (isRead)
				{
					_lock.ExitReadLock();
				}
				else if (isWrite)
				{
					_lock.ExitWriteLock();
				}
			}
		}
		/// <summary>
		/// Hands the id and both set lists to RepoLoadEntityGraphRecurs, which does the loading.
		/// </summary>
		private Vote _LoadEntityGraphRecurs(CallContext cntx, Int32 _Id, EntitySetType[] excludedSets, 
			EntitySetRelation[] futherDrillSets)
		{
			StackExchangeRepoBase repo = null;
			VoteRepoBase repor = null;
			try
			{
				repo = datastore;
				cntx.CurrentDBContext = repo;

				RepoLoader.SetupRepoDatabase(cntx, repo);
				repor = repo.CreateVoteRepo();
				repor.RDBContext.OpenRepoConnection(cntx);
				Vote rt = repor.RepoLoadEntityGraphRecurs(cntx, _Id, excludedSets, futherDrillSets);
				return rt;
			}
			catch (Exception exp)
			{
				this.HandleException(exp);
				return null;
			}
			finally
			{
				repo.CloseRepoConnection(cntx);
			}
		}

		/// <summary>
		/// Finds votes by post, vote type, user and creation date; more than one vote can match, so
		/// a list is returned. A null list is not cached.
		/// </summary>
		public List<Vote> LoadEntityByNature(CallContext cntx, Int32 _PostId, Byte _VoteTypeId, Int32? _UserId, DateTime _CreationDate)
		{
			if (cntx.DirectDataAccess)
			{
				return _LoadEntityByNature(cntx, _PostId, _VoteTypeId, _UserId, _CreationDate);
			}
			bool isRead = false;
			bool isWrite = false;
			bool hasExceptionReported = true;
			// All four lookup values are part of the key; a null user id adds an empty segment
			// between the underscores.
			string key = Md5Key("LoadEntityByKey::" + cntx.CacheKey("Vote") +
				"_" + _PostId + "_" + _VoteTypeId + "_" + _UserId + "_" + _CreationDate);
			try
			{
				_lock.EnterReadLock();
				isRead = true;
				var ret = cache[key] as List<Vote>;
				_lock.ExitReadLock();
				isRead = false;
				if (ret == null)
				{
					_lock.EnterWriteLock();
					isWrite = true;
					ret = cache[key] as List<Vote>;
					if (ret == null)
					{
						hasExceptionReported = false;
						ret = _LoadEntityByNature(cntx, _PostId, _VoteTypeId, _UserId, _CreationDate);
						hasExceptionReported = true;
						int cacheTime = 10;
						if (!String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["VoteCacheTime"]))
						{
							cacheTime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["VoteCacheTime"]);
						}
						if (ret != null) // cache only valid item
						{
							System.Runtime.Caching.CacheItem val = new System.Runtime.Caching.CacheItem(key);
							val.Value = ret;
							System.Runtime.Caching.CacheItemPolicy val2 = new System.Runtime.Caching.CacheItemPolicy();
							val2.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
							val2.Priority = System.Runtime.Caching.CacheItemPriority.Default;
							cache.Add(val, val2);
						}
					}
					_lock.ExitWriteLock();
					isWrite = false;
				}
				return ret;
			}
			catch (Exception e)
			{
				if (hasExceptionReported)
				{
					this.HandleException(e);
					return null;
				}
				else
				{
					throw;
				}
			}
			finally
			{
				if (isRead)
				{
					_lock.ExitReadLock();
				}
				else if (isWrite)
				{
					_lock.ExitWriteLock();
				}
			}
		}
		/// <summary>
		/// Looks up votes by PostId, VoteTypeId, UserId and CreationDate through
		/// RepoLookupByNature.
		/// </summary>
		private List<Vote> _LoadEntityByNature(CallContext cntx, Int32 _PostId, Byte _VoteTypeId, Int32? _UserId, DateTime _CreationDate)
		{
			StackExchangeRepoBase repo = null;
			VoteRepoBase repor = null;
			try
			{
				repo = datastore;
				cntx.CurrentDBContext = repo;

				RepoLoader.SetupRepoDatabase(cntx, repo);
				repor = repo.CreateVoteRepo();
				repor.RDBContext.OpenRepoConnection(cntx);
				List<Vote> rt = repor.RepoLookupByNature(cntx, _PostId, _VoteTypeId, _UserId, _CreationDate);
				return rt;
			}
			catch (Exception exp)
			{
				this.HandleException(exp);
				return null;
			}
			finally
			{
				repo.CloseRepoConnection(cntx);
			}
		}

		/// <summary>
		/// Not cached: sets the lexic context's accept languages from the caller before asking
		/// which sorters can follow the ones already chosen.
		/// </summary>
		public TokenOptions GetNextSorterOps(CallContext cntx, List<QToken> sorters)
		{
			try
			{
				LexicContext.CurrentAcceptLang = cntx.AcceptLanguages;
				return VoteRepoBase.NextSorters(sorters);
			}
			catch (Exception exp)
			{
				this.HandleException(exp);
				return null;
			}
		}
		/// <summary>
		/// Not cached: sets the accept languages from the caller before asking which filter tokens
		/// can follow the partial expression and token text.
		/// </summary>
		public TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr)
		{
			try
			{
				LexicContext.CurrentAcceptLang = cntx.AcceptLanguages;
				return VoteRepoBase.NextFilters(qexpr, tkstr);
			}
			catch (Exception exp)
			{
				this.HandleException(exp);
				return null;
			}
		}
	}

}
