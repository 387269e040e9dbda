/*
 * Serves VoteType data through a repository and wraps most read operations in a short-lived
 * in-memory cache. Each public read method with a cache first checks CallContext.DirectDataAccess.
 * When that flag is false, it hashes a string built from the operation's arguments into a key and
 * looks it up in the static MemoryCache under the static reader/writer lock. On a miss it calls
 * the matching underscore-prefixed method, which resolves the datastore, opens a repository
 * connection, queries and closes the connection in its finally block. Writes go straight to
 * AddOrUpdateEntities, or are queued per caller in an UpdateManager whose background task flushes
 * them in batches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ServiceModel;
using System.Data;
using System.Security.Cryptography;

using Repo=GarreLix.RDB.Data.StackExchange;
using GarreLix.RDB.Data.StackExchange.Resources;




namespace GarreLix.RDB.Data.StackExchange
{
/// <summary>
/// Service base VoteTypeServiceImpl.
/// </summary>
public abstract class VoteTypeServiceImpl : MarshalByRefObject
{
	//
	//Constructor
	//   
	protected VoteTypeServiceImpl()
	{
	}
	/// <summary>
	/// Implemented by a subclass; every wrapper here calls it on failure and then, if it returns,
	/// returns null, 0 or -1 as its own failure value.
	/// </summary>
	internal abstract void HandleException(Exception e);
	/// <summary>
	/// Stays null until DisableAddOrUpdateOp first reads the app setting; the answer is then kept
	/// for this instance's lifetime.
	/// </summary>
	private bool? _disableAddOrUpdateOp = null;

	/// <summary>
	/// Instance repo override
	/// </summary>

	public Repo.StackExchangeRepoBase InstanceRepoFamily { get; set; }
	/// <summary>
	/// Repo accessor
	/// </summary>
	/// 
	internal Repo.StackExchangeRepoBase  datastore
	{
		// Uses the per-instance InstanceRepoFamily when one has been assigned, otherwise falls
		// back to the shared StackExchangeServiceImpl.RepoFamily.
		get {
			if(this.InstanceRepoFamily == null)
				lock(this)
				{
					return StackExchangeServiceImpl.RepoFamily;
				}
			else
				return this.InstanceRepoFamily;

		}
	}

	/// <summary>
	/// Key SHA-256 hash
	/// </summary>
	/// <param name="s"></param>
	/// <returns></returns>
	private static string Md5Key(string s)
	{
		// Hashes the UTF-8 bytes of the composed key so that cache keys have a fixed length
		// whatever the filter or query text was.
		SHA256 sha256 = SHA256.Create();
		byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(s);
		byte[] hash = sha256.ComputeHash(inputBytes);

		// convert byte array to hex string
		string ret = "";
		// Each of the 32 hash bytes becomes two lowercase hex digits, so the result is always a
		// 64-character string.
		foreach (byte b in hash)
		{
			ret += b.ToString("x2");
		}
		return ret;
	}


	/// <summary>
	/// Operation GetSetInfo returns the an entity set object given the set filter.
	/// <param name="cntx">Call context</param>
	/// <param name="filter">filter expression</param>
	/// <result>value of type VoteTypeSet</result>
	/// </summary>
	public VoteTypeSet GetSetInfo(CallContext cntx, string filter)
	{
		// Direct access bypasses both the cache and the lock, so every such call reaches the
		// database.
		if(cntx.DirectDataAccess)
			return _GetSetInfo(cntx, filter);
		bool rdLock = false;
		bool wrLock = false;
		bool throwexcption = true;
		// A null filter adds nothing to the concatenation, so it shares a cache entry with an
		// empty filter string.
		string key = Md5Key("GetSetInfo::"+cntx.CacheKey("VoteType") + "_" + filter);

		try
		{
			// ReaderWriterLockSlim cannot upgrade a read lock in place, so the read lock is
			// released before the write lock is taken on a miss.
			_lock.EnterReadLock();
			rdLock = true;
			VoteTypeSet ret0 = cache[key] as VoteTypeSet;
			_lock.ExitReadLock();
			rdLock = false;
			if(ret0 == null)
			{
				// The cache is checked again under the write lock because another thread may have
				// loaded the same key between releasing the read lock and acquiring this one; the
				// re-check keeps one load per key.
				_lock.EnterWriteLock();
				wrLock = true;
				ret0 = cache[key] as VoteTypeSet;
				if(ret0 == null)
				{
					// While the database call runs, the flag is false, so an exception escaping it
					// is rethrown by the catch below instead of being passed to HandleException a
					// second time.
					throwexcption = false;
					ret0 = _GetSetInfo(cntx, filter);
					throwexcption = true;
					// The lifetime defaults to 10 seconds; a VoteTypeCacheTime setting of "30",
					// for example, makes the entry expire 30 seconds after insertion.
					int cacheTime = 10;
					if(!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["VoteTypeCacheTime"]))
						cacheTime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["VoteTypeCacheTime"]);
					System.Runtime.Caching.CacheItem ci = new System.Runtime.Caching.CacheItem(key);
					ci.Value = ret0;
					System.Runtime.Caching.CacheItemPolicy pol = new System.Runtime.Caching.CacheItemPolicy();
					// The expiration is absolute, so a frequently read entry still expires on
					// schedule rather than being kept alive by access.
					pol.AbsoluteExpiration = System.DateTime.Now.AddSeconds(cacheTime);
					pol.Priority = System.Runtime.Caching.CacheItemPriority.Default;
					cache.Add(ci, pol);
				}
				_lock.ExitWriteLock();
				wrLock = false;
			}
			return ret0;
		}
		catch(Exception e)
		{
			// An exception raised outside the database call (key building, cache access) is
			// handled and turned into a null result.
			if(throwexcption)
			{
				this.HandleException(e);
				return null;
			}else
				throw;
		}
		finally
		{
			// At most one of the two flags is true at a time, so the finally releases exactly the
			// lock still held when an exception left the try block.
			if(rdLock)
				_lock.ExitReadLock();
			else if(wrLock)
				_lock.ExitWriteLock();
		}
	}
	/// <summary>
	/// When no filter is given, it returns the entity count and the list of sort options for the
	/// whole set; with a filter, the filter is first parsed and applied to the default sorter's
	/// query.
	/// </summary>
	private VoteTypeSet _GetSetInfo(CallContext cntx, string filter)
	{
		Repo.StackExchangeRepoBase db = null;
		Repo.VoteTypeRepoBase repo = null;

		try
		{
			db = this.datastore;
			cntx.CurrentDBContext = db;
			RepoLoader.SetupRepoDatabase(cntx, db);
			repo = db.CreateVoteTypeRepo();
			db.OpenRepoConnection(cntx, null);

			VoteTypeSet ret = new VoteTypeSet();
			ret.Sorters = new List<QToken>();
			// The first sort option serves as the default token. If there are none, the filter is
			// not parsed and EntityCount is left unset.
			List<SortToken> sorters = Repo.VoteTypeRepoBase.GetSortOptions(false);
			SortToken defToken = sorters.Count > 0? sorters[0] : null ;
			if(defToken != null)
			{
				if(filter != null)
				{
					// prepare filter
				 IExpressionNode root = new VoteTypeFilter();
				 // The parser must hand back the same root node it was given; any other node means
				 // the expression did not parse as a whole block, and the call fails.
				 IExpressionNode n = defToken.Provider.ParseBlock(root, filter);
					if(n != root)
						throw new Exception("filter expression error");
				(defToken.Provider as Repo.VoteTypeRepoBase.QueryProvider).InitQuery(root);
					ret.SetFilter = filter;
				}

				//populate entity count
				ret.EntityCount = repo.RepoQueryItemCount(cntx, defToken);
			}

			//populate sorters
			foreach(SortToken s in sorters)
			{
				// Copies each sort option into a client-facing token; the order is the
				// repository's order, so the default sorter comes first.
				QToken tk = new QToken();
				tk.TkName = s.Name;
				tk.DisplayAs = s.DisplayLabel;
				tk.IsEntityAccess = s.IsEntityAccess;
				ret.Sorters.Add(tk);
			}
			return ret;
		}
		catch(Exception e)
		{
			this.HandleException(e);
			return null;
		}
		finally
		{
			// Closes the connection on both the success path and the handled-error path.
			db.CloseRepoConnection(cntx);
		}
	}

	/// <summary>
	/// Holds the update managers keyed by CallerID. It is static, so it is shared by all service
	/// instances, and it is read and changed only under the write side of _lock.
	/// </summary>
	static Dictionary<string, UpdateManager> UpdateManagerTable = new Dictionary<string, UpdateManager>();

	/// <summary>
	/// UpdateManager is an utility object that is used to optimize database updates in scenarios 
	///   where large number of small number of updates are requested by the caller(s). UpdateManager
	///   updates the database updates at reasonable time duration in a background thread, thus decreasing
	///   overall locking time of the database engine.
	/// </summary>
	/// 

	internal class UpdateManager
	{
		/// <summary>
		/// The owning service, which the background task uses to write batches and to deregister
		/// this manager.
		/// </summary>
		VoteTypeServiceImpl svc;

		/// <summary>
		/// Update manager constructor
		/// </summary>
		/// <param name="svc">Service context</param>
		public UpdateManager(VoteTypeServiceImpl svc)
		{
			this.svc = svc;
		}
		/// <summary>
		/// Reads the count under SyncRoot so that the check does not race with an enqueue or a
		/// flush.
		/// </summary>
		public bool IsQueueEmpty
		{
			get
			{
				bool ret = true;
				lock(SyncRoot)
				{
					ret = updates.Count == 0;
				}
				return ret;
			}
		}

		/// <summary>
		/// Set once, from the call that created this manager, and reused for every batch written
		/// later.
		/// </summary>
		public CallContext CContext{set; get;}
		/// <summary>
		/// Created lazily by the updates property, so callers should go through that property.
		/// </summary>
		private List<VoteType> _updates = null;
		private object SyncRoot = new object();
		/// <summary>
		/// Set by the background task when it starts and cleared when its loop exits;
		/// TryActivateUpdateThread reads it to decide whether to start a new task.
		/// </summary>
		private bool IsUpdateThreadRunning = false;
		private System.Threading.Tasks.Task _updateTask = null;
		private List<VoteType> updates
		{
			get
			{
				if(this._updates == null)
					this._updates = new List<VoteType>();
				return this._updates;
			}
		}

		/// <summary>
		/// Starts unset. It lets EnqueueUpdates block until the background task has started, or
		/// until TryActivateUpdateThread has confirmed that a task is already running.
		/// </summary>
		System.Threading.ManualResetEventSlim evt = new System.Threading.ManualResetEventSlim(false);

		/// <summary>
		/// Merges the incoming entities into the pending queue, makes sure a flushing task is
		/// active and then waits for that signal while still holding SyncRoot. A null or empty
		/// array returns at once and neither starts a task nor waits.
		/// </summary>
		public void EnqueueUpdates(VoteType[] entities)
		{
			lock(SyncRoot)
			{
				if(entities == null || entities.Length == 0)
					return;
				// Resetting here makes the Wait below block until this enqueue's own activation
				// signals, rather than passing through on an old signal.
				evt.Reset();
				List<VoteType> toupdate = new List<VoteType>(entities);
				// For each queued entity, the first incoming entity that IsEntityTheSame reports
				// as matching is merged with it and takes its slot. For example, queue [A] with
				// incoming [A', B] becomes [A'] with only B left to append.
				for(int i = 0; i < this.updates.Count; i++)
				{
					for(int j = 0, count = toupdate.Count; j < count; j++)
					{
						if(updates[i].IsEntityTheSame(toupdate[j]))
						{
							VoteType.MergeChanges(updates[i], toupdate[j]);
							updates[i] = toupdate[j];
							toupdate.RemoveAt(j);
							break;
						}

					}
				}

				// Incoming entities that matched nothing in the queue are appended in their
				// original order.
				foreach(VoteType l1 in toupdate)
				{
					this.updates.Add(l1);
				}

				// Both the new-task path (through UpdateThread's first step) and the
				// already-running path set evt, so the Wait returns once activation has happened.
				TryActivateUpdateThread();
				evt.Wait();
			}
		}
		void TryActivateUpdateThread()
		{
			// Since && binds tighter than ||, a new task starts when the flag is false, or when a
			// task exists whose status is not Running; otherwise the existing task is kept and
			// only signalled.
			if(!IsUpdateThreadRunning || _updateTask != null && _updateTask.Status != System.Threading.Tasks.TaskStatus.Running)
			{
				_updateTask = new System.Threading.Tasks.Task(UpdateThread);
				_updateTask.Start();
			}else
				evt.Set();
		}
		/// <summary>
		/// Runs as a Task. Each cycle waits about 5 seconds, writes the whole queue in one call,
		/// waits about 5 more seconds and then exits only when the queue is still empty and the
		/// service has removed this manager.
		/// </summary>
		void UpdateThread()
		{
			IsUpdateThreadRunning = true;
			// Releases the enqueuer that started this task; that enqueuer still holds SyncRoot, so
			// this signal comes before the task's first lock.
			evt.Set();
			bool exitFlag;
			do{
				// The pause lets several enqueues collect into one batch before anything is
				// written.
				System.Threading.Thread.Sleep(5000);
				lock(SyncRoot)
				{
					try
					{
						// A fresh, empty VoteTypeSet is passed; AddOrUpdateEntities itself reads
						// only the context and the entities.
						svc.AddOrUpdateEntities(this.CContext, new VoteTypeSet(), updates.ToArray());
					}
					catch
					{}
					finally
					{
						// The queue is cleared whether or not the write succeeded, and any
						// exception is swallowed, so the loop keeps running.
						this.updates.Clear();
					}
				}

				System.Threading.Thread.Sleep(5000);
				lock(SyncRoot)
				{
					// If entities arrived during the second pause, the loop runs another cycle
					// instead of exiting.
					exitFlag = this.updates.Count == 0;
				}
				if(exitFlag)
				{
					// Removal re-checks IsQueueEmpty under the service's write lock, so items
					// enqueued after the check above make it return false and keep the loop going.
					exitFlag = svc.RemoveUpdateManager(CContext.CallerID);
				}

			}while(!exitFlag);
			IsUpdateThreadRunning = false;
		}
	}

	/// <summary>
	/// Returns true when no manager is registered under the id, or when the registered manager's
	/// queue is empty (it is then removed); returns false and keeps the entry when work is pending.
	/// </summary>
	internal bool RemoveUpdateManager(string ManagerId)
	{
		bool ret = true;
		_lock.EnterWriteLock();
		UpdateManager mgr = null;
		if(UpdateManagerTable.TryGetValue(ManagerId, out mgr))
		{
			ret = mgr.IsQueueEmpty;
			if(ret)
				UpdateManagerTable.Remove(ManagerId);
		}
		_lock.ExitWriteLock();
		return ret;
	}
	/// <summary>
	/// Queues entities for batched, delayed writing by a per-caller UpdateManager instead of
	/// writing them now; results and conflicts are not returned to the caller.
	/// </summary>
	public void EnqueueNewOrUpdateEntities(CallContext cntx, VoteTypeSet set, VoteType[] entities)
	{
		// This path reads the setting on every call, unlike DisableAddOrUpdateOp, which caches the
		// first value it reads. Only the exact string "true" disables the operation.
		if(!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["DisableAddOrUpdateOp"])
			&& System.Configuration.ConfigurationManager.AppSettings["DisableAddOrUpdateOp"] == "true")
			throw new Exception("Add or update is disabled for the service!");

		// The write lock covers both the table lookup-or-insert and the enqueue, so the manager
		// cannot be removed between being found and receiving entities.
		_lock.EnterWriteLock();
		try {
		UpdateManager upMgr = null;
		if(!UpdateManagerTable.TryGetValue(cntx.CallerID, out upMgr))
		{
			upMgr = new UpdateManager(this);
			// The first call's context is kept for this caller; contexts from later calls with the
			// same CallerID are not used for writing.
			upMgr.CContext = cntx;
			UpdateManagerTable.Add(cntx.CallerID, upMgr);
		}
		upMgr.EnqueueUpdates(entities);
		} finally { _lock.ExitWriteLock(); }
	}

	/// <summary>
	/// Lazily reads and caches the DisableAddOrUpdateOp app setting; only the exact, case-sensitive
	/// value "true" counts as disabled.
	/// </summary>
	private bool DisableAddOrUpdateOp
	{
		get
		{
			if(!_disableAddOrUpdateOp.HasValue)
				_disableAddOrUpdateOp = ! string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["DisableAddOrUpdateOp"])
				&& System.Configuration.ConfigurationManager.AppSettings["DisableAddOrUpdateOp"] == "true";

			return _disableAddOrUpdateOp.Value;
		}
	}
	/// <summary>
	/// Operation AddOrUpdateEntities will add or update entities of the set filter definition.
	/// <param name="cntx">Call context</param>
	/// <param name="set">VoteTypeSet value object defining the entity set selection parameters</param>
	/// <param name="entities">Array of entities of the type VoteType</param>
	/// <result>ChangeOpResults of entity type VoteTypeUpdateResult</result>
	/// </summary>
	public ChangeOpResults<VoteTypeUpdateResult> AddOrUpdateEntities(CallContext cntx, VoteTypeSet set, VoteType[] entities)
	{
		// The disabled check runs before the try block, so this exception reaches the caller
		// directly instead of going through HandleException.
		if(DisableAddOrUpdateOp)
			throw new Exception("Add or update is disabled for the service!");

		Repo.StackExchangeRepoBase db = null;
		Repo.VoteTypeRepoBase repo = null;

		try
		{
			db = this.datastore;
			cntx.CurrentDBContext = db;
			RepoLoader.SetupRepoDatabase(cntx, db);
			repo = db.CreateVoteTypeRepo();
			repo.RDBContext.OpenRepoConnection(cntx, null);
			// The entities are written inside a transaction only when the context asks for one;
			// otherwise each repository call stands on its own.
			if(cntx.UpdateTransaction)
				repo.RDBContext.BeginRepoTransaction(cntx);
			
			List<VoteTypeUpdateResult> ret = new List<VoteTypeUpdateResult>();
			List<VoteTypeUpdateResult> retc = new List<VoteTypeUpdateResult>();
			VoteTypeUpdateResult uret;
			// Entities are written one at a time in array order; a null array throws and is
			// handled below.
			foreach(VoteType en in entities)
			{
				uret = repo.RepoAddOrUpdate(cntx, en);
				// Results carrying a ConflictItem are reported as conflicts, and all other results
				// count as changed.
				if(uret.ConflictItem != null)
					retc.Add(uret);
				else
					ret.Add(uret);
			}
			if(cntx.UpdateTransaction)
				repo.RDBContext.CommitRepoAction(cntx);

			// Messages gathered on the context during the writes are returned together with the
			// changed and conflict results.
			return new ChangeOpResults<VoteTypeUpdateResult> { OpMsgs = cntx.OpResults, ChangedEntities = ret.ToArray() , ConflictEntities = retc.ToArray()};
		}
		catch(Exception e)
		{
			// The rollback happens only when a transaction was requested, and before
			// HandleException sees the error.
			if(cntx.UpdateTransaction)
				repo.RDBContext.RollbackRepoAction(cntx); 
			this.HandleException(e);
			return null;
		}
		finally
		{
			db.CloseRepoConnection(cntx);
		}

	}


	/// <summary>
	/// Gets the next page block given the last page block entity
	/// 
	/// </summary>
	public VoteTypePageBlock NextPageBlock(CallContext cntx, VoteTypeSet set, QueryExpresion qexpr, VoteType prevlast)
	{
		// Caches one page block for each combination of set, query and previous last entity, so
		// paging forward from the same entity within the cache lifetime returns the same block.
		if(cntx.DirectDataAccess)
			return _NextPageBlock(cntx, set,  qexpr, prevlast);
		bool rdLock = false;
		bool wrLock = false;
		bool throwexcption = true;
		// A null query adds an empty segment and a null prevlast adds the text "null", which keeps
		// the first page's key distinct from keys for later pages.
		string key = Md5Key("NextPageBlock::"+cntx.CacheKey("VoteType") + "_" + set.CacheKey + "_" + (qexpr==null? "" : qexpr.CacheKey) + "_" + (prevlast==null? "null" : (prevlast.CacheKey)));

		try
		{
			_lock.EnterReadLock();
			rdLock = true;
			VoteTypePageBlock ret0 = cache[key] as VoteTypePageBlock;
			_lock.ExitReadLock();
			rdLock = false;
			if(ret0 == null)
			{
				_lock.EnterWriteLock();
				wrLock = true;
				ret0 = cache[key] as VoteTypePageBlock;
				if(ret0 == null)
				{
					throwexcption = false;
					ret0 = _NextPageBlock(cntx, set,  qexpr, prevlast);
					throwexcption = true;
					int cacheTime = 10;
					if(!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["VoteTypeCacheTime"]))
						cacheTime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["VoteTypeCacheTime"]);
					System.Runtime.Caching.CacheItem ci = new System.Runtime.Caching.CacheItem(key);
					ci.Value = ret0;
					System.Runtime.Caching.CacheItemPolicy pol = new System.Runtime.Caching.CacheItemPolicy();
					pol.AbsoluteExpiration = System.DateTime.Now.AddSeconds(cacheTime);
					pol.Priority = System.Runtime.Caching.CacheItemPriority.Default;
					cache.Add(ci, pol);
				}
				_lock.ExitWriteLock();
				wrLock = false;
			}
			return ret0;
		}
		catch(Exception e)
		{
			if(throwexcption)
			{
				this.HandleException(e);
				return null;
			}else
				throw;
		}
		finally
		{
			if(rdLock)
				_lock.ExitReadLock();
			else if(wrLock)
				_lock.ExitWriteLock();
		}
	}
	/// <summary>
	/// Builds the sort-and-filter token from the query and set, then asks the repository for page
	/// blocks using the set's page size and page block size.
	/// </summary>
	private VoteTypePageBlock _NextPageBlock(CallContext cntx, VoteTypeSet set, QueryExpresion qexpr, VoteType prevlast)
	{
		Repo.StackExchangeRepoBase db = null;
		Repo.VoteTypeRepoBase repo = null;

		try
		{
			db = this.datastore;
			cntx.CurrentDBContext = db;
			RepoLoader.SetupRepoDatabase(cntx, db);
			repo = db.CreateVoteTypeRepo();
			repo.RDBContext.OpenRepoConnection(cntx, null);
			// The token combines the query expression with the set's own filter and sort settings,
			// and every paging and counting call below uses it.
			SortToken tk = repo.GetRepoQuery(qexpr, set);

			return repo.RepoGetPageBlocks(cntx, set.PageSize_, tk, prevlast, set.PageBlockSize);
		}
		catch(Exception e)
		{
			this.HandleException(e);
			return null;
		}
		finally
		{
			repo.RDBContext.CloseRepoConnection(cntx);
		}
	}

	/// <summary>
	/// Gets the next page given the last page entity.
	/// </summary>
	public System.Collections.Generic.IEnumerable<VoteType> GetPageItems(CallContext cntx, VoteTypeSet set, QueryExpresion qexpr, VoteType prevlast)
	{
		// Caches one page of items keyed by set, query and the last entity of the previous page.
		if(cntx.DirectDataAccess)
			return _GetPageItems(cntx, set,  qexpr, prevlast);
		bool rdLock = false;
		bool wrLock = false;
		bool throwexcption = true;
		string key = Md5Key("GetPageItems::"+cntx.CacheKey("VoteType") + "_" + set.CacheKey + "_" + (qexpr == null? "" : qexpr.CacheKey) + "_" + (prevlast == null? "null" : (prevlast.CacheKey)));

		try
		{
			_lock.EnterReadLock();
			rdLock = true;
			IEnumerable<VoteType> ret0 = cache[key] as IEnumerable<VoteType>;
			_lock.ExitReadLock();
			rdLock = false;
			if(ret0 == null)
			{
				_lock.EnterWriteLock();
				wrLock = true;
				ret0 = cache[key] as IEnumerable<VoteType>;
				if(ret0 == null)
				{
					throwexcption = false;
					ret0 = _GetPageItems(cntx, set,  qexpr, prevlast);
					throwexcption = true;
					int cacheTime = 10;
					if(!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["VoteTypeCacheTime"]))
						cacheTime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["VoteTypeCacheTime"]);
					System.Runtime.Caching.CacheItem ci = new System.Runtime.Caching.CacheItem(key);
					ci.Value = ret0;
					System.Runtime.Caching.CacheItemPolicy pol = new System.Runtime.Caching.CacheItemPolicy();
					pol.AbsoluteExpiration = System.DateTime.Now.AddSeconds(cacheTime);
					pol.Priority = System.Runtime.Caching.CacheItemPriority.Default;
					cache.Add(ci, pol);
				}
				_lock.ExitWriteLock();
				wrLock = false;
			}
			return ret0;
		}
		catch(Exception e)
		{
			if(throwexcption)
			{
				this.HandleException(e);
				return null;
			}else
				throw;
		}
		finally
		{
			if(rdLock)
				_lock.ExitReadLock();
			else if(wrLock)
				_lock.ExitWriteLock();
		}
	}
	/// <summary>
	/// Returns up to set.PageSize_ items that follow prevlast in the token's sort order.
	/// </summary>
	private IEnumerable<VoteType> _GetPageItems(CallContext cntx, VoteTypeSet set, QueryExpresion qexpr, VoteType prevlast)
	{
		Repo.StackExchangeRepoBase db = null;
		Repo.VoteTypeRepoBase repo = null;

		try
		{
			db = this.datastore;
			cntx.CurrentDBContext = db;
			RepoLoader.SetupRepoDatabase(cntx, db);
			repo = db.CreateVoteTypeRepo();
			repo.RDBContext.OpenRepoConnection(cntx, null);
			SortToken tk = repo.GetRepoQuery(qexpr, set);

			return repo.RepoGetPageItems(cntx, set.PageSize_, tk, prevlast);
		}
		catch(Exception e)
		{
			this.HandleException(e);
			return null;
		}
		finally
		{
			repo.RDBContext.CloseRepoConnection(cntx);
		}
	}

	/// <summary>
	/// Gets the number of entities in the entitysel set with the query expression applied
	/// </summary>
	public long QueryEntityCount(CallContext cntx, VoteTypeSet set, QueryExpresion qexpr)
	{
		// Caches the count as a boxed long; on a handled outer failure it returns 0.
		if(cntx.DirectDataAccess)
			return _QueryEntityCount(cntx, set,  qexpr);
		bool rdLock = false;
		bool wrLock = false;
		bool throwexcption = true;
		string key = Md5Key("QueryEntityCount::"+cntx.CacheKey("VoteType") + "_" + set.CacheKey + "_" + (qexpr==null? "" : qexpr.CacheKey));

		try
		{
			_lock.EnterReadLock();
			rdLock = true;
			// The cached value is read as a plain object because a boxed count cannot be cast with
			// 'as'; null means a miss.
			object ret0 = cache[key];
			_lock.ExitReadLock();
			rdLock = false;
			if(ret0 == null)
			{
				_lock.EnterWriteLock();
				wrLock = true;
				ret0 = cache[key];
				if(ret0 == null)
				{
					throwexcption = false;
					ret0 = _QueryEntityCount(cntx, set,  qexpr);
					throwexcption = true;
					int cacheTime = 10;
					if(!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["VoteTypeCacheTime"]))
						cacheTime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["VoteTypeCacheTime"]);
					System.Runtime.Caching.CacheItem ci = new System.Runtime.Caching.CacheItem(key);
					ci.Value = ret0;
					System.Runtime.Caching.CacheItemPolicy pol = new System.Runtime.Caching.CacheItemPolicy();
					pol.AbsoluteExpiration = System.DateTime.Now.AddSeconds(cacheTime);
					pol.Priority = System.Runtime.Caching.CacheItemPriority.Default;
					cache.Add(ci, pol);
				}
				_lock.ExitWriteLock();
				wrLock = false;
			}
			// Unboxes the cached long, whether it was freshly stored or read from the cache.
			return (long)ret0;
		}
		catch(Exception e)
		{
			if(throwexcption)
			{
				this.HandleException(e);
				return 0;
			}else
				throw;
		}
		finally
		{
			if(rdLock)
				_lock.ExitReadLock();
			else if(wrLock)
				_lock.ExitWriteLock();
		}
	}
	/// <summary>
	/// Counts the entities matching the combined set and query token.
	/// </summary>
	private long _QueryEntityCount(CallContext cntx, VoteTypeSet set, QueryExpresion qexpr)
	{
		Repo.StackExchangeRepoBase db = null;
		Repo.VoteTypeRepoBase repo = null;

		try
		{
			db = this.datastore;
			cntx.CurrentDBContext = db;
			RepoLoader.SetupRepoDatabase(cntx, db);
			repo = db.CreateVoteTypeRepo();
			repo.RDBContext.OpenRepoConnection(cntx, null);
			SortToken tk = repo.GetRepoQuery(qexpr, set);

			return repo.RepoQueryItemCount(cntx, tk);
		}
		catch(Exception e)
		{
			this.HandleException(e);
			// A -1 returned here after a handled failure is stored by QueryEntityCount and served
			// like a real count until it expires.
			return -1;
		}
		finally
		{
			repo.RDBContext.CloseRepoConnection(cntx);
		}
	}

	/// <summary>
	/// Queries the database and returns the entities that match the query expression
	/// </summary>
	public System.Collections.Generic.IEnumerable<VoteType> QueryDatabase(CallContext cntx, VoteTypeSet set, QueryExpresion qexpr)
	{
		// Returns every matching entity, with no record limit, and caches the whole result.
		if(cntx.DirectDataAccess)
			return _QueryDatabase(cntx, set,  qexpr);
		bool rdLock = false;
		bool wrLock = false;
		bool throwexcption = true;
		string key = Md5Key("QueryDatabase::"+cntx.CacheKey("VoteType") + "_" + set.CacheKey + "_" + (qexpr==null? "" : qexpr.CacheKey));

		try
		{
			_lock.EnterReadLock();
			rdLock = true;
			IEnumerable<VoteType> ret0 = cache[key] as IEnumerable<VoteType>;
			_lock.ExitReadLock();
			rdLock = false;
			if(ret0 == null)
			{
				_lock.EnterWriteLock();
				wrLock = true;
				ret0 = cache[key] as IEnumerable<VoteType>;
				if(ret0 == null)
				{
					throwexcption = false;
					ret0 = _QueryDatabase(cntx, set,  qexpr);
					throwexcption = true;
					int cacheTime = 10;
					if(!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["VoteTypeCacheTime"]))
						cacheTime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["VoteTypeCacheTime"]);
					System.Runtime.Caching.CacheItem ci = new System.Runtime.Caching.CacheItem(key);
					ci.Value = ret0;
					System.Runtime.Caching.CacheItemPolicy pol = new System.Runtime.Caching.CacheItemPolicy();
					pol.AbsoluteExpiration = System.DateTime.Now.AddSeconds(cacheTime);
					pol.Priority = System.Runtime.Caching.CacheItemPriority.Default;
					cache.Add(ci, pol);
				}
				_lock.ExitWriteLock();
				wrLock = false;
			}
			return ret0;
		}
		catch(Exception e)
		{
			if(throwexcption)
			{
				this.HandleException(e);
				return null;
			}else
				throw;
		}
		finally
		{
			if(rdLock)
				_lock.ExitReadLock();
			else if(wrLock)
				_lock.ExitWriteLock();
		}
	}
	/// <summary>
	/// Opens a connection, builds the query token and runs the unlimited query.
	/// </summary>
	private IEnumerable<VoteType> _QueryDatabase(CallContext cntx, VoteTypeSet set, QueryExpresion qexpr)
	{
		Repo.StackExchangeRepoBase db = null;
		Repo.VoteTypeRepoBase repo = null;

		try
		{
			db = this.datastore;
			cntx.CurrentDBContext = db;
			RepoLoader.SetupRepoDatabase(cntx, db);
			repo = db.CreateVoteTypeRepo();
			repo.RDBContext.OpenRepoConnection(cntx, null);
			SortToken tk = repo.GetRepoQuery(qexpr, set);

			// A null limit asks the repository for all matching records.
			return repo.RepoQueryAll(cntx, tk, null);
		}
		catch(Exception e)
		{
			this.HandleException(e);
			return null;
		}
		finally
		{
			repo.RDBContext.CloseRepoConnection(cntx);
		}
	}
	/// <summary>
	/// Queries the database and returns the entities that match the query expression
	/// </summary>
	public System.Collections.Generic.IEnumerable<VoteType> QueryDatabaseLimited(CallContext cntx, VoteTypeSet set, QueryExpresion qexpr, int maxRecords)
	{
		// Like QueryDatabase but capped at maxRecords; the cap is part of the cache key.
		if(cntx.DirectDataAccess)
			return _QueryDatabaseLimited(cntx, set,  qexpr, maxRecords);
		bool rdLock = false;
		bool wrLock = false;
		bool throwexcption = true;
		// The "_max:" segment keeps results for different limits apart, so a 10-record and a
		// 100-record request never share an entry.
		string key = Md5Key("QueryDatabaseLimited::"+cntx.CacheKey("VoteType") + "_" + set.CacheKey+ "_"  + (qexpr==null? "" : qexpr.CacheKey) + "_max:" + maxRecords);

		try
		{
			_lock.EnterReadLock();
			rdLock = true;
			IEnumerable<VoteType> ret0 = cache[key] as IEnumerable<VoteType>;
			_lock.ExitReadLock();
			rdLock = false;
			if(ret0 == null)
			{
				_lock.EnterWriteLock();
				wrLock = true;
				ret0 = cache[key] as IEnumerable<VoteType>;
				if(ret0 == null)
				{
					throwexcption = false;
					ret0 = _QueryDatabaseLimited(cntx, set,  qexpr, maxRecords);
					throwexcption = true;
					int cacheTime = 10;
					if(!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["VoteTypeCacheTime"]))
						cacheTime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["VoteTypeCacheTime"]);
					System.Runtime.Caching.CacheItem ci = new System.Runtime.Caching.CacheItem(key);
					ci.Value = ret0;
					System.Runtime.Caching.CacheItemPolicy pol = new System.Runtime.Caching.CacheItemPolicy();
					pol.AbsoluteExpiration = System.DateTime.Now.AddSeconds(cacheTime);
					pol.Priority = System.Runtime.Caching.CacheItemPriority.Default;
					cache.Add(ci, pol);
				}
				_lock.ExitWriteLock();
				wrLock = false;
			}
			return ret0;
		}
		catch(Exception e)
		{
			if(throwexcption)
			{
				this.HandleException(e);
				return null;
			}else
				throw;
		}
		finally
		{
			if(rdLock)
				_lock.ExitReadLock();
			else if(wrLock)
				_lock.ExitWriteLock();
		}
	}
	private IEnumerable<VoteType> _QueryDatabaseLimited(CallContext cntx, VoteTypeSet set, QueryExpresion qexpr, int maxRecords)
	{
		Repo.StackExchangeRepoBase db = null;
		Repo.VoteTypeRepoBase repo = null;

		try
		{
			db = this.datastore;
			cntx.CurrentDBContext = db;
			RepoLoader.SetupRepoDatabase(cntx, db);
			repo = db.CreateVoteTypeRepo();
			repo.RDBContext.OpenRepoConnection(cntx, null);
			SortToken tk = repo.GetRepoQuery(qexpr, set);

			// Passes the cap through to the same repository query that QueryDatabase uses without
			// a limit.
			return repo.RepoQueryAll(cntx, tk, maxRecords);
		}
		catch(Exception e)
		{
			this.HandleException(e);
			return null;
		}
		finally
		{
			repo.RDBContext.CloseRepoConnection(cntx);
		}
	}

	/// <summary>
	/// Materializes a entity set of list Vote based on the foriegn key
	/// backward navigation property Votes.
	/// </summary>
	public VoteSet MaterializeVotes(CallContext cntx, VoteType entity)
	{
		// Builds a descriptor for the Votes set that belongs to the given vote type without
		// querying the database: no connection is opened and nothing is cached.
		Repo.StackExchangeRepoBase db = null;
		Repo.VoteTypeRepoBase repo = null;

		try
		{
			db = this.datastore;
			cntx.CurrentDBContext = db;
			RepoLoader.SetupRepoDatabase(cntx, db);
			repo = db.CreateVoteTypeRepo();
			// The filter text is built from the entity's Id; an Id of 2, for example, gives
			// "VoteTypeId == 2". A null entity throws here and is handled.
			return new VoteSet()
			{
				NameSpace = "dbo",
				Name = "Votes " + Resources.StringResources.Table,
				EntityName = "Vote",
				SetFilter = "VoteTypeId == " + entity.Id 
			};
		}
		catch(Exception e)
		{
			this.HandleException(e);
			return null;
		}
	}
	public System.Collections.Generic.IEnumerable<Vote> MaterializeAllVotes(CallContext cntx, VoteType entity)
	{
		// Loads and caches all votes related to the given vote type, keyed by the entity's own
		// CacheKey.
		if(cntx.DirectDataAccess)
			return _MaterializeAllVotes(cntx, entity);
		bool rdLock = false;
		bool wrLock = false;
		bool throwexcption = true;
		string key = Md5Key("MaterializeAllVotes::"+cntx.CacheKey("VoteType") + "_" + entity.CacheKey);

		try
		{
			_lock.EnterReadLock();
			rdLock = true;
			IEnumerable<Vote> ret0 = cache[key] as IEnumerable<Vote>;
			_lock.ExitReadLock();
			rdLock = false;
			if(ret0 == null)
			{
				_lock.EnterWriteLock();
				wrLock = true;
				ret0 = cache[key] as IEnumerable<Vote>;
				if(ret0 == null)
				{
					throwexcption = false;
					ret0 = _MaterializeAllVotes(cntx, entity);
					throwexcption = true;
					int cacheTime = 10;
					if(!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["VoteTypeCacheTime"]))
						cacheTime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["VoteTypeCacheTime"]);
					System.Runtime.Caching.CacheItem ci = new System.Runtime.Caching.CacheItem(key);
					ci.Value = ret0;
					System.Runtime.Caching.CacheItemPolicy pol = new System.Runtime.Caching.CacheItemPolicy();
					pol.AbsoluteExpiration = System.DateTime.Now.AddSeconds(cacheTime);
					pol.Priority = System.Runtime.Caching.CacheItemPriority.Default;
					cache.Add(ci, pol);
				}
				_lock.ExitWriteLock();
				wrLock = false;
			}
			return ret0;
		}
		catch(Exception e)
		{
			if(throwexcption)
			{
				this.HandleException(e);
				return null;
			}else
				throw;
		}
		finally
		{
			if(rdLock)
				_lock.ExitReadLock();
			else if(wrLock)
				_lock.ExitWriteLock();
		}
	}
	/// <summary>
	/// Opens a connection and asks the repository for the related votes with no extra limit.
	/// </summary>
	private IEnumerable<Vote> _MaterializeAllVotes(CallContext cntx, VoteType entity)
	{
		Repo.StackExchangeRepoBase db = null;
		Repo.VoteTypeRepoBase repo = null;

		try
		{
			db = this.datastore;
			cntx.CurrentDBContext = db;
			RepoLoader.SetupRepoDatabase(cntx, db);
			repo = db.CreateVoteTypeRepo();
			repo.RDBContext.OpenRepoConnection(cntx, null);
			return repo.RepoQueryAllLowerVotes(cntx, entity, null);
		}
		catch(Exception e)
		{
			this.HandleException(e);
			return null;
		}
		finally
		{
			repo.RDBContext.CloseRepoConnection(cntx);
		}
	}

	/// <summary>
	/// Looks up one vote type by its byte key, through the cache unless direct access is requested.
	/// </summary>
	public VoteType LoadEntityByKey(CallContext cntx, byte _Id)
	{
		if(cntx.DirectDataAccess)
			return _LoadEntityByKey(cntx, _Id);
		bool rdLock = false;
		bool wrLock = false;
		bool throwexcption = true;
		string key = Md5Key("LoadEntityByKey::"+cntx.CacheKey("VoteType") + "_" + _Id);
		try
		{
			_lock.EnterReadLock();
			rdLock = true;
			VoteType ret0 = cache[key] as VoteType;
			_lock.ExitReadLock();
			rdLock = false;
			if(ret0 == null)
			{
				_lock.EnterWriteLock();
				wrLock = true;
				ret0 = cache[key] as VoteType;
				if(ret0 == null)
				{
					throwexcption = false;
					ret0 = _LoadEntityByKey(cntx, _Id);
					throwexcption = true;
					int cacheTime = 10;
					if(!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["VoteTypeCacheTime"]))
						cacheTime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["VoteTypeCacheTime"]);
					// A null result, such as a key with no row, is not cached, so a later lookup
					// for the same key queries the database again.
					if(ret0 != null)
					{
						System.Runtime.Caching.CacheItem ci = new System.Runtime.Caching.CacheItem(key);
						ci.Value = ret0;
						System.Runtime.Caching.CacheItemPolicy pol = new System.Runtime.Caching.CacheItemPolicy();
						pol.AbsoluteExpiration = System.DateTime.Now.AddSeconds(cacheTime);
						pol.Priority = System.Runtime.Caching.CacheItemPriority.Default;
						cache.Add(ci, pol);
					}
				}
				_lock.ExitWriteLock();
				wrLock = false;
			}
			return ret0;
		}
		catch(Exception e)
		{
			if(throwexcption)
			{
				this.HandleException(e);
				return null;
			}else
				throw;
		}
		finally
		{
			if(rdLock)
				_lock.ExitReadLock();
			else if(wrLock)
				_lock.ExitWriteLock();
		}
	}
	/// <summary>
	/// Opens a connection, looks the entity up by key and closes the connection through the
	/// datastore in the finally block.
	/// </summary>
	private VoteType _LoadEntityByKey(CallContext cntx, byte _Id)
	{
		Repo.StackExchangeRepoBase db = null;
		Repo.VoteTypeRepoBase repo = null;

		try
		{
			db = this.datastore;
			cntx.CurrentDBContext = db;
			RepoLoader.SetupRepoDatabase(cntx, db);
			repo = db.CreateVoteTypeRepo();
			repo.RDBContext.OpenRepoConnection(cntx, null);
			VoteType one_ret = repo.RepoLookupByKey(cntx, _Id);
			return one_ret;
		}
		catch(Exception e)
		{
			this.HandleException(e);
			return null;
		}
		finally
		{
			db.CloseRepoConnection(cntx);
		}
	}
	/// <summary>
	/// Loads a vote type together with related sets, skipping excludedSets and drilling further
	/// into futherDrillSets; the result is cached by key and by both set lists.
	/// </summary>
	public VoteType LoadEntityGraphRecurs(CallContext cntx, byte _Id, 
		EntitySetType[] excludedSets, 
		EntitySetRelation[] futherDrillSets )
	{
		if(cntx.DirectDataAccess)
			return _LoadEntityGraphRecurs(cntx, _Id, excludedSets, 
			 futherDrillSets );
		// Encodes the two set lists into the key. With both lists null it reads
		// "::ALL::futher::NONE"; with excludedSets [X] and one relation of type Y whose
		// RelatedSets is null, it reads "::X::futher::Y>>ALL". List order changes the key.
		string frt = "";
		if(excludedSets != null)
		{
			foreach(EntitySetType t in excludedSets)
			{
				frt += "::" + t.ToString();
			}
		}else
			frt += "::ALL";
		frt += "::futher";
		if(futherDrillSets != null)
		{
			foreach(EntitySetRelation t in futherDrillSets)
			{
				frt += "::" + t.SetType.ToString();
				if(t.RelatedSets != null)
				{
					frt += ">>";
					foreach(EntitySetType sts2 in t.RelatedSets)
						frt += "::" + sts2.ToString();
				}else
					frt += ">>ALL";
			}
		}
		else
			frt += "::NONE";


		bool rdLock = false;
		bool wrLock = false;
		bool throwexcption = true;
		// The encoded set lists follow the id directly, so each combination of id and set lists
		// has its own cache entry.
		string key = Md5Key("LoadEntityGraphRecurs::"+cntx.CacheKey("VoteType") + "_" + _Id + frt);
		try
		{
			_lock.EnterReadLock();
			rdLock = true;
			VoteType ret0 = cache[key] as VoteType;
			_lock.ExitReadLock();
			rdLock = false;
			if(ret0 == null)
			{
				_lock.EnterWriteLock();
				wrLock = true;
				ret0 = cache[key] as VoteType;
				if(ret0 == null)
				{
					throwexcption = false;
					ret0 = _LoadEntityGraphRecurs(cntx, _Id, excludedSets, 
						futherDrillSets );
					throwexcption = true;
					int cacheTime = 10;
					if(!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["VoteTypeCacheTime"]))
						cacheTime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["VoteTypeCacheTime"]);
					// As with LoadEntityByKey, a null graph is not stored.
					if(ret0 != null)
					{
						System.Runtime.Caching.CacheItem ci = new System.Runtime.Caching.CacheItem(key);
						ci.Value = ret0;
						System.Runtime.Caching.CacheItemPolicy pol = new System.Runtime.Caching.CacheItemPolicy();
						pol.AbsoluteExpiration = System.DateTime.Now.AddSeconds(cacheTime);
						pol.Priority = System.Runtime.Caching.CacheItemPriority.Default;
						cache.Add(ci, pol);
					}
				}
				_lock.ExitWriteLock();
				wrLock = false;
			}
			return ret0;
		}
		catch(Exception e)
		{
			if(throwexcption)
			{
				this.HandleException(e);
				return null;
			}else
				throw;
		}
		finally
		{
			if(rdLock)
				_lock.ExitReadLock();
			else if(wrLock)
				_lock.ExitWriteLock();
		}
	}
	/// <summary>
	/// Delegates the whole graph load to the repository over one open connection.
	/// </summary>
	private VoteType _LoadEntityGraphRecurs(CallContext cntx, byte _Id, 
		EntitySetType[] excludedSets, 
		EntitySetRelation[] futherDrillSets )
	{
		Repo.StackExchangeRepoBase db = null;
		Repo.VoteTypeRepoBase repo = null;

		try
		{
			db = this.datastore;
			cntx.CurrentDBContext = db;
			RepoLoader.SetupRepoDatabase(cntx, db);
			repo = db.CreateVoteTypeRepo();
			repo.RDBContext.OpenRepoConnection(cntx, null);
			VoteType one_ret = repo.RepoLoadEntityGraphRecurs(cntx, _Id, excludedSets, 
				futherDrillSets );
			return one_ret;
		}
		catch(Exception e)
		{
			this.HandleException(e);
			return null;
		}
		finally
		{
			db.CloseRepoConnection(cntx);
		}
	}
	/// <summary>
	/// Returns the list of vote types matching a name and caches non-null lists.
	/// </summary>
	public List<VoteType> LoadEntityByNature(CallContext cntx, string _Name)
	{
		if(cntx.DirectDataAccess)
			return _LoadEntityByNature(cntx, _Name);
		bool rdLock = false;
		bool wrLock = false;
		bool throwexcption = true;
		string key = Md5Key("LoadEntityByKey::"+cntx.CacheKey("VoteType") + "_" + _Name);
		try
		{
			_lock.EnterReadLock();
			rdLock = true;
			// The cached value is the list object itself, so callers of later hits get that same
			// list instance.
			List<VoteType> ret0 = cache[key] as List<VoteType>;
			_lock.ExitReadLock();
			rdLock = false;
			if(ret0 == null)
			{
				_lock.EnterWriteLock();
				wrLock = true;
				ret0 = cache[key] as List<VoteType>;
				if(ret0 == null)
				{
					throwexcption = false;
					ret0 = _LoadEntityByNature(cntx, _Name);
					throwexcption = true;
					int cacheTime = 10;
					if(!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["VoteTypeCacheTime"]))
						cacheTime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["VoteTypeCacheTime"]);
					if(ret0 != null)
					{
						System.Runtime.Caching.CacheItem ci = new System.Runtime.Caching.CacheItem(key);
						ci.Value = ret0;
						System.Runtime.Caching.CacheItemPolicy pol = new System.Runtime.Caching.CacheItemPolicy();
						pol.AbsoluteExpiration = System.DateTime.Now.AddSeconds(cacheTime);
						pol.Priority = System.Runtime.Caching.CacheItemPriority.Default;
						cache.Add(ci, pol);
					}
				}
				_lock.ExitWriteLock();
				wrLock = false;
			}
			return ret0;
		}
		catch(Exception e)
		{
			if(throwexcption)
			{
				this.HandleException(e);
				return null;
			}else
				throw;
		}
		finally
		{
			if(rdLock)
				_lock.ExitReadLock();
			else if(wrLock)
				_lock.ExitWriteLock();
		}
	}
	/// <summary>
	/// Opens a connection and asks the repository for all vote types with the given name.
	/// </summary>
	private List<VoteType> _LoadEntityByNature(CallContext cntx, string _Name)
	{
		Repo.StackExchangeRepoBase db = null;
		Repo.VoteTypeRepoBase repo = null;

		try
		{
			db = this.datastore;
			cntx.CurrentDBContext = db;
			RepoLoader.SetupRepoDatabase(cntx, db);
			repo = db.CreateVoteTypeRepo();
			repo.RDBContext.OpenRepoConnection(cntx, null);
			List<VoteType> some_ret = repo.RepoLookupByNature(cntx, _Name);
			return some_ret;
		}
		catch(Exception e)
		{
			this.HandleException(e);
			return null;
		}
		finally
		{
			db.CloseRepoConnection(cntx);
		}
	}

	/// <summary>
	/// Populate the next set of available sorting field for the client
	/// </summary>
	public TokenOptions GetNextSorterOps(CallContext cntx, List<QToken> sorters)
	{
		try
		{
			// Sets the caller's accepted languages on LexicContext before the sorter options are
			// built. This call reads neither the cache nor the database.
			LexicContext.CurrentAcceptLang = cntx.AcceptLanguages;
			return Repo.VoteTypeRepoBase.NextSorters(sorters);
		}
		catch( Exception e)
		{
			HandleException(e);
			return null;
		}
		
	}
	/// <summary>
	/// Populate the next set of filter expression tokens for the client
	/// </summary>
	public TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr)
	{
		// Works like GetNextSorterOps, returning the filter tokens that may follow tkstr within
		// the given query expression.
		try
		{
			LexicContext.CurrentAcceptLang = cntx.AcceptLanguages;
			return Repo.VoteTypeRepoBase.NextFilters(qexpr, tkstr);
		}
		catch( Exception e)
		{
			HandleException(e);
			return null;
		}
		
	}

	/// <summary>
	/// One static cache for the VoteType operations, shared by all instances of this service; keys
	/// are the SHA-256 hex strings built by the wrappers.
	/// </summary>
	internal static System.Runtime.Caching.MemoryCache cache = new System.Runtime.Caching.MemoryCache("cccache-VoteType", null);
	/// <summary>
	/// Shared by all instances. It guards cache fills and UpdateManagerTable; readers take the read
	/// side only for cache lookups.
	/// </summary>
	internal static System.Threading.ReaderWriterLockSlim _lock = new System.Threading.ReaderWriterLockSlim();

}
}
