/*
 * Serves PostHistory reads and writes to callers through a shared in-memory cache. Each public
 * read method builds a text key from the call context and its arguments, hashes it, and returns
 * the cached result when there is one. On a miss it calls the private method of the same name with
 * a leading underscore, which opens a repository connection, runs one repository call and closes
 * the connection. Every cache lookup and insertion happens under one static reader-writer lock.
 * The lock is taken first as a reader, then as a writer with a recheck, so a missing entry is
 * filled by one caller while the others wait. Writes go straight to the repository through
 * AddOrUpdateEntities, or through per-caller UpdateManager queues whose background task merges and
 * flushes them; QuerySetConstraints pages grouped foreign-key combinations, and most errors go to
 * the abstract HandleException, after which methods return null, 0 or -1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text;
using System.Threading.Tasks;
using System.Web;

using System.Security.Cryptography;

using GarreLix.RDB.Data.StackExchange;



namespace GarreLix.RDB.Data.StackExchange
{
	/// <summary>
	/// Abstract base that a derived service completes by supplying HandleException. Deriving from
	/// MarshalByRefObject lets instances be used by reference across application domain boundaries.
	/// The static cache, lock and tables below are shared by every instance in the process, not
	/// kept per instance.
	/// </summary>
	public abstract class PostHistoryServiceImpl : MarshalByRefObject
	{
        protected PostHistoryServiceImpl()
        {
        }

        /// <summary>
        /// Receives the exceptions the data methods catch. After calling it they return null, 0 or
        /// -1 instead of throwing, so callers see a failure only through those values and through
        /// whatever the override does.
        /// </summary>
        internal abstract void HandleException(Exception e);

        /// <summary>
        /// Process-wide MemoryCache that holds the results of the cached read methods, keyed by the
        /// hashed strings Md5Key returns. It is read and added to only while _lock is held, and
        /// each entry expires at the absolute time its method sets.
        /// </summary>
        internal static System.Runtime.Caching.MemoryCache cache = new System.Runtime.Caching.MemoryCache("cccache-PostHistory", null);
        /// <summary>
        /// One lock guards both the cache and UpdateManagerTable. It is entered as reader for cache
        /// lookups, and as writer for cache fills and for adding or removing update managers. A
        /// long fill therefore delays enqueues, and an enqueue that holds the writer delays cache
        /// reads.
        /// </summary>
        internal static System.Threading.ReaderWriterLockSlim _lock = new System.Threading.ReaderWriterLockSlim();

        /// <summary>
        /// Store chosen for this instance; when left null, the datastore property falls back to the
        /// shared StackExchangeServiceImpl.RepoFamily.
        /// </summary>
        public StackExchangeRepoBase InstanceRepoFamily { get; set; }
        /// <summary>
        /// Resolves the store every data method uses: the instance's own store if one is set,
        /// otherwise the process-wide one. Setting InstanceRepoFamily therefore redirects all
        /// queries of this instance without affecting the others.
        /// </summary>
        internal StackExchangeRepoBase datastore
        {
            get
            {
                if (this.InstanceRepoFamily == null)
                {
                    lock (this)
                    {
                        return StackExchangeServiceImpl.RepoFamily;
                    }
                }
                else
                {
                    return this.InstanceRepoFamily;
                }
            }
        }

        /// <summary>
        /// Builds a cache key by hashing the UTF-8 bytes of s with SHA-256 and writing each of the
        /// 32 hash bytes as two lowercase hex digits, which gives a 64-character string. A byte of
        /// value 10 becomes "0a". The fixed length keeps long composite keys short inside the
        /// cache.
        /// </summary>
        static string Md5Key(string s)
        {
            
            var sha256 = System.Security.Cryptography.SHA256.Create();
            byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(s);
            byte[] hash = sha256.ComputeHash(inputBytes);

            
            string hexHash = "";
            // The x2 format pads single-digit values with a leading zero, so every byte adds
            // exactly two characters to the result.
            foreach (byte b in hash)
            {
                hexHash += b.ToString("x2");
            }

            return hexHash;
        }

        /// <summary>
        /// Returns the sort options and, when a filter is given, the filtered entity count for the
        /// PostHistory set. Like every cached read below, it first tries the shared cache. Only on
        /// a miss does it call _GetSetInfo and store the result for the configured number of
        /// seconds.
        /// </summary>
        public PostHistorySet GetSetInfo(CallContext cntx, string filter)
        {
            // DirectDataAccess skips both the cache and its lock, so such callers get a fresh
            // repository result and never add it to the cache.
            if (cntx.DirectDataAccess) return _GetSetInfo(cntx, filter);

            // needrelease and needrelease_w record which lock mode is held. Each is set right
            // after entering and cleared right after exiting, so when an exception interrupts the
            // flow, the finally block releases only a lock that is still held.
            bool needrelease = false;
            bool needrelease_w = false;
            // hasExceptionReported stays true except while the inner method runs; the catch block
            // uses it to choose between reporting an error here and rethrowing it.
            bool hasExceptionReported = true;
            // The key joins the method name, the context's PostHistory key and the filter, so the
            // same filter under a different context key gets its own entry. A null filter
            // concatenates as empty text.
            string cStr = Md5Key("GetSetInfo::" + cntx.CacheKey("PostHistory") + "_" + filter);
            PostHistorySet __sData;
            try
            {
                // A read lock lets many callers look up the cache at once. It is released before
                // any write lock is requested, because under ReaderWriterLockSlim's default
                // no-recursion policy a thread holding the read lock cannot take the write lock
                // without an exception.
                _lock.EnterReadLock(); needrelease = true;
                __sData = cache[cStr] as PostHistorySet;
                _lock.ExitReadLock(); needrelease = false;

                if (__sData == null)
                {
                    // On a miss the write lock is taken and the cache is checked again. Another
                    // caller may have filled the entry between the release of the read lock and
                    // the grant of the write lock, and the recheck then avoids running the
                    // repository query a second time.
                    _lock.EnterWriteLock(); needrelease_w = true;
                    __sData = cache[cStr] as PostHistorySet;
                    if (__sData == null)
                    {
                        // The flag is false only during the inner call. An exception escaping
                        // _GetSetInfo is therefore rethrown to the caller instead of being
                        // reported again here; the inner method reports its own errors before it
                        // returns null.
                        hasExceptionReported = false;
                        __sData = _GetSetInfo(cntx, filter);
                        hasExceptionReported = true;
                        // The entry lifetime defaults to 10 seconds and can be replaced by the
                        // PostHistoryCacheTime app setting. A value of "60" keeps the entry for
                        // one minute; a non-numeric value makes int.Parse throw, and the catch
                        // below then reports it.
                        int seconds = 10;
                        if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["PostHistoryCacheTime"]))
                            seconds = int.Parse(System.Configuration.ConfigurationManager.AppSettings["PostHistoryCacheTime"]);

                        var ptm = new System.Runtime.Caching.CacheItem(cStr);
                        ptm.Value = __sData;
                        var policy = new System.Runtime.Caching.CacheItemPolicy();
                        // Absolute expiration counts from the moment of insertion. An entry read
                        // constantly still expires after the configured seconds; use does not
                        // extend it.
                        policy.AbsoluteExpiration = DateTime.Now.AddSeconds(seconds);
                        policy.Priority = System.Runtime.Caching.CacheItemPriority.Default;

                        cache.Add(ptm, policy);
                    }
                    _lock.ExitWriteLock(); needrelease_w = false;
                }
                return __sData;
            }
            catch (Exception e)
            {
                // Errors raised while the flag is true, such as during cache lookup, configuration
                // parsing or cache insertion, go to HandleException, and the caller receives null.
                if (hasExceptionReported)
                {
                    HandleException(e);
                    return null;
                }
                else
                    throw;
            }
            finally
            {
                // Releases whichever lock mode the flags show as still held, so an exception
                // between enter and exit does not leave the shared lock taken.
                if (needrelease) _lock.ExitReadLock();
                else if (needrelease_w) _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Builds a fresh PostHistorySet. It lists every sort option as a QToken. When at least one
        /// sort option exists, it also validates the filter and counts the matching entities with
        /// the first sort option's query.
        /// </summary>
        private PostHistorySet _GetSetInfo(CallContext cntx, string filter)
        {
            StackExchangeRepoBase datastore = null;
            PostHistoryRepoBase entityrepo = null;
            try
            {
                
                // The store is resolved once and assigned to the context before any repository
                // call receives cntx. The connection is opened through the store here and closed
                // in the finally block.
                datastore = this.datastore;
                cntx.CurrentDBContext = datastore;
                RepoLoader.SetupRepoDatabase(cntx, datastore);
                entityrepo = datastore.CreatePostHistoryRepo();
                datastore.OpenRepoConnection(cntx, null);

                PostHistorySet res = new PostHistorySet();

                // 1) Sorter
                res.Sorters = new List<QToken>();
                // When this list is empty there is no default sorter. The filter is then neither
                // parsed nor stored, EntityCount keeps its initial value and Sorters stays an
                // empty list.
                var sorts = PostHistoryRepoBase.GetSortOptions(false);
                SortToken defaultSorter = sorts.Count > 0 ? sorts[0] : null;

                if (defaultSorter != null)
                {
                    // 2) Filter
                    if (filter != null)
                    {
                        var frt = new PostHistoryFilter();
                        // ParseBlock must hand back the same PostHistoryFilter instance it was
                        // given. Any other result counts as a parse failure and throws; the catch
                        // below reports it and the method returns null.
                        var parsed = defaultSorter.Provider.ParseBlock(frt, filter);
                        if (parsed != frt)
                            throw new Exception("filter expression error");
                        (defaultSorter.Provider as PostHistoryRepoBase.QueryProvider).InitQuery(frt);

                        // SetFilter is recorded only after parsing and query setup succeed, so a
                        // set returned here with a filter string had that string parsed.
                        res.SetFilter = filter;
                    }

                    // 3) Entity Count
                    res.EntityCount = entityrepo.RepoQueryItemCount(cntx, defaultSorter);
                }

                // Each sort option is copied into a QToken with its name, display label and
                // entity-access flag, in the order GetSortOptions returned them. When the list is
                // non-empty, index 0 of Sorters matches the default sorter.
                foreach (var s in sorts)
                {
                    var qs = new QToken();
                    qs.TkName = s.Name;
                    qs.DisplayAs = s.DisplayLabel;
                    qs.IsEntityAccess = s.IsEntityAccess;
                    res.Sorters.Add(qs);
                }

                return res;
            }
            catch (Exception e)
            {
                // On any failure the error is reported and null is returned instead of a partly
                // filled set.
                HandleException(e);
                return null;
            }
            finally
            {
                // The connection is closed in every outcome, including after a filter parse error.
                datastore.CloseRepoConnection(cntx);
            }
        }


        /// <summary>
        /// Maps a caller ID to its pending-update queue. Entries are added and removed only while
        /// _lock is held as writer, and a manager's background task removes its own entry once its
        /// queue stays empty.
        /// </summary>
        private static Dictionary<string, UpdateManager> UpdateManagerTable = new Dictionary<string, UpdateManager>();
        /// <summary>
        /// Collects the entities queued by one caller and writes them in batches from a background
        /// task. Repeated updates of the same entity are merged, so one merged version per entity
        /// is written.
        /// </summary>
        internal class UpdateManager
        {
            /// <summary>
            /// Context used for every batch this manager writes. It is the context of the call that
            /// created the manager; later enqueues under the same caller ID reuse it.
            /// </summary>
            public CallContext CContext { get; set; }
            /// <summary>
            /// Owning service, used to run AddOrUpdateEntities and to remove this manager from
            /// UpdateManagerTable.
            /// </summary>
            private PostHistoryServiceImpl svc;

            public UpdateManager(PostHistoryServiceImpl svc)
            {
                this.svc = svc;
            }

            /// <summary>
            /// Guards the queue. Both enqueuing and the background flush hold it, so a batch is
            /// written and cleared without new entities slipping in between.
            /// </summary>
            private object SyncRoot = new object();

            /// <summary>
            /// Read under SyncRoot by RemoveUpdateManager to decide whether this manager may be
            /// dropped from the table.
            /// </summary>
            public bool IsQueueEmpty
            {
                get
                {
                    lock (SyncRoot)
                    {
                        return updates.Count == 0;
                    }
                }
            }

            private List<PostHistory> _updates;
            /// <summary>
            /// Set true by the background task when it starts and false when it exits after the
            /// manager is removed; TryActivateUpdateThread reads it to decide whether a new task is
            /// needed.
            /// </summary>
            private bool IsUpdateThreadRunning;
            private System.Threading.Tasks.Task _updateTask;
            /// <summary>
            /// Tells an enqueuing caller that the background task has started or is already
            /// running; EnqueueUpdates resets it and then waits on it.
            /// </summary>
            System.Threading.ManualResetEventSlim evt = new System.Threading.ManualResetEventSlim(false);

            /// <summary>
            /// Queue created on first access; every access to it happens under SyncRoot.
            /// </summary>
            private List<PostHistory> updates
            {
                get
                {
                    if (_updates == null)
                    {
                        _updates = new List<PostHistory>();
                    }
                    return _updates;
                }
            }

            /// <summary>
            /// Adds a batch to the queue. Each incoming entity that IsEntityTheSame matches to a
            /// queued one is folded into it. The method then makes sure the background task runs
            /// and blocks until that is signalled, holding SyncRoot the whole time, including while
            /// it waits.
            /// </summary>
            public void EnqueueUpdates(PostHistory[] entities)
            {
                lock (SyncRoot)
                {
                    // A null or empty batch returns at once, without touching the event or
                    // starting a task.
                    if (entities == null || entities.Length == 0)
                        return;

                    // The event is reset before activation so the Wait below cannot pass on a
                    // signal left from an earlier batch. Wait returns only after this call's
                    // activation sets the event, either directly or from the newly started task.
                    evt.Reset();

                    var newentities = new List<PostHistory>(entities);

                    // For each queued entity, the first matching incoming one absorbs its changes,
                    // takes its place and is dropped from the incoming list, so it is not appended
                    // again. Example: queued [A1, B1] and incoming [B2, C2]; B1 merges into B2,
                    // the queue becomes [A1, B2], and only C2 is appended.
                    for (int i = 0; i < updates.Count; i++)
                    {
                        // KJ fixes the loop bound at entry; the loop breaks right after its single
                        // RemoveAt, so the shrunken list is never indexed past its end.
                        for (int j = 0, KJ = newentities.Count; j < KJ; j++)
                        {
                            if (updates[i].IsEntityTheSame(newentities[j]))
                            {
                                // MergeChanges receives the queued entity first and the incoming
                                // one second, and the incoming entity is the one that stays queued
                                // afterward.
                                PostHistory.MergeChanges(updates[i], newentities[j]);
                                updates[i] = newentities[j];
                                newentities.RemoveAt(j);
                                break;
                            }
                        }
                    }

                    // Entities that matched nothing in the queue are appended in their incoming
                    // order.
                    foreach (var e in newentities)
                    {
                        updates.Add(e);  
                    }

                    // The wait happens while SyncRoot is still held. It cannot deadlock, because
                    // the background task sets the event before it ever requests SyncRoot.
                    TryActivateUpdateThread();
                    evt.Wait();
                }
            }

            /// <summary>
            /// Starts a new background task when none is marked as running, or when a task exists
            /// but is not in the Running state. Otherwise it signals the waiting enqueuer directly.
            /// </summary>
            private void TryActivateUpdateThread()
            {
                // For a fresh manager IsUpdateThreadRunning is false, so the first batch always
                // starts a task. Later batches reuse the running task, which picks them up on its
                // next flush.
                if (!IsUpdateThreadRunning || (_updateTask != null && _updateTask.Status != System.Threading.Tasks.TaskStatus.Running))
                {
                    _updateTask = new System.Threading.Tasks.Task(new Action(UpdateThread));
                    // The new task runs UpdateThread; the task, not this method, sets the event
                    // the enqueuer waits on.
                    _updateTask.Start();
                }
                else
                {
                    evt.Set();
                }
            }

            /// <summary>
            /// Background loop: each cycle waits five seconds, writes and clears the whole queue,
            /// then waits five more seconds. It exits only once the queue is empty and the manager
            /// has been removed from UpdateManagerTable. With a single batch queued at time zero,
            /// the write happens near 5 seconds and the task ends near 10 seconds.
            /// </summary>
            private void UpdateThread()
            {
                // The running flag is set before the event, so once the enqueuer wakes, further
                // enqueues see a running task and do not start a second one. The event is set
                // before SyncRoot is requested because the enqueuer holds SyncRoot while it waits.
                this.IsUpdateThreadRunning = true;
                evt.Set();
                bool isOk;
                do
                {
                    // The first pause lets further enqueues add to and merge into the queue before
                    // the batch is written.
                    System.Threading.Thread.Sleep(5000);
                    lock (SyncRoot)
                    {
                        try
                        {
                            // Writes the whole queue in one call, using the stored context and an
                            // empty PostHistorySet. Any exception, including the
                            // disabled-operation exception, is discarded here, and the returned
                            // results are not examined.
                            svc.AddOrUpdateEntities(this.CContext, new PostHistorySet(), this.updates.ToArray());
                        }
                        catch { }
                        finally
                        {
                            // The queue is cleared whether the write succeeded or not, so entities
                            // from a failed batch are not written by later cycles.
                            this.updates.Clear();
                        }
                    }

                    // A second pause lets new batches arrive before the task decides whether to
                    // stop.
                    System.Threading.Thread.Sleep(5000);


                    lock (SyncRoot)
                    {
                        // The emptiness check is made under SyncRoot. RemoveUpdateManager checks
                        // again under _lock, and a false result from it keeps the loop going.
                        isOk = updates.Count == 0;
                    }

                    if (isOk)
                    {
                        // Removal fails when new entities arrived after the check; the next cycle
                        // then flushes them.
                        isOk = svc.RemoveUpdateManager(this.CContext.CallerID);
                    }
                }
                while (!isOk);


                // Cleared only after the manager has left the table, so a later enqueue from the
                // same caller creates a new manager and a new task.
                this.IsUpdateThreadRunning = false;
            }
        }

        /// <summary>
        /// Removes the manager for ManagerId from UpdateManagerTable only if its queue is empty,
        /// and tells the background task whether it may stop. An unknown ID also yields true.
        /// </summary>
        internal bool RemoveUpdateManager(string ManagerId)
        {
            bool r = true;
            
            // The write lock on _lock keeps EnqueueNewOrUpdateEntities from finding and feeding
            // this manager while it is being removed.
            _lock.EnterWriteLock();
            UpdateManager m = null;
            if (UpdateManagerTable.TryGetValue(ManagerId, out m))
            {
                // IsQueueEmpty takes SyncRoot while _lock is held. EnqueueNewOrUpdateEntities
                // takes the same two locks in the same order, _lock first.
                r = m.IsQueueEmpty;
                if (r)
                {
                    UpdateManagerTable.Remove(ManagerId);
                }
            }
            _lock.ExitWriteLock();

            return r;
        }

        /// <summary>
        /// Queues entities for a deferred batch write under the caller's CallerID and returns once
        /// the background writer is running. The results of the write are not returned to the
        /// caller.
        /// </summary>
        public void EnqueueNewOrUpdateEntities(CallContext cntx, PostHistorySet set, PostHistory[] entities)
        {
            // The DisableAddOrUpdateOp setting is read on every call. When it equals "true", the
            // exception reaches the caller directly rather than HandleException.
            if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["DisableAddOrUpdateOp"])
                && System.Configuration.ConfigurationManager.AppSettings["DisableAddOrUpdateOp"] == "true")
            {
                throw new Exception("Add or update is disabled for the service!");
            }

            // The write lock stays held through EnqueueUpdates, including its wait for the
            // background task. Lookup, creation and enqueue therefore act as one step with respect
            // to RemoveUpdateManager, and this class's cached reads wait for that time.
            _lock.EnterWriteLock();
            try {
            UpdateManager manager = null;
            // The first call for a CallerID creates the manager and stores this call's context in
            // it; later calls reuse the manager together with its stored context.
            if (!UpdateManagerTable.TryGetValue(cntx.CallerID, out manager))
            {
                manager = new UpdateManager(this);
                manager.CContext = cntx;
                UpdateManagerTable.Add(cntx.CallerID, manager);
            }

            manager.EnqueueUpdates(entities);
            } finally { _lock.ExitWriteLock(); }
        }

        /// <summary>
        /// Holds the DisableAddOrUpdateOp setting per instance after its first read.
        /// AddOrUpdateEntities on an existing instance therefore keeps the first value it saw,
        /// while EnqueueNewOrUpdateEntities rereads the setting on each call.
        /// </summary>
        bool? _disableAddOrUpdateOp = null;
        private bool DisableAddOrUpdateOp
        {
            get
            {
                if (!_disableAddOrUpdateOp.HasValue)
                {
                    _disableAddOrUpdateOp = !string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["DisableAddOrUpdateOp"])
                        && System.Configuration.ConfigurationManager.AppSettings["DisableAddOrUpdateOp"] == "true";
                }
                return _disableAddOrUpdateOp.Value;
            }
        }

        /// <summary>
        /// Writes each entity through the repository in array order and splits the results into
        /// changed and conflicting ones, inside one transaction when cntx.UpdateTransaction is set.
        /// It goes straight to the store and leaves the read cache as it is, so cached reads can
        /// return pre-write data until their entries expire.
        /// </summary>
        public ChangeOpResults<PostHistoryUpdateResult> AddOrUpdateEntities(CallContext cntx, PostHistorySet set, PostHistory[] entities)
        {
            // A disabled write throws before any connection is opened, and this exception is not
            // passed to HandleException.
            if (DisableAddOrUpdateOp)
            {
                throw new Exception("Add or update is disabled for the service!");
            }
            
            StackExchangeRepoBase datastore = null;
            PostHistoryRepoBase entityrepo = null;

            try
            {
                datastore = this.datastore;
                cntx.CurrentDBContext = datastore;
                RepoLoader.SetupRepoDatabase(cntx, datastore);
                entityrepo = datastore.CreatePostHistoryRepo();
                // The connection is opened through the repository's RDBContext. With
                // UpdateTransaction set, a transaction begins before the first entity is written,
                // so the later commit or rollback covers every entity of the call.
                entityrepo.RDBContext.OpenRepoConnection(cntx, null);
                if(cntx.UpdateTransaction)
                    entityrepo.RDBContext.BeginRepoTransaction(cntx);

                var res = new List<PostHistoryUpdateResult>();
                var conf = new List<PostHistoryUpdateResult>();

                foreach(var e in entities)
                {
                    // A result whose ConflictItem is set goes into the conflict list, any other
                    // into the changed list. For three entities where only the second conflicts,
                    // ChangedEntities holds two results and ConflictEntities one.
                    var r = entityrepo.RepoAddOrUpdate(cntx, e);
                    if (r.ConflictItem != null)
                        conf.Add(r);
                    else
                        res.Add(r);
                }

                // Commit happens only after every entity has been processed; an exception from any
                // entity skips it and reaches the rollback below.
                if (cntx.UpdateTransaction)
                    entityrepo.RDBContext.CommitRepoAction(cntx);

                // OpMsgs carries cntx.OpResults as it stands after the writes, alongside the two
                // result arrays.
                return new ChangeOpResults<PostHistoryUpdateResult>() { OpMsgs = cntx.OpResults, ChangedEntities = res.ToArray(), ConflictEntities = conf.ToArray() };
            }
            catch (Exception e)
            {
                // Rollback runs only when a transaction was requested. The error is then reported
                // and null returned, so a caller must handle a null result on failure.
                if (cntx.UpdateTransaction) 
                    entityrepo.RDBContext.RollbackRepoAction(cntx);

                HandleException(e);
                return null;
            }
            finally
            {
                // The store closes the connection in every outcome, after either the commit or the
                // rollback.
                datastore.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Returns a block of page descriptors for the query over the set, continuing after
        /// prevlast. It is cached like the other reads, with one entry per set, query and previous
        /// item.
        /// </summary>
        public PostHistoryPageBlock NextPageBlock(CallContext cntx, PostHistorySet set, QueryExpresion qexpr, PostHistory prevlast)
        {
            if (cntx.DirectDataAccess) return _NextPageBlock(cntx, set, qexpr, prevlast);

            bool needrelease = false;
            bool needrelease_w = false;
            bool hasExceptionReported = true;

            // A null qexpr contributes empty text and a null prevlast the literal "null", so a
            // request with no previous item gets its own entry, separate from later pages.
            string cStr = Md5Key("NextPageBlock::" + cntx.CacheKey("PostHistory") + "_" + set.CacheKey + "_" + (qexpr != null ? qexpr.CacheKey : "")
                + "_" + (prevlast == null ? "null" : prevlast.CacheKey));

            PostHistoryPageBlock __sData;
            try
            {
                _lock.EnterReadLock(); needrelease = true;
                __sData = cache[cStr] as PostHistoryPageBlock;
                _lock.ExitReadLock(); needrelease = false;

                if (__sData == null)
                {
                    _lock.EnterWriteLock(); needrelease_w = true;
                    __sData = cache[cStr] as PostHistoryPageBlock;
                    if (__sData == null)
                    {
                        hasExceptionReported = false;
                        __sData = _NextPageBlock( cntx, set, qexpr, prevlast);
                        hasExceptionReported = true;
                        int seconds = 10;
                        if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["PostHistoryCacheTime"]))
                            seconds = int.Parse(System.Configuration.ConfigurationManager.AppSettings["PostHistoryCacheTime"]);

                        var ptm = new System.Runtime.Caching.CacheItem(cStr);
                        ptm.Value = __sData;
                        var policy = new System.Runtime.Caching.CacheItemPolicy();
                        policy.AbsoluteExpiration = DateTime.Now.AddSeconds(seconds);
                        policy.Priority = System.Runtime.Caching.CacheItemPriority.Default;

                        cache.Add(ptm, policy);
                    }
                    _lock.ExitWriteLock(); needrelease_w = false;
                }
                return __sData;
            }
            catch (Exception e)
            {
                if (hasExceptionReported)
                {
                    HandleException(e);
                    return null;
                }
                else
                    throw;
            }
            finally
            {
                if (needrelease) _lock.ExitReadLock();
                else if (needrelease_w) _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Builds the repository query from qexpr and the set, then asks for page blocks using the
        /// set's page size and block size, starting after prevlast.
        /// </summary>
        private PostHistoryPageBlock _NextPageBlock(CallContext cntx, PostHistorySet set, QueryExpresion qexpr, PostHistory prevlast)
        {
            StackExchangeRepoBase datastore = null;
            PostHistoryRepoBase entityrepo = null;
            try
            {
                
                datastore = this.datastore;
                cntx.CurrentDBContext = datastore;
                RepoLoader.SetupRepoDatabase(cntx, datastore);
                entityrepo = datastore.CreatePostHistoryRepo();
                entityrepo.RDBContext.OpenRepoConnection(cntx, null);

                // GetRepoQuery combines the optional query expression with the set; each query
                // method below builds its query the same way before running it.
                var op = entityrepo.GetRepoQuery(qexpr, set);

                return entityrepo.RepoGetPageBlocks(cntx, set.PageSize_, op, prevlast, set.PageBlockSize);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                // The connection is closed through the repository's RDBContext in every outcome.
                entityrepo.RDBContext.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Returns one page of entities after prevlast. The key includes the set, the query and
        /// prevlast, so each page position has its own cached sequence.
        /// </summary>
        public IEnumerable<PostHistory> GetPageItems(CallContext cntx, PostHistorySet set, QueryExpresion qexpr, PostHistory prevlast)
        {
            if (cntx.DirectDataAccess) return _GetPageItems(cntx, set, qexpr, prevlast);

            bool needrelease = false;
            bool needrelease_w = false;
            bool hasExceptionReported = true;

            // Key parts are joined by underscores, with empty text for a missing query and "null"
            // for a missing previous item.
            string cStr = Md5Key("GetPageItems::" + cntx.CacheKey("PostHistory") + "_" + set.CacheKey + "_" + (qexpr != null ? qexpr.CacheKey : "")
                + "_" + (prevlast == null ? "null" : prevlast.CacheKey));

            IEnumerable<PostHistory> __sData;
            try
            {
                _lock.EnterReadLock(); needrelease = true;
                __sData = cache[cStr] as IEnumerable<PostHistory>;
                _lock.ExitReadLock(); needrelease = false;

                if (__sData == null)
                {
                    _lock.EnterWriteLock(); needrelease_w = true;
                    __sData = cache[cStr] as IEnumerable<PostHistory>;
                    if (__sData == null)
                    {
                        hasExceptionReported = false;
                        __sData = _GetPageItems(cntx, set, qexpr, prevlast);
                        hasExceptionReported = true;
                        int seconds = 10;
                        if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["PostHistoryCacheTime"]))
                            seconds = int.Parse(System.Configuration.ConfigurationManager.AppSettings["PostHistoryCacheTime"]);

                        var ptm = new System.Runtime.Caching.CacheItem(cStr);
                        ptm.Value = __sData;
                        var policy = new System.Runtime.Caching.CacheItemPolicy();
                        policy.AbsoluteExpiration = DateTime.Now.AddSeconds(seconds);
                        policy.Priority = System.Runtime.Caching.CacheItemPriority.Default;

                        cache.Add(ptm, policy);
                    }
                    _lock.ExitWriteLock(); needrelease_w = false;
                }
                return __sData;
            }
            catch (Exception e)
            {
                if (hasExceptionReported)
                {
                    HandleException(e);
                    return null;
                }
                else
                    throw;
            }
            finally
            {
                if (needrelease) _lock.ExitReadLock();
                else if (needrelease_w) _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Runs the built query and returns the page of entities that follows prevlast; errors are
        /// reported and give null.
        /// </summary>
        private IEnumerable<PostHistory> _GetPageItems(CallContext cntx, PostHistorySet set, QueryExpresion qexpr, PostHistory prevlast)
        {
            StackExchangeRepoBase datastore = null;
            PostHistoryRepoBase entityrepo = null;

            try
            {
                
                datastore = this.datastore;
                cntx.CurrentDBContext = datastore;
                RepoLoader.SetupRepoDatabase(cntx, datastore);
                entityrepo = datastore.CreatePostHistoryRepo();
                entityrepo.RDBContext.OpenRepoConnection(cntx, null);
                

                var op = entityrepo.GetRepoQuery(qexpr, set);

                // The set's PageSize_ sets how many entities the repository returns for this page.
                return entityrepo.RepoGetPageItems(cntx, set.PageSize_, op, prevlast); 
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                entityrepo.RDBContext.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Returns how many entities match the query over the set. The count is stored as a boxed
        /// object because the null test for a miss needs a reference type. The inner method's -1 on
        /// failure is stored like any other count.
        /// </summary>
        public long QueryEntityCount(CallContext cntx, PostHistorySet set, QueryExpresion qexpr)
        {
            if (cntx.DirectDataAccess) return _QueryEntityCount(cntx, set, qexpr);

            bool needrelease = false;
            bool needrelease_w = false;
            bool hasExceptionReported = true;

            // The key has no previous-item part, because a count does not depend on the page
            // position.
            string cStr = Md5Key("QueryEntityCount::" + cntx.CacheKey("PostHistory") + "_" + set.CacheKey + "_" + (qexpr != null ? qexpr.CacheKey : ""));

            object __sData;
            try
            {
                _lock.EnterReadLock(); needrelease = true;
                __sData = cache[cStr];
                _lock.ExitReadLock(); needrelease = false;

                if (__sData == null)
                {
                    _lock.EnterWriteLock(); needrelease_w = true;
                    __sData = cache[cStr];
                    if (__sData == null)
                    {
                        hasExceptionReported = false;
                        __sData = _QueryEntityCount(cntx, set, qexpr);
                        hasExceptionReported = true;
                        int seconds = 10;
                        if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["PostHistoryCacheTime"]))
                            seconds = int.Parse(System.Configuration.ConfigurationManager.AppSettings["PostHistoryCacheTime"]);

                        var ptm = new System.Runtime.Caching.CacheItem(cStr);
                        ptm.Value = __sData;
                        var policy = new System.Runtime.Caching.CacheItemPolicy();
                        policy.AbsoluteExpiration = DateTime.Now.AddSeconds(seconds);
                        policy.Priority = System.Runtime.Caching.CacheItemPriority.Default;

                        cache.Add(ptm, policy);
                    }
                    _lock.ExitWriteLock(); needrelease_w = false;
                }
                // Unboxes the cached or freshly computed count produced by _QueryEntityCount.
                return (long)__sData;
            }
            catch (Exception e)
            {
                if (hasExceptionReported)
                {
                    HandleException(e);
                    // A reported error here yields 0, while a failure inside _QueryEntityCount
                    // yields -1; callers that test for <= 0 treat both as no matches.
                    return 0;
                }
                else
                    throw;
            }
            finally
            {
                if (needrelease) _lock.ExitReadLock();
                else if (needrelease_w) _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Builds the query and asks the repository for the number of matching items, returning -1
        /// after reporting any error.
        /// </summary>
        private long _QueryEntityCount(CallContext cntx, PostHistorySet set, QueryExpresion qexpr)
        {
            StackExchangeRepoBase datastore = null;
            PostHistoryRepoBase entityrepo = null;
            try
            {
                
                datastore = this.datastore;
                cntx.CurrentDBContext = datastore;
                RepoLoader.SetupRepoDatabase(cntx, datastore);
                entityrepo = datastore.CreatePostHistoryRepo();
                entityrepo.RDBContext.OpenRepoConnection(cntx, null);

                var op = entityrepo.GetRepoQuery(qexpr, set);

                return entityrepo.RepoQueryItemCount(cntx, op);
            }
            catch (Exception e)
            {
                HandleException(e);
                return -1;
            }
            finally
            {
                entityrepo.RDBContext.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Returns every entity matching the query over the set, cached as one sequence for the
        /// configured lifetime.
        /// </summary>
        public IEnumerable<PostHistory> QueryDatabase(CallContext cntx, PostHistorySet set, QueryExpresion qexpr)
        {
            if (cntx.DirectDataAccess) return _QueryDatabase(cntx, set, qexpr);

            bool needrelease = false;
            bool needrelease_w = false;
            bool hasExceptionReported = true;

            string cStr = Md5Key("QueryDatabase::" + cntx.CacheKey("PostHistory") + "_" + set.CacheKey + "_" + (qexpr != null ? qexpr.CacheKey : ""));

            IEnumerable<PostHistory> __sData;
            try
            {
                _lock.EnterReadLock(); needrelease = true;
                __sData = cache[cStr] as IEnumerable<PostHistory>;
                _lock.ExitReadLock(); needrelease = false;

                if (__sData == null)
                {
                    _lock.EnterWriteLock(); needrelease_w = true;
                    __sData = cache[cStr] as IEnumerable<PostHistory>;
                    if (__sData == null)
                    {
                        hasExceptionReported = false;
                        __sData = _QueryDatabase(cntx, set, qexpr);
                        hasExceptionReported = true;
                        int seconds = 10;
                        if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["PostHistoryCacheTime"]))
                            seconds = int.Parse(System.Configuration.ConfigurationManager.AppSettings["PostHistoryCacheTime"]);

                        var ptm = new System.Runtime.Caching.CacheItem(cStr);
                        ptm.Value = __sData;
                        var policy = new System.Runtime.Caching.CacheItemPolicy();
                        policy.AbsoluteExpiration = DateTime.Now.AddSeconds(seconds);
                        policy.Priority = System.Runtime.Caching.CacheItemPriority.Default;

                        cache.Add(ptm, policy);
                    }
                    _lock.ExitWriteLock(); needrelease_w = false;
                }
                return __sData;
            }
            catch (Exception e)
            {
                if (hasExceptionReported)
                {
                    HandleException(e);
                    return null;
                }
                else
                    throw;
            }
            finally
            {
                if (needrelease) _lock.ExitReadLock();
                else if (needrelease_w) _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Builds the query and reads all matching entities; errors are reported and give null.
        /// </summary>
        private IEnumerable<PostHistory> _QueryDatabase(CallContext cntx, PostHistorySet set, QueryExpresion qexpr)
        {
            StackExchangeRepoBase datastore = null;
            PostHistoryRepoBase entityrepo = null;
            try
            {
                
                datastore = this.datastore;
                cntx.CurrentDBContext = datastore; 
                RepoLoader.SetupRepoDatabase(cntx, datastore);
                entityrepo = datastore.CreatePostHistoryRepo();
                entityrepo.RDBContext.OpenRepoConnection(cntx, null);
                

                var op = entityrepo.GetRepoQuery(qexpr, set);

                // default(int?) passes no record limit, so QuerySetConstraints, which calls this
                // through QueryDatabase, sees every matching record.
                return entityrepo.RepoQueryAll(cntx, op, default(int?));
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                entityrepo.RDBContext.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Works like QueryDatabase but caps the result at maxRecords. The cap is part of the key,
        /// so results for caps of 10 and 50 are cached separately.
        /// </summary>
        public IEnumerable<PostHistory> QueryDatabaseLimited(CallContext cntx, PostHistorySet set, QueryExpresion qexpr, int maxRecords)
        {
            if (cntx.DirectDataAccess) return _QueryDatabaseLimited(cntx, set, qexpr, maxRecords);

            bool needrelease = false;
            bool needrelease_w = false;
            bool hasExceptionReported = true;

            string cStr = Md5Key("QueryDatabaseLimited::" + cntx.CacheKey("PostHistory") + "_" + set.CacheKey + "_" + (qexpr != null ? qexpr.CacheKey : "") + "_max:" + maxRecords);

            IEnumerable<PostHistory> __sData;
            try
            {
                _lock.EnterReadLock(); needrelease = true;
                __sData = cache[cStr] as IEnumerable<PostHistory>;
                _lock.ExitReadLock(); needrelease = false;

                if (__sData == null)
                {
                    _lock.EnterWriteLock(); needrelease_w = true;
                    __sData = cache[cStr] as IEnumerable<PostHistory>;
                    if (__sData == null)
                    {
                        hasExceptionReported = false;
                        __sData = _QueryDatabaseLimited(cntx, set, qexpr, maxRecords);
                        hasExceptionReported = true;
                        int seconds = 10;
                        if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["PostHistoryCacheTime"]))
                            seconds = int.Parse(System.Configuration.ConfigurationManager.AppSettings["PostHistoryCacheTime"]);

                        var ptm = new System.Runtime.Caching.CacheItem(cStr);
                        ptm.Value = __sData;
                        var policy = new System.Runtime.Caching.CacheItemPolicy();
                        policy.AbsoluteExpiration = DateTime.Now.AddSeconds(seconds);
                        policy.Priority = System.Runtime.Caching.CacheItemPriority.Default;

                        cache.Add(ptm, policy);
                    }
                    _lock.ExitWriteLock(); needrelease_w = false;
                }
                return __sData;
            }
            catch (Exception e)
            {
                if (hasExceptionReported)
                {
                    HandleException(e);
                    return null;
                }
                else
                    throw;
            }
            finally
            {
                if (needrelease) _lock.ExitReadLock();
                else if (needrelease_w) _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Builds the query and reads at most maxRecords matches; errors are reported and give
        /// null.
        /// </summary>
        private IEnumerable<PostHistory> _QueryDatabaseLimited(CallContext cntx, PostHistorySet set, QueryExpresion qexpr, int maxRecords)
        {
            StackExchangeRepoBase datastore = null;
            PostHistoryRepoBase entityrepo = null;
            try
            {
                
                datastore = this.datastore;
                cntx.CurrentDBContext = datastore;
                RepoLoader.SetupRepoDatabase(cntx, datastore);
                entityrepo = datastore.CreatePostHistoryRepo();
                entityrepo.RDBContext.OpenRepoConnection(cntx, null);
                

                var op = entityrepo.GetRepoQuery(qexpr, set);

                // maxRecords goes to the same repository call QueryDatabase uses, as the limit
                // argument.
                return entityrepo.RepoQueryAll(cntx, op, maxRecords);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                entityrepo.RDBContext.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Counts the entities that match both the query and the given foreign-key constraints; it
        /// is cached and handles failure like QueryEntityCount.
        /// </summary>
        public long ConstraintQueryEntityCount(CallContext cntx, PostHistorySet set, PostHistorySetConstraints constraints, QueryExpresion qexpr)
        {
            if (cntx.DirectDataAccess) return _ConstraintQueryEntityCount(cntx, set, constraints, qexpr);

            bool needrelease = false;
            bool needrelease_w = false;
            bool hasExceptionReported = true;

            // The constraints' cache key follows the set's key after an underscore and is followed
            // by the query key with no separator.
            string cStr = Md5Key("ConstraintQueryEntityCount::" + cntx.CacheKey("PostHistory") + "_" + set.CacheKey + "_" + constraints.CacheKey + (qexpr != null ? qexpr.CacheKey : ""));

            object __sData;
            try
            {
                _lock.EnterReadLock(); needrelease = true;
                __sData = cache[cStr];
                _lock.ExitReadLock(); needrelease = false;

                if (__sData == null)
                {
                    _lock.EnterWriteLock(); needrelease_w = true;
                    __sData = cache[cStr];
                    if (__sData == null)
                    {
                        hasExceptionReported = false;
                        __sData = _ConstraintQueryEntityCount(cntx, set, constraints, qexpr);
                        hasExceptionReported = true;
                        int seconds = 10;
                        if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["PostHistoryCacheTime"]))
                            seconds = int.Parse(System.Configuration.ConfigurationManager.AppSettings["PostHistoryCacheTime"]);

                        var ptm = new System.Runtime.Caching.CacheItem(cStr);
                        ptm.Value = __sData;
                        var policy = new System.Runtime.Caching.CacheItemPolicy();
                        policy.AbsoluteExpiration = DateTime.Now.AddSeconds(seconds);
                        policy.Priority = System.Runtime.Caching.CacheItemPriority.Default;

                        cache.Add(ptm, policy);
                    }
                    _lock.ExitWriteLock(); needrelease_w = false;
                }
                return (long)__sData;
            }
            catch (Exception e)
            {
                if (hasExceptionReported)
                {
                    HandleException(e);
                    return 0;
                }
                else
                    throw;
            }
            finally
            {
                if (needrelease) _lock.ExitReadLock();
                else if (needrelease_w) _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Counts through RepoConstraintQueryCount with the built query and the constraints,
        /// returning -1 after reporting any error.
        /// </summary>
        private long _ConstraintQueryEntityCount(CallContext cntx, PostHistorySet set, PostHistorySetConstraints constraints, QueryExpresion qexpr)
        {
            StackExchangeRepoBase datastore = null;
            PostHistoryRepoBase entityrepo = null;
            try
            {
                
                datastore = this.datastore;
                cntx.CurrentDBContext = datastore;
                RepoLoader.SetupRepoDatabase(cntx, datastore);
                entityrepo = datastore.CreatePostHistoryRepo();
                entityrepo.RDBContext.OpenRepoConnection(cntx, null);

                var op = entityrepo.GetRepoQuery(qexpr, set);

                return entityrepo.RepoConstraintQueryCount(cntx, constraints, op);
            }
            catch (Exception e)
            {
                HandleException(e);
                return -1;
            }
            finally
            {
                entityrepo.RDBContext.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Takes several constraint sets at once and returns the matches the repository finds for
        /// them under the query. The key folds in all constraint sets through _constraintSetsKey.
        /// </summary>
        public ConstraintsPtr[] ConstraintsFindMatches(CallContext cntx, PostHistorySet set, PostHistorySetConstraints[] cnstSets, QueryExpresion qexpr)
        {
            if (cntx.DirectDataAccess) return _ConstraintsFindMatches(cntx, set, cnstSets, qexpr);

            bool needrelease = false;
            bool needrelease_w = false;
            bool hasExceptionReported = true;

            // The key is built before the try block, so a null cnstSets throws from
            // _constraintSetsKey straight to the caller, before any lock is taken.
            string cStr = Md5Key("ConstraintsFindMatches::" + cntx.CacheKey("PostHistory") + "_" + set.CacheKey + "_" + _constraintSetsKey(cnstSets) + (qexpr != null ? qexpr.CacheKey : ""));

            ConstraintsPtr[] __sData;
            try
            {
                _lock.EnterReadLock(); needrelease = true;
                __sData = cache[cStr] as ConstraintsPtr[];
                _lock.ExitReadLock(); needrelease = false;

                if (__sData == null)
                {
                    _lock.EnterWriteLock(); needrelease_w = true;
                    __sData = cache[cStr] as ConstraintsPtr[];
                    if (__sData == null)
                    {
                        hasExceptionReported = false;
                        __sData = _ConstraintsFindMatches(cntx, set, cnstSets, qexpr);
                        hasExceptionReported = true;
                        int seconds = 10;
                        if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["PostHistoryCacheTime"]))
                            seconds = int.Parse(System.Configuration.ConfigurationManager.AppSettings["PostHistoryCacheTime"]);

                        var ptm = new System.Runtime.Caching.CacheItem(cStr);
                        ptm.Value = __sData;
                        var policy = new System.Runtime.Caching.CacheItemPolicy();
                        policy.AbsoluteExpiration = DateTime.Now.AddSeconds(seconds);
                        policy.Priority = System.Runtime.Caching.CacheItemPriority.Default;

                        cache.Add(ptm, policy);
                    }
                    _lock.ExitWriteLock(); needrelease_w = false;
                }
                return __sData;
            }
            catch (Exception e)
            {
                if (hasExceptionReported)
                {
                    HandleException(e);
                    return null;
                }
                else
                    throw;
            }
            finally
            {
                if (needrelease) _lock.ExitReadLock();
                else if (needrelease_w) _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Concatenates each constraint set's cache key followed by ", " in array order. Keys "k1"
        /// and "k2" give "k1, k2, ", and an empty array gives empty text.
        /// </summary>
        private string _constraintSetsKey(PostHistorySetConstraints[] cnstSets)
        {
            string r = "";

            foreach (var cns in cnstSets)
            {
                r = r + cns.CacheKey + ", ";
            }

            return r;
        }

        /// <summary>
        /// Builds the query and passes it with all constraint sets to the repository in a single
        /// call; errors are reported and give null.
        /// </summary>
        private ConstraintsPtr[] _ConstraintsFindMatches(CallContext cntx, PostHistorySet set, PostHistorySetConstraints[] cnstSets, QueryExpresion qexpr)
        {
            StackExchangeRepoBase datastore = null;
            PostHistoryRepoBase entityrepo = null;
            try
            {
                
                datastore = this.datastore;
                cntx.CurrentDBContext = datastore;
                RepoLoader.SetupRepoDatabase(cntx, datastore);
                entityrepo = datastore.CreatePostHistoryRepo();
                entityrepo.RDBContext.OpenRepoConnection(cntx, null);

                var op = entityrepo.GetRepoQuery(qexpr, set);

                return entityrepo.RepoConstraintsFindMatches(cntx, cnstSets, op);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                entityrepo.RDBContext.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Returns every entity matching the query and one constraint set, with no record limit,
        /// cached per set, constraints and query.
        /// </summary>
        public IEnumerable<PostHistory> ConstraintQuery(CallContext cntx, PostHistorySet set, PostHistorySetConstraints constraints, QueryExpresion qexpr)
        {
            if (cntx.DirectDataAccess) return _ConstraintQuery(cntx, set, constraints, qexpr);

            bool needrelease = false;
            bool needrelease_w = false;
            bool hasExceptionReported = true;

            string cStr = Md5Key("ConstraintQuery::" + cntx.CacheKey("PostHistory") + "_" + set.CacheKey + "_" + constraints.CacheKey + (qexpr != null ? qexpr.CacheKey : ""));

            IEnumerable<PostHistory> __sData;
            try
            {
                _lock.EnterReadLock(); needrelease = true;
                __sData = cache[cStr] as IEnumerable<PostHistory>;
                _lock.ExitReadLock(); needrelease = false;

                if (__sData == null)
                {
                    _lock.EnterWriteLock(); needrelease_w = true;
                    __sData = cache[cStr] as IEnumerable<PostHistory>;
                    if (__sData == null)
                    {
                        hasExceptionReported = false;
                        __sData = _ConstraintQuery(cntx, set, constraints, qexpr);
                        hasExceptionReported = true;
                        int seconds = 10;
                        if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["PostHistoryCacheTime"]))
                            seconds = int.Parse(System.Configuration.ConfigurationManager.AppSettings["PostHistoryCacheTime"]);

                        var ptm = new System.Runtime.Caching.CacheItem(cStr);
                        ptm.Value = __sData;
                        var policy = new System.Runtime.Caching.CacheItemPolicy();
                        policy.AbsoluteExpiration = DateTime.Now.AddSeconds(seconds);
                        policy.Priority = System.Runtime.Caching.CacheItemPriority.Default;

                        cache.Add(ptm, policy);
                    }
                    _lock.ExitWriteLock(); needrelease_w = false;
                }
                return __sData;
            }
            catch (Exception e)
            {
                if (hasExceptionReported)
                {
                    HandleException(e);
                    return null;
                }
                else
                    throw;
            }
            finally
            {
                if (needrelease) _lock.ExitReadLock();
                else if (needrelease_w) _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Builds the query and runs it with the constraints through RepoConstraintQueryAll.
        /// </summary>
        private IEnumerable<PostHistory> _ConstraintQuery(CallContext cntx, PostHistorySet set, PostHistorySetConstraints constraints, QueryExpresion qexpr)
        {
            StackExchangeRepoBase datastore = null;
            PostHistoryRepoBase entityrepo = null;
            try
            {
                
                datastore = this.datastore;
                cntx.CurrentDBContext = datastore;
                RepoLoader.SetupRepoDatabase(cntx, datastore);
                entityrepo = datastore.CreatePostHistoryRepo();
                entityrepo.RDBContext.OpenRepoConnection(cntx, null);

                var op = entityrepo.GetRepoQuery(qexpr, set);

                // A null limit asks for all matching rows, in the same way QueryDatabase passes no
                // limit.
                return entityrepo.RepoConstraintQueryAll(cntx, constraints, op, null);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                entityrepo.RDBContext.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Constrained query capped at maxRecords. The cap appears in the key after "_max:", so
        /// different caps do not share results.
        /// </summary>
        public IEnumerable<PostHistory> ConstraintQueryLimited(CallContext cntx, PostHistorySet set, PostHistorySetConstraints constraints, QueryExpresion qexpr, int maxRecords)
        {
            if (cntx.DirectDataAccess) return _ConstraintQueryLimited(cntx, set, constraints, qexpr, maxRecords);

            bool needrelease = false;
            bool needrelease_w = false;
            bool hasExceptionReported = true;

            string cStr = Md5Key("ConstraintQueryLimited::" + cntx.CacheKey("PostHistory") + "_" + set.CacheKey + "_" + constraints.CacheKey + (qexpr != null ? qexpr.CacheKey : "") + "_max:" + maxRecords);

            IEnumerable<PostHistory> __sData;
            try
            {
                _lock.EnterReadLock(); needrelease = true;
                __sData = cache[cStr] as IEnumerable<PostHistory>;
                _lock.ExitReadLock(); needrelease = false;

                if (__sData == null)
                {
                    _lock.EnterWriteLock(); needrelease_w = true;
                    __sData = cache[cStr] as IEnumerable<PostHistory>;
                    if (__sData == null)
                    {
                        hasExceptionReported = false;
                        __sData = _ConstraintQueryLimited(cntx, set, constraints, qexpr, maxRecords);
                        hasExceptionReported = true;
                        int seconds = 10;
                        if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["PostHistoryCacheTime"]))
                            seconds = int.Parse(System.Configuration.ConfigurationManager.AppSettings["PostHistoryCacheTime"]);

                        var ptm = new System.Runtime.Caching.CacheItem(cStr);
                        ptm.Value = __sData;
                        var policy = new System.Runtime.Caching.CacheItemPolicy();
                        policy.AbsoluteExpiration = DateTime.Now.AddSeconds(seconds);
                        policy.Priority = System.Runtime.Caching.CacheItemPriority.Default;

                        cache.Add(ptm, policy);
                    }
                    _lock.ExitWriteLock(); needrelease_w = false;
                }
                return __sData;
            }
            catch (Exception e)
            {
                if (hasExceptionReported)
                {
                    HandleException(e);
                    return null;
                }
                else
                    throw;
            }
            finally
            {
                if (needrelease) _lock.ExitReadLock();
                else if (needrelease_w) _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Builds the query and runs the constrained read with maxRecords as the limit.
        /// </summary>
        private IEnumerable<PostHistory> _ConstraintQueryLimited(CallContext cntx, PostHistorySet set, PostHistorySetConstraints constraints, QueryExpresion qexpr, int maxRecords)
        {
            StackExchangeRepoBase datastore = null;
            PostHistoryRepoBase entityrepo = null;
            try
            {
                
                datastore = this.datastore;
                cntx.CurrentDBContext = datastore;
                RepoLoader.SetupRepoDatabase(cntx, datastore);
                entityrepo = datastore.CreatePostHistoryRepo();
                entityrepo.RDBContext.OpenRepoConnection(cntx, null);

                var op = entityrepo.GetRepoQuery(qexpr, set);
                
                return entityrepo.RepoConstraintQueryAll(cntx, constraints, op, maxRecords);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                entityrepo.RDBContext.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Loads the PostHistoryType row the entity points to, cached under the entity's own cache
        /// key.
        /// </summary>
        public PostHistoryType MaterializePostHistoryTypeRef(CallContext cntx, PostHistory entity)
        {
            if (cntx.DirectDataAccess) return _MaterializePostHistoryTypeRef(cntx, entity);

            bool needrelease = false;
            bool needrelease_w = false;
            bool hasExceptionReported = true;
            // Two entity objects with the same CacheKey share one cached type entry.
            string cStr = Md5Key("MaterializePostHistoryTypeRef::" + cntx.CacheKey("PostHistory") + "_" + entity.CacheKey);
            PostHistoryType __sData;
            try
            {
                _lock.EnterReadLock(); needrelease = true;
                __sData = cache[cStr] as PostHistoryType;
                _lock.ExitReadLock(); needrelease = false;

                if (__sData == null)
                {
                    _lock.EnterWriteLock(); needrelease_w = true;
                    __sData = cache[cStr] as PostHistoryType;
                    if (__sData == null)
                    {
                        hasExceptionReported = false;
                        __sData = _MaterializePostHistoryTypeRef(cntx, entity);
                        hasExceptionReported = true;
                        int seconds = 10;
                        if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["PostHistoryCacheTime"]))
                            seconds = int.Parse(System.Configuration.ConfigurationManager.AppSettings["PostHistoryCacheTime"]);

                        var ptm = new System.Runtime.Caching.CacheItem(cStr);
                        ptm.Value = __sData;
                        var policy = new System.Runtime.Caching.CacheItemPolicy();
                        policy.AbsoluteExpiration = DateTime.Now.AddSeconds(seconds);
                        policy.Priority = System.Runtime.Caching.CacheItemPriority.Default;

                        cache.Add(ptm, policy);
                    }
                    _lock.ExitWriteLock(); needrelease_w = false;
                }
                return __sData;
            }
            catch (Exception e)
            {
                if (hasExceptionReported)
                {
                    HandleException(e);
                    return null;
                }
                else
                    throw;
            }
            finally
            {
                if (needrelease) _lock.ExitReadLock();
                else if (needrelease_w) _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Reads the referenced type for the entity over a freshly opened connection; errors are
        /// reported and give null.
        /// </summary>
        private PostHistoryType _MaterializePostHistoryTypeRef(CallContext cntx, PostHistory entity)
        {
            StackExchangeRepoBase datastore = null;
            PostHistoryRepoBase entityrepo = null;
            try
            {
                
                datastore = this.datastore;
                cntx.CurrentDBContext = datastore;
                RepoLoader.SetupRepoDatabase(cntx, datastore);
                entityrepo = datastore.CreatePostHistoryRepo();
                entityrepo.RDBContext.OpenRepoConnection(cntx, null);

                return entityrepo.LoadUpperPostHistoryTypeRef(cntx, entity);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                entityrepo.RDBContext.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Loads the Post the entity refers to, cached per entity key for the configured lifetime.
        /// </summary>
        public Post MaterializePostRef(CallContext cntx, PostHistory entity)
        {
            if (cntx.DirectDataAccess) return _MaterializePostRef(cntx, entity);

            bool needrelease = false;
            bool needrelease_w = false;
            bool hasExceptionReported = true;
            string cStr = Md5Key("MaterializePostRef::" + cntx.CacheKey("PostHistory") + "_" + entity.CacheKey);
            Post __sData;
            try
            {
                _lock.EnterReadLock(); needrelease = true;
                __sData = cache[cStr] as Post;
                _lock.ExitReadLock(); needrelease = false;

                if (__sData == null)
                {
                    _lock.EnterWriteLock(); needrelease_w = true;
                    __sData = cache[cStr] as Post;
                    if (__sData == null)
                    {
                        hasExceptionReported = false;
                        __sData = _MaterializePostRef(cntx, entity);
                        hasExceptionReported = true;
                        int seconds = 10;
                        if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["PostHistoryCacheTime"]))
                            seconds = int.Parse(System.Configuration.ConfigurationManager.AppSettings["PostHistoryCacheTime"]);

                        var ptm = new System.Runtime.Caching.CacheItem(cStr);
                        ptm.Value = __sData;
                        var policy = new System.Runtime.Caching.CacheItemPolicy();
                        policy.AbsoluteExpiration = DateTime.Now.AddSeconds(seconds);
                        policy.Priority = System.Runtime.Caching.CacheItemPriority.Default;

                        cache.Add(ptm, policy);
                    }
                    _lock.ExitWriteLock(); needrelease_w = false;
                }
                return __sData;
            }
            catch (Exception e)
            {
                if (hasExceptionReported)
                {
                    HandleException(e);
                    return null;
                }
                else
                    throw;
            }
            finally
            {
                if (needrelease) _lock.ExitReadLock();
                else if (needrelease_w) _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Reads the referenced Post through LoadUpperPostRef; errors are reported and give null.
        /// </summary>
        private Post _MaterializePostRef(CallContext cntx, PostHistory entity)
        {
            StackExchangeRepoBase datastore = null;
            PostHistoryRepoBase entityrepo = null;
            try
            {
                
                datastore = this.datastore;
                cntx.CurrentDBContext = datastore;
                RepoLoader.SetupRepoDatabase(cntx, datastore);
                entityrepo = datastore.CreatePostHistoryRepo();
                entityrepo.RDBContext.OpenRepoConnection(cntx, null);

                return entityrepo.LoadUpperPostRef(cntx, entity);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                entityrepo.RDBContext.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Loads the User the entity refers to. A null result is returned without being cached, so
        /// a null lookup runs again on every call.
        /// </summary>
        public User MaterializeUserRef(CallContext cntx, PostHistory entity)
        {
            if (cntx.DirectDataAccess) return _MaterializeUserRef(cntx, entity);

            bool needrelease = false;
            bool needrelease_w = false;
            bool hasExceptionReported = true;
            string cStr = Md5Key("MaterializeUserRef::" + cntx.CacheKey("PostHistory") + "_" + entity.CacheKey);
            User __sData;
            try
            {
                _lock.EnterReadLock(); needrelease = true;
                __sData = cache[cStr] as User;
                _lock.ExitReadLock(); needrelease = false;

                if (__sData == null)
                {
                    _lock.EnterWriteLock(); needrelease_w = true;
                    __sData = cache[cStr] as User;
                    if (__sData == null)
                    {
                        hasExceptionReported = false;
                        __sData = _MaterializeUserRef(cntx, entity);
                        hasExceptionReported = true;
                        int seconds = 10;
                        if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["PostHistoryCacheTime"]))
                            seconds = int.Parse(System.Configuration.ConfigurationManager.AppSettings["PostHistoryCacheTime"]);

                        // Only a non-null user is stored. The same rule applies in
                        // LoadEntityByKey, LoadEntityGraphRecurs, LoadEntityByNature,
                        // LoadEntityComment and LoadEntityText.
                        if (__sData != null)
                        {
                            var ptm = new System.Runtime.Caching.CacheItem(cStr);
                            ptm.Value = __sData;
                            var policy = new System.Runtime.Caching.CacheItemPolicy();
                            policy.AbsoluteExpiration = DateTime.Now.AddSeconds(seconds);
                            policy.Priority = System.Runtime.Caching.CacheItemPriority.Default;

                            cache.Add(ptm, policy);
                        }
                    }
                    _lock.ExitWriteLock(); needrelease_w = false;
                }
                return __sData;
            }
            catch (Exception e)
            {
                if (hasExceptionReported)
                {
                    HandleException(e);
                    return null;
                }
                else
                    throw;
            }
            finally
            {
                if (needrelease) _lock.ExitReadLock();
                else if (needrelease_w) _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Reads the referenced User through LoadUpperUserRef; errors are reported and give null.
        /// </summary>
        private User _MaterializeUserRef(CallContext cntx, PostHistory entity)
        {
            StackExchangeRepoBase datastore = null;
            PostHistoryRepoBase entityrepo = null;
            try
            {
                
                datastore = this.datastore;
                cntx.CurrentDBContext = datastore;
                RepoLoader.SetupRepoDatabase(cntx, datastore);
                entityrepo = datastore.CreatePostHistoryRepo();
                entityrepo.RDBContext.OpenRepoConnection(cntx, null);

                return entityrepo.LoadUpperUserRef(cntx, entity);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                entityrepo.RDBContext.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Holds the later pages of constraint results built by QuerySetConstraints, keyed by the
        /// GUID string placed in the previous page's NextPageId. Each entry is removed when it is
        /// fetched.
        /// </summary>
        private static Dictionary<string, PostHistorySetConstraintsColl> __dicConstr = new Dictionary<string, PostHistorySetConstraintsColl>();
        /// <summary>
        /// Groups the records matching a filtered query into distinct type, post and user
        /// foreign-key combinations, each with a record count, and returns them in pages of at most
        /// max combinations. The first page is returned directly. The rest are stored in
        /// __dicConstr and fetched one at a time by passing the previous page's NextPageId as
        /// nextId.
        /// </summary>
        public PostHistorySetConstraintsColl QuerySetConstraints(CallContext cntx, PostHistorySet set, QueryExpresion qexpr, int max, string nextId)
        {
            PostHistorySetConstraintsColl res = null;
            // A non-empty nextId only fetches a page; set and qexpr are ignored. A stored page is
            // returned once and then removed, so a second request with the same ID, or an unknown
            // ID, returns null.
            if (!string.IsNullOrEmpty(nextId))
            {
                if (__dicConstr.TryGetValue(nextId, out res))
                {
                    __dicConstr.Remove(nextId);
                    return res;
                }
                else
                    return null;
            }
            else
            {
                // Without a set filter the method does not enumerate; it throws to the caller
                // rather than reporting through HandleException.
                if (string.IsNullOrEmpty(set.SetFilter))
                    throw new Exception("Unlimited set is not handled.");

                res = new PostHistorySetConstraintsColl();
                // The total comes through the cached QueryEntityCount, so a recent identical count
                // query is reused.
                res.AllCounts = this.QueryEntityCount(cntx, set, qexpr);
                // firstPage keeps a reference to the first collection, because res is reassigned
                // each time a page closes.
                var firstPage = res;

                // Zero, or the -1 failure value, returns the collection with only AllCounts set.
                if (res.AllCounts <= 0)
                    return res;
                else
                {
                    // When the matches exceed 5% of the set's EntityCount, only the count is
                    // returned. For example, 30 matches out of 1000 (3%) go on to build
                    // constraints, while 80 out of 1000 (8%) stop here.
                    if ((double)res.AllCounts / set.EntityCount > 0.05)
                        return res;

                    var wholeconstrs = new List<PostHistorySetConstraints>();
                    var pagecontrs = new List<PostHistorySetConstraints>();
                    // All matching records are loaded through the cached QueryDatabase, without a
                    // record limit.
                    var recs = this.QueryDatabase(cntx, set, qexpr);
                    string nextk = null;

                    foreach (var e in recs)
                    {
                        // Each record's type, post and user IDs form its combination; a null
                        // UserId is kept as a null key value.
                        PostHistorySetConstraints constr = new PostHistorySetConstraints()
                        {
                            PostHistoryTypeIdWrap = new ForeignKeyData<byte> { KeyValue = e.PostHistoryTypeId },
                            PostIdWrap = new ForeignKeyData<int> { KeyValue = e.PostId },
                            UserIdWrap = new ForeignKeyData<int?> { KeyValue = e.UserId },
                            
                        };

                        // Linear search for an equal combination among all those seen so far,
                        // across every page. Since a combination is added only when none is found,
                        // at most one can match.
                        var cnst = wholeconstrs.Where(d => d.IsTheSameAs(constr)).SingleOrDefault();
                        if (cnst == null)
                        {
                            // A new combination starts at count 1 and is added to both the overall
                            // list and the current page. Later equal records raise the count on
                            // this same object, so the count stays correct after its page has
                            // closed.
                            constr.ItemCount = 1;
                            wholeconstrs.Add(constr);
                            pagecontrs.Add(constr);

                            // When the page reaches max combinations it closes with a new GUID as
                            // NextPageId, and a fresh collection is stored under that GUID to
                            // receive the following combinations. With max 2 and combinations A,
                            // B, C, the first page holds A and B and the stored page holds C.
                            if (pagecontrs.Count >= max)
                            {
                                nextk = System.Guid.NewGuid().ToString();
                                res.NextPageId = nextk;
                                res.AvailableOnes = pagecontrs.ToArray();

                                pagecontrs = new List<PostHistorySetConstraints>();
                                res = new PostHistorySetConstraintsColl();
                                __dicConstr[nextk] = res;
                            }
                        }
                        else
                            cnst.ItemCount++;
                    }
                    // The last open page receives the remaining combinations; if the previous page
                    // closed exactly at max, the stored page ends with an empty array.
                    res.AvailableOnes = pagecontrs.ToArray();

                    // NextPageId on the returned page is set only if at least one page closed.
                    // AllCounts holds the total, while the stored pages are new collections whose
                    // AllCounts is never assigned.
                    return firstPage;
                }
            }
        }


        /// <summary>
        /// Loads one entity by primary key, cached per key value; a null result is not cached.
        /// </summary>
        public PostHistory LoadEntityByKey(CallContext cntx, int _Id)
        {
            if (cntx.DirectDataAccess) return _LoadEntityByKey(cntx, _Id);

            bool needrelease = false;
            bool needrelease_w = false;
            bool hasExceptionReported = true;
            // For key 42, the hashed text is "LoadEntityByKey::" plus the context key plus "_42".
            string cStr = Md5Key("LoadEntityByKey::" + cntx.CacheKey("PostHistory") + "_" + _Id);
            PostHistory __sData;
            try
            {
                _lock.EnterReadLock(); needrelease = true;
                __sData = cache[cStr] as PostHistory;
                _lock.ExitReadLock(); needrelease = false;

                if (__sData == null)
                {
                    _lock.EnterWriteLock(); needrelease_w = true;
                    __sData = cache[cStr] as PostHistory;
                    if (__sData == null)
                    {
                        hasExceptionReported = false;
                        __sData = _LoadEntityByKey(cntx, _Id);
                        hasExceptionReported = true;
                        int seconds = 10;
                        if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["PostHistoryCacheTime"]))
                            seconds = int.Parse(System.Configuration.ConfigurationManager.AppSettings["PostHistoryCacheTime"]);

                        if (__sData != null)
                        {
                            var ptm = new System.Runtime.Caching.CacheItem(cStr);
                            ptm.Value = __sData;
                            var policy = new System.Runtime.Caching.CacheItemPolicy();
                            policy.AbsoluteExpiration = DateTime.Now.AddSeconds(seconds);
                            policy.Priority = System.Runtime.Caching.CacheItemPriority.Default;

                            cache.Add(ptm, policy);
                        }
                    }
                    _lock.ExitWriteLock(); needrelease_w = false;
                }
                return __sData;
            }
            catch (Exception e)
            {
                if (hasExceptionReported)
                {
                    HandleException(e);
                    return null;
                }
                else
                    throw;
            }
            finally
            {
                if (needrelease) _lock.ExitReadLock();
                else if (needrelease_w) _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Looks up the entity through RepoLookupByKey; errors are reported and give null.
        /// </summary>
        private PostHistory _LoadEntityByKey(CallContext cntx, int _Id)
        {
            StackExchangeRepoBase datastore = null;
            PostHistoryRepoBase entityrepo = null;
            try
            {
                
                datastore = this.datastore;
                cntx.CurrentDBContext = datastore;
                RepoLoader.SetupRepoDatabase(cntx, datastore);
                entityrepo = datastore.CreatePostHistoryRepo();
                entityrepo.RDBContext.OpenRepoConnection(cntx, null);

                var res = entityrepo.RepoLookupByKey(cntx, _Id);

                return res;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                // Here the connection is closed through the store rather than the repository's
                // RDBContext, as in _GetSetInfo.
                datastore.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Loads the entity together with the related sets the arguments select, cached per ID and
        /// per selection. The selection is encoded into cntrls, so different selections get
        /// different entries.
        /// </summary>
        public PostHistory LoadEntityGraphRecurs(CallContext cntx, int _Id, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
        {
            if (cntx.DirectDataAccess) return _LoadEntityGraphRecurs(cntx, _Id, excludedSets, futherDrillSets);

            // With both arrays null, the encoded text is "::ALL::futher::NONE". With excludedSets
            // holding X and one drill set Y whose RelatedSets is null, it is
            // "::X::futher::Y>>ALL".
            string cntrls = "";
            if (excludedSets != null)
            {
                foreach (EntitySetType st in excludedSets)
                {
                    cntrls += "::" + st.ToString();
                }
            }
            else cntrls += "::ALL";
            cntrls += "::futher";
            if (futherDrillSets != null)
            {
                foreach (var p in futherDrillSets)
                {
                    cntrls += "::" + p.SetType.ToString();
                    // Listed related sets follow ">>", each prefixed by "::", while a null list is
                    // written as ">>ALL", which keeps the two cases apart in the key.
                    if (p.RelatedSets != null)
                    {
                        cntrls += ">>";
                        foreach (var q in p.RelatedSets)
                        {
                            cntrls += "::" + q.ToString();
                        }
                    }
                    else
                        cntrls += ">>ALL";
                }
            }
            else
                cntrls += "::NONE";

            bool needrelease = false;
            bool needrelease_w = false;
            bool hasExceptionReported = true;
            string cStr = Md5Key("LoadEntityGraphRecurs::" + cntx.CacheKey("PostHistory") + "_" + _Id + cntrls);
            PostHistory __sData;
            try
            {
                _lock.EnterReadLock(); needrelease = true;
                __sData = cache[cStr] as PostHistory;
                _lock.ExitReadLock(); needrelease = false;

                if (__sData == null)
                {
                    _lock.EnterWriteLock(); needrelease_w = true;
                    __sData = cache[cStr] as PostHistory;
                    if (__sData == null)
                    {
                        hasExceptionReported = false;
                        __sData = _LoadEntityGraphRecurs(cntx, _Id, excludedSets, futherDrillSets);
                        hasExceptionReported = true;
                        int seconds = 10;
                        if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["PostHistoryCacheTime"]))
                            seconds = int.Parse(System.Configuration.ConfigurationManager.AppSettings["PostHistoryCacheTime"]);

                        if (__sData != null)
                        {
                            var ptm = new System.Runtime.Caching.CacheItem(cStr);
                            ptm.Value = __sData;
                            var policy = new System.Runtime.Caching.CacheItemPolicy();
                            policy.AbsoluteExpiration = DateTime.Now.AddSeconds(seconds);
                            policy.Priority = System.Runtime.Caching.CacheItemPriority.Default;

                            cache.Add(ptm, policy);
                        }
                    }
                    _lock.ExitWriteLock(); needrelease_w = false;
                }
                return __sData;
            }
            catch (Exception e)
            {
                if (hasExceptionReported)
                {
                    HandleException(e);
                    return null;
                }
                else
                    throw;
            }
            finally
            {
                if (needrelease) _lock.ExitReadLock();
                else if (needrelease_w) _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Passes the ID and both selection arrays unchanged to RepoLoadEntityGraphRecurs; errors
        /// are reported and give null.
        /// </summary>
        private PostHistory _LoadEntityGraphRecurs(CallContext cntx, int _Id, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
        {
            StackExchangeRepoBase datastore = null;
            PostHistoryRepoBase entityrepo = null;
            try
            {

                datastore = this.datastore;
                cntx.CurrentDBContext = datastore;
                RepoLoader.SetupRepoDatabase(cntx, datastore);
                entityrepo = datastore.CreatePostHistoryRepo();
                entityrepo.RDBContext.OpenRepoConnection(cntx, null);

                var res = entityrepo.RepoLoadEntityGraphRecurs(cntx, _Id, excludedSets, futherDrillSets);

                return res;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                datastore.CloseRepoConnection(cntx);
            }
        }


        /// <summary>
        /// Looks up entities by type, post, user and revision GUID and caches the resulting list; a
        /// null list is not cached.
        /// </summary>
        public List<PostHistory> LoadEntityByNature(CallContext cntx, byte _PostHistoryTypeId, int _PostId, int? _UserId, string _RevisionGUID)
        {
            if (cntx.DirectDataAccess) return _LoadEntityByNature(cntx, _PostHistoryTypeId, _PostId, _UserId, _RevisionGUID);

            bool needrelease = false;
            bool needrelease_w = false;
            bool hasExceptionReported = true;
            // A null _UserId or _RevisionGUID concatenates as empty text; type 2, post 7, no user
            // and revision g give "_2_7__g" after the context key.
            string cStr = Md5Key("LoadEntityByKey::" + cntx.CacheKey("PostHistory") + "_" + _PostHistoryTypeId + "_" + _PostId + "_" + _UserId + "_" + _RevisionGUID);
            List<PostHistory> __sData;
            try
            {
                _lock.EnterReadLock(); needrelease = true;
                __sData = cache[cStr] as List<PostHistory>;
                _lock.ExitReadLock(); needrelease = false;

                if (__sData == null)
                {
                    _lock.EnterWriteLock(); needrelease_w = true;
                    __sData = cache[cStr] as List<PostHistory>;
                    if (__sData == null)
                    {
                        hasExceptionReported = false;
                        __sData = _LoadEntityByNature(cntx, _PostHistoryTypeId, _PostId, _UserId, _RevisionGUID);
                        hasExceptionReported = true;
                        int seconds = 10;
                        if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["PostHistoryCacheTime"]))
                            seconds = int.Parse(System.Configuration.ConfigurationManager.AppSettings["PostHistoryCacheTime"]);

                        if (__sData != null)
                        {
                            var ptm = new System.Runtime.Caching.CacheItem(cStr);
                            ptm.Value = __sData;
                            var policy = new System.Runtime.Caching.CacheItemPolicy();
                            policy.AbsoluteExpiration = DateTime.Now.AddSeconds(seconds);
                            policy.Priority = System.Runtime.Caching.CacheItemPriority.Default;

                            cache.Add(ptm, policy);
                        }
                    }
                    _lock.ExitWriteLock(); needrelease_w = false;
                }
                return __sData;
            }
            catch (Exception e)
            {
                if (hasExceptionReported)
                {
                    HandleException(e);
                    return null;
                }
                else
                    throw;
            }
            finally
            {
                if (needrelease) _lock.ExitReadLock();
                else if (needrelease_w) _lock.ExitWriteLock();
            }
        }


        /// <summary>
        /// Looks up the entities through RepoLookupByNature with all four values; errors are
        /// reported and give null.
        /// </summary>
        private List<PostHistory> _LoadEntityByNature(CallContext cntx, byte _PostHistoryTypeId, int _PostId, int? _UserId, string _RevisionGUID)
        {
            StackExchangeRepoBase datastore = null;
            PostHistoryRepoBase entityrepo = null;
            try
            {

                datastore = this.datastore;
                cntx.CurrentDBContext = datastore;
                RepoLoader.SetupRepoDatabase(cntx, datastore);
                entityrepo = datastore.CreatePostHistoryRepo();
                entityrepo.RDBContext.OpenRepoConnection(cntx, null);

                var res = entityrepo.RepoLookupByNature(cntx, _PostHistoryTypeId, _PostId, _UserId, _RevisionGUID);

                return res;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                datastore.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Loads only the comment of the entity with the given ID and caches it as a string.
        /// </summary>
        public string LoadEntityComment(CallContext cntx, int _Id)
        {
            if (cntx.DirectDataAccess) return _LoadEntityComment(cntx, _Id);

            bool needrelease = false;
            bool needrelease_w = false;
            bool hasExceptionReported = true;
            string cStr = Md5Key("LoadEntityComment::" + cntx.CacheKey("PostHistory") + "_" + _Id);
            string __sData;
            try
            {
                _lock.EnterReadLock(); needrelease = true;
                __sData = cache[cStr] as string;
                _lock.ExitReadLock(); needrelease = false;

                if (__sData == null)
                {
                    _lock.EnterWriteLock(); needrelease_w = true;
                    __sData = cache[cStr] as string;
                    if (__sData == null)
                    {
                        hasExceptionReported = false;
                        __sData = _LoadEntityComment(cntx, _Id);
                        hasExceptionReported = true;
                        int seconds = 10;
                        if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["PostHistoryCacheTime"]))
                            seconds = int.Parse(System.Configuration.ConfigurationManager.AppSettings["PostHistoryCacheTime"]);

                        if (__sData != null)
                        {
                            var ptm = new System.Runtime.Caching.CacheItem(cStr);
                            ptm.Value = __sData;
                            var policy = new System.Runtime.Caching.CacheItemPolicy();
                            policy.AbsoluteExpiration = DateTime.Now.AddSeconds(seconds);
                            policy.Priority = System.Runtime.Caching.CacheItemPriority.Default;

                            cache.Add(ptm, policy);
                        }
                    }
                    _lock.ExitWriteLock(); needrelease_w = false;
                }
                return __sData;
            }
            catch (Exception e)
            {
                if (hasExceptionReported)
                {
                    HandleException(e);
                    return null;
                }
                else
                    throw;
            }
            finally
            {
                if (needrelease) _lock.ExitReadLock();
                else if (needrelease_w) _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Reads the comment through RepoLoadEntityComment, which returns the value with a found
        /// flag.
        /// </summary>
        private string _LoadEntityComment(CallContext cntx, int _Id)
        {
            StackExchangeRepoBase datastore = null;
            PostHistoryRepoBase entityrepo = null;
            try
            {

                datastore = this.datastore;
                cntx.CurrentDBContext = datastore;
                RepoLoader.SetupRepoDatabase(cntx, datastore);
                entityrepo = datastore.CreatePostHistoryRepo();
                entityrepo.RDBContext.OpenRepoConnection(cntx, null);

                var res = entityrepo.RepoLoadEntityComment(cntx, _Id);

                // The text is returned only when the flag is true, and null otherwise; the outer
                // method does not cache a null.
                return res.Item2 ? res.Item1 : null;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                datastore.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Loads only the text of the entity with the given ID, cached like LoadEntityComment but
        /// under its own prefix.
        /// </summary>
        public string LoadEntityText(CallContext cntx, int _Id)
        {
            if (cntx.DirectDataAccess) return _LoadEntityText(cntx, _Id);

            bool needrelease = false;
            bool needrelease_w = false;
            bool hasExceptionReported = true;
            string cStr = Md5Key("LoadEntityText::" + cntx.CacheKey("PostHistory") + "_" + _Id);
            string __sData;
            try
            {
                _lock.EnterReadLock(); needrelease = true;
                __sData = cache[cStr] as string;
                _lock.ExitReadLock(); needrelease = false;

                if (__sData == null)
                {
                    _lock.EnterWriteLock(); needrelease_w = true;
                    __sData = cache[cStr] as string;
                    if (__sData == null)
                    {
                        hasExceptionReported = false;
                        __sData = _LoadEntityText(cntx, _Id);
                        hasExceptionReported = true;
                        int seconds = 10;
                        if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["PostHistoryCacheTime"]))
                            seconds = int.Parse(System.Configuration.ConfigurationManager.AppSettings["PostHistoryCacheTime"]);

                        if (__sData != null)
                        {
                            var ptm = new System.Runtime.Caching.CacheItem(cStr);
                            ptm.Value = __sData;
                            var policy = new System.Runtime.Caching.CacheItemPolicy();
                            policy.AbsoluteExpiration = DateTime.Now.AddSeconds(seconds);
                            policy.Priority = System.Runtime.Caching.CacheItemPriority.Default;

                            cache.Add(ptm, policy);
                        }
                    }
                    _lock.ExitWriteLock(); needrelease_w = false;
                }
                return __sData;
            }
            catch (Exception e)
            {
                if (hasExceptionReported)
                {
                    HandleException(e);
                    return null;
                }
                else
                    throw;
            }
            finally
            {
                if (needrelease) _lock.ExitReadLock();
                else if (needrelease_w) _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Reads the text through RepoLoadEntityText and applies the same found-flag rule as
        /// _LoadEntityComment.
        /// </summary>
        private string _LoadEntityText(CallContext cntx, int _Id)
        {
            StackExchangeRepoBase datastore = null;
            PostHistoryRepoBase entityrepo = null;
            try
            {

                datastore = this.datastore;
                cntx.CurrentDBContext = datastore;
                RepoLoader.SetupRepoDatabase(cntx, datastore);
                entityrepo = datastore.CreatePostHistoryRepo();
                entityrepo.RDBContext.OpenRepoConnection(cntx, null);

                var res = entityrepo.RepoLoadEntityText(cntx, _Id);

                return res.Item2 ? res.Item1 : null;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                datastore.CloseRepoConnection(cntx);
            }
        }

        #region Parsing facilities

        /// <summary>
        /// Asks the repository's static helper which sort options can follow the given sorter
        /// tokens, without using the cache, the lock or a connection.
        /// </summary>
        public TokenOptions GetNextSorterOps(CallContext cntx, List<QToken> sorters)
        {
            try
            {
                // The call's accept languages are placed on LexicContext first, because the helper
                // receives no context argument.
                LexicContext.CurrentAcceptLang = cntx.AcceptLanguages;
                
                TokenOptions qo = PostHistoryRepoBase.NextSorters(sorters);
                
                return qo;
            }
            catch (Exception ex)
            {
                HandleException(ex);
                return null;
            }
        }


        /// <summary>
        /// Returns the filter tokens that can follow tkstr within qexpr, with the same language
        /// setup as GetNextSorterOps; any error is reported through HandleException and gives null.
        /// </summary>
        public TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr)
        {
            try
            {
                LexicContext.CurrentAcceptLang = cntx.AcceptLanguages;
                
                TokenOptions qo = PostHistoryRepoBase.NextFilters(qexpr, tkstr);
                
                return qo;
            }
            catch (Exception ex)
            {
                HandleException(ex);
                return null;
            }
        }
        #endregion
    }
}
