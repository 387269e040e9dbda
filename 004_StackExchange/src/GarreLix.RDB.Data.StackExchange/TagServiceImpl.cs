/*
 * Serves Tag data from a repository through a cache-aside layer, and writes Tag changes either
 * directly or through a per-caller background queue. Each cached read builds a key from the call
 * context and its arguments, hashes it, and probes a static MemoryCache under a shared
 * ReaderWriterLockSlim. On a miss it switches to the write lock, checks again, and calls the
 * matching underscore method, which opens a repository connection, queries and closes it; the
 * result is then kept for a configurable number of seconds. Callers flagged DirectDataAccess skip
 * the cache and the lock. Queued writes are held per CallerID in an UpdateManager, whose
 * background task flushes them through AddOrUpdateEntities every few seconds and unregisters
 * itself once its queue stays empty.
 */
namespace GarreLix.RDB.Data.StackExchange
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Text;
  using System.ServiceModel;
  using System.Threading;
  using System.Threading.Tasks;


  using System.Configuration;
  using System.Security.Cryptography;
  using System.Runtime.Caching;

  /// <summary>
  /// Derives from MarshalByRefObject so instances can be reached by reference across application
  /// domain boundaries. Derived classes supply HandleException, which the data methods here call on
  /// failure before returning a default value.
  /// </summary>
  public abstract class TagServiceImpl : MarshalByRefObject
  {
    protected TagServiceImpl()
      : base()
    { }

		/// <summary>
		/// After this returns, the calling method returns null, 0 or -1 instead of rethrowing, so
		/// whether an error reaches the client is decided by the override.
		/// </summary>
		internal abstract void HandleException(Exception e);

		/// <summary>
		/// Static, so one lock is shared by every instance; it guards both the MemoryCache fill
		/// path and UpdateManagerTable. It is created without recursion support, so code holding
		/// its write lock must not try to take it again; the underscore methods run while the write
		/// lock is held and do not take it themselves.
		/// </summary>
		internal static ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();
		/// <summary>
		/// Null until DisableAddOrUpdateOp is first read; after that it holds this instance's
		/// setting for the rest of its lifetime.
		/// </summary>
		private Nullable<bool> _disableAddOrUpdateOp = null;

		public StackExchangeRepoBase InstanceRepoFamily { get; set; }
		/// <summary>
		/// Resolves the repository family to use: the per-instance InstanceRepoFamily when one has
		/// been assigned, otherwise the shared StackExchangeServiceImpl.RepoFamily.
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
					return InstanceRepoFamily;
			}
		}

		/// <summary>
		/// Turns a key string of any length into a fixed 64-character lowercase hex string. The
		/// UTF-8 bytes are hashed with SHA-256 and each of the 32 hash bytes is written as two hex
		/// digits, so a byte 0x0A becomes "0a". Equal inputs always give equal keys, which is what
		/// lets separate calls hit the same cache entry.
		/// </summary>
		private static string Md5Key(string s)
		{
			SHA256 sha256 = SHA256.Create();
			byte[] bytesToHash = Encoding.UTF8.GetBytes(s);
			byte[] hashBytes = sha256.ComputeHash(bytesToHash);
			string cs = "";
			foreach (byte ts in hashBytes)
				cs += ts.ToString("x2");
			return cs;
		}

    /// <summary>
    /// Returns the set descriptor for an optional filter, building it with _GetSetInfo on a miss.
    /// The key combines the caller's cntx.CacheKey("Tag") with the filter text, so callers whose
    /// context keys differ never share an entry.
    /// </summary>
    public TagSet GetSetInfo(CallContext cntx, string filter)
    {
      // DirectDataAccess bypasses both the cache and the lock, so these callers always get a fresh
      // query and never fill the cache.
      if (cntx.DirectDataAccess)
      {
        return _GetSetInfo(cntx, filter);
      }

      // The two flags record which lock, if any, is currently held, so the finally block releases
      // exactly that one. Each flag is cleared right after its matching Exit, so a lock is never
      // released twice.
      bool lockAcquired = false;
      bool writeLockAcquired = false;
      // handleExceptions is false only while the underscore method runs. That method already
      // reports its own errors through HandleException, so anything escaping it is rethrown here
      // rather than reported a second time.
      bool handleExceptions = true;

      string cacheKey = Md5Key("GetSetInfo::" + cntx.CacheKey("Tag") + "_" + filter);

      try
      {
        // A read lock is enough for the first probe; concurrent readers that hit the cache do not
        // block each other.
        _lock.EnterReadLock();
        lockAcquired = true;

        TagSet entity = cache[cacheKey] as TagSet;

        // The read lock is released before EnterWriteLock because, without recursion support,
        // asking for the write lock while holding a read lock throws.
        _lock.ExitReadLock(); lockAcquired = false;

        if (entity == null)
        {
          _lock.EnterWriteLock();
          writeLockAcquired = true;

          // Checked again under the write lock because another thread may have filled the entry
          // between the read-lock release and this point. Without the recheck, the repository
          // would be queried twice for the same key.
          entity = cache[cacheKey] as TagSet;
          if (entity == null)
          {
            handleExceptions = false;
            entity = _GetSetInfo(cntx, filter);
            handleExceptions = true;

            // The lifetime defaults to 10 seconds, and a TagCacheTime app setting overrides it. A
            // non-numeric value makes int.Parse throw while handleExceptions is true, so the call
            // ends in HandleException and returns null.
            int ctime = 10;
            if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["TagCacheTime"]))
            {
              ctime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["TagCacheTime"]);
            }
            CacheItem cachedItem = new CacheItem(cacheKey);
            cachedItem.Value = entity;
            CacheItemPolicy policy = new CacheItemPolicy();
            // This is absolute expiration: with TagCacheTime set to 30, an entry expires 30
            // seconds after it was added, however often it is read in between.
            policy.AbsoluteExpiration = DateTime.Now.AddSeconds(ctime);
            policy.Priority = CacheItemPriority.Default;
            cache.Add(cachedItem, policy);
          }
          _lock.ExitWriteLock(); writeLockAcquired = false;
        }

        return entity;
      }
      catch (Exception exc)
      {
        // A handled failure returns null to the caller, and nothing is cached for that key.
        if (handleExceptions)
        {
          HandleException(exc);
          return null;
        }
        else
          throw;
      }
      finally
      {
        // This only does work when an exception left a lock held; the normal paths have already
        // cleared both flags.
        if (lockAcquired)   _lock.ExitReadLock();
        else if (writeLockAcquired)  _lock.ExitWriteLock();
      }
    }// GetSetInfo

    /// <summary>
    /// Builds the set descriptor directly from the repository. The first option from
    /// TagRepoBase.GetSortOptions serves as the main query, and an optional filter is parsed into
    /// it. The matching entity count is then read, and every sort option is copied into set.Sorters
    /// as a QToken.
    /// </summary>
    private TagSet _GetSetInfo(CallContext cntx, string filter)
    {
			StackExchangeRepoBase dataStore = null;
			TagRepoBase repoType = null;

      try
      {
				dataStore = this.datastore;
				// Assigned before RepoLoader.SetupRepoDatabase and the repository calls that
				// follow, each of which receives cntx.
				cntx.CurrentDBContext = dataStore;

        RepoLoader.SetupRepoDatabase(cntx, dataStore);
        repoType = dataStore.CreateTagRepo();

        dataStore.OpenRepoConnection(cntx);

        TagSet set = new TagSet();
        set.Sorters = new List<QToken>();

        List<SortToken> sorters = TagRepoBase.GetSortOptions(false);

        // With no sort options, main stays null: the filter is ignored, EntityCount keeps its
        // default, and the returned set has an empty Sorters list.
        SortToken main = sorters.Count > 0 ? sorters[0] : null;

        if (main != null)
        {
          if (filter != null)
          {
            IExpressionNode node = new TagFilter();
            // ParseBlock must return the very node it was given. Any other result means the filter
            // text did not parse into a whole TagFilter, so the method throws; the catch below
            // turns that into a null result.
            var expr = main.Provider.ParseBlock(node, filter);
            if (expr != node)
              throw new Exception("filter expression error");

            (main.Provider as TagRepoBase.QueryProvider).InitQuery(node);
            // SetFilter is recorded only after the parsed filter is installed in the main query
            // provider, so the count below applies the filter.
            set.SetFilter = filter;
          }

					// The count comes from the main token, so with a filter it counts only the
					// matching tags.
					set.EntityCount = repoType.RepoQueryItemCount(cntx, main);
        }

        // The order follows GetSortOptions, so element 0 of set.Sorters is the sort used as main
        // above.
        foreach (SortToken t in sorters)
        {
          QToken qtk = new QToken();
          qtk.TkName = t.Name;
          qtk.DisplayAs = t.DisplayLabel;
          qtk.IsEntityAccess = t.IsEntityAccess;

          set.Sorters.Add(qtk);
        }

        return set;

      }
      catch (Exception e)
      {
				HandleException(e);
        return null;
      }
      finally
      {
				// The connection is closed on both the success and failure paths.
				dataStore.CloseRepoConnection(cntx);
      }

    }// GetSetInfo

    /// <summary>
    /// Maps each CallerID to its UpdateManager, so repeated enqueues from one caller go into a
    /// single queue. It is static and shared across instances, and every read and write of it
    /// happens under the write lock of _lock.
    /// </summary>
    private static Dictionary<string, UpdateManager> UpdateManagerTable = new Dictionary<string, UpdateManager>();

		#region Cache
		/// <summary>
		/// One MemoryCache serves all instances and all cached methods. The method-name prefix
		/// hashed into each key keeps the methods' entries apart.
		/// </summary>
		static internal MemoryCache cache = new MemoryCache("cccache-Tag");
		#endregion Cache

		/// <summary>
		/// Called by an UpdateManager's background task when it finds its queue empty. Returns true
		/// when no manager is registered for the id afterwards, either because it was removed now
		/// or because none was registered. Returns false, leaving the entry, if updates were
		/// enqueued in the meantime; the task then keeps running.
		/// </summary>
		internal bool RemoveUpdateManager(string ManagerId)
		{
			bool removed = true;

			_lock.EnterWriteLock();
			UpdateManager bgMgr = null;
			if (UpdateManagerTable.TryGetValue(ManagerId, out bgMgr))
			{
				// The emptiness check and the removal happen together under the write lock.
				// EnqueueNewOrUpdateEntities holds the same lock while it looks up and feeds the
				// manager, so an enqueue cannot slip in between them.
				removed = bgMgr.IsQueueEmpty;

				if (removed)
				{
					UpdateManagerTable.Remove(ManagerId);
				}
			}
			_lock.ExitWriteLock();
			return removed;
		}

    /// <summary>
    /// Queues entities for a background write instead of writing now. The first call for a CallerID
    /// creates and registers a manager, which keeps that first call's context for every later
    /// flush.
    /// </summary>
    public void EnqueueNewOrUpdateEntities(CallContext cntx, TagSet set, Tag[] entities)
    {

      // Read from configuration on every call here; only the exact text "true" disables the
      // operation.
      if(!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["DisableAddOrUpdateOp"]) && System.Configuration.ConfigurationManager.AppSettings["DisableAddOrUpdateOp"] == "true")
      {
        throw new Exception("Add or update is disabled for the service!");
      }

      // Held for the whole method, including EnqueueUpdates, which waits until the background task
      // signals. During that wait, other threads that need _lock, including cache lookups, are
      // blocked.
      _lock.EnterWriteLock();
      try {
      UpdateManager bgMgr = null;

      if (!UpdateManagerTable.TryGetValue(cntx.CallerID, out bgMgr))
      {
        bgMgr = new UpdateManager(this);
        // CContext is set only when the manager is created. Later calls from the same caller reuse
        // the stored context, so their own cntx is not used for the write.
        bgMgr.CContext = cntx;
        UpdateManagerTable.Add(cntx.CallerID, bgMgr);
      }

      bgMgr.EnqueueUpdates(entities);
      } finally { _lock.ExitWriteLock(); }
    }// EnqueueUpdates

    /// <summary>
    /// Applies the same rule as the check in EnqueueNewOrUpdateEntities, but reads the setting once
    /// per instance and remembers it. A configuration change after the first read therefore does
    /// not affect this instance.
    /// </summary>
    private bool DisableAddOrUpdateOp
    {
      get
      {
        if (!_disableAddOrUpdateOp.HasValue)
        {
          _disableAddOrUpdateOp = !string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["DisableAddOrUpdateOp"]) && System.Configuration.ConfigurationManager.AppSettings["DisableAddOrUpdateOp"] == "true";
        }
        return _disableAddOrUpdateOp.Value;
      }
    }

    /// <summary>
    /// Holds one caller's pending Tag changes and the background task that writes them. The
    /// enqueuer and the task coordinate through SyncRoot, which guards the queue, and evt, which
    /// tells the enqueuer that a task has taken up the work.
    /// </summary>
    internal class UpdateManager
    {
			/// <summary>
			/// Guards updates; the enqueuing thread and the background task touch the queue only
			/// while inside Monitor on this object.
			/// </summary>
			private object SyncRoot = new object();
			
			private TagServiceImpl svc;

			public CallContext CContext { get; set; }

			private List<Tag> _updates;
			/// <summary>
			/// Created on first access, so code using the queue never sees a null list.
			/// </summary>
			private List<Tag> updates
			{
				get
				{
					if (_updates == null)
					{
						_updates = new List<Tag>();
					}
					return _updates;
				}
			}

			/// <summary>
			/// Set by the task when it starts and cleared when it exits; TryActivateUpdateThread
			/// reads it to decide whether to start a new task.
			/// </summary>
			private bool IsUpdateThreadRunning;

			public UpdateManager(TagServiceImpl svc)
			{
				this.svc = svc;
			}

			/// <summary>
			/// Reads the count under SyncRoot, so the answer is consistent with a concurrent
			/// enqueue or flush.
			/// </summary>
			public bool IsQueueEmpty
			{
				get
				{
					bool lockAcquired = false;
					bool result;
					try
					{
						// Monitor.Enter with the ref flag sets lockAcquired only once the lock is
						// actually taken, so the finally block exits only in that case.
						Monitor.Enter(SyncRoot, ref lockAcquired);
						result = (this.updates.Count == 0);
					}
					finally
					{
						if (lockAcquired) 	Monitor.Exit(SyncRoot);
					}
					return result;
				}
			}

			private System.Threading.Tasks.Task _updateTask = null;
			/// <summary>
			/// Starts unset. EnqueueUpdates resets it and then waits on it; it is set either by a
			/// newly started task or directly when a task is already running.
			/// </summary>
			private ManualResetEventSlim evt = new ManualResetEventSlim(false);

 			/// <summary>
 			/// Merges the incoming entities into the queue and returns only after the background
 			/// task has been started or signalled. Null or empty input returns at once without
 			/// touching the queue or the task.
 			/// </summary>
 			public void EnqueueUpdates(Tag[] entities)
      {
        bool lockAcquired = false;

        try
        {
          Monitor.Enter(SyncRoot, ref lockAcquired);

          if (entities == null || entities.Length == 0)
            return;

          evt.Reset();

          List<Tag> bgEntities = new List<Tag>(entities);
          // Each queued entry is compared with the remaining incoming entities. On the first match
          // the two go to Tag.MergeChanges, then the incoming entity takes the queued slot and
          // leaves the incoming list. Example: queue [A1] and incoming [A2, B], with A1 and A2 the
          // same entity, give queue [A2] and leftover [B]; appending below yields [A2, B].
          for (int i = 0; i < updates.Count; i++)
          {
            // ecnt is read once per inner loop. This holds because the loop breaks right after its
            // only RemoveAt.
            for (int j = 0, ecnt = bgEntities.Count; j < ecnt; j++)
            {
              if (updates[i].IsEntityTheSame(bgEntities[j]))
              {
                Tag.MergeChanges(updates[i], bgEntities[j]);

                updates[i] = bgEntities[j];
                bgEntities.RemoveAt(j);
                break;
              }
            }
          }

          // Entities with no queued counterpart are appended in the order they were given.
          foreach (Tag update in bgEntities)
          {
            updates.Add(update);
          }

          TryActivateUpdateThread();

          // Waits while still holding SyncRoot. This does not stall the task: a new task sets evt
          // before it first takes SyncRoot, and for a running task evt has already been set.
          evt.Wait();

        }
        finally
        {
          if (lockAcquired)
          {
            Monitor.Exit(SyncRoot);
          }
        }
      }

      /// <summary>
      /// A new task is started when no task is marked as running, or when the current task exists
      /// but is not in the Running state (for example, still waiting to start or already finished).
      /// Otherwise the running task picks up the queue on its next pass, so only evt is set.
      /// </summary>
      private void TryActivateUpdateThread()
      {
        if (!IsUpdateThreadRunning || (_updateTask != null && _updateTask.Status != TaskStatus.Running))
        {
          _updateTask = new Task(UpdateThread);
          _updateTask.Start();
        }
        else
        {
          evt.Set();
        }        
      }

			/// <summary>
			/// Background loop: wait 5 seconds, write everything queued through
			/// AddOrUpdateEntities, wait another 5 seconds, and, if nothing new arrived, ask the
			/// service to unregister this manager. It repeats until that removal succeeds, so a
			/// steady stream of enqueues keeps a single task alive.
			/// </summary>
			private void UpdateThread()
			{
				IsUpdateThreadRunning = true;
				// Signalled first, which releases the enqueuer blocked in EnqueueUpdates before
				// this task ever takes SyncRoot.
				evt.Set();
				bool removeMgr;
				bool lockAcquired;
				do
				{
					// The delay lets further enqueues from the same caller merge into this batch
					// before it is written.
					Thread.Sleep(5000);

					lockAcquired = false;

					try
					{
						Monitor.Enter(SyncRoot, ref lockAcquired);
					
						try
						{
							// The whole queue goes in one call, with a fresh TagSet and the
							// manager's stored context. The queue is emptied whether the call
							// succeeds or throws, so a failed batch is not attempted again.
							svc.AddOrUpdateEntities(this.CContext, new TagSet(), updates.ToArray());
						}
						catch
						{
							updates.Clear();
						}
						finally
						{
							updates.Clear();
						}

					}
					finally
					{
						if (lockAcquired)
						{
							Monitor.Exit(SyncRoot);
						}
					}

					// The second delay gives the caller a window to enqueue more before the
					// manager decides whether to unregister.
					Thread.Sleep(5000);

					lockAcquired = false;
					try
					{
						Monitor.Enter(SyncRoot, ref lockAcquired);
						// Checked under SyncRoot here, and checked again by RemoveUpdateManager
						// under _lock before anything is removed.
						removeMgr = updates.Count == 0;
					}
					finally
					{
						if (lockAcquired)
						{
							Monitor.Exit(SyncRoot);
						}
					}

					if (removeMgr)
					{
						// A false result means new updates arrived, so the loop runs another flush
						// cycle.
						removeMgr = svc.RemoveUpdateManager(CContext.CallerID);
					}

				} while (!removeMgr);

				// Cleared only after unregistering, so a later enqueue from the same caller
				// creates a new manager and a new task.
				IsUpdateThreadRunning = false;

			}
		}

    /// <summary>
    /// Writes the entities synchronously, one RepoAddOrUpdate per entity, and sorts the results
    /// into changed and conflicted. When cntx.UpdateTransaction is set, all writes share one
    /// transaction that is committed at the end or rolled back on any exception. The background
    /// UpdateManager also writes through this method.
    /// </summary>
    public ChangeOpResults<TagUpdateResult> AddOrUpdateEntities(CallContext cntx, TagSet set, Tag[] entities)
    {
      // Uses the per-instance cached flag. When the operation is disabled, the exception is thrown
      // before the try block, so it reaches the caller without passing through HandleException.
      if (DisableAddOrUpdateOp)
      {
        throw new Exception("Add or update is disabled for the service!");
      }

			StackExchangeRepoBase dataStore = null;
			TagRepoBase repoType = null;

      try
      {
				dataStore = this.datastore;
				cntx.CurrentDBContext = dataStore;

        RepoLoader.SetupRepoDatabase(cntx, dataStore);
        repoType = dataStore.CreateTagRepo();

        repoType.RDBContext.OpenRepoConnection(cntx);

        if (cntx.UpdateTransaction)
        {
          repoType.RDBContext.BeginRepoTransaction(cntx);
        }

        List<TagUpdateResult> changed = new List<TagUpdateResult>();
        List<TagUpdateResult> conflicted = new List<TagUpdateResult>();

        foreach (Tag e in entities)
        {
					// A result carrying a ConflictItem counts as a conflict. For example, three
					// entities where only the second conflicts give ChangedEntities of length 2
					// and ConflictEntities of length 1.
					TagUpdateResult r = repoType.RepoAddOrUpdate(cntx, e);

          if (r.ConflictItem != null)
            conflicted.Add(r);
          else
            changed.Add(r);
        }

        if (cntx.UpdateTransaction)
        {
          repoType.RDBContext.CommitRepoAction(cntx);
        }

        // OpMsgs carries whatever messages were collected on cntx.OpResults during the writes.
        ChangeOpResults<TagUpdateResult> res = new ChangeOpResults<TagUpdateResult> { OpMsgs = cntx.OpResults, ChangedEntities = changed.ToArray(), ConflictEntities = conflicted.ToArray() };

        return res;
      }
      catch (Exception e)
      {
        // The rollback runs before HandleException, so the transaction is ended even if the
        // override rethrows.
        if (cntx.UpdateTransaction)
        {
          repoType.RDBContext.RollbackRepoAction(cntx);
        }

				this.HandleException(e);

        return null;
      }
      finally
      {
				dataStore.CloseRepoConnection(cntx);
      }
    }// AddOrUpdateEntities

    /// <summary>
    /// Cached lookup of the page block that continues after prevlast. The key combines the context,
    /// the set's key, the query expression's key (empty when there is none) and prevlast's key,
    /// using the literal "null" for the first page, so each position in the paging sequence gets
    /// its own entry.
    /// </summary>
    public TagPageBlock NextPageBlock(CallContext cntx, TagSet set, QueryExpresion qexpr, Tag prevlast)
    {
      if (cntx.DirectDataAccess)
      {
        return _NextPageBlock(cntx, set, qexpr, prevlast);
      }

      bool lockAcquired = false;
      bool writeLockAcquired = false;
      bool handleExceptions = true;

			string cacheKey = Md5Key("NextPageBlock::" + cntx.CacheKey("Tag") + "_" + set.CacheKey + "_" + (qexpr == null ? "" : qexpr.CacheKey) + "_" + ((prevlast == null) ? "null" : prevlast.CacheKey));

      try
      {
        _lock.EnterReadLock();
        lockAcquired = true;

        TagPageBlock entity = cache[cacheKey] as TagPageBlock;

        _lock.ExitReadLock(); lockAcquired = false;

        if (entity == null)
        {
          _lock.EnterWriteLock();
          writeLockAcquired = true;

          entity = cache[cacheKey] as TagPageBlock;
          if (entity == null)
          {
            handleExceptions = false;
            entity = _NextPageBlock(cntx, set, qexpr, prevlast);
            handleExceptions = true;

            int ctime = 10;
            if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["TagCacheTime"]))
            {
              ctime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["TagCacheTime"]);
            }
            CacheItem cachedItem = new CacheItem(cacheKey);
            cachedItem.Value = entity;
            CacheItemPolicy policy = new CacheItemPolicy();
            policy.AbsoluteExpiration = DateTime.Now.AddSeconds(ctime);
            policy.Priority = CacheItemPriority.Default;
            cache.Add(cachedItem, policy);
          }
          _lock.ExitWriteLock(); writeLockAcquired = false;
        }

        return entity;
      }
      catch (Exception exc)
      {
        if (handleExceptions)
        {
          HandleException(exc);
          return null;
        }
        else
          throw;
      }
      finally
      {
        if (lockAcquired)   _lock.ExitReadLock();
        else if (writeLockAcquired)  _lock.ExitWriteLock();
      }
					      
    }// NextPageBlock
    
    /// <summary>
    /// Turns the query expression and set into the main sort token with GetRepoQuery. It then asks
    /// the repository for page blocks after prevlast, using set.PageSize_ and set.PageBlockSize.
    /// </summary>
    private TagPageBlock _NextPageBlock(CallContext cntx, TagSet set, QueryExpresion qexpr, Tag prevlast)
    {
			StackExchangeRepoBase dataStore = null;
			TagRepoBase repoType = null;

      try
      {
				dataStore = this.datastore;
				cntx.CurrentDBContext = dataStore;

        RepoLoader.SetupRepoDatabase(cntx, dataStore);
        repoType = dataStore.CreateTagRepo();

				repoType.RDBContext.OpenRepoConnection(cntx);

        SortToken main = repoType.GetRepoQuery(qexpr, set);

        return repoType.RepoGetPageBlocks(cntx, set.PageSize_, main, prevlast, set.PageBlockSize);
      }
      catch (Exception e)
      {
				this.HandleException(e);
        return null;
      }
      finally
      {
				// Closed through repoType.RDBContext, the same context the connection was opened
				// on.
				repoType.RDBContext.CloseRepoConnection(cntx);
      }

    }// NextPageBlock

    /// <summary>
    /// Caches the same way as NextPageBlock under its own key prefix, but returns the items of one
    /// page after prevlast instead of block information.
    /// </summary>
    public IEnumerable<Tag> GetPageItems(CallContext cntx, TagSet set, QueryExpresion qexpr, Tag prevlast)
    {
      if (cntx.DirectDataAccess)
      {
        return _GetPageItems(cntx, set, qexpr, prevlast);
      }

      bool lockAcquired = false;
      bool writeLockAcquired = false;
      bool handleExceptions = true;

			string cacheKey = Md5Key("GetPageItems::" + cntx.CacheKey("Tag") + "_" + set.CacheKey + "_" + (qexpr == null ? "" : qexpr.CacheKey) + "_" + ((prevlast == null) ? "null" : prevlast.CacheKey));

      try
      {
        _lock.EnterReadLock();
        lockAcquired = true;

        // The as cast yields null both for a missing entry and for a value that is not an
        // IEnumerable<Tag>; either case is treated as a miss.
        IEnumerable<Tag> entity = cache[cacheKey] as IEnumerable<Tag>;

        _lock.ExitReadLock(); lockAcquired = false;

        if (entity == null)
        {
          _lock.EnterWriteLock();
          writeLockAcquired = true;

          entity = cache[cacheKey] as IEnumerable<Tag>;
          if (entity == null)
          {
            handleExceptions = false;
            entity = _GetPageItems(cntx, set, qexpr, prevlast);
            handleExceptions = true;

            int ctime = 10;
            if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["TagCacheTime"]))
            {
              ctime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["TagCacheTime"]);
            }
            CacheItem cachedItem = new CacheItem(cacheKey);
            cachedItem.Value = entity;
            CacheItemPolicy policy = new CacheItemPolicy();
            policy.AbsoluteExpiration = DateTime.Now.AddSeconds(ctime);
            policy.Priority = CacheItemPriority.Default;
            cache.Add(cachedItem, policy);
          }
          _lock.ExitWriteLock(); writeLockAcquired = false;
        }

        return entity;
      }
      catch (Exception exc)
      {
        if (handleExceptions)
        {
          HandleException(exc);
          return null;
        }
        else
          throw;
      }
      finally
      {
        if (lockAcquired)   _lock.ExitReadLock();
        else if (writeLockAcquired)  _lock.ExitWriteLock();
      }
					      
    }// GetPageItems
    
    /// <summary>
    /// Builds the main token from qexpr and set, then asks the repository for the page of
    /// set.PageSize_ items that follows prevlast.
    /// </summary>
    private IEnumerable<Tag> _GetPageItems(CallContext cntx, TagSet set, QueryExpresion qexpr, Tag prevlast)
    {
			StackExchangeRepoBase dataStore = null;
			TagRepoBase repoType = null;

			try
      {
				dataStore = this.datastore;
				cntx.CurrentDBContext = dataStore;

        RepoLoader.SetupRepoDatabase(cntx, dataStore);
        repoType = dataStore.CreateTagRepo();

        repoType.RDBContext.OpenRepoConnection(cntx);
        SortToken main = repoType.GetRepoQuery(qexpr, set);

        return repoType.RepoGetPageItems(cntx, set.PageSize_, main, prevlast);
      }
      catch (Exception e)
      {
				this.HandleException(e);

        return null;
      }
      finally
      {
        repoType.RDBContext.CloseRepoConnection(cntx);
      }

    }// GetPageItems

		/// <summary>
		/// Cached count of the tags matching the set and query expression. The count is stored
		/// boxed, so the probe uses object with a null check, and the result is unboxed by the cast
		/// to long.
		/// </summary>
		public long QueryEntityCount(CallContext cntx, TagSet set, QueryExpresion qexpr)
		{
			if (cntx.DirectDataAccess)
			{
				return _QueryEntityCount(cntx, set, qexpr);
			}

			bool lockAcquired = false;
			bool writeLockAcquired = false;
			bool handleExceptions = true;

			string cacheKey = Md5Key("QueryEntityCount::" + cntx.CacheKey("Tag") + "_" + set.CacheKey + "_" + (qexpr == null ? "" : qexpr.CacheKey));

			try
			{
				_lock.EnterReadLock();
				lockAcquired = true;

				object entity = cache[cacheKey];

				_lock.ExitReadLock(); lockAcquired = false;

				if (entity == null)
				{
					_lock.EnterWriteLock();
					writeLockAcquired = true;

					entity = cache[cacheKey];
					if (entity == null)
					{
						handleExceptions = false;
						entity = _QueryEntityCount(cntx, set, qexpr);
						handleExceptions = true;

						int ctime = 10;
						if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["TagCacheTime"]))
						{
							ctime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["TagCacheTime"]);
						}
						CacheItem cachedItem = new CacheItem(cacheKey);
						cachedItem.Value = entity;
						CacheItemPolicy policy = new CacheItemPolicy();
						policy.AbsoluteExpiration = DateTime.Now.AddSeconds(ctime);
						policy.Priority = CacheItemPriority.Default;
						cache.Add(cachedItem, policy);
					}
					_lock.ExitWriteLock(); writeLockAcquired = false;
				}

				return (long)entity;
			}
			catch (Exception exc)
			{
				if (handleExceptions)
				{
					HandleException(exc);
					// A failure handled here returns 0.
					return 0;
				}
				else
					throw;
			}
			finally
			{
				if (lockAcquired) _lock.ExitReadLock();
				else if (writeLockAcquired) _lock.ExitWriteLock();
			}

		}// QueryEntityCount

		private long _QueryEntityCount(CallContext cntx, TagSet set, QueryExpresion qexpr)
		{
			StackExchangeRepoBase dataStore = null;
			TagRepoBase repoType = null;

			try
			{
				dataStore = this.datastore;
				cntx.CurrentDBContext = dataStore;

				RepoLoader.SetupRepoDatabase(cntx, dataStore);
				repoType = dataStore.CreateTagRepo();

				repoType.RDBContext.OpenRepoConnection(cntx);
				SortToken main = repoType.GetRepoQuery(qexpr, set);
				return repoType.RepoQueryItemCount(cntx, main);
			}
			catch (Exception e)
			{
				this.HandleException(e);
				// A failure inside this method is handled here and returns -1. The caller treats
				// that as a count and caches it for the normal lifetime.
				return -1;
			}
			finally
			{
				repoType.RDBContext.CloseRepoConnection(cntx);
			}
		}// QueryEntityCount

		/// <summary>
		/// Cached query that returns every tag matching the set and query expression, with no
		/// record limit.
		/// </summary>
		public IEnumerable<Tag> QueryDatabase(CallContext cntx, TagSet set, QueryExpresion qexpr)
    {
      if (cntx.DirectDataAccess)
      {
        return _QueryDatabase(cntx, set, qexpr);
      }

      bool lockAcquired = false;
      bool writeLockAcquired = false;
      bool handleExceptions = true;

			string cacheKey = Md5Key("QueryDatabase::" + cntx.CacheKey("Tag") + "_" + set.CacheKey + "_" + (qexpr == null ? "" : qexpr.CacheKey));

      try
      {
        _lock.EnterReadLock();
        lockAcquired = true;

        IEnumerable<Tag> entity = cache[cacheKey] as IEnumerable<Tag>;

        _lock.ExitReadLock(); lockAcquired = false;

        if (entity == null)
        {
          _lock.EnterWriteLock();
          writeLockAcquired = true;

          entity = cache[cacheKey] as IEnumerable<Tag>;
          if (entity == null)
          {
            handleExceptions = false;
            entity = _QueryDatabase(cntx, set, qexpr);
            handleExceptions = true;

            int ctime = 10;
            if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["TagCacheTime"]))
            {
              ctime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["TagCacheTime"]);
            }
            CacheItem cachedItem = new CacheItem(cacheKey);
            cachedItem.Value = entity;
            CacheItemPolicy policy = new CacheItemPolicy();
            policy.AbsoluteExpiration = DateTime.Now.AddSeconds(ctime);
            policy.Priority = CacheItemPriority.Default;
            cache.Add(cachedItem, policy);
          }
          _lock.ExitWriteLock(); writeLockAcquired = false;
        }

        return entity;
      }
      catch (Exception exc)
      {
        if (handleExceptions)
        {
          HandleException(exc);
          return null;
        }
        else
          throw;
      }
      finally
      {
        if (lockAcquired)   _lock.ExitReadLock();
        else if (writeLockAcquired)  _lock.ExitWriteLock();
      }
					      
    }// QueryDatabase
    
    private IEnumerable<Tag> _QueryDatabase(CallContext cntx, TagSet set, QueryExpresion qexpr)
    {
			StackExchangeRepoBase dataStore = null;
			TagRepoBase repoType = null;

			try
      {
				dataStore = this.datastore;
				cntx.CurrentDBContext = dataStore;

        RepoLoader.SetupRepoDatabase(cntx, dataStore);
        repoType = dataStore.CreateTagRepo();

        repoType.RDBContext.OpenRepoConnection(cntx);
        SortToken main = repoType.GetRepoQuery(qexpr, set);

        // Passes null as the limit argument of RepoQueryAll; _QueryDatabaseLimited passes
        // maxRecords in the same position.
        return repoType.RepoQueryAll(cntx, main, null);
      }
      catch (Exception e)
      {
				this.HandleException(e);

        return null;
      }
      finally
      {
        repoType.RDBContext.CloseRepoConnection(cntx);
      }

    }// QueryDatabase
    
    
    /// <summary>
    /// The key ends with "_max:" and maxRecords, so the same query with different limits is cached
    /// separately; limits 10 and 50 give two entries.
    /// </summary>
    public IEnumerable<Tag> QueryDatabaseLimited(CallContext cntx, TagSet set, QueryExpresion qexpr, int maxRecords)
    {
      if (cntx.DirectDataAccess)
      {
        return _QueryDatabaseLimited(cntx, set, qexpr, maxRecords);
      }

      bool lockAcquired = false;
      bool writeLockAcquired = false;
      bool handleExceptions = true;

      string cacheKey =  Md5Key("QueryDatabaseLimited::" + cntx.CacheKey("Tag") + "_" + set.CacheKey + "_" + (qexpr == null ? "" : qexpr.CacheKey) + "_max:" + maxRecords);

      try
      {
        _lock.EnterReadLock();
        lockAcquired = true;

        IEnumerable<Tag> entity = cache[cacheKey] as IEnumerable<Tag>;

        _lock.ExitReadLock(); lockAcquired = false;

        if (entity == null)
        {
          _lock.EnterWriteLock();
          writeLockAcquired = true;

          entity = cache[cacheKey] as IEnumerable<Tag>;
          if (entity == null)
          {
            handleExceptions = false;
            entity = _QueryDatabaseLimited(cntx, set, qexpr, maxRecords);
            handleExceptions = true;

            int ctime = 10;
            if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["TagCacheTime"]))
            {
              ctime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["TagCacheTime"]);
            }
            CacheItem cachedItem = new CacheItem(cacheKey);
            cachedItem.Value = entity;
            CacheItemPolicy policy = new CacheItemPolicy();
            policy.AbsoluteExpiration = DateTime.Now.AddSeconds(ctime);
            policy.Priority = CacheItemPriority.Default;
            cache.Add(cachedItem, policy);
          }
          _lock.ExitWriteLock(); writeLockAcquired = false;
        }

        return entity;
      }
      catch (Exception exc)
      {
        if (handleExceptions)
        {
          HandleException(exc);
          return null;
        }
        else
          throw;
      }
      finally
      {
        if (lockAcquired)   _lock.ExitReadLock();
        else if (writeLockAcquired)  _lock.ExitWriteLock();
      }
					      
    }// QueryDatabaseLimited
    
    private IEnumerable<Tag> _QueryDatabaseLimited(CallContext cntx, TagSet set, QueryExpresion qexpr, int maxRecords)
    {
			StackExchangeRepoBase dataStore = null;
			TagRepoBase repoType = null;

			try
      {
				dataStore = this.datastore;
				cntx.CurrentDBContext = dataStore;

        RepoLoader.SetupRepoDatabase(cntx, dataStore);
        repoType = dataStore.CreateTagRepo();

        repoType.RDBContext.OpenRepoConnection(cntx);
        SortToken main = repoType.GetRepoQuery(qexpr, set);

        return repoType.RepoQueryAll(cntx, main, maxRecords);
      }
      catch (Exception e)
      {
				this.HandleException(e);

        return null;
      }
      finally
      {
        repoType.RDBContext.CloseRepoConnection(cntx);
      }

    }// QueryDatabaseLimited
            
/// <summary>
/// Builds a PostTagSet descriptor for the post tags of one tag without running a query: no
/// connection is opened and nothing is cached. The filter targets the tag's id, so a tag with Id 7
/// gives SetFilter "TagId == 7".
/// </summary>
public PostTagSet MaterializePostTags(CallContext cntx, Tag entity)
{
StackExchangeRepoBase dataStore = null;
TagRepoBase repoType = null;
try
{
dataStore = this.datastore;
cntx.CurrentDBContext = dataStore;
RepoLoader.SetupRepoDatabase(cntx, dataStore);
repoType = dataStore.CreateTagRepo();
return new PostTagSet
{
NameSpace = "dbo",
Name = "PostTags " + GarreLix.RDB.Data.StackExchange.Resources.StringResources.Table,
EntityName = "PostTag",
SetFilter = "TagId == " + entity.Id
}
;
}
catch (Exception e)
{
this.HandleException(e);
return null;
}
}
/// <summary>
/// Cached load of the PostTag rows linked to the given tag, keyed by the context and
/// entity.CacheKey.
/// </summary>
public IEnumerable<PostTag> MaterializeAllPostTags(CallContext cntx, Tag entity)
{
if (cntx.DirectDataAccess)
{
return _MaterializeAllPostTags(cntx, entity);
}
bool lockAcquired = false;
bool writeLockAcquired = false;
bool handleExceptions = true;
string cacheKey =  Md5Key("MaterializeAllPostTags" + "::" + cntx.CacheKey("Tag") + "_" + entity.CacheKey );
try
{
_lock.EnterReadLock();
lockAcquired = true;
IEnumerable<PostTag> _entity = cache[cacheKey] as IEnumerable<PostTag>;
_lock.ExitReadLock(); lockAcquired = false;
if (_entity == null)
{
_lock.EnterWriteLock();
writeLockAcquired = true;
_entity = cache[cacheKey] as IEnumerable<PostTag>;
if (_entity == null)
{
handleExceptions = false;
_entity = _MaterializeAllPostTags(cntx, entity);
handleExceptions = true;
int ctime = 10;
if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["TagCacheTime"]))
{
ctime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["TagCacheTime"]);
}
CacheItem cachedItem = new CacheItem(cacheKey);
cachedItem.Value = _entity;
CacheItemPolicy policy = new CacheItemPolicy();
policy.AbsoluteExpiration = DateTime.Now.AddSeconds(ctime);
policy.Priority = CacheItemPriority.Default;
cache.Add(cachedItem, policy);
}
_lock.ExitWriteLock(); writeLockAcquired = false;
}
return _entity;
}
catch (Exception exc)
{
if (handleExceptions)
{
HandleException(exc);
return null;
}
else
throw;
}
finally
{
if (lockAcquired)   _lock.ExitReadLock();
else if (writeLockAcquired)  _lock.ExitWriteLock();
}
}// MaterializeAllPostTags

private IEnumerable<PostTag> _MaterializeAllPostTags(CallContext cntx, Tag entity)
{
StackExchangeRepoBase dataStore = null;
TagRepoBase repoType = null;
try
{
dataStore = this.datastore;
cntx.CurrentDBContext = dataStore;
RepoLoader.SetupRepoDatabase(cntx, dataStore);
repoType = dataStore.CreateTagRepo();
repoType.RDBContext.OpenRepoConnection(cntx);
return repoType.RepoQueryAllLowerPostTags(cntx, entity, null);
}
catch (Exception e)
{
this.HandleException(e);
return null;
}
finally
{
repoType.RDBContext.CloseRepoConnection(cntx);
}
} // _MaterializeAllPostTags
/// <summary>
/// Cached lookup by primary key. Unlike the list queries, only a non-null result is cached, so an
/// id with no row goes back to the repository on every call.
/// </summary>
public Tag LoadEntityByKey(CallContext cntx, Int32 _Id)
{
if (cntx.DirectDataAccess)
{
return _LoadEntityByKey(cntx, _Id);
}
bool lockAcquired = false;
bool writeLockAcquired = false;
bool handleExceptions = true;
string cacheKey =  Md5Key("LoadEntityByKey" + "::" + cntx.CacheKey( "Tag") + "_" +  _Id );
try
{
_lock.EnterReadLock();
lockAcquired = true;
Tag entity = cache[cacheKey] as Tag;
_lock.ExitReadLock(); lockAcquired = false;
if (entity == null)
{
_lock.EnterWriteLock();
writeLockAcquired = true;
entity = cache[cacheKey] as Tag;
if (entity == null)
{
handleExceptions = false;
entity = _LoadEntityByKey(cntx, _Id);
handleExceptions = true;
int ctime = 10;
if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["TagCacheTime"]))
{
ctime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["TagCacheTime"]);
}
// Skipping null means an absent id is not remembered, so a tag added later is found on the next
// call.
if (entity != null)
{
CacheItem cachedItem = new CacheItem(cacheKey);
cachedItem.Value = entity;
CacheItemPolicy policy = new CacheItemPolicy();
policy.AbsoluteExpiration = DateTime.Now.AddSeconds(ctime);
policy.Priority = CacheItemPriority.Default;
cache.Add(cachedItem, policy);
}
}
_lock.ExitWriteLock(); writeLockAcquired = false;
}
return entity;
}
catch (Exception exc)
{
if (handleExceptions)
{
HandleException(exc);
return null;
}
else
throw;
}
finally
{
if (lockAcquired)   _lock.ExitReadLock();
else if (writeLockAcquired)  _lock.ExitWriteLock();
}
}// LoadEntityByKey

private Tag _LoadEntityByKey(CallContext cntx, Int32 _Id)
{
StackExchangeRepoBase dataStore = null;
TagRepoBase repoType = null;
try
{
dataStore = this.datastore;
cntx.CurrentDBContext = dataStore;
RepoLoader.SetupRepoDatabase(cntx, dataStore);
repoType = dataStore.CreateTagRepo();
repoType.RDBContext.OpenRepoConnection(cntx);
Tag entity = repoType.RepoLookupByKey(cntx, _Id);
return entity;
}
catch (Exception e)
{
this.HandleException(e);
return null;
}
finally
{
dataStore.CloseRepoConnection(cntx);
}
} // _LoadEntityByKey

/// <summary>
/// Cached load of a tag together with its related sets. The result depends on which sets are
/// excluded and which are drilled further, so both arrays are folded into the key text.
/// </summary>
public Tag LoadEntityGraphRecurs(CallContext cntx, Int32 _Id, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
{
if (cntx.DirectDataAccess)
{
return _LoadEntityGraphRecurs(cntx, _Id, excludedSets, futherDrillSets);
}
// The suffix encodes both arrays: null excludedSets becomes "::ALL", null futherDrillSets becomes
// "::NONE", and a drill relation with null RelatedSets becomes ">>ALL". With both arrays null the
// suffix is "::ALL::futher::NONE". An empty excludedSets array adds nothing before "::futher", so
// null and empty give different keys.
string excsets = ""; 
if(excludedSets != null)
{
foreach (EntitySetType excs in excludedSets)
{
excsets += "::" + excs;
}
}
else
{
excsets += "::ALL";
}
excsets += "::futher";
if(futherDrillSets != null)
{
foreach (EntitySetRelation excs in futherDrillSets)
{
excsets += "::" + excs.SetType;
if(excs.RelatedSets != null)
{
excsets += ">>";
foreach (EntitySetType relSets in excs.RelatedSets)
{
excsets += "::" + relSets;
}
}
else
{
excsets += ">>ALL";
}
}
}
else
{
excsets += "::NONE";
}
bool lockAcquired = false;
bool writeLockAcquired = false;
bool handleExceptions = true;
string cacheKey =  Md5Key("LoadEntityGraphRecurs" + "::" + cntx.CacheKey( "Tag") + "_" +  _Id + excsets);
try
{
_lock.EnterReadLock();
lockAcquired = true;
Tag entity = cache[cacheKey] as Tag;
_lock.ExitReadLock(); lockAcquired = false;
if (entity == null)
{
_lock.EnterWriteLock();
writeLockAcquired = true;
entity = cache[cacheKey] as Tag;
if (entity == null)
{
handleExceptions = false;
entity = _LoadEntityGraphRecurs(cntx, _Id, excludedSets, futherDrillSets);
handleExceptions = true;
int ctime = 10;
if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["TagCacheTime"]))
{
ctime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["TagCacheTime"]);
}
if (entity != null)
{
CacheItem cachedItem = new CacheItem(cacheKey);
cachedItem.Value = entity;
CacheItemPolicy policy = new CacheItemPolicy();
policy.AbsoluteExpiration = DateTime.Now.AddSeconds(ctime);
policy.Priority = CacheItemPriority.Default;
cache.Add(cachedItem, policy);
}
}
_lock.ExitWriteLock(); writeLockAcquired = false;
}
return entity;
}
catch (Exception exc)
{
if (handleExceptions)
{
HandleException(exc);
return null;
}
else
throw;
}
finally
{
if (lockAcquired)   _lock.ExitReadLock();
else if (writeLockAcquired)  _lock.ExitWriteLock();
}
}// LoadEntityGraph

private Tag _LoadEntityGraphRecurs(CallContext cntx, Int32 _Id, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
{
StackExchangeRepoBase dataStore = null;
TagRepoBase repoType = null;
try
{
dataStore = this.datastore;
cntx.CurrentDBContext = dataStore;
RepoLoader.SetupRepoDatabase(cntx, dataStore);
repoType = dataStore.CreateTagRepo();
repoType.RDBContext.OpenRepoConnection(cntx);
Tag entity = repoType.RepoLoadEntityGraphRecurs(cntx, _Id, excludedSets, futherDrillSets);
return entity;
}
catch (Exception e)
{
this.HandleException(e);
return null;
}
finally
{
dataStore.CloseRepoConnection(cntx);
}
} // _LoadEntityGraph

    /// <summary>
    /// Cached lookup of the tags matching a tag name, returned as a list. Like LoadEntityByKey, it
    /// caches only non-null results.
    /// </summary>
    public List<Tag> LoadEntityByNature(CallContext cntx, string _TagName)
    {
      if (cntx.DirectDataAccess)
      {
        return _LoadEntityByNature(cntx, _TagName);
      }

      bool lockAcquired = false;
      bool writeLockAcquired = false;
      bool handleExceptions = true;

			string cacheKey = Md5Key("LoadEntityByKey" + "::" + cntx.CacheKey("Tag") + "_" + _TagName);

      try
      {
        _lock.EnterReadLock();
        lockAcquired = true;

        List<Tag> entity = cache[cacheKey] as List<Tag>;

        _lock.ExitReadLock(); lockAcquired = false;

        if (entity == null)
        {
          _lock.EnterWriteLock();
          writeLockAcquired = true;

          entity = cache[cacheKey] as List<Tag>;
          if (entity == null)
          {
            handleExceptions = false;
            entity = _LoadEntityByNature(cntx, _TagName);
            handleExceptions = true;

            int ctime = 10;
            if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["TagCacheTime"]))
            {
              ctime = int.Parse(System.Configuration.ConfigurationManager.AppSettings["TagCacheTime"]);
            }
            if (entity != null)
            {
              CacheItem cachedItem = new CacheItem(cacheKey);
              cachedItem.Value = entity;
              CacheItemPolicy policy = new CacheItemPolicy();
              policy.AbsoluteExpiration = DateTime.Now.AddSeconds(ctime);
              policy.Priority = CacheItemPriority.Default;
              cache.Add(cachedItem, policy);
            }
          }
          _lock.ExitWriteLock(); writeLockAcquired = false;
        }

        return entity;
      }
      catch (Exception exc)
      {
        if (handleExceptions)
        {
          HandleException(exc);
          return null;
        }
        else
          throw;
      }
      finally
      {
        if (lockAcquired)   _lock.ExitReadLock();
        else if (writeLockAcquired)  _lock.ExitWriteLock();
      }
					      
    }// LoadEntityByNature
    
    private List<Tag> _LoadEntityByNature(CallContext cntx, string _TagName)
    {
			StackExchangeRepoBase dataStore = null;
			TagRepoBase repoType = null;

			try
      {
				dataStore = this.datastore;
				cntx.CurrentDBContext = dataStore;

        RepoLoader.SetupRepoDatabase(cntx, dataStore);
        repoType = dataStore.CreateTagRepo();

        repoType.RDBContext.OpenRepoConnection(cntx);
        var entity = repoType.RepoLookupByNature(cntx, _TagName);

        return entity;
      }
      catch (Exception e)
      {
				this.HandleException(e);

        return null;
      }
      finally
      {
				dataStore.CloseRepoConnection(cntx);
      }

    }// _LoadEntityByNature
    
    /// <summary>
    /// Sets LexicContext.CurrentAcceptLang from the caller's accept languages, then asks
    /// TagRepoBase for the sort options that can follow the given sorters. The result is not
    /// cached.
    /// </summary>
    public TokenOptions GetNextSorterOps(CallContext cntx, List<QToken> sorters)
    {
      try
      {
        LexicContext.CurrentAcceptLang = cntx.AcceptLanguages;

        return TagRepoBase.NextSorters(sorters);
      }
      catch (Exception e)
      {
        HandleException(e);

        return null;
      }
    }

    /// <summary>
    /// Follows the same pattern for filters: it returns the options that can follow the partial
    /// expression qexpr for the token text tkstr. Errors are reported through HandleException and
    /// give null.
    /// </summary>
    public TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr)
    {
      try
      {
        LexicContext.CurrentAcceptLang = cntx.AcceptLanguages;

        return TagRepoBase.NextFilters(qexpr, tkstr);
      }
      catch (Exception e)
      {
        HandleException(e);

        return null;
      }
    }

  }
}
