/*
 * Serves Badge reads and writes by opening the current StackExchange repository family, calling
 * its Badge repository and closing the connection again, with exceptions routed to the abstract
 * HandleException. Most public read methods first consult a MemoryCache shared by all instances.
 * Their key is built from the method name, the caller's Badge cache key and the arguments, then
 * hashed to hex and looked up under a shared reader-writer lock. A miss is rechecked under the
 * write lock before the private underscore worker runs, and its result is stored for
 * BadgeCacheTime seconds. Setting cntx.DirectDataAccess skips the cache, and writes go either
 * straight through AddOrUpdateEntities or through a per-caller UpdateManager whose background task
 * flushes its queue every few seconds.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Runtime.Caching;
using System.Security.Cryptography;
using System.Text;
using System.Data;
using System.Configuration;


using System.Web;

using GarreLix.RDB.Data;
using GarreLix.RDB.Data.StackExchange;

namespace GarreLix.RDB.Data.StackExchange
{
	public abstract class BadgeServiceImpl : MarshalByRefObject
	{
		internal abstract void HandleException(Exception e);

		/// <summary>
		/// When set, this family is used instead of the shared StackExchangeServiceImpl.RepoFamily,
		/// so one service instance can work against its own store.
		/// </summary>
		public StackExchangeRepoBase InstanceRepoFamily {get; set;}
	    /// <summary>
	    /// Falls back to the shared RepoFamily whenever InstanceRepoFamily is null, reading it
	    /// under a lock on this service object.
	    /// </summary>
	    internal StackExchangeRepoBase datastore
		{
			get
			{
				if (InstanceRepoFamily == null)
				{
					lock (this)
					{ return StackExchangeServiceImpl.RepoFamily; }
				}
				else return InstanceRepoFamily;
			}
		}
		/// <summary>
		/// Maps a caller ID to its UpdateManager. It is changed only under _lock's write lock, both
		/// when managers are added and when they are removed.
		/// </summary>
		private static Dictionary<string, UpdateManager> UpdateManagerTable = new Dictionary<string, UpdateManager>();
		/// <summary>
		/// Static, so all instances share one Badge cache. Entries expire only by absolute time.
		/// </summary>
		internal static MemoryCache cache =
			new System.Runtime.Caching.MemoryCache("cccache-Badge", null);
		/// <summary>
		/// Guards both the cache and UpdateManagerTable. Lookups share it, but misses and table
		/// changes take it exclusively, so only one miss is computed at a time across the whole
		/// service.
		/// </summary>
		internal static ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();

		/// <summary>
		/// Hashes the UTF-8 bytes with SHA-256 and writes each byte as two lowercase hex digits,
		/// giving a 64-character key however long the composed key is.
		/// </summary>
		private static string Md5Key(string s)
		{
			SHA256 sha256 = System.Security.Cryptography.SHA256.Create();
			byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(s);
			byte[] hash = sha256.ComputeHash(inputBytes);

			// convert byte array to hex string
			string hkey = "";
			foreach (byte t in hash)
			{
				hkey += t.ToString("x2");
			}
			return hkey;
		}
		
		
		
	public BadgeSet	GetSetInfo(		CallContext cntx, 		string filter	)
	{
		// Direct access bypasses both the cache and the lock, so the result is neither read from
		// nor written to the cache.
		if(cntx.DirectDataAccess)
			return _GetSetInfo(cntx, filter);
		
		var LockTaken = false;
		var isWriteLock = false;
		var throwstmt = true;
		// Example: filter "x" gives "GetSetInfo::" + the context key + "_x", which Md5Key then
		// turns into the lookup key.
		var ckey = "GetSetInfo::"+cntx.CacheKey("Badge")+"_"+filter;
		var hkey = Md5Key(ckey);

		try
		{
			_lock.EnterReadLock();
			LockTaken = true;
			var result = cache[hkey] as BadgeSet;
			_lock.ExitReadLock();
			LockTaken = false;
			// On a miss the read lock is released and the write lock taken, then the cache is
			// checked again, because another thread may have filled the entry between the two
			// locks. Only then does the worker run, still holding the write lock.
			if (result == null)
			{
				_lock.EnterWriteLock();
				isWriteLock = true;
				result = cache[hkey] as BadgeSet;
				if (result == null)
				{
					// throwstmt is false only while the worker runs, so an exception from the
					// worker is rethrown unchanged. Failures elsewhere, such as Int32.Parse
					// rejecting a non-numeric BadgeCacheTime, go to HandleException, and the
					// method returns null.
					throwstmt = false;
					result = _GetSetInfo(cntx, filter);
					throwstmt = true;
					// The default lifetime is 10 seconds; BadgeCacheTime overrides it in whole
					// seconds, counted from now as an absolute expiry. Example: "30" keeps the
					// entry until 30 seconds after it was added, however often it is read.
					var cachetime = 10;
					if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["BadgeCacheTime"]))
						cachetime = Int32.Parse(ConfigurationManager.AppSettings["BadgeCacheTime"]);
						var citem = new System.Runtime.Caching.CacheItem(hkey);
						citem.Value = result;
						var policy = new System.Runtime.Caching.CacheItemPolicy();
						policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cachetime);
						policy.Priority = CacheItemPriority.Default;
						cache.Add(citem, policy);
				}
				_lock.ExitWriteLock();
				isWriteLock = false;
			}
			return result;
		} catch(Exception e) { 
			if(throwstmt) {
				HandleException(e);
				return null;
			} else 
				throw; 
		} finally	{
			// LockTaken and isWriteLock mark which lock is still held when control leaves early,
			// so the finally block releases exactly that one. On the normal path both are false,
			// because the lock was already released.
			if (LockTaken) {
				_lock.ExitReadLock();
			} else if(isWriteLock) 
                _lock.ExitWriteLock(); 
		}
	}

	
	BadgeSet _GetSetInfo(			CallContext cntx, 			string filter		)	
	{

		StackExchangeRepoBase datastore = null;
		BadgeRepoBase objctrepo = null;

		try {
			datastore = this.datastore;
			cntx.CurrentDBContext = datastore;
			RepoLoader.SetupRepoDatabase(cntx, datastore);
			objctrepo = datastore.CreateBadgeRepo();
			datastore.OpenRepoConnection(cntx);
			var sinfo = new BadgeSet();
			sinfo.Sorters = new List<QToken>();
			var sortops = BadgeRepoBase.GetSortOptions();
			// The first sort option serves as the default query token. With no sort options,
			// EntityCount is left unset and Sorters stays empty.
			var defqo =  (sortops.Count > 0) ? sortops[0] : null;
			if (defqo != null) {
				if (filter != null)
				{
					var filterset = new BadgeFilter();
					// ParseBlock must return the same BadgeFilter instance it was given; any other
					// result is treated as a parse failure. The thrown "filter expression error"
					// goes to HandleException, and the method returns null.
					var f = defqo.Provider.ParseBlock(filterset,filter);
					if (f != filterset) {
						throw new Exception("filter expression error");
					}
					(defqo.Provider as BadgeRepoBase.QueryProvider).InitQuery(filterset);
					sinfo.SetFilter = filter;
				};
				sinfo.EntityCount = objctrepo.RepoQueryItemCount(cntx, defqo);
			}
			// Each sort option becomes a QToken carrying its name, display label and entity-access
			// flag, in the order GetSortOptions returns them.
			foreach (var nextQO in sortops)
			{
				var qo = new QToken();
				qo.TkName = nextQO.Name;
				qo.DisplayAs = nextQO.DisplayLabel;
				qo.IsEntityAccess = nextQO.IsEntityAccess;
				sinfo.Sorters.Add(qo);
			}
			return sinfo;
		} catch (Exception e) {
			HandleException(e);
			return null;
		} finally {
			// The connection is closed even after a failure, which the catch has already reported
			// before returning null.
			datastore.CloseRepoConnection(cntx);
		}
	}
	
	/// <summary>
	/// Removes the caller's manager only if its queue is empty, and returns whether it was empty;
	/// an unknown ID also returns true. The background task uses this result to decide whether to
	/// stop.
	/// </summary>
	internal bool RemoveUpdateManager(string ManagerId)
	{
		var empty = true;
		_lock.EnterWriteLock();
		UpdateManager updmgr = null;
		if (UpdateManagerTable.TryGetValue(ManagerId, out updmgr))
		{
			empty = updmgr.IsQueueEmpty;
			if (empty)
				UpdateManagerTable.Remove(ManagerId);
		}
		_lock.ExitWriteLock();
		return empty;
	}
	
	/// <summary>
	/// Collects pending Badge changes for one caller and writes them in batches on a background
	/// task, using the CallContext of the call that created it. SyncRoot guards the queue, and evt
	/// lets the enqueuing thread wait until the task has started or been signalled.
	/// </summary>
	internal class UpdateManager
	{
		object SyncRoot = new object();
		public CallContext CContext {get;set;}
		BadgeServiceImpl svc;
		List<Badge> _updates;
		List<Badge> updates{
			get {
				if (_updates == null)
				{ _updates = new List<Badge>(); }
				return _updates;
			}
		}

		/// <summary>
		/// Set true when the task starts and false when its loop ends; TryActivateUpdateThread
		/// reads it together with the task's status.
		/// </summary>
		bool IsUpdateThreadRunning;
		ManualResetEventSlim evt = new ManualResetEventSlim(false);
		System.Threading.Tasks.Task _updateTask;
		
		public UpdateManager(BadgeServiceImpl svc)
		{
			this.svc = svc;
		}
		public bool IsQueueEmpty
		{
			get
			{
				lock (SyncRoot)
				{ return updates.Count == 0; }
			}
		}
		/// <summary>
		/// Ignores null or empty input. For each queued entry, the first new entity that
		/// IsEntityTheSame receives its changes through MergeChanges, takes its place and leaves
		/// the new list; the rest are appended. Example: queue [b1] and new [b1', b2], with b1' the
		/// same entity, give [merged b1', b2].
		/// </summary>
		public void EnqueueUpdates(Badge[] entities)
		{
			lock (SyncRoot)
			{
				if (entities == null || entities.Length == 0)
					return;
				// evt is reset before the task is started or signalled. The caller then blocks in
				// Wait, still holding SyncRoot, until UpdateThread calls Set at its start or
				// TryActivateUpdateThread sets it for a running task.
				evt.Reset();
				var ulist = new List<Badge>(entities);
				for (var i = 0; i < updates.Count; i++)
				{
					for (var j = 0; j < ulist.Count; j++)
					{
						if (updates[i].IsEntityTheSame(ulist[j]))
						{
							Badge.MergeChanges(updates[i],	ulist[j]);
							updates[i] = ulist[j];
							ulist.RemoveAt(j);
							break;
						}
					}
				}
				foreach (var u in ulist)
				{
					updates.Add(u);
				}
				TryActivateUpdateThread();
				evt.Wait();
			}
		}
		/// <summary>
		/// Starts a new task when the running flag is false or the last task is not in the Running
		/// state. Otherwise it sets the event at once, so EnqueueUpdates does not wait.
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
		/// Releases the waiting enqueuer, then loops. After 5 seconds it writes the whole queue
		/// through AddOrUpdateEntities with a new BadgeSet and clears it whatever the outcome,
		/// since the empty catch discards any exception. After another 5 seconds, if nothing new
		/// arrived, it asks RemoveUpdateManager to retire this manager and stops when that returns
		/// true.
		/// </summary>
		void UpdateThread()
		{
			IsUpdateThreadRunning = true;
			evt.Set();
			bool c;
			do
			{
				Thread.Sleep(5000);
				lock (SyncRoot)
				{
					try
					{
						svc.AddOrUpdateEntities(CContext, new BadgeSet(), updates.ToArray());
					}
					catch { }
					finally
					{
						updates.Clear();
					}
				}
				Thread.Sleep(5000);
				lock (SyncRoot)
				{ c = updates.Count == 0; }
				if (c)
				{
					c = svc.RemoveUpdateManager(CContext.CallerID);
				}
			} while (!c);
			IsUpdateThreadRunning = false;
		}
	}
	
	/// <summary>
	/// Read from configuration once per service instance and then reused. Only the exact string
	/// "true" disables writes.
	/// </summary>
	private bool? _disableAddOrUpdateOp = null;
	private bool DisableAddOrUpdateOp
	{
		get
		{
			if (!_disableAddOrUpdateOp.HasValue)
				_disableAddOrUpdateOp =	!string.IsNullOrEmpty(ConfigurationManager.AppSettings["DisableAddOrUpdateOp"]) &&
					ConfigurationManager.AppSettings["DisableAddOrUpdateOp"] == "true";
			return _disableAddOrUpdateOp.Value;
		}
	}

	/// <summary>
	/// Reads the configuration flag directly on every call, then, under the write lock, finds or
	/// creates this caller's manager keyed by CallerID. A new manager keeps this call's context for
	/// all later flushes. The write lock stays held while EnqueueUpdates waits for the task's
	/// signal, so cached reads wait too.
	/// </summary>
	public void EnqueueNewOrUpdateEntities(CallContext cntx, BadgeSet set, Badge[] entities)
	{
		if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["DisableAddOrUpdateOp"]) &&
			ConfigurationManager.AppSettings["DisableAddOrUpdateOp"] == "true")
		{
			throw new Exception("Add or update is disabled for the service!");
		}

		_lock.EnterWriteLock();
		try {
		UpdateManager uptMgr = null;
		if (!UpdateManagerTable.TryGetValue(cntx.CallerID, out uptMgr))
		{
			uptMgr = new UpdateManager(this);
			uptMgr.CContext = cntx;
			UpdateManagerTable.Add(cntx.CallerID, uptMgr);
		}
		uptMgr.EnqueueUpdates(entities);
		} finally { _lock.ExitWriteLock(); }
	}

	/// <summary>
	/// Writes each entity at once: results with a ConflictItem go to ConflictEntities, the rest to
	/// ChangedEntities, and cntx.OpResults is returned as the messages. With cntx.UpdateTransaction
	/// set, the batch runs between BeginRepoTransaction and CommitRepoAction, and any exception
	/// triggers RollbackRepoAction before HandleException and a null return. The cache is not
	/// touched, so cached reads can show old data until their entries expire.
	/// </summary>
	public ChangeOpResults<BadgeUpdateResult> AddOrUpdateEntities(CallContext cntx, BadgeSet set, Badge[] entities)
	{
		if (DisableAddOrUpdateOp)
		{
			throw new Exception("Add or update is disabled for the service!");
		}

		StackExchangeRepoBase datastore = null;
		BadgeRepoBase objctrepo = null;

		try {
			datastore = this.datastore;
			cntx.CurrentDBContext = datastore;
			RepoLoader.SetupRepoDatabase(cntx, datastore);
			objctrepo = datastore.CreateBadgeRepo();
			objctrepo.RDBContext.OpenRepoConnection(cntx);
			if (cntx.UpdateTransaction)
				objctrepo.RDBContext.BeginRepoTransaction(cntx);
			var ulist = new List<BadgeUpdateResult>();
			var clist = new List<BadgeUpdateResult>();
			foreach (var next in entities)
			{
				var domResult = objctrepo.RepoAddOrUpdate(cntx, next);
				if (domResult.ConflictItem != null) {
					clist.Add(domResult); continue; 
				}
				ulist.Add(domResult);
			}
			if (cntx.UpdateTransaction)
				objctrepo.RDBContext.CommitRepoAction(cntx);
			return new ChangeOpResults<BadgeUpdateResult>{OpMsgs = cntx.OpResults, ChangedEntities = ulist.ToArray(), ConflictEntities = clist.ToArray()};
		} catch (Exception e) {
			if (cntx.UpdateTransaction)
				objctrepo.RDBContext.RollbackRepoAction(cntx);
			HandleException(e);
			return null;
		} finally {
			datastore.CloseRepoConnection(cntx);
		}
	}
	
	public BadgePageBlock NextPageBlock(	CallContext cntx, 	BadgeSet set, 	QueryExpresion qexpr,	Badge prevlast)	
	{
		if(cntx.DirectDataAccess)
			return _NextPageBlock(cntx, set, qexpr, prevlast);
		
		var LockTaken = false;
		var isWriteLock = false;
		var throwstmt = true;
		// Every argument that shapes the block is in the key; a null query expression adds an
		// empty part, and a null prevlast adds "null".
		var ckey = "NextPageBlock::"+cntx.CacheKey("Badge")+"_"+set.CacheKey+"_"+((qexpr != null) ? qexpr.CacheKey : "")+"_"+((prevlast == null) ? "null" : prevlast.CacheKey);
		var hkey = Md5Key(ckey);

		try
		{
			_lock.EnterReadLock();
			LockTaken = true;
			var result = cache[hkey] as BadgePageBlock;
			_lock.ExitReadLock();
			LockTaken = false;
			if (result == null)
			{
				_lock.EnterWriteLock();
				isWriteLock = true;
				result = cache[hkey] as BadgePageBlock;
				if (result == null)
				{
					throwstmt = false;
					result = _NextPageBlock(cntx, set, qexpr, prevlast);
					throwstmt = true;
					var cachetime = 10;
					if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["BadgeCacheTime"]))
						cachetime = Int32.Parse(ConfigurationManager.AppSettings["BadgeCacheTime"]);
						var citem = new System.Runtime.Caching.CacheItem(hkey);
						citem.Value = result;
						var policy = new System.Runtime.Caching.CacheItemPolicy();
						policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cachetime);
						policy.Priority = CacheItemPriority.Default;
						cache.Add(citem, policy);
				}
				_lock.ExitWriteLock();
				isWriteLock = false;
			}
			return result;
		} catch(Exception e) { 
			if(throwstmt) {
				HandleException(e);
				return null;
			} else 
				throw; 
		} finally	{
			if (LockTaken) {
				_lock.ExitReadLock();
			} else if(isWriteLock) 
                _lock.ExitWriteLock(); 
		}
	}
	
	
	BadgePageBlock _NextPageBlock(	CallContext cntx, 	BadgeSet set, 	QueryExpresion qexpr,	Badge prevlast)	{
		
		StackExchangeRepoBase datastore = null;
		BadgeRepoBase objctrepo = null;

		try {
			// Each worker resolves the family, records it in cntx.CurrentDBContext, lets
			// RepoLoader prepare the database and opens a connection before the repository call.
			// Its finally block closes the connection even when the call fails.
			datastore = this.datastore;
			cntx.CurrentDBContext = datastore;
			RepoLoader.SetupRepoDatabase(cntx, datastore);
			objctrepo = datastore.CreateBadgeRepo();
			objctrepo.RDBContext.OpenRepoConnection(cntx);
			// GetRepoQuery builds the query token from qexpr and the set.
			var qo = objctrepo.GetRepoQuery(qexpr, set);

			// The set supplies PageSize_ and PageBlockSize, which the repository receives as
			// pagesize and maxblocks.
			var block = objctrepo.RepoGetPageBlocks(cntx, set.PageSize_, qo, prevlast, set.PageBlockSize);
			return block;
		} catch (Exception e) {
			HandleException(e);
			return null;
		} finally {
			objctrepo.RDBContext.CloseRepoConnection(cntx);
		}
	}


	public IEnumerable<Badge>	GetPageItems(	CallContext cntx, 	BadgeSet set, 	QueryExpresion qexpr,	Badge prevlast	)	
	{
		if(cntx.DirectDataAccess)
			return _GetPageItems(cntx, set, qexpr, prevlast);
		
		var LockTaken = false;
		var isWriteLock = false;
		var throwstmt = true;
		var ckey = "GetPageItems::"+cntx.CacheKey("Badge")+"_"+set.CacheKey+"_"+((qexpr != null) ? qexpr.CacheKey : "")+"_"+((prevlast == null) ? "null" : prevlast.CacheKey);
		var hkey = Md5Key(ckey);

		try
		{
			_lock.EnterReadLock();
			LockTaken = true;
			
			// What gets cached is the sequence the repository returned. If that sequence is
			// deferred, it is enumerated again each time a caller reads the cached entry.
			var result = cache[hkey] as IEnumerable<Badge>;
			_lock.ExitReadLock();
			LockTaken = false;
			if (result == null)
			{
				_lock.EnterWriteLock();
				isWriteLock = true;
				result = cache[hkey] as IEnumerable<Badge>;
				if (result == null)
				{
					throwstmt = false;
					result = _GetPageItems(cntx, set, qexpr, prevlast);
					throwstmt = true;
					var cachetime = 10;
					if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["BadgeCacheTime"]))
						cachetime = Int32.Parse(ConfigurationManager.AppSettings["BadgeCacheTime"]);
						var citem = new System.Runtime.Caching.CacheItem(hkey);
						citem.Value = result;
						var policy = new System.Runtime.Caching.CacheItemPolicy();
						policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cachetime);
						policy.Priority = CacheItemPriority.Default;
						cache.Add(citem, policy);
				}
				_lock.ExitWriteLock();
				isWriteLock = false;
			}
			return result;
		} catch(Exception e) { 
			if(throwstmt) {
				HandleException(e);
				return null;
			} else 
				throw; 
		} finally	{
			if (LockTaken) {
				_lock.ExitReadLock();
			} else if(isWriteLock) 
                _lock.ExitWriteLock(); 
		}
	}

	
	IEnumerable<Badge>	_GetPageItems(	CallContext cntx, 	BadgeSet set, 	QueryExpresion qexpr,	Badge prevlast	)	
	{
		StackExchangeRepoBase datastore = null;
		BadgeRepoBase objctrepo = null;

		try {
			datastore = this.datastore;
			cntx.CurrentDBContext = datastore;
			RepoLoader.SetupRepoDatabase(cntx, datastore);
			objctrepo = datastore.CreateBadgeRepo();
			objctrepo.RDBContext.OpenRepoConnection(cntx);
			var qo = objctrepo.GetRepoQuery(qexpr, set);			
			return objctrepo.RepoGetPageItems(cntx, set.PageSize_, qo, prevlast);
		} catch (Exception e) {
			HandleException(e);
			return null;
		} finally {
			objctrepo.RDBContext.CloseRepoConnection(cntx);
		}
	}

	public long	QueryEntityCount(	CallContext cntx, 	BadgeSet set, 	QueryExpresion qexpr	)	
	{
		if(cntx.DirectDataAccess)
			return _QueryEntityCount(cntx, set, qexpr);
		
		var LockTaken = false;
		var isWriteLock = false;
		var throwstmt = true;
		var ckey = "QueryEntityCount::"+cntx.CacheKey("Badge")+"_"+set.CacheKey+"_"+((qexpr != null) ? qexpr.CacheKey : "");
		var hkey = Md5Key(ckey);

		try
		{
			_lock.EnterReadLock();
			LockTaken = true;
			
			// The count is cached as a boxed long and unboxed on return. The outer catch returns
			// 0, while the worker returns -1 on its own failure, and that -1 is cached like any
			// other count.
			var result = cache[hkey] as object;
			_lock.ExitReadLock();
			LockTaken = false;
			if (result == null)
			{
				_lock.EnterWriteLock();
				isWriteLock = true;
				result = cache[hkey] as object;
				if (result == null)
				{
					throwstmt = false;
					result = _QueryEntityCount(cntx, set, qexpr);
					throwstmt = true;
					var cachetime = 10;
					if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["BadgeCacheTime"]))
						cachetime = Int32.Parse(ConfigurationManager.AppSettings["BadgeCacheTime"]);
						var citem = new System.Runtime.Caching.CacheItem(hkey);
						citem.Value = result;
						var policy = new System.Runtime.Caching.CacheItemPolicy();
						policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cachetime);
						policy.Priority = CacheItemPriority.Default;
						cache.Add(citem, policy);
				}
				_lock.ExitWriteLock();
				isWriteLock = false;
			}
			return (long)result;
		} catch(Exception e) { 
			if(throwstmt) {
				HandleException(e);
				return 0;
			} else 
				throw; 
		} finally	{
			if (LockTaken) {
				_lock.ExitReadLock();
			} else if(isWriteLock) 
                _lock.ExitWriteLock(); 
		}
	}

	
	long	_QueryEntityCount(	CallContext cntx, 	BadgeSet set, 	QueryExpresion qexpr	)	
	{
		StackExchangeRepoBase datastore = null;
		BadgeRepoBase objctrepo = null;

		try {
			datastore = this.datastore;
			cntx.CurrentDBContext = datastore;
			RepoLoader.SetupRepoDatabase(cntx, datastore);
			objctrepo = datastore.CreateBadgeRepo();
			objctrepo.RDBContext.OpenRepoConnection(cntx);
			var qo = objctrepo.GetRepoQuery(qexpr, set);			
			return objctrepo.RepoQueryItemCount(cntx, qo);
		} catch (Exception e) {
			HandleException(e);
			return -1;
		} finally {
			objctrepo.RDBContext.CloseRepoConnection(cntx);
		}
	}

	public IEnumerable<Badge>	QueryDatabase(	CallContext cntx, BadgeSet set, 	QueryExpresion qexpr	)	
	{
		if(cntx.DirectDataAccess)
			return _QueryDatabase(cntx, set, qexpr);
		
		var LockTaken = false;
		var isWriteLock = false;
		var throwstmt = true;
		var ckey = "QueryDatabase::"+cntx.CacheKey("Badge")+"_"+set.CacheKey+"_"+((qexpr != null) ? qexpr.CacheKey : "");
		var hkey = Md5Key(ckey);

		try
		{
			_lock.EnterReadLock();
			LockTaken = true;
			
			var result = cache[hkey] as IEnumerable<Badge> ;
			_lock.ExitReadLock();
			LockTaken = false;
			if (result == null)
			{
				_lock.EnterWriteLock();
				isWriteLock = true;
				result = cache[hkey] as IEnumerable<Badge> ;
				if (result == null)
				{
					throwstmt = false;
					result = _QueryDatabase(cntx, set, qexpr);
					throwstmt = true;
					var cachetime = 10;
					if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["BadgeCacheTime"]))
						cachetime = Int32.Parse(ConfigurationManager.AppSettings["BadgeCacheTime"]);
						var citem = new System.Runtime.Caching.CacheItem(hkey);
						citem.Value = result;
						var policy = new System.Runtime.Caching.CacheItemPolicy();
						policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cachetime);
						policy.Priority = CacheItemPriority.Default;
						cache.Add(citem, policy);
				}
				_lock.ExitWriteLock();
				isWriteLock = false;
			}
			return result;
		} catch(Exception e) { 
			if(throwstmt) {
				HandleException(e);
				return null;
			} else 
				throw; 
		} finally	{
			if (LockTaken) {
				_lock.ExitReadLock();
			} else if(isWriteLock) 
                _lock.ExitWriteLock(); 
		}
	}

	
	IEnumerable<Badge>	_QueryDatabase(	CallContext cntx, 	BadgeSet set, 	QueryExpresion qexpr	)	
	{
		StackExchangeRepoBase datastore = null;
		BadgeRepoBase objctrepo = null;

		try {
			datastore = this.datastore;
			cntx.CurrentDBContext = datastore;
			RepoLoader.SetupRepoDatabase(cntx, datastore);
			objctrepo = datastore.CreateBadgeRepo();
			objctrepo.RDBContext.OpenRepoConnection(cntx);
			var qo = objctrepo.GetRepoQuery(qexpr, set);
			// No maxcount is passed, so every matching Badge is returned; the Limited variant
			// passes maxRecords as the cap.
			return objctrepo.RepoQueryAll(cntx, qo);
		} catch (Exception e) {
			HandleException(e);
			return null;
		} finally {
			objctrepo.RDBContext.CloseRepoConnection(cntx);
		}
	}
	public IEnumerable<Badge>	QueryDatabaseLimited(	CallContext cntx, BadgeSet set, QueryExpresion qexpr,	int maxRecords	)	
	{
		if(cntx.DirectDataAccess)
			return _QueryDatabaseLimited(cntx, set, qexpr, maxRecords); 
		
		var LockTaken = false;
		var isWriteLock = false;
		var throwstmt = true;
		// maxRecords is part of the key, so the same query with different limits is cached
		// separately, for example under "..._max:50".
		var ckey = "QueryDatabaseLimited::"+cntx.CacheKey("Badge")+"_"+set.CacheKey+"_"+(qexpr == null ? "" : qexpr.CacheKey)+"_max:"+maxRecords;
		var hkey = Md5Key(ckey);

		try
		{
			_lock.EnterReadLock();
			LockTaken = true;
			
			var result = cache[hkey] as IEnumerable<Badge> ;
			_lock.ExitReadLock();
			LockTaken = false;
			if (result == null)
			{
				_lock.EnterWriteLock();
				isWriteLock = true;
				result = cache[hkey] as IEnumerable<Badge> ;
				if (result == null)
				{
					throwstmt = false;
					result = _QueryDatabaseLimited(cntx, set, qexpr, maxRecords);
					throwstmt = true;
					var cachetime = 10;
					if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["BadgeCacheTime"]))
						cachetime = Int32.Parse(ConfigurationManager.AppSettings["BadgeCacheTime"]);
						var citem = new System.Runtime.Caching.CacheItem(hkey);
						citem.Value = result;
						var policy = new System.Runtime.Caching.CacheItemPolicy();
						policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cachetime);
						policy.Priority = CacheItemPriority.Default;
						cache.Add(citem, policy);
				}
				_lock.ExitWriteLock();
				isWriteLock = false;
			}
			return result;
		} catch(Exception e) { 
			if(throwstmt) {
				HandleException(e);
				return null;
			} else 
				throw; 
		} finally	{
			if (LockTaken) {
				_lock.ExitReadLock();
			} else if(isWriteLock) 
                _lock.ExitWriteLock(); 
		}
	}

	
	IEnumerable<Badge>	_QueryDatabaseLimited(	CallContext cntx, 	BadgeSet set, 	QueryExpresion qexpr,	int maxRecords	)	
	{
		StackExchangeRepoBase datastore = null;
		BadgeRepoBase objctrepo = null;

		try {
			datastore = this.datastore;
			cntx.CurrentDBContext = datastore;
			RepoLoader.SetupRepoDatabase(cntx, datastore);
			objctrepo = datastore.CreateBadgeRepo();
			objctrepo.RDBContext.OpenRepoConnection(cntx);
			var qo = objctrepo.GetRepoQuery(qexpr, set);
			return objctrepo.RepoQueryAll(cntx, qo, maxRecords);
		} catch (Exception e) {
			HandleException(e);
			return null;
		} finally {
			objctrepo.RDBContext.CloseRepoConnection(cntx);
		}
	}


	public long	ConstraintQueryEntityCount(	CallContext cntx, 	BadgeSet set, 	BadgeSetConstraints constraints,	QueryExpresion qexpr	)	
	{
		if(cntx.DirectDataAccess)
			return _ConstraintQueryEntityCount(cntx, set, constraints, qexpr);
		
		var LockTaken = false;
		var isWriteLock = false;
		var throwstmt = true;
		// The constraints' CacheKey is joined to the query key directly, without a separator.
		var ckey = "ConstraintQueryEntityCount::"+cntx.CacheKey("Badge")+"_"+set.CacheKey+"_"+constraints.CacheKey+((qexpr != null) ? qexpr.CacheKey : "");
		var hkey = Md5Key(ckey);

		try
		{
			_lock.EnterReadLock();
			LockTaken = true;
			
			var result = cache[hkey] as object;
			_lock.ExitReadLock();
			LockTaken = false;
			if (result == null)
			{
				_lock.EnterWriteLock();
				isWriteLock = true;
				result = cache[hkey] as object;
				if (result == null)
				{
					throwstmt = false;
					result = _ConstraintQueryEntityCount(cntx, set, constraints, qexpr);
					throwstmt = true;
					var cachetime = 10;
					if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["BadgeCacheTime"]))
						cachetime = Int32.Parse(ConfigurationManager.AppSettings["BadgeCacheTime"]);
						var citem = new System.Runtime.Caching.CacheItem(hkey);
						citem.Value = result;
						var policy = new System.Runtime.Caching.CacheItemPolicy();
						policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cachetime);
						policy.Priority = CacheItemPriority.Default;
						cache.Add(citem, policy);
				}
				_lock.ExitWriteLock();
				isWriteLock = false;
			}
			return (long)result;
		} catch(Exception e) { 
			if(throwstmt) {
				HandleException(e);
				return 0;
			} else 
				throw; 
		} finally	{
			if (LockTaken) {
				_lock.ExitReadLock();
			} else if(isWriteLock) 
                _lock.ExitWriteLock(); 
		}
	}

	
	long	_ConstraintQueryEntityCount(	CallContext cntx, 	BadgeSet set, 	BadgeSetConstraints constraints,	QueryExpresion qexpr	)	
	{
		StackExchangeRepoBase datastore = null;
		BadgeRepoBase objctrepo = null;
		try {
			datastore = this.datastore;
			cntx.CurrentDBContext = datastore;
			RepoLoader.SetupRepoDatabase(cntx, datastore);
			objctrepo = datastore.CreateBadgeRepo();
			objctrepo.RDBContext.OpenRepoConnection(cntx);
			var qo = objctrepo.GetRepoQuery(qexpr, set);			
			return objctrepo.RepoConstraintQueryCount(cntx, constraints, qo);
		} catch (Exception e) {
			HandleException(e);
			return -1;
		} finally {
			objctrepo.RDBContext.CloseRepoConnection(cntx);
		}
	}

	public ConstraintsPtr[]	ConstraintsFindMatches(	CallContext cntx, 	BadgeSet set, 	BadgeSetConstraints[] cnstSets,	QueryExpresion qexpr	)
	{
		if(cntx.DirectDataAccess)
			return _ConstraintsFindMatches(cntx, set, cnstSets, qexpr);
		
		var LockTaken = false;
		var isWriteLock = false;
		var throwstmt = true;
		var ckey = "ConstraintsFindMatches::"+cntx.CacheKey("Badge")+"_"+set.CacheKey+"_"+_constraintSetsKey(cnstSets)+((qexpr != null) ? qexpr.CacheKey : "");
		var hkey = Md5Key(ckey);

		try
		{
			_lock.EnterReadLock();
			LockTaken = true;
			
			var result = cache[hkey] as ConstraintsPtr[] ;
			_lock.ExitReadLock();
			LockTaken = false;
			if (result == null)
			{
				_lock.EnterWriteLock();
				isWriteLock = true;
				result = cache[hkey] as ConstraintsPtr[] ;
				if (result == null)
				{
					throwstmt = false;
					result = _ConstraintsFindMatches(cntx, set, cnstSets, qexpr);
					throwstmt = true;
					var cachetime = 10;
					if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["BadgeCacheTime"]))
						cachetime = Int32.Parse(ConfigurationManager.AppSettings["BadgeCacheTime"]);
						var citem = new System.Runtime.Caching.CacheItem(hkey);
						citem.Value = result;
						var policy = new System.Runtime.Caching.CacheItemPolicy();
						policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cachetime);
						policy.Priority = CacheItemPriority.Default;
						cache.Add(citem, policy);
				}
				_lock.ExitWriteLock();
				isWriteLock = false;
			}
			return result;
		} catch(Exception e) { 
			if(throwstmt) {
				HandleException(e);
				return null;
			} else 
				throw; 
		} finally	{
			if (LockTaken) {
				_lock.ExitReadLock();
			} else if(isWriteLock) 
                _lock.ExitWriteLock(); 
		}
	}
	/// <summary>
	/// Joins the CacheKey of every constraint set, each followed by ", ", so the order of cnstSets
	/// changes the key; keys "a" and "b" give "a, b, ". A null array makes the foreach throw
	/// NullReferenceException, which the caller's catch passes to HandleException.
	/// </summary>
	String _constraintSetsKey(BadgeSetConstraints[] cnstSets)
	{
		var c = "";
		foreach(var t in cnstSets)
			c += t.CacheKey + ", ";
		return c;
	}

	ConstraintsPtr[]	_ConstraintsFindMatches(	CallContext cntx, 	BadgeSet set, 	BadgeSetConstraints[] cnstSets,	QueryExpresion qexpr)	
	{
		StackExchangeRepoBase datastore = null;
		BadgeRepoBase objctrepo = null;

		try {
			datastore = this.datastore;
			cntx.CurrentDBContext = datastore;
			RepoLoader.SetupRepoDatabase(cntx, datastore);
			objctrepo = datastore.CreateBadgeRepo();
			objctrepo.RDBContext.OpenRepoConnection(cntx);
			var qo = objctrepo.GetRepoQuery(qexpr, set);
			return objctrepo.RepoConstraintsFindMatches(cntx, cnstSets, qo);
		} catch (Exception e) {
			HandleException(e);
			return null;
		} finally {
			objctrepo.RDBContext.CloseRepoConnection(cntx);
		}
	}
	
	public IEnumerable<Badge>	ConstraintQuery(	CallContext cntx, 	BadgeSet set, BadgeSetConstraints constraints, 	QueryExpresion qexpr	)	
	{
		if(cntx.DirectDataAccess)
			return _ConstraintQuery(cntx, set, constraints, qexpr);
		
		var LockTaken = false;
		var isWriteLock = false;
		var throwstmt = true;
		var ckey = "ConstraintQuery::"+cntx.CacheKey("Badge")+"_"+set.CacheKey+"_"+constraints.CacheKey+((qexpr != null) ? qexpr.CacheKey : "");
		var hkey = Md5Key(ckey);

		try
		{
			_lock.EnterReadLock();
			LockTaken = true;
			
			var result = cache[hkey] as IEnumerable<Badge> ;
			_lock.ExitReadLock();
			LockTaken = false;
			if (result == null)
			{
				_lock.EnterWriteLock();
				isWriteLock = true;
				result = cache[hkey] as IEnumerable<Badge> ;
				if (result == null)
				{
					throwstmt = false;
					result = _ConstraintQuery(cntx, set, constraints, qexpr);
					throwstmt = true;
					var cachetime = 10;
					if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["BadgeCacheTime"]))
						cachetime = Int32.Parse(ConfigurationManager.AppSettings["BadgeCacheTime"]);
						var citem = new System.Runtime.Caching.CacheItem(hkey);
						citem.Value = result;
						var policy = new System.Runtime.Caching.CacheItemPolicy();
						policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cachetime);
						policy.Priority = CacheItemPriority.Default;
						cache.Add(citem, policy);
				}
				_lock.ExitWriteLock();
				isWriteLock = false;
			}
			return result;
		} catch(Exception e) { 
			if(throwstmt) {
				HandleException(e);
				return null;
			} else 
				throw; 
		} finally	{
			if (LockTaken) {
				_lock.ExitReadLock();
			} else if(isWriteLock) 
                _lock.ExitWriteLock(); 
		}
	}

	
	IEnumerable<Badge>	_ConstraintQuery(	CallContext cntx, 	BadgeSet set, 	BadgeSetConstraints constraints,	QueryExpresion qexpr	)	
	{
		StackExchangeRepoBase datastore = null;
		BadgeRepoBase objctrepo = null;

		try {
			datastore = this.datastore;
			cntx.CurrentDBContext = datastore;
			RepoLoader.SetupRepoDatabase(cntx, datastore);
			objctrepo = datastore.CreateBadgeRepo();
			objctrepo.RDBContext.OpenRepoConnection(cntx);
			var qo = objctrepo.GetRepoQuery(qexpr, set);
			// RepoConstraintQueryAll receives the constraints and the query token; the Limited
			// variant adds maxRecords as a cap.
			return objctrepo.RepoConstraintQueryAll(cntx, constraints, qo);
		} catch (Exception e) {
			HandleException(e);
			return null;
		} finally {
			objctrepo.RDBContext.CloseRepoConnection(cntx);
		}
	}
	public IEnumerable<Badge>	ConstraintQueryLimited(	CallContext cntx, 	BadgeSet set, 	BadgeSetConstraints constraints, 	QueryExpresion qexpr,	int maxRecords	)	
	{
		if(cntx.DirectDataAccess)
			return _ConstraintQueryLimited(cntx, set, constraints, qexpr, maxRecords);
		
		var LockTaken = false;
		var isWriteLock = false;
		var throwstmt = true;
		var ckey = "ConstraintQueryLimited::"+cntx.CacheKey("Badge")+"_"+set.CacheKey+"_"+constraints.CacheKey+(qexpr == null ? "" : qexpr.CacheKey)+"_max:"+maxRecords;
		var hkey = Md5Key(ckey);

		try
		{
			_lock.EnterReadLock();
			LockTaken = true;
			
			var result = cache[hkey] as IEnumerable<Badge> ;
			_lock.ExitReadLock();
			LockTaken = false;
			if (result == null)
			{
				_lock.EnterWriteLock();
				isWriteLock = true;
				result = cache[hkey] as IEnumerable<Badge> ;
				if (result == null)
				{
					throwstmt = false;
					result = _ConstraintQueryLimited(cntx, set, constraints, qexpr, maxRecords);
					throwstmt = true;
					var cachetime = 10;
					if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["BadgeCacheTime"]))
						cachetime = Int32.Parse(ConfigurationManager.AppSettings["BadgeCacheTime"]);
						var citem = new System.Runtime.Caching.CacheItem(hkey);
						citem.Value = result;
						var policy = new System.Runtime.Caching.CacheItemPolicy();
						policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cachetime);
						policy.Priority = CacheItemPriority.Default;
						cache.Add(citem, policy);
				}
				_lock.ExitWriteLock();
				isWriteLock = false;
			}
			return result;
		} catch(Exception e) { 
			if(throwstmt) {
				HandleException(e);
				return null;
			} else 
				throw; 
		} finally	{
			if (LockTaken) {
				_lock.ExitReadLock();
			} else if(isWriteLock) 
                _lock.ExitWriteLock(); 
		}
	}

	
	IEnumerable<Badge>	_ConstraintQueryLimited(	CallContext cntx, 	BadgeSet set, 	BadgeSetConstraints constraints,	QueryExpresion qexpr,	int maxRecords	)	
	{
		StackExchangeRepoBase datastore = null;
		BadgeRepoBase objctrepo = null;

		try {
			datastore = this.datastore;
			cntx.CurrentDBContext = datastore;
			RepoLoader.SetupRepoDatabase(cntx, datastore);
			objctrepo = datastore.CreateBadgeRepo();
			objctrepo.RDBContext.OpenRepoConnection(cntx);
			var qo = objctrepo.GetRepoQuery(qexpr, set);
			return objctrepo.RepoConstraintQueryAll(cntx, constraints, qo, maxRecords);
		} catch (Exception e) {
			HandleException(e);
			return null;
		} finally {
			objctrepo.RDBContext.CloseRepoConnection(cntx);
		}
	}

	public User	MaterializeUserRef(	CallContext cntx, 	Badge entity	)	
	{
		if(cntx.DirectDataAccess)
			return _MaterializeUserRef(cntx, entity);
		
		var LockTaken = false;
		var isWriteLock = false;
		var throwstmt = true;
		var ckey = "MaterializeUserRef::"+cntx.CacheKey("Badge")+"_"+entity.CacheKey;
		var hkey = Md5Key(ckey);

		try
		{
			_lock.EnterReadLock();
			LockTaken = true;
			var result = cache[hkey] as User;
			_lock.ExitReadLock();
			LockTaken = false;
			if (result == null)
			{
				_lock.EnterWriteLock();
				isWriteLock = true;
				result = cache[hkey] as User;
				if (result == null)
				{
					throwstmt = false;
					result = _MaterializeUserRef(cntx, entity);
					throwstmt = true;
					var cachetime = 10;
					if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["BadgeCacheTime"]))
						cachetime = Int32.Parse(ConfigurationManager.AppSettings["BadgeCacheTime"]);
						var citem = new System.Runtime.Caching.CacheItem(hkey);
						citem.Value = result;
						var policy = new System.Runtime.Caching.CacheItemPolicy();
						policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cachetime);
						policy.Priority = CacheItemPriority.Default;
						cache.Add(citem, policy);
				}
				_lock.ExitWriteLock();
				isWriteLock = false;
			}
			return result;
		} catch(Exception e) { 
			if(throwstmt) {
				HandleException(e);
				return null;
			} else 
				throw; 
		} finally	{
			if (LockTaken) {
				_lock.ExitReadLock();
			} else if(isWriteLock) 
                _lock.ExitWriteLock(); 
		}
	}
	User	_MaterializeUserRef(	CallContext cntx, 	Badge entity	)	
	{

		StackExchangeRepoBase datastore = null;
		BadgeRepoBase objctrepo = null;

		try {
			datastore = this.datastore;
			cntx.CurrentDBContext = datastore;
			RepoLoader.SetupRepoDatabase(cntx, datastore);
			objctrepo = datastore.CreateBadgeRepo();
			objctrepo.RDBContext.OpenRepoConnection(cntx);
			// Loads the User the badge refers to through LoadUpperUserRef. The cache key uses the
			// badge's CacheKey, so the same badge maps to the same cached User.
			return objctrepo.LoadUpperUserRef(cntx, entity);
		} catch (Exception e) {
			HandleException(e);
			return null;
		} finally {
			objctrepo.RDBContext.CloseRepoConnection(cntx);
		}
	}

	/*
	 * Repository lookup by extended key (same as row key)
	 * Returns null if not found
	 */
	public Badge LoadEntityByKey(CallContext cntx, int _Id)
	{
		if(cntx.DirectDataAccess)
			return _LoadEntityByKey(cntx, _Id);
		
		var LockTaken = false;
		var isWriteLock = false;
		var throwstmt = true;
		var ckey = "LoadEntityByKey::"+cntx.CacheKey("Badge")+"_"+_Id;
		var hkey = Md5Key(ckey);

		try
		{
			_lock.EnterReadLock();
			LockTaken = true;
			var result = cache[hkey] as Badge;
			_lock.ExitReadLock();
			LockTaken = false;
			if (result == null)
			{
				_lock.EnterWriteLock();
				isWriteLock = true;
				result = cache[hkey] as Badge;
				if (result == null)
				{
					throwstmt = false;
					result = _LoadEntityByKey(cntx, _Id);
					throwstmt = true;
					var cachetime = 10;
					if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["BadgeCacheTime"]))
						cachetime = Int32.Parse(ConfigurationManager.AppSettings["BadgeCacheTime"]);
					// Only found entities are cached, so a missing Id is looked up in the
					// repository again on each call instead of returning a cached null.
					if (result != null) {
						var citem = new System.Runtime.Caching.CacheItem(hkey);
						citem.Value = result;
						var policy = new System.Runtime.Caching.CacheItemPolicy();
						policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cachetime);
						policy.Priority = CacheItemPriority.Default;
						cache.Add(citem, policy);
					}
				}
				_lock.ExitWriteLock();
				isWriteLock = false;
			}
			return result;
		} catch(Exception e) { 
			if(throwstmt) {
				HandleException(e);
				return null;
			} else 
				throw; 
		} finally	{
			if (LockTaken) {
				_lock.ExitReadLock();
			} else if(isWriteLock) 
                _lock.ExitWriteLock(); 
		}
	}
	private Badge _LoadEntityByKey(CallContext cntx, int _Id)
	{

		StackExchangeRepoBase datastore = null;
		BadgeRepoBase objctrepo = null;

		try {
			datastore = this.datastore;
			cntx.CurrentDBContext = datastore;
			RepoLoader.SetupRepoDatabase(cntx, datastore);
			objctrepo = datastore.CreateBadgeRepo();
			objctrepo.RDBContext.OpenRepoConnection(cntx);
			var result = objctrepo.RepoLookupByKey(cntx, _Id);
			return result;
		} catch (Exception e) {
			HandleException(e);
			return null;
		} finally {
			datastore.CloseRepoConnection(cntx);
		}
	}

	public Badge	LoadEntityGraphRecurs(	CallContext cntx, 	int _Id,	EntitySetType[] excludedSets , 		EntitySetRelation[] futherDrillSets	)
	{
		if(cntx.DirectDataAccess)
			return _LoadEntityGraphRecurs(cntx, _Id, excludedSets, futherDrillSets);
		
		// Example: excludedSets [Vote] with futherDrillSets null gives "::Vote::futher::NONE".
		// excludedSets null with one User drill set that has no RelatedSets gives
		// "::ALL::futher::User>>ALL". The string follows the Id in the key, so each distinct graph
		// request gets its own entry.
		var keystring = "";
		if (excludedSets != null) {
			foreach(var t in excludedSets)
				keystring += "::" + t;
		} else
			keystring += "::ALL";
		keystring += "::futher";
		if (futherDrillSets != null) {
			foreach(var esr in futherDrillSets)
			{
				keystring += "::" + esr.SetType;
				if (esr.RelatedSets != null)
				{
					keystring += ">>";
					foreach(var t in esr.RelatedSets)
						keystring += "::" + t;
				}
				else
					keystring += ">>ALL";
			}
		} else
			keystring += "::NONE";
		
		var LockTaken = false;
		var isWriteLock = false;
		var throwstmt = true;
		var ckey = "LoadEntityGraphRecurs::"+cntx.CacheKey("Badge")+"_"+_Id+keystring;
		var hkey = Md5Key(ckey);

		try
		{
			_lock.EnterReadLock();
			LockTaken = true;
			var result = cache[hkey] as Badge;
			_lock.ExitReadLock();
			LockTaken = false;
			if (result == null)
			{
				_lock.EnterWriteLock();
				isWriteLock = true;
				result = cache[hkey] as Badge;
				if (result == null)
				{
					throwstmt = false;
					result = _LoadEntityGraphRecurs(cntx, _Id, excludedSets, futherDrillSets);
					throwstmt = true;
					var cachetime = 10;
					if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["BadgeCacheTime"]))
						cachetime = Int32.Parse(ConfigurationManager.AppSettings["BadgeCacheTime"]);
					if (result != null) {
						var citem = new System.Runtime.Caching.CacheItem(hkey);
						citem.Value = result;
						var policy = new System.Runtime.Caching.CacheItemPolicy();
						policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cachetime);
						policy.Priority = CacheItemPriority.Default;
						cache.Add(citem, policy);
					}
				}
				_lock.ExitWriteLock();
				isWriteLock = false;
			}
			return result;
		} catch(Exception e) { 
			if(throwstmt) {
				HandleException(e);
				return null;
			} else 
				throw; 
		} finally	{
			if (LockTaken) {
				_lock.ExitReadLock();
			} else if(isWriteLock) 
                _lock.ExitWriteLock(); 
		}
	}
	private Badge _LoadEntityGraphRecurs(CallContext cntx, int _Id,
		EntitySetType[] excludedSets = null, 		EntitySetRelation[] futherDrillSets = null)
	{

		StackExchangeRepoBase datastore = null;
		BadgeRepoBase objctrepo = null;

		try {
			datastore = this.datastore;
			cntx.CurrentDBContext = datastore;
			RepoLoader.SetupRepoDatabase(cntx, datastore);
			objctrepo = datastore.CreateBadgeRepo();
			objctrepo.RDBContext.OpenRepoConnection(cntx);
			var result = objctrepo.RepoLoadEntityGraphRecurs(cntx, _Id,	excludedSets, futherDrillSets);
			return result;
		} catch (Exception e) {
			HandleException(e);
			return null;
		} finally {
			datastore.CloseRepoConnection(cntx);
		}
	}
	/*
	 * Repository lookup by natural key
	 */
	public List<Badge> LoadEntityByNature(CallContext cntx, int _UserId, DateTime _Date, String _Name)
	{
		if(cntx.DirectDataAccess)
			return _LoadEntityByNature(cntx, _UserId, _Date, _Name);
		
		var LockTaken = false;
		var isWriteLock = false;
		var throwstmt = true;
		// The key combines the user ID, the date in its current-culture string form and the name.
		// Results are cached only when the lookup returned a list.
		var ckey = "LoadEntityByKey::"+cntx.CacheKey("Badge")+"_"+_UserId+"_"+_Date+"_"+_Name;
		var hkey = Md5Key(ckey);

		try
		{
			_lock.EnterReadLock();
			LockTaken = true;
			var result = cache[hkey] as List<Badge>;
			_lock.ExitReadLock();
			LockTaken = false;
			if (result == null)
			{
				_lock.EnterWriteLock();
				isWriteLock = true;
				result = cache[hkey] as List<Badge>;
				if (result == null)
				{
					throwstmt = false;
					result = _LoadEntityByNature(cntx, _UserId, _Date, _Name);
					throwstmt = true;
					var cachetime = 10;
					if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["BadgeCacheTime"]))
						cachetime = Int32.Parse(ConfigurationManager.AppSettings["BadgeCacheTime"]);
					if (result != null) {
						var citem = new System.Runtime.Caching.CacheItem(hkey);
						citem.Value = result;
						var policy = new System.Runtime.Caching.CacheItemPolicy();
						policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cachetime);
						policy.Priority = CacheItemPriority.Default;
						cache.Add(citem, policy);
					}
				}
				_lock.ExitWriteLock();
				isWriteLock = false;
			}
			return result;
		} catch(Exception e) { 
			if(throwstmt) {
				HandleException(e);
				return null;
			} else 
				throw; 
		} finally	{
			if (LockTaken) {
				_lock.ExitReadLock();
			} else if(isWriteLock) 
                _lock.ExitWriteLock(); 
		}
	}
	private List<Badge> _LoadEntityByNature(CallContext cntx, int _UserId, DateTime _Date, String _Name)
	{

		StackExchangeRepoBase datastore = null;
		BadgeRepoBase objctrepo = null;

		try {
			datastore = this.datastore;
			cntx.CurrentDBContext = datastore;
			RepoLoader.SetupRepoDatabase(cntx, datastore);
			objctrepo = datastore.CreateBadgeRepo();
			objctrepo.RDBContext.OpenRepoConnection(cntx);
			var results = objctrepo.RepoLookupByNature(cntx, _UserId, _Date, _Name);
			return results;
		} catch (Exception e) {
			HandleException(e);
			return null;
		} finally {
			datastore.CloseRepoConnection(cntx);
		}
	}
	
	public TokenOptions GetNextSorterOps(CallContext cntx, List<QToken> sorters)
	{
		try {
			// The lexic context takes the caller's AcceptLanguages before the options are
			// computed. Neither this method nor GetNextFilterOps uses the cache.
			LexicContext.CurrentAcceptLang = cntx.AcceptLanguages;
			return BadgeRepoBase.NextSorters(sorters);
		} catch (Exception e) {
			HandleException(e);
			return null;
		}
	}
	public TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr)
	{
		try {
			LexicContext.CurrentAcceptLang = cntx.AcceptLanguages;
			// qexpr and tkstr are passed to NextFilters unchanged.
			return BadgeRepoBase.NextFilters(qexpr,tkstr);
		} catch (Exception e) {
			HandleException(e);
			return null;
		}
	}
	}
}
