/*
 * Serves reads and writes for PostHistoryType records through a repository gateway, with a
 * short-lived in-memory cache in front of most reads. Each public query method builds a hashed
 * cache key from its inputs and checks the static MemoryCache under a shared reader/writer lock.
 * On a miss it calls its private underscore twin, which sets up the gateway, opens a connection,
 * runs one repository call and closes the connection. Callers with DirectDataAccess skip the cache
 * and go straight to the private method. Writes either go straight through AddOrUpdateEntities or
 * wait in a per-caller UpdateManager queue that a background task flushes in batches. Errors go to
 * the subclass's HandleException and come back as null, 0 or -1 results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text;
using GarreLix.RDB.Data.StackExchange.Resources;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Runtime.Caching;
using System.Configuration;
namespace GarreLix.RDB.Data.StackExchange
{
	/// <summary>
	/// Abstract so that a subclass supplies HandleException. Deriving from MarshalByRefObject lets
	/// instances be used by reference across application domain boundaries.
	/// </summary>
	public abstract class PostHistoryTypeServiceImpl :  MarshalByRefObject 
	{


		/// <summary>
		/// Optional per-instance gateway. When it is left null, datastore falls back to the static
		/// StackExchangeServiceImpl.RepoFamily, which all instances share.
		/// </summary>
		public StackExchangeRepoBase InstanceRepoFamily { get; set; }



		/// <summary>
		/// Gateway that every private data method uses. The instance value wins when it is set;
		/// otherwise the shared static family is returned.
		/// </summary>
		internal StackExchangeRepoBase datastore
		{
			get
			{
				// The lock on this instance wraps only the read of the shared static family; the
				// instance path takes no lock.
				if (InstanceRepoFamily == null)
					lock (this)
				{
					return StackExchangeServiceImpl.RepoFamily;
				}
				else
				{
					return InstanceRepoFamily;
				}
			}
		}

		/// <summary>
		/// Subclass hook called from every catch block here. After it returns, the caller hands
		/// back null, 0 or -1 instead of throwing, so the override decides whether errors reach the
		/// client.
		/// </summary>
		internal abstract void HandleException(Exception e);

		/// <summary>
		/// Holds one UpdateManager per CallerID and is shared by every instance. It is read and
		/// changed only while the write side of _lock is held.
		/// </summary>
		private static Dictionary<string, UpdateManager> UpdateManagerTable = new Dictionary<string, UpdateManager>();

		/// <summary>
		/// Static cache shared by all instances. Entries are keyed by the hex digests from Md5Key
		/// and expire at a fixed time after they are added.
		/// </summary>
		internal static MemoryCache cache = new MemoryCache("cccache-PostHistoryType",null);
		 /// <summary>
		 /// Hashes the text with SHA-256 over its UTF-8 bytes and returns the digest as lowercase
		 /// hex, two characters per byte, so every key is 64 characters long whatever the input
		 /// length. Equal inputs always give equal keys, which is what lets the cached methods find
		 /// earlier results.
		 /// </summary>
		 private static string Md5Key(string s)
        {
            SHA256 sha256 = SHA256.Create();
            byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(s);
            byte[] hash = sha256.ComputeHash(inputBytes);
            string k = "";
            foreach (byte b in hash)
            {
	            // The x2 format pads each byte to two digits, so a byte of 10 becomes 0a rather
	            // than a, which keeps the key length fixed.
	            k +=b.ToString("x2"); 
			}
			return k;
        }
   		 /// <summary>
   		 /// Static lock shared by all instances. It guards every cache lookup and fill and also
   		 /// UpdateManagerTable, so any long hold of its write side stalls all cached reads.
   		 /// </summary>
   		 internal static  ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();
        /// <summary>
        /// Returns the set description (sort options, entity count and any filter) for the given
        /// filter text, cached for a few seconds per caller context and filter.
        /// </summary>
        public PostHistoryTypeSet GetSetInfo(CallContext cntx, string filter)
        {
            // DirectDataAccess skips both the cache and the lock, so every such call goes to the
            // database.
            if (cntx.DirectDataAccess)
                return _GetSetInfo(cntx, filter);
            // These flags tell the finally block which lock, if any, is still held when an
            // exception interrupts the sequence.
            var readLockTaken = false;
            var writeLockTaken = false;
            // handled is false only while the loader runs. An exception escaping the loader is
            // rethrown, while one from the cache or config code goes to HandleException and yields
            // null.
            bool handled = true;
            // The key joins the method name, the context's cache key and the filter text. A null
            // filter concatenates as empty text, so a null filter and an empty one share one key.
            string k = Md5Key("GetSetInfo::" + cntx.CacheKey("PostHistoryType") + "_" + filter);
            try
            {
                // The read lock is released before any write lock is taken, because
                // ReaderWriterLockSlim by default does not let a thread that holds the read lock
                // enter the write lock.
                _lock.EnterReadLock(); readLockTaken = true;
                var resultSet_ = cache[k] as PostHistoryTypeSet;
                _lock.ExitReadLock();
                readLockTaken = false;
                if (resultSet_ == null)
                {
                    _lock.EnterWriteLock(); writeLockTaken = true;
                    // Checked again under the write lock because another thread may have filled
                    // this key between the read lock's release and the write lock's entry. Without
                    // this recheck both threads would query the database.
                    resultSet_ = cache[k] as PostHistoryTypeSet;
                    if (resultSet_ == null)
                    {
                        handled = false;
                        // The database call runs while the write lock is held, so all other cached
                        // reads in this class wait until it finishes.
                        resultSet_ = _GetSetInfo(cntx, filter);
                        handled = true;
                        // Lifetime defaults to 10 seconds, and the PostHistoryTypeCacheTime
                        // setting overrides it. A non-numeric setting makes int.Parse throw, which
                        // ends in HandleException and a null result with nothing cached.
                        var cacheTimeSeconds = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostHistoryTypeCacheTime"]))
                            cacheTimeSeconds = int.Parse(ConfigurationManager.AppSettings["PostHistoryTypeCacheTime"]);
                        var cacheEntry = new CacheItem(k);
                        cacheEntry.Value = resultSet_;
                        // Absolute expiry: an entry stored with the default lifetime vanishes 10
                        // seconds later, however often it is read in between.
                        var cacheItemPolicy = new CacheItemPolicy
                        {
                            AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTimeSeconds),
                            Priority = CacheItemPriority.Default
                        };
                        // MemoryCache.Add leaves an existing entry in place and returns false
                        // rather than replacing it; the recheck under the write lock makes that
                        // case rare.
                        cache.Add(cacheEntry, cacheItemPolicy);
                    }
                    _lock.ExitWriteLock();
                    writeLockTaken = false;
                }
                return resultSet_;
            }
            catch (Exception e)
            {
                // Only exceptions raised outside the loader are handled here. Loader exceptions
                // leave handled false and are rethrown.
                if (handled)
                {
                  HandleException(e);
                  return null;
                }
                else
                  throw;
            }
			finally
            {
                // Each flag is cleared right after its normal release, so this block releases only
                // a lock that an exception left held, and never releases a lock twice.
                if (readLockTaken)
                    _lock.ExitReadLock();
                else if (writeLockTaken)
                    _lock.ExitWriteLock();
            }
            
        }
		  /// <summary>
		  /// Builds the set description straight from the database. It lists every sort option as a
		  /// QToken and, when a default sort exists, counts the entities, first applying the filter
		  /// if one is given.
		  /// </summary>
		  private PostHistoryTypeSet _GetSetInfo(CallContext cntx, string filter)
        {
            // Declared outside the try so the finally block can reach the gateway to close the
            // connection.
            StackExchangeRepoBase dbGateway=null; PostHistoryTypeRepoBase dbTableGateway=null;
            try
            {
                // All core Service functions need this first setup command.
                // It identifies the Gateway for a particular service RDBMS : MySQL, Oracle,  SQLServer or whatever
                dbGateway = datastore;
                // The context records which gateway it is using before the repository database is
                // set up with it.
                cntx.CurrentDBContext = dbGateway;
                RepoLoader.SetupRepoDatabase(cntx, dbGateway);

                // Here we create the specific table gateway for this service implementation
                dbTableGateway = dbGateway.CreatePostHistoryTypeRepo();

                // Connections must be opened and closed explicitly
                dbGateway.OpenRepoConnection(cntx);

                var r = new PostHistoryTypeSet();
                r.Sorters = new List<QToken>();
                // The first sort option serves as the default query. With no sort options, no
                // count is run and EntityCount keeps its default value.
                var sortExprs = PostHistoryTypeRepoBase.GetSortOptions(false);
                var queryOnDefaultSortIndex = sortExprs.Count > 0 ? sortExprs[0] : null;
                if (queryOnDefaultSortIndex != null)
                {
                    if (filter != null)
                    {
                        // We have a filter
                        var nilFilter = new PostHistoryTypeFilter();  // Nil filter used for parsing only
                        // ParseBlock fills the empty filter object from the text and is expected
                        // to return that same object. Any other return value means the text did
                        // not parse.
                        var parseState = queryOnDefaultSortIndex.Provider.ParseBlock(nilFilter, filter);
                        // Check filter was parsed correctly
                        if (parseState != nilFilter)
                            throw new Exception("filter expression error");
                        // Here for side-effect of intializing the query , the base query is immutable and shared hence cannot be initialized by the constructor
                        (queryOnDefaultSortIndex.Provider as PostHistoryTypeRepoBase.QueryProvider).InitQuery(nilFilter);
                        // The raw filter text is kept on the result so the client can see which
                        // filter the count applies to.
                        r.SetFilter = filter;
                    }
                    // Counts through the default sort query, which carries the filter initialized
                    // above when one was given.
                    r.EntityCount = dbTableGateway.RepoQueryItemCount(cntx, queryOnDefaultSortIndex);
                }

                // Every sort option becomes one token, in the order GetSortOptions returns them.
                foreach (var k in sortExprs)
                {
                    var tk = new QToken();
                    tk.TkName = k.Name;
                    tk.DisplayAs = k.DisplayLabel;
                    tk.IsEntityAccess = k.IsEntityAccess;
                    r.Sorters.Add(tk);
                }
                return r;
            }
            catch (Exception e)
            {
                // Filter parse errors also end here, so an unparsable filter yields null rather
                // than an exception.
                HandleException(e);
                return null;
            }
            finally
            {
                // Connections must be opened and closed explicitly
                dbGateway.CloseRepoConnection(cntx);
            }
        }


        /// <summary>
        /// Per-caller write queue. EnqueueUpdates merges entities into a pending list, and a
        /// background task writes that list in batches about every five seconds. The task stops
        /// once the queue stays empty and the manager has been removed from the service's table.
        /// </summary>
        internal class UpdateManager
        {
            /// <summary>
            /// Owning service, used to write batches and to deregister this manager.
            /// </summary>
            PostHistoryTypeServiceImpl svc;
            public UpdateManager(PostHistoryTypeServiceImpl svc)
            {
                this.svc = svc;
            }
            /// <summary>
            /// Context of the caller that created this manager. Every batch is written with it,
            /// including entities queued by later calls.
            /// </summary>
            public CallContext CContext { get; set; }
            /// <summary>
            /// Guards the pending list. The background task holds it while flushing, so enqueuing
            /// waits for any flush in progress.
            /// </summary>
            object SyncRoot = new object();
            /// <summary>
            /// Read by RemoveUpdateManager to decide whether the manager can be dropped.
            /// </summary>
            public bool IsQueueEmpty
            {
                get
                {
                    lock (SyncRoot)
                    {
                        return (updates.Count == 0);
                    }
                }
            }
            /// <summary>
            /// Starts unset and is reset on each enqueue. It is set once the worker has started or
            /// has been found running, which releases the caller blocked in EnqueueUpdates.
            /// </summary>
            ManualResetEventSlim evt = new ManualResetEventSlim(false);
            List<PostHistoryType> _updates;
            /// <summary>
            /// Created on first use, so a fresh manager starts with an empty list.
            /// </summary>
            List<PostHistoryType> updates
            {
                get
                {
                    if (_updates == null)
                        _updates = new List<PostHistoryType>();
                    return _updates;
                }
            }
            /// <summary>
            /// Null or empty input returns at once without touching the queue or the worker.
            /// </summary>
            public void EnqueueUpdates(PostHistoryType[] entities)
            {
                lock (SyncRoot)
                {
                    if (entities == null || entities.Length == 0)
                    {
                        return;
                    }
                    // Reset before the worker is woken, so the Wait below blocks until this call's
                    // own signal.
                    evt.Reset();
                    var rems = new List<PostHistoryType>(entities);
                    // For each pending entity, the first incoming entity that IsEntityTheSame
                    // matches is merged with it through MergeChanges, takes its slot and is
                    // removed from the incoming list. For example, pending [A1, B1] with incoming
                    // [B2, C] gives [A1, B2] and leaves [C] to be appended, so the queue becomes
                    // [A1, B2, C].
                    for (var i = 0; i < updates.Count; i++)
                    {
                        // j holds the count taken before the scan. The break right after RemoveAt
                        // ends the scan, so the shrinking list is never indexed past its end.
                        for (int j = rems.Count, k = 0; k < j; k++)
                        {
                            if (updates[i].IsEntityTheSame(rems[k]))
                            {
                                PostHistoryType.MergeChanges(updates[i], rems[k]);
                                updates[i] = rems[k];
                                rems.RemoveAt(k);
                                break;
                            }
                        }
                    }
                    // Incoming entities with no pending match are appended in their original
                    // order.
                    foreach (var u in rems)
                        updates.Add(u);
                    // The call then waits in evt.Wait while still holding SyncRoot. The worker's
                    // flush also needs SyncRoot, so that flush cannot start until this call
                    // returns.
                    TryActivateUpdateThread();

                    evt.Wait();
                }
            }
            /// <summary>
            /// Starts a new worker task when none has run yet or the last task is no longer in the
            /// Running state. Otherwise the running worker will pick up the queue, and the event is
            /// set here to release the caller.
            /// </summary>
            private void TryActivateUpdateThread()
            {
                if (!IsUpdateThreadRunning || (_updateTask!= null && _updateTask.Status != TaskStatus.Running))
                {
                    // The new task sets the event as its first step, which releases the caller
                    // waiting in EnqueueUpdates.
                    _updateTask = new Task(UpdateThread);
                    _updateTask.Start();
                }
                else
                    evt.Set();
            }
            /// <summary>
            /// Set by the worker when it starts and cleared when it leaves its loop.
            /// </summary>
            bool IsUpdateThreadRunning = false;
            Task _updateTask; 

            /// <summary>
            /// Each round waits five seconds so more entities can collect, then writes the whole
            /// pending list in one AddOrUpdateEntities call and clears it. It waits five more
            /// seconds and stops only when the queue is still empty and the service agrees to
            /// remove this manager.
            /// </summary>
            private void UpdateThread()
            {
                IsUpdateThreadRunning = true;
                evt.Set();
                bool stop = false;
                do
                {
                    Thread.Sleep(5000);
                    lock (SyncRoot)
                    {
                        try
                        {
                            // All pending entities go in one call with a new empty set, and the
                            // returned results, conflicts included, are not kept.
                            svc.AddOrUpdateEntities(CContext, new PostHistoryTypeSet(), updates.ToArray());
                        }
                        catch (Exception e)
                        {

                        }
                        finally
                        {
                            // The list is cleared after every attempt, whether the write returned
                            // or threw, so each queued entity is attempted once.
                            updates.Clear(); 
                        }
                    }
                    // The second pause gives callers a window to enqueue more before the worker
                    // considers stopping.
                    Thread.Sleep(5000);
                    lock (SyncRoot)
                    {
                        stop = (updates.Count == 0);
                    }
                    if (stop)
                    {
                        // RemoveUpdateManager rechecks emptiness under the service lock. If
                        // entities arrived in the meantime, it returns false and the loop runs
                        // another round.
                        stop = svc.RemoveUpdateManager(CContext.CallerID);
                    }
                    
                } while (!stop);
                // Cleared only after the loop ends, so until then TryActivateUpdateThread sees the
                // worker as running, subject also to its task-status check.
                IsUpdateThreadRunning = false;
            }

        }
        /// <summary>
        /// Returns true, meaning the worker may stop, when no manager is registered under the id or
        /// its queue is empty. In the empty case it also removes the manager, so the caller's next
        /// enqueue creates a fresh one.
        /// </summary>
        internal bool RemoveUpdateManager(string ManagerId)
        {
            var stop = true;

            _lock.EnterWriteLock();
            UpdateManager mgr = null;
            if (UpdateManagerTable.TryGetValue(ManagerId, out mgr))
            {
                // IsQueueEmpty takes the manager's SyncRoot while _lock is held for writing.
                stop = mgr.IsQueueEmpty;
                if (stop)
                {
                    UpdateManagerTable.Remove(ManagerId);
                }
            }
            _lock.ExitWriteLock(); 
            return stop;
            
        }
        /// <summary>
        /// Queues entities for batched writing by the caller's UpdateManager instead of writing
        /// them now. It returns once the worker has signaled, not once the data is stored.
        /// </summary>
        public void EnqueueNewOrUpdateEntities(CallContext cntx, PostHistoryTypeSet set, PostHistoryType[] entities)
        {
            // The setting is read on every call here, unlike DisableAddOrUpdateOp, which keeps its
            // first reading. Only the exact text true disables.
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["DisableAddOrUpdateOp"]) && ConfigurationManager.AppSettings["DisableAddOrUpdateOp"] == "true")
            {
                throw new Exception("Add or update is disabled for the service!");
            }

            // The write lock stays held across EnqueueUpdates, which blocks until the worker
            // signals, so cached reads in this class wait for that time too.
            _lock.EnterWriteLock();
            try
            {
                UpdateManager mgr = null;
                // Managers are keyed by CallerID. The first call from a caller creates one and
                // fixes its context for all later batches.
                if (!UpdateManagerTable.TryGetValue(cntx.CallerID, out mgr))
                {
                    mgr = new UpdateManager(this);
                    mgr.CContext = cntx;
                    UpdateManagerTable.Add(cntx.CallerID, mgr);
                }
                mgr.EnqueueUpdates(entities);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Cached per instance on first read, so this instance does not see a later change to the
        /// setting.
        /// </summary>
        bool? _disableAddOrUpdateOp = null;
        bool DisableAddOrUpdateOp
        {
            get
            {

                if (!_disableAddOrUpdateOp.HasValue)
                {
                    // Only the exact text true disables writes. Any other value, including True,
                    // leaves them enabled, because string equality here is case-sensitive.
                    _disableAddOrUpdateOp = !string.IsNullOrEmpty(ConfigurationManager.AppSettings["DisableAddOrUpdateOp"]) && ConfigurationManager.AppSettings["DisableAddOrUpdateOp"] == "true";
                }
                return _disableAddOrUpdateOp.Value; 
            }
        }
		 
		 
        /// <summary>
        /// Writes each entity through the repository at once, optionally inside one transaction,
        /// and sorts the outcomes into changed and conflicting entities.
        /// </summary>
        public ChangeOpResults<PostHistoryTypeUpdateResult> AddOrUpdateEntities(CallContext cntx, PostHistoryTypeSet set, PostHistoryType[] entities)
        {
            if (DisableAddOrUpdateOp)
            {
                 throw new Exception("Add or update is disabled for the service!");
            }

            StackExchangeRepoBase dbGateway=null; PostHistoryTypeRepoBase dbTableGateway=null;
            try
            {
                // All core Service functions need this first setup command.
                // It identifies the Gateway for a particular service RDBMS : MySQL, Oracle,  SQLServer or whatever
                dbGateway = datastore;
                cntx.CurrentDBContext = dbGateway;
                RepoLoader.SetupRepoDatabase(cntx, dbGateway);

                // Here we create the specific table gateway for this service implementation
                dbTableGateway = dbGateway.CreatePostHistoryTypeRepo();

                // The connection is opened through the table gateway's RDBContext, while the
                // finally block closes it through dbGateway.
                dbTableGateway.RDBContext.OpenRepoConnection(cntx);
                // With UpdateTransaction set, all entities commit together or, on any exception,
                // roll back together. Without it, each RepoAddOrUpdate stands alone.
                if (cntx.UpdateTransaction)
                    dbTableGateway.RDBContext.BeginRepoTransaction(cntx);


                var r = new List<PostHistoryTypeUpdateResult>();
                var conflicts = new List<PostHistoryTypeUpdateResult>();
                foreach (var e in entities)
                {
                    // An entity whose result carries a ConflictItem is reported as a conflict
                    // rather than a change. Both lists are returned to the caller.
                    var u = dbTableGateway.RepoAddOrUpdate(cntx, e);
                    if (u.ConflictItem != null)
                        conflicts.Add(u);
                    else
                        r.Add(u);
                }
                if (cntx.UpdateTransaction)
                    dbTableGateway.RDBContext.CommitRepoAction(cntx);

                var opRet = new ChangeOpResults<PostHistoryTypeUpdateResult>();
                // Messages collected on the context during the writes are returned with the
                // results.
                opRet.OpMsgs = cntx.OpResults;
                opRet.ChangedEntities = r.ToArray();
                opRet.ConflictEntities = conflicts.ToArray();


                return opRet;
            }
            catch (Exception e)
            {
                // Rollback applies only when a transaction was begun above. HandleException then
                // runs, and the method returns null.
                if (cntx.UpdateTransaction)
                    dbTableGateway.RDBContext.RollbackRepoAction(cntx);
                HandleException(e);
                return null;
            }
            finally
            {
                // Connections must be opened and closed explicitly
                dbGateway.CloseRepoConnection(cntx);
            }
        }


		
		 
		
        /// <summary>
        /// Returns a block of page boundaries after prevlast for the query, cached per set, query
        /// and starting entity.
        /// </summary>
        public PostHistoryTypePageBlock NextPageBlock(CallContext cntx, PostHistoryTypeSet set, QueryExpresion qexpr, PostHistoryType prevlast)
        {
            if (cntx.DirectDataAccess)
                return _NextPageBlock(cntx, set, qexpr, prevlast);
            var readLockTaken = false;
            var writeLockTaken = false;
            bool handled = true;
            // A null qexpr adds empty text and a null prevlast adds the word null, so the first
            // page and later pages are cached under different keys. set.CacheKey is read before
            // the try block, so a null set throws to the caller without reaching HandleException.
            string k = Md5Key("NextPageBlock::" + cntx.CacheKey("PostHistoryType")  + "_" + set.CacheKey + "_" + (qexpr==null ? "" : qexpr.CacheKey) + "_" + (prevlast == null ? "null" : prevlast.CacheKey));
            try
            {
                _lock.EnterReadLock(); readLockTaken = true;
                var resultSet_ = cache[k] as PostHistoryTypePageBlock;
                _lock.ExitReadLock();
                readLockTaken = false;
                if (resultSet_ == null)
                {
                    _lock.EnterWriteLock(); writeLockTaken = true;
                    resultSet_ = cache[k] as PostHistoryTypePageBlock;
                    if (resultSet_ == null)
                    {
                        handled = false;
                        resultSet_ = _NextPageBlock(cntx, set, qexpr, prevlast);
                        handled = true;
                        var cacheTimeSeconds = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostHistoryTypeCacheTime"]))
                            cacheTimeSeconds = int.Parse(ConfigurationManager.AppSettings["PostHistoryTypeCacheTime"]);
                        var cacheEntry = new CacheItem(k);
                        cacheEntry.Value = resultSet_;
                        var cacheItemPolicy = new CacheItemPolicy
                        {
                            AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTimeSeconds),
                            Priority = CacheItemPriority.Default
                        };
                        cache.Add(cacheEntry, cacheItemPolicy);
                    }
                    _lock.ExitWriteLock();
                    writeLockTaken = false;
                }
                return resultSet_;
            }
            catch (Exception e)
            {
                if (handled)
                {
                  HandleException(e);
                  return null;
                }
                else
                  throw;
            }
			finally
            {
                if (readLockTaken)
                    _lock.ExitReadLock();
                else if (writeLockTaken)
                    _lock.ExitWriteLock();
            }
            
        }

        /// <summary>
        /// Builds the repository query from qexpr and the set. It then asks for page blocks of
        /// set.PageSize_ rows, set.PageBlockSize pages at a time, starting after prevlast.
        /// </summary>
        private PostHistoryTypePageBlock _NextPageBlock(CallContext cntx, PostHistoryTypeSet set, QueryExpresion qexpr, PostHistoryType prevlast)
        {
            StackExchangeRepoBase dbGateway=null; PostHistoryTypeRepoBase dbTableGateway=null;
            try
            {
                // All core Service functions need this first setup command.
                // It identifies the Gateway for a particular service RDBMS : MySQL, Oracle,  SQLServer or whatever
                dbGateway = datastore;
                cntx.CurrentDBContext = dbGateway;
                RepoLoader.SetupRepoDatabase(cntx, dbGateway);

                // Here we create the specific table gateway for this service implementation
                dbTableGateway = dbGateway.CreatePostHistoryTypeRepo();

                // The connection is opened here and, in finally, closed through the table
                // gateway's RDBContext.
                dbTableGateway.RDBContext.OpenRepoConnection(cntx);

                var query = dbTableGateway.GetRepoQuery(qexpr, set);

                  

                var pageBlock = dbTableGateway.RepoGetPageBlocks(cntx, set.PageSize_, query, prevlast, set.PageBlockSize);
                return pageBlock;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                // Connections must be opened and closed explicitly
                dbTableGateway.RDBContext.CloseRepoConnection(cntx);

            }
        }


		
        /// <summary>
        /// Returns one page of entities following prevlast. The key has the same shape as
        /// NextPageBlock's but its own method prefix, so the two never share entries.
        /// </summary>
        public IEnumerable< PostHistoryType > GetPageItems(CallContext cntx, PostHistoryTypeSet set, QueryExpresion qexpr, PostHistoryType prevlast)
        {
            if (cntx.DirectDataAccess)
                return _GetPageItems(cntx, set, qexpr, prevlast);
            var readLockTaken = false;
            var writeLockTaken = false;
            bool handled = true;
            string k = Md5Key("GetPageItems::" + cntx.CacheKey("PostHistoryType")  + "_" + set.CacheKey + "_" + (qexpr == null ? "" : qexpr.CacheKey) + "_" + (prevlast == null ? "null" : prevlast.CacheKey)); 
            try
            {
                _lock.EnterReadLock(); readLockTaken = true;
                var resultSet_ = cache[k] as IEnumerable<PostHistoryType>;
                _lock.ExitReadLock();
                readLockTaken = false;
                if (resultSet_ == null)
                {
                    _lock.EnterWriteLock(); writeLockTaken = true;
                    resultSet_ = cache[k] as IEnumerable<PostHistoryType>;
                    if (resultSet_ == null)
                    {
                        handled = false;
                        resultSet_ = _GetPageItems(cntx, set, qexpr, prevlast);
                        handled = true;
                        var cacheTimeSeconds = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostHistoryTypeCacheTime"]))
                            cacheTimeSeconds = int.Parse(ConfigurationManager.AppSettings["PostHistoryTypeCacheTime"]);
                        var cacheEntry = new CacheItem(k);
                        cacheEntry.Value = resultSet_;
                        var cacheItemPolicy = new CacheItemPolicy
                        {
                            AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTimeSeconds),
                            Priority = CacheItemPriority.Default
                        };
                        cache.Add(cacheEntry, cacheItemPolicy);
                    }
                    _lock.ExitWriteLock();
                    writeLockTaken = false;
                }
                return resultSet_;
            }
            catch (Exception e)
            {
                if (handled)
                {
                  HandleException(e);
                  return null;
                }
                else
                  throw;
            }
			finally
            {
                if (readLockTaken)
                    _lock.ExitReadLock();
                else if (writeLockTaken)
                    _lock.ExitWriteLock();
            }
            
        }

        /// <summary>
        /// Uses the same setup as _NextPageBlock but returns the entities of the next page of
        /// set.PageSize_ rows after prevlast.
        /// </summary>
        private IEnumerable< PostHistoryType > _GetPageItems(CallContext cntx, PostHistoryTypeSet set, QueryExpresion qexpr, PostHistoryType prevlast)
        {
            StackExchangeRepoBase dbGateway=null; PostHistoryTypeRepoBase dbTableGateway=null;
            try
            {
                // All core Service functions need this first setup command.
                // It identifies the Gateway for a particular service RDBMS : MySQL, Oracle,  SQLServer or whatever
                dbGateway = datastore;
                cntx.CurrentDBContext = dbGateway;
                RepoLoader.SetupRepoDatabase(cntx, dbGateway);

                // Here we create the specific table gateway for this service implementation
                dbTableGateway = dbGateway.CreatePostHistoryTypeRepo();

                dbTableGateway.RDBContext.OpenRepoConnection(cntx);

                var query = dbTableGateway.GetRepoQuery(qexpr, set);

                var pageBlock = dbTableGateway.RepoGetPageItems(cntx, set.PageSize_, query, prevlast);

                return pageBlock;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                // Connections must be opened and closed explicitly
                dbTableGateway.RDBContext.CloseRepoConnection(cntx);

            }
        }

        /// <summary>
        /// Counts entities matching the set and query. The count is cached boxed as an object and
        /// unboxed to long on return.
        /// </summary>
        public Int64 QueryEntityCount(CallContext cntx, PostHistoryTypeSet set, QueryExpresion qexpr)
        {
            if (cntx.DirectDataAccess)
                return _QueryEntityCount(cntx, set, qexpr);
            var readLockTaken = false;
            var writeLockTaken = false;
            bool handled = true;
            string k = Md5Key("QueryEntityCount::" + cntx.CacheKey("PostHistoryType")  + "_" + set.CacheKey + "_" + (qexpr == null ? "" : qexpr.CacheKey)); 
            try
            {
                _lock.EnterReadLock(); readLockTaken = true;
                // A cached count of 0 is still a non-null boxed value, so zero counts are served
                // from the cache like any other count.
                var resultSet_ = cache[k] as object;
                _lock.ExitReadLock();
                readLockTaken = false;
                if (resultSet_ == null)
                {
                    _lock.EnterWriteLock(); writeLockTaken = true;
                    resultSet_ = cache[k] as object;
                    if (resultSet_ == null)
                    {
                        handled = false;
                        resultSet_ = _QueryEntityCount(cntx, set, qexpr);
                        handled = true;
                        var cacheTimeSeconds = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostHistoryTypeCacheTime"]))
                            cacheTimeSeconds = int.Parse(ConfigurationManager.AppSettings["PostHistoryTypeCacheTime"]);
                        var cacheEntry = new CacheItem(k);
                        cacheEntry.Value = resultSet_;
                        var cacheItemPolicy = new CacheItemPolicy
                        {
                            AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTimeSeconds),
                            Priority = CacheItemPriority.Default
                        };
                        cache.Add(cacheEntry, cacheItemPolicy);
                    }
                    _lock.ExitWriteLock();
                    writeLockTaken = false;
                }
                // Unboxing works because the loader returns Int64; a stored value of any other
                // type would throw here and go to HandleException.
                return (long)resultSet_;
            }
            catch (Exception e)
            {
                if (handled)
                {
                  HandleException(e);
                  // Handled errors on this path return 0, while the loader returns -1 on its own
                  // errors.
                  return 0;
                }
                else
                  throw;
            }
			finally
            {
                if (readLockTaken)
                    _lock.ExitReadLock();
                else if (writeLockTaken)
                    _lock.ExitWriteLock();
            }
            
        }

        /// <summary>
        /// Counts rows for the query built from qexpr and the set. On error it returns -1 after
        /// HandleException, and the cached caller stores that -1 like any other count.
        /// </summary>
        private Int64 _QueryEntityCount(CallContext cntx, PostHistoryTypeSet set, QueryExpresion qexpr)
        {
            StackExchangeRepoBase dbGateway=null; PostHistoryTypeRepoBase dbTableGateway=null;
            try
            {
                // All core Service functions need this first setup command.
                // It identifies the Gateway for a particular service RDBMS : MySQL, Oracle,  SQLServer or whatever
                dbGateway = datastore;
                cntx.CurrentDBContext = dbGateway;
                RepoLoader.SetupRepoDatabase(cntx, dbGateway);

                // Here we create the specific table gateway for this service implementation
                dbTableGateway = dbGateway.CreatePostHistoryTypeRepo();
                dbTableGateway.RDBContext.OpenRepoConnection(cntx);

                var query = dbTableGateway.GetRepoQuery(qexpr, set);

                long r = dbTableGateway.RepoQueryItemCount(cntx, query);
                return r;
            }
            catch (Exception e)
            {
                HandleException(e);
                return -1;
            }
            finally
            {
                // Connections must be opened and closed explicitly
                dbTableGateway.RDBContext.CloseRepoConnection(cntx);

            }

        }

		

        /// <summary>
        /// Returns every entity matching the set and query, cached for a few seconds under a key of
        /// the context, set and query.
        /// </summary>
        public IEnumerable< PostHistoryType > QueryDatabase(CallContext cntx, PostHistoryTypeSet set, QueryExpresion qexpr)
        {
            if (cntx.DirectDataAccess)
                return _QueryDatabase(cntx, set, qexpr);
            var readLockTaken = false;
            var writeLockTaken = false;
            bool handled = true;
            string k = Md5Key("QueryDatabase::" + cntx.CacheKey("PostHistoryType")  + "_" + set.CacheKey + "_" + (qexpr == null ? "" : qexpr.CacheKey)); 
            try
            {
                _lock.EnterReadLock(); readLockTaken = true;
                var resultSet_ = cache[k] as IEnumerable<PostHistoryType>;
                _lock.ExitReadLock();
                readLockTaken = false;
                if (resultSet_ == null)
                {
                    _lock.EnterWriteLock(); writeLockTaken = true;
                    resultSet_ = cache[k] as IEnumerable<PostHistoryType>;
                    if (resultSet_ == null)
                    {
                        handled = false;
                        resultSet_ = _QueryDatabase(cntx, set, qexpr);
                        handled = true;
                        var cacheTimeSeconds = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostHistoryTypeCacheTime"]))
                            cacheTimeSeconds = int.Parse(ConfigurationManager.AppSettings["PostHistoryTypeCacheTime"]);
                        var cacheEntry = new CacheItem(k);
                        cacheEntry.Value = resultSet_;
                        var cacheItemPolicy = new CacheItemPolicy
                        {
                            AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTimeSeconds),
                            Priority = CacheItemPriority.Default
                        };
                        cache.Add(cacheEntry, cacheItemPolicy);
                    }
                    _lock.ExitWriteLock();
                    writeLockTaken = false;
                }
                return resultSet_;
            }
            catch (Exception e)
            {
                if (handled)
                {
                  HandleException(e);
                  return null;
                }
                else
                  throw;
            }
			finally
            {
                if (readLockTaken)
                    _lock.ExitReadLock();
                else if (writeLockTaken)
                    _lock.ExitWriteLock();
            }
            
        }

        /// <summary>
        /// Runs the full query with no row limit through RepoQueryAll.
        /// </summary>
        private IEnumerable< PostHistoryType > _QueryDatabase(CallContext cntx, PostHistoryTypeSet set, QueryExpresion qexpr)
        {
            StackExchangeRepoBase dbGateway=null; PostHistoryTypeRepoBase dbTableGateway=null;
            try
            {
                // All core Service functions need this first setup command.
                // It identifies the Gateway for a particular service RDBMS : MySQL, Oracle,  SQLServer or whatever
                dbGateway = datastore;
                cntx.CurrentDBContext = dbGateway;
                RepoLoader.SetupRepoDatabase(cntx, dbGateway);

                // Here we create the specific table gateway for this service implementation
                dbTableGateway = dbGateway.CreatePostHistoryTypeRepo();
                dbTableGateway.RDBContext.OpenRepoConnection(cntx);

                var query = dbTableGateway.GetRepoQuery(qexpr, set);
                var list = dbTableGateway.RepoQueryAll(cntx, query);
                return list;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                // Connections must be opened and closed explicitly
                dbTableGateway.RDBContext.CloseRepoConnection(cntx);

            }

        }

		

        /// <summary>
        /// Like QueryDatabase but capped at maxRecords. The cap is part of the key, so limits of 50
        /// and 100 are cached separately.
        /// </summary>
        public IEnumerable<PostHistoryType> QueryDatabaseLimited(CallContext cntx, PostHistoryTypeSet set, QueryExpresion qexpr, int maxRecords)
        {
            if (cntx.DirectDataAccess)
                return _QueryDatabaseLimited(cntx, set, qexpr, maxRecords);
            var readLockTaken = false;
            var writeLockTaken = false;
            bool handled = true;
            string k = Md5Key("QueryDatabaseLimited::" + cntx.CacheKey("PostHistoryType")  + "_" + set.CacheKey + "_" + (qexpr == null ? "" : qexpr.CacheKey) + "_max:" + maxRecords); 
            try
            {
                _lock.EnterReadLock(); readLockTaken = true;
                var resultSet_ = cache[k] as IEnumerable<PostHistoryType>;
                _lock.ExitReadLock();
                readLockTaken = false;
                if (resultSet_ == null)
                {
                    _lock.EnterWriteLock(); writeLockTaken = true;
                    resultSet_ = cache[k] as IEnumerable<PostHistoryType>;
                    if (resultSet_ == null)
                    {
                        handled = false;
                        resultSet_ = _QueryDatabaseLimited(cntx, set, qexpr, maxRecords);
                        handled = true;
                        var cacheTimeSeconds = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostHistoryTypeCacheTime"]))
                            cacheTimeSeconds = int.Parse(ConfigurationManager.AppSettings["PostHistoryTypeCacheTime"]);
                        var cacheEntry = new CacheItem(k);
                        cacheEntry.Value = resultSet_;
                        var cacheItemPolicy = new CacheItemPolicy
                        {
                            AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTimeSeconds),
                            Priority = CacheItemPriority.Default
                        };
                        cache.Add(cacheEntry, cacheItemPolicy);
                    }
                    _lock.ExitWriteLock();
                    writeLockTaken = false;
                }
                return resultSet_;
            }
            catch (Exception e)
            {
                if (handled)
                {
                  HandleException(e);
                  return null;
                }
                else
                  throw;
            }
			finally
            {
                if (readLockTaken)
                    _lock.ExitReadLock();
                else if (writeLockTaken)
                    _lock.ExitWriteLock();
            }
            
        }

        private IEnumerable<PostHistoryType> _QueryDatabaseLimited(CallContext cntx, PostHistoryTypeSet set, QueryExpresion qexpr, int maxRecords)
        {
            StackExchangeRepoBase dbGateway=null; PostHistoryTypeRepoBase dbTableGateway=null;
            try
            {
                // All core Service functions need this first setup command.
                // It identifies the Gateway for a particular service RDBMS : MySQL, Oracle,  SQLServer or whatever
                dbGateway = datastore;
                cntx.CurrentDBContext = dbGateway;
                RepoLoader.SetupRepoDatabase(cntx, dbGateway);

                // Here we create the specific table gateway for this service implementation
                dbTableGateway = dbGateway.CreatePostHistoryTypeRepo();
                dbTableGateway.RDBContext.OpenRepoConnection(cntx);

                var query = dbTableGateway.GetRepoQuery(qexpr, set);

                // Passes maxRecords to the RepoQueryAll overload that takes a limit.
                var list = dbTableGateway.RepoQueryAll(cntx, query, maxRecords);
                return list;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                // Connections must be opened and closed explicitly
                dbTableGateway.RDBContext.CloseRepoConnection(cntx);

            }

        }

		

		

		

        /// <summary>
        /// Builds a PostHistorySet description for the PostHistory rows whose PostHistoryTypeId
        /// equals this entity's Id, without running a query or caching the result.
        /// </summary>
        public PostHistorySet MaterializePostHistorys(CallContext cntx, PostHistoryType entity)
        {
            StackExchangeRepoBase dbGateway=null; PostHistoryTypeRepoBase dbTableGateway=null;
            try
            {
                // All core Service functions need this first setup command.
                // It identifies the Gateway for a particular service RDBMS : MySQL, Oracle,  SQLServer or whatever
                dbGateway = datastore;
                cntx.CurrentDBContext = dbGateway;
                RepoLoader.SetupRepoDatabase(cntx, dbGateway);

                // Here we create the specific table gateway for this service implementation
                dbTableGateway = dbGateway.CreatePostHistoryTypeRepo();

                // For an entity with Id 3 the filter text is PostHistoryTypeId == 3. No connection
                // is opened here, so there is none to close.
                var r = new PostHistorySet() { NameSpace = "dbo", Name = "PostHistory " + StringResources.Table, EntityName = "PostHistory", SetFilter = "PostHistoryTypeId == " + entity.Id };
                return r;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
        }
        
 
        /// <summary>
        /// Returns the PostHistory rows that belong to this type, cached per context and entity
        /// key.
        /// </summary>
        public IEnumerable< PostHistory > MaterializeAllPostHistorys(CallContext cntx, PostHistoryType entity)
        {
            if (cntx.DirectDataAccess)
                return _MaterializeAllPostHistorys(cntx, entity);
            var readLockTaken = false;
            var writeLockTaken = false;
            bool handled = true;
            // entity.CacheKey is read before the try block, so a null entity throws to the caller
            // without reaching HandleException.
            string k = Md5Key("MaterializeAllPostHistorys::" + cntx.CacheKey("PostHistoryType")  + "_" + entity.CacheKey ); 
            try
            {
                _lock.EnterReadLock(); readLockTaken = true;
                var resultSet_ = cache[k] as IEnumerable<PostHistory>;
                _lock.ExitReadLock();
                readLockTaken = false;
                if (resultSet_ == null)
                {
                    _lock.EnterWriteLock(); writeLockTaken = true;
                    resultSet_ = cache[k] as IEnumerable<PostHistory>;
                    if (resultSet_ == null)
                    {
                        handled = false;
                        resultSet_ = _MaterializeAllPostHistorys(cntx, entity);
                        handled = true;
                        var cacheTimeSeconds = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostHistoryTypeCacheTime"]))
                            cacheTimeSeconds = int.Parse(ConfigurationManager.AppSettings["PostHistoryTypeCacheTime"]);
                        var cacheEntry = new CacheItem(k);
                        cacheEntry.Value = resultSet_;
                        var cacheItemPolicy = new CacheItemPolicy
                        {
                            AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTimeSeconds),
                            Priority = CacheItemPriority.Default
                        };
                        cache.Add(cacheEntry, cacheItemPolicy);
                    }
                    _lock.ExitWriteLock();
                    writeLockTaken = false;
                }
                return resultSet_;
            }
            catch (Exception e)
            {
                if (handled)
                {
                  HandleException(e);
                  return null;
                }
                else
                  throw;
            }
			finally
            {
                if (readLockTaken)
                    _lock.ExitReadLock();
                else if (writeLockTaken)
                    _lock.ExitWriteLock();
            }
            
        }

        private IEnumerable< PostHistory > _MaterializeAllPostHistorys(CallContext cntx, PostHistoryType entity)
        {
            StackExchangeRepoBase dbGateway=null; PostHistoryTypeRepoBase dbTableGateway=null;
            try
            {
                // All core Service functions need this first setup command.
                // It identifies the Gateway for a particular service RDBMS : MySQL, Oracle,  SQLServer or whatever
                dbGateway = datastore;
                cntx.CurrentDBContext = dbGateway;
                RepoLoader.SetupRepoDatabase(cntx, dbGateway);

                // Here we create the specific table gateway for this service implementation
                dbTableGateway = dbGateway.CreatePostHistoryTypeRepo();

                dbTableGateway.RDBContext.OpenRepoConnection(cntx);

                // Loads the dependent PostHistory rows for the entity through the table gateway,
                // passing null as the last argument.
                var recs = dbTableGateway.RepoQueryAllLowerPostHistorys(cntx, entity, null);
                return recs;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                // Connections must be opened and closed explicitly
                dbTableGateway.RDBContext.CloseRepoConnection(cntx);

            }
        }

		
        /// <summary>
        /// Looks up one entity by its byte key, cached per context and key.
        /// </summary>
        public PostHistoryType LoadEntityByKey(CallContext cntx, byte _Id)
        {
            if (cntx.DirectDataAccess)
                return _LoadEntityByKey(cntx, _Id);
            var readLockTaken = false;
            var writeLockTaken = false;
            bool handled = true;
            // The byte id is appended as its decimal text, so id 5 ends the key source with _5.
            string k = Md5Key("LoadEntityByKey::" + cntx.CacheKey("PostHistoryType")  + "_" + _Id); 
            try
            {
                _lock.EnterReadLock(); readLockTaken = true;
                var resultSet_ = cache[k] as PostHistoryType;
                _lock.ExitReadLock();
                readLockTaken = false;
                if (resultSet_ == null)
                {
                    _lock.EnterWriteLock(); writeLockTaken = true;
                    resultSet_ = cache[k] as PostHistoryType;
                    if (resultSet_ == null)
                    {
                        handled = false;
                        resultSet_ = _LoadEntityByKey(cntx, _Id);
                        handled = true;
                        var cacheTimeSeconds = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostHistoryTypeCacheTime"]))
                            cacheTimeSeconds = int.Parse(ConfigurationManager.AppSettings["PostHistoryTypeCacheTime"]);
                        // Only found entities are cached. A missing key therefore goes to the
                        // database on every call instead of being remembered as absent.
                        if (resultSet_ != null)
                        {
                            var cacheEntry = new CacheItem(k);
                            cacheEntry.Value = resultSet_;
                            var cacheItemPolicy = new CacheItemPolicy
                            {
                                AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTimeSeconds),
                                Priority = CacheItemPriority.Default
                            };
                            cache.Add(cacheEntry, cacheItemPolicy);
                        }
                    }
                    _lock.ExitWriteLock();
                    writeLockTaken = false;
                }
                return resultSet_;
            }
            catch (Exception e)
            {
                if (handled)
                {
                  HandleException(e);
                  return null;
                }
                else
                  throw;
            }
			finally
            {
                if (readLockTaken)
                    _lock.ExitReadLock();
                else if (writeLockTaken)
                    _lock.ExitWriteLock();
            }
            
        }
		
        /// <summary>
        /// Opens the connection through the table gateway's RDBContext and closes it through
        /// dbGateway in finally.
        /// </summary>
        private PostHistoryType _LoadEntityByKey(CallContext cntx, byte _Id)
        {
            StackExchangeRepoBase dbGateway = null; PostHistoryTypeRepoBase dbTableGateway=null;
            try
            {
                // All core Service functions need this first setup command.
                // It identifies the Gateway for a particular service RDBMS : MySQL, Oracle,  SQLServer or whatever
                dbGateway = datastore;
                cntx.CurrentDBContext = dbGateway;
                RepoLoader.SetupRepoDatabase(cntx, dbGateway);

                // Here we create the specific table gateway for this service implementation
                dbTableGateway = dbGateway.CreatePostHistoryTypeRepo();

                dbTableGateway.RDBContext.OpenRepoConnection(cntx);
                var ret = dbTableGateway.RepoLookupByKey(cntx, _Id);
                return ret;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                dbGateway.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Loads an entity together with related sets, leaving out excludedSets and drilling
        /// further into futherDrillSets. Both arrays shape the cache key, because different choices
        /// yield different graphs.
        /// </summary>
        public PostHistoryType LoadEntityGraphRecurs(CallContext cntx, byte _Id, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
        {
            if (cntx.DirectDataAccess)
                return _LoadEntityGraphRecurs(cntx, _Id, excludedSets, futherDrillSets);
            
            
			// Encodes the two arrays into a key suffix. With both null it is ::ALL::futher::NONE.
			// With excluded sets that print as A and B, and one drill set S with no RelatedSets,
			// it is ::A::B::futher::S>>ALL.
			string cachepart = "";
            if (excludedSets != null)
            {
               // An empty excludedSets array adds nothing, whereas null adds ::ALL, so the two
               // produce different keys.
               foreach (var v in excludedSets)
               {
                   cachepart += "::" + v.ToString();
               }
            }
            else
                cachepart += "::ALL";

            cachepart += "::futher";
            if (futherDrillSets != null)
            {
                foreach (var v in futherDrillSets)
                {
                    cachepart += "::" + v.SetType.ToString();
                    // Related sets follow a >> marker, each prefixed with ::, so S with related
                    // set R gives ::S>>::R.
                    if (v.RelatedSets != null)
                    {
                        cachepart += ">>";
                        foreach (var r in v.RelatedSets)
                        {
                            cachepart += "::" + r.ToString();
                        }
                    }
                    else
                        cachepart += ">>ALL";
                }
            }
            else
				cachepart += "::NONE";
            var readLockTaken = false;
            var writeLockTaken = false;
            bool handled = true;
            // The suffix is appended directly after the id with no separator, because every part
            // already begins with ::.
            string k = Md5Key("LoadEntityGraphRecurs::" + cntx.CacheKey("PostHistoryType") + "_" + _Id  +cachepart); 
            try
            {
                _lock.EnterReadLock(); readLockTaken = true;
                var cachedGraph = cache[k] as PostHistoryType;
                _lock.ExitReadLock();
                readLockTaken = false;
                if (cachedGraph == null)
                {
                    _lock.EnterWriteLock(); writeLockTaken = true;
                    cachedGraph = cache[k] as PostHistoryType;
                    if (cachedGraph == null)
                    {
                        handled = false;
                        cachedGraph = _LoadEntityGraphRecurs(cntx, _Id, excludedSets, futherDrillSets);
                        handled = true;
                        var cacheTimeSeconds = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostHistoryTypeCacheTime"]))
                            cacheTimeSeconds = int.Parse(ConfigurationManager.AppSettings["PostHistoryTypeCacheTime"]);
                        // As with LoadEntityByKey, a null graph is not cached.
                        if (cachedGraph != null)
                        {
                            var cacheEntry = new CacheItem(k);
                            cacheEntry.Value = cachedGraph;
                            var cacheItemPolicy = new CacheItemPolicy
                            {
                                AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTimeSeconds),
                                Priority = CacheItemPriority.Default
                            };
                            cache.Add(cacheEntry, cacheItemPolicy);
                        }
                    }
                    _lock.ExitWriteLock();
                    writeLockTaken = false;
                }
                return cachedGraph;
            }
            catch (Exception e)
            {
                if (handled)
                {
                  HandleException(e);
                  return null;
                }
                else
                  throw;
            }
			finally
            {
                if (readLockTaken)
                    _lock.ExitReadLock();
                else if (writeLockTaken)
                    _lock.ExitWriteLock();
            }
            
        }
		
        /// <summary>
        /// Passes the id and both set arrays straight to RepoLoadEntityGraphRecurs.
        /// </summary>
        private PostHistoryType _LoadEntityGraphRecurs(CallContext cntx, byte _Id, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
        {
            StackExchangeRepoBase dbGateway = null; PostHistoryTypeRepoBase dbTableGateway=null;
            try
            {
                // All core Service functions need this first setup command.
                // It identifies the Gateway for a particular service RDBMS : MySQL, Oracle,  SQLServer or whatever
                dbGateway = datastore;
                cntx.CurrentDBContext = dbGateway;
                RepoLoader.SetupRepoDatabase(cntx, dbGateway);

                // Here we create the specific table gateway for this service implementation
                dbTableGateway = dbGateway.CreatePostHistoryTypeRepo();

                dbTableGateway.RDBContext.OpenRepoConnection(cntx);
                var ret = dbTableGateway.RepoLoadEntityGraphRecurs(cntx, _Id, excludedSets, futherDrillSets);
                return ret;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                dbGateway.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Looks up entities by name and returns a list, cached per context and name only when the
        /// lookup returns a list.
        /// </summary>
        public List<PostHistoryType> LoadEntityByNature(CallContext cntx, string _Name)
        {
            if (cntx.DirectDataAccess)
                return _LoadEntityByNature(cntx, _Name);
            var readLockTaken = false;
            var writeLockTaken = false;
            bool handled = true;
            // The key source is the text LoadEntityByKey::, then the context key, an underscore
            // and the name.
            string k = Md5Key("LoadEntityByKey::" + cntx.CacheKey("PostHistoryType") + "_" + _Name); 
            try
            {
                _lock.EnterReadLock(); readLockTaken = true;
                var resultSet_ = cache[k] as List < PostHistoryType >;
                _lock.ExitReadLock();
                readLockTaken = false;
                if (resultSet_ == null)
                {
                    _lock.EnterWriteLock(); writeLockTaken = true;
                    resultSet_ = cache[k] as List < PostHistoryType >;
                    if (resultSet_ == null)
                    {
                        handled = false;
                        resultSet_ = _LoadEntityByNature(cntx, _Name);
                        handled = true;
                        var cacheTimeSeconds = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostHistoryTypeCacheTime"]))
                            cacheTimeSeconds = int.Parse(ConfigurationManager.AppSettings["PostHistoryTypeCacheTime"]);
                        if (resultSet_ != null)
                        {
                            var cacheEntry = new CacheItem(k);
                            cacheEntry.Value = resultSet_;
                            var cacheItemPolicy = new CacheItemPolicy
                            {
                                AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTimeSeconds),
                                Priority = CacheItemPriority.Default
                            };
                            cache.Add(cacheEntry, cacheItemPolicy);
                        }
                    }
                    _lock.ExitWriteLock();
                    writeLockTaken = false;
                }
                return resultSet_;
            }
            catch (Exception e)
            {
                if (handled)
                {
                  HandleException(e);
                  return null;
                }
                else
                  throw;
            }
			finally
            {
                if (readLockTaken)
                    _lock.ExitReadLock();
                else if (writeLockTaken)
                    _lock.ExitWriteLock();
            }
            
        }
		
        /// <summary>
        /// Calls RepoLookupByNature with the name. As in the key lookup, the connection is opened
        /// through RDBContext and closed through dbGateway.
        /// </summary>
        private List<PostHistoryType> _LoadEntityByNature(CallContext cntx, string _Name)
        {
            StackExchangeRepoBase dbGateway = null; PostHistoryTypeRepoBase dbTableGateway=null;
            try
            {
                // All core Service functions need this first setup command.
                // It identifies the Gateway for a particular service RDBMS : MySQL, Oracle,  SQLServer or whatever
                dbGateway = datastore;
                cntx.CurrentDBContext = dbGateway;
                RepoLoader.SetupRepoDatabase(cntx, dbGateway);

                // Here we create the specific table gateway for this service implementation
                dbTableGateway = dbGateway.CreatePostHistoryTypeRepo();

                dbTableGateway.RDBContext.OpenRepoConnection(cntx);
                var ret = dbTableGateway.RepoLookupByNature(cntx, _Name);
                return ret;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                dbGateway.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Returns the sort options that may follow the given sorters. It uses a static repository
        /// helper with no database connection and no cache.
        /// </summary>
        public TokenOptions GetNextSorterOps(CallContext cntx, List<QToken> sorters)
        {
            try
            {
                // Set the lang in the call thread so that certain calls such as Token.GetInstance will see the correct lang 
                LexicContext.CurrentAcceptLang = cntx.AcceptLanguages;
                var choices = PostHistoryTypeRepoBase.NextSorters(sorters);
                return choices;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
        }

        /// <summary>
        /// Returns the filter tokens that may follow tkstr within the query expression. Like
        /// GetNextSorterOps, it needs no connection and returns null after HandleException on
        /// error.
        /// </summary>
        public TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr)
        {
            try
            {
                // Set the lang in the call thread so that certain calls such as Token.GetInstance will see the correct lang 
                LexicContext.CurrentAcceptLang = cntx.AcceptLanguages;
                var choices = PostHistoryTypeRepoBase.NextFilters(qexpr, tkstr);
                return choices;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
        }


    }


}
