/*
 * Serves PostTag reads and writes on top of a repository taken from the configured
 * StackExchangeRepoBase. Most read methods share one shape. Unless the call context asks for
 * direct data access, they hash a key built from the method name, the context's cache key and the
 * arguments, and look it up in a static MemoryCache under a shared ReaderWriterLockSlim. On a miss
 * they run a private underscore-prefixed twin, which opens a repository connection, runs the query
 * and closes the connection. Writes either run at once through AddOrUpdateEntities or wait in a
 * per-caller UpdateManager queue, whose background task flushes them and then unregisters itself.
 * Failures go to the subclass's HandleException and come back as null, 0 or -1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Xml.Serialization;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Security.Cryptography;
using System.Security.Authentication;
using System.Security.Claims;
using System.Web;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.Caching;

using GarreLix.RDB.Data.StackExchange;

namespace GarreLix.RDB.Data.StackExchange
{
    /// <summary>
    /// Abstract base for the PostTag service: a subclass must supply HandleException. Deriving from
    /// MarshalByRefObject lets an instance be used by reference across application domain
    /// boundaries. The cache, the lock and the update-manager table are static, so every instance
    /// in the process shares them.
    /// </summary>
    public abstract class PostTagServiceImpl : MarshalByRefObject
    {
        /// <summary>
        /// Holds the DisableAddOrUpdateOp setting once it has been read; null means the
        /// configuration has not been consulted yet for this instance.
        /// </summary>
        private bool? _disableAddOrUpdateOp = null;

        protected PostTagServiceImpl() { }

        /// <summary>
        /// One queued-update manager per CallerID, shared by all service instances.
        /// EnqueueNewOrUpdateEntities adds entries and RemoveUpdateManager takes them out, and both
        /// do so only while holding the write side of _lock.
        /// </summary>
        private static Dictionary<string, UpdateManager> UpdateManagerTable = new Dictionary<string, UpdateManager>();
        /// <summary>
        /// Collects pending PostTag writes for one caller and flushes them in batches on a
        /// background task. Callers return as soon as the task is running, so the write itself
        /// happens later and its outcome is not reported back.
        /// </summary>
        internal class UpdateManager
        {
            private PostTagServiceImpl svc;
            public UpdateManager(PostTagServiceImpl svc)
            {
                // The manager keeps the service instance that created it, and every flush calls
                // AddOrUpdateEntities on that instance.
                this.svc = svc;
            }
            /// <summary>
            /// Context of the call that created the manager. Every flush uses it, and it is also
            /// the CallerID used to unregister. Later enqueues from the same caller reuse the
            /// manager without replacing this context.
            /// </summary>
            public CallContext CContext { get; set; }
            /// <summary>
            /// Guards the queue. UpdateThread also holds it for the whole database write, so an
            /// enqueue that arrives during a flush blocks until that batch is done.
            /// </summary>
            private object SyncRoot = new object();
            /// <summary>
            /// Read by RemoveUpdateManager, under SyncRoot, to decide whether the manager may be
            /// dropped.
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

            /// <summary>
            /// Handshake between EnqueueUpdates and the flush task: the enqueuer resets it, then
            /// waits until the task has started or it has been signalled directly.
            /// </summary>
            private ManualResetEventSlim evt = new ManualResetEventSlim(false);
            private List<PostTag> _updates;
            /// <summary>
            /// Created on first use, so the queue exists even when it is read before any enqueue.
            /// </summary>
            private List<PostTag> updates
            {
                get
                {
                    if (_updates == null)
                        _updates = new List<PostTag>();
                    return _updates;
                }
            }
            /// <summary>
            /// Set by the task when it starts and cleared when its loop ends;
            /// TryActivateUpdateThread uses it to decide whether a new task is needed.
            /// </summary>
            private bool IsUpdateThreadRunning;
            private Task _updateTask;
            /// <summary>
            /// Merges incoming entities into the queue, starts or nudges the flush task, and blocks
            /// until the hand-off is signalled. A null or empty array returns at once without
            /// touching the queue or the event.
            /// </summary>
            public void EnqueueUpdates(PostTag[] entities)
            {
                lock (SyncRoot)
                {
                    if (entities == null || entities.Length == 0)
                        return;
                    // Reset happens before the task is started, so the Wait below can only end
                    // with a Set made for this call.
                    evt.Reset();
                    List<PostTag> marg = new List<PostTag>(entities);
                    // For each queued entity, the first incoming entity that IsEntityTheSame
                    // matches is merged with it and takes its slot. For example, queue [A1, B1]
                    // plus incoming [B2, C1] gives [A1, B2, C1]: B1 and B2 are merged, B2 replaces
                    // B1, and C1 is appended.
                    for (int i = 0; i < updates.Count; i++)
                    {
                        // The count j is captured once per queued item. Removing from marg is
                        // followed by an immediate break, so the loop never reads past the
                        // shortened list.
                        for (int j = marg.Count, k = 0; k < j; k++)
                        {
                            if (updates[i].IsEntityTheSame(marg[k]))
                            {
                                PostTag.MergeChanges(updates[i], marg[k]);
                                // The incoming object keeps the old position, so queue order
                                // follows first arrival, not the latest update.
                                updates[i] = marg[k];
                                marg.RemoveAt(k);
                                break;
                            }
                        }
                    }
                    // Entities that matched nothing already queued are appended in the order
                    // given.
                    foreach (var item in marg)
                    {
                        updates.Add(item);
                    }

                    // Wait is called while SyncRoot is still held. This does not stall the task:
                    // it signals evt before it first needs SyncRoot, and it sleeps five seconds
                    // before taking it.
                    TryActivateUpdateThread();
                    evt.Wait();
                }
            }

            /// <summary>
            /// Starts a new flush task if none is marked running, or if the last task exists but
            /// its status is no longer Running. Otherwise the live task will pick up the queue on
            /// its next pass, so only the event is set to release the enqueuer.
            /// </summary>
            private void TryActivateUpdateThread()
            {
                if (!IsUpdateThreadRunning ||
                    (_updateTask != null && _updateTask.Status != TaskStatus.Running))
                {
                    _updateTask = new Task(UpdateThread);
                    _updateTask.Start();
                }
                else
                    evt.Set();
            }

            /// <summary>
            /// Body of the flush task. Each pass waits five seconds, then writes the whole queue in
            /// one AddOrUpdateEntities call with a fresh PostTagSet and clears it. It waits five
            /// more seconds and ends only once the queue is empty and the manager has been
            /// unregistered. An entity queued just after a flush can therefore wait about ten
            /// seconds.
            /// </summary>
            private void UpdateThread()
            {
                IsUpdateThreadRunning = true;
                // Signals only after the flag is set, so an enqueuer released here sees the task
                // as running.
                evt.Set();
                bool isDone = false;
                do
                {
                    System.Threading.Thread.Sleep(5000);
                    lock (SyncRoot)
                    {
                        try
                        {
                            try
                            {
                                // Any exception, including the one thrown when add-or-update is
                                // disabled, is swallowed. The returned results, such as conflicts,
                                // are ignored.
                                svc.AddOrUpdateEntities(CContext, new PostTagSet(), updates.ToArray());
                            }
                            catch { }
                        }
                        finally
                        {
                            // The queue is cleared whether or not the write succeeded, so each
                            // batch is attempted exactly once.
                            updates.Clear();
                        }
                    }
                    System.Threading.Thread.Sleep(5000);
                    lock (SyncRoot)
                    {
                        // The five-second pause lets new enqueues collect before the loop decides
                        // whether to stop.
                        isDone = updates.Count == 0;
                    }
                    if (isDone)
                    {
                        // RemoveUpdateManager checks the queue again under _lock. If an enqueue
                        // slipped in, it returns false, the manager stays registered and the loop
                        // makes another pass.
                        isDone = svc.RemoveUpdateManager(CContext.CallerID);
                    }
                }
                while (!isDone);

                IsUpdateThreadRunning = false;
            }
        }

        /// <summary>
        /// Drops a caller's manager only when its queue is empty. It returns true when the entry
        /// was removed or never existed, and false when pending items keep it alive. The order of
        /// locks, _lock then SyncRoot, matches EnqueueNewOrUpdateEntities.
        /// </summary>
        internal bool RemoveUpdateManager(string ManagerId)
        {
            bool OK = true;
            _lock.EnterWriteLock();
            UpdateManager mgr = null;
            if (UpdateManagerTable.TryGetValue(ManagerId, out mgr))
            {
                OK = mgr.IsQueueEmpty;
                if (OK)
                    UpdateManagerTable.Remove(ManagerId);
            }
            _lock.ExitWriteLock();
            return OK;
        }

        /// <summary>
        /// Every catch block in this class reports through this method and then returns a default
        /// value, so a subclass decides whether errors are logged, rethrown or ignored.
        /// </summary>
        abstract internal void HandleException(Exception e);

        /// <summary>
        /// When left null, data access falls back to the shared
        /// StackExchangeServiceImpl.RepoFamily.
        /// </summary>
        public StackExchangeRepoBase InstanceRepoFamily { get; set; }

        /// <summary>
        /// Repository family used for every call: the instance's own family if one is set,
        /// otherwise the shared one, read inside lock(this). The else belongs to the if, not to the
        /// lock.
        /// </summary>
        internal StackExchangeRepoBase datastore
        {
            get
            {
                if (InstanceRepoFamily == null)
                    lock (this)
                        return StackExchangeServiceImpl.RepoFamily;
                else return InstanceRepoFamily;
            }
        }

        /// <summary>
        /// Named in-process cache holding results of every cached method here. It is static, so all
        /// service instances read and write the same entries.
        /// </summary>
        internal static System.Runtime.Caching.MemoryCache cache = new System.Runtime.Caching.MemoryCache("cccache-PostTag");
        /// <summary>
        /// Static lock that guards both the cache reads and writes in this class and
        /// UpdateManagerTable.
        /// </summary>
        internal static ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();
        /// <summary>
        /// Turns any composed key string into the lowercase hex SHA-256 of its UTF-8 bytes. The 32
        /// hash bytes at two hex digits each always give 64 characters, so cache keys have a fixed
        /// length however long the inputs are.
        /// </summary>
        private static string Md5Key(string s)
        {
            var sha256 = SHA256.Create();
            byte[] bytes = Encoding.UTF8.GetBytes(s);
            byte[] hash = sha256.ComputeHash(bytes);
            string res = "";
            foreach (byte b in hash)
            {
                res += b.ToString("x2");
            }
            return res;
        }


        /// <summary>
        /// Returns the sorters and, when a filter is given, the filtered entity count, cached under
        /// a key built from the context key and the filter. A null filter and an empty filter both
        /// concatenate as nothing, so they share one cache entry.
        /// </summary>
        public PostTagSet GetSetInfo(CallContext cntx, string filter)
        {
            // Direct data access skips the lock and the cache entirely and stores nothing.
            if (cntx.DirectDataAccess)
            {
                return _GetSetInfo(cntx, filter);
            }
            // These flags record which lock side is currently held, so the finally block releases
            // exactly that one.
            bool readlocked = false;
            bool writelocked = false;
            // While true, an exception goes to HandleException and becomes null. It is false only
            // while the uncached query runs, so anything escaping that query is rethrown instead.
            bool passingException = true;
            var __keyStr = Md5Key("GetSetInfo::" + cntx.CacheKey("PostTag") + '_' + filter);
            try
            {
                // The read lock is released before the write lock is taken. ReaderWriterLockSlim
                // in its default mode throws if a thread holding a read lock asks for the write
                // lock.
                _lock.EnterReadLock();
                readlocked = true;
                var res_ = cache[__keyStr] as PostTagSet;
                _lock.ExitReadLock();
                readlocked = false;
                if (res_ == null)
                {
                    _lock.EnterWriteLock();
                    writelocked = true;
                    // Checked again under the write lock, because another thread may have stored
                    // the entry between the two locks.
                    res_ = cache[__keyStr] as PostTagSet;
                    if (res_ == null)
                    {
                        passingException = false;
                        res_ = (_GetSetInfo(cntx, filter));
                        passingException = true;
                        // Lifetime in seconds, 10 unless PostTagCacheTime is set. A value such as
                        // "30" gives 30 seconds. A non-numeric value makes int.Parse throw, and
                        // the call then ends in HandleException and returns null.
                        int cacheTime = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostTagCacheTime"]))
                            cacheTime = int.Parse(ConfigurationManager.AppSettings["PostTagCacheTime"]);
                        System.Runtime.Caching.CacheItem cacheItem = new System.Runtime.Caching.CacheItem(__keyStr);
                        cacheItem.Value = res_;
                        CacheItemPolicy policy = new CacheItemPolicy();
                        // Absolute expiry counts from insertion, so an entry that is read often
                        // still disappears after cacheTime seconds.
                        policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
                        policy.Priority = CacheItemPriority.Default;
                        cache.Add(cacheItem, policy);
                    }
                    _lock.ExitWriteLock();
                    writelocked = false;
                }
                return res_;
            }
            catch (Exception e)
            {
                if (passingException)
                {
                    HandleException(e);
                    return null;
                }
                throw;
            }
            finally
            {
                // After a normal return both flags are false and nothing is released here. After
                // an exception, the side still held is released.
                if (readlocked) _lock.ExitReadLock();
                else if (writelocked) _lock.ExitWriteLock();

            }
        }
        /// <summary>
        /// Builds a PostTagSet that lists the sort options, applies an optional filter, and counts
        /// the matching entities through the repository.
        /// </summary>
        private PostTagSet _GetSetInfo(CallContext cntx, string filter)
        {
            StackExchangeRepoBase rdb = null;
            PostTagRepoBase tbl = null;
            try
            {
                rdb = datastore;
                // Each underscore method follows the same order: record the context's database,
                // prepare it with RepoLoader, create the repository, then open the connection.
                cntx.CurrentDBContext = rdb;
                RepoLoader.SetupRepoDatabase(cntx, rdb);
                tbl = rdb.CreatePostTagRepo();

                rdb.OpenRepoConnection(cntx);
                PostTagSet res = new PostTagSet();
                res.Sorters = new List<QToken>();
                // The first sort option serves as the sorter for the count. With no options, the
                // filter is ignored, EntityCount keeps its default and Sorters stays empty.
                var so = PostTagRepoBase.GetSortOptions(false);
                SortToken sorter = so.Count > 0 ? so[0] : null;

                if (sorter != null)
                {
                    if (filter != null)
                    {
                        IExpressionNode root = new PostTagFilter();
                        // ParseBlock must hand back the same root node it was given; any other
                        // result is treated as a parse error and ends in HandleException and a
                        // null set.
                        var expr = sorter.Provider.ParseBlock(root, filter);
                        if (expr != root)
                            throw new Exception("filter expression error");
                        (sorter.Provider as PostTagRepoBase.QueryProvider).InitQuery(root);
                        // SetFilter is set only after a successful parse. QuerySetConstraints
                        // later refuses sets without it.
                        res.SetFilter = filter;
                    }

                    res.EntityCount = tbl.RepoQueryItemCount(cntx, sorter);
                }
                // Every sort option is copied into a QToken with its name, display label and
                // entity-access flag, in repository order.
                foreach (var item in so)
                {
                    QToken tk = new QToken();
                    tk.TkName = item.Name;
                    tk.DisplayAs = item.DisplayLabel;
                    tk.IsEntityAccess = item.IsEntityAccess;
                    res.Sorters.Add(tk);
                }
                return res;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                // The connection is closed on every exit path, including after HandleException.
                rdb.CloseRepoConnection(cntx);
            }
        }


        /// <summary>
        /// Queues entities for a later batched write instead of writing them now. The
        /// DisableAddOrUpdateOp setting is read on every call, and only the exact lowercase "true"
        /// throws. The write lock on _lock is held until the flush task has been started or
        /// signalled, which briefly holds up cached reads.
        /// </summary>
        public void EnqueueNewOrUpdateEntities(CallContext cntx, PostTagSet set, PostTag[] entities)
        {
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["DisableAddOrUpdateOp"]) && ConfigurationManager.AppSettings["DisableAddOrUpdateOp"] == "true")
            {
                throw new Exception("Add or update is disabled for the service!");
            }
            _lock.EnterWriteLock();
            try {
            UpdateManager mgr = null;
            // A caller's first enqueue creates its manager with this context. Later ones reuse it
            // until the flush task unregisters it.
            if (!UpdateManagerTable.TryGetValue(cntx.CallerID, out mgr))
            {
                mgr = new UpdateManager(this);
                mgr.CContext = cntx;
                UpdateManagerTable.Add(cntx.CallerID, mgr);
            }
            mgr.EnqueueUpdates(entities);
            } finally { _lock.ExitWriteLock(); }
        }

        /// <summary>
        /// Reads the setting only once per instance, so a configuration change later is not seen by
        /// an existing instance. Only the exact value "true" disables; "True" does not.
        /// </summary>
        private bool DisableAddOrUpdateOp
        {
            get
            {
                if (_disableAddOrUpdateOp == null)
                {
                    _disableAddOrUpdateOp = !string.IsNullOrEmpty(ConfigurationManager.AppSettings["DisableAddOrUpdateOp"]) && ConfigurationManager.AppSettings["DisableAddOrUpdateOp"] == "true";
                }
                return (bool)_disableAddOrUpdateOp;
            }
        }

        /// <summary>
        /// Writes each entity through the repository, inside one transaction when the context
        /// requests it. Results are split into changed and conflicting entries. Any failure rolls
        /// back the transaction when one is in use, reports through HandleException and returns
        /// null.
        /// </summary>
        public ChangeOpResults<PostTagUpdateResult> AddOrUpdateEntities(CallContext cntx, PostTagSet set, PostTag[] entities)
        {
            if (DisableAddOrUpdateOp)
            {
                throw new Exception("Add or update is disabled for the service!");
            }
            StackExchangeRepoBase rdb = null;
            PostTagRepoBase tbl = null;
            try
            {
                rdb = datastore;
                cntx.CurrentDBContext = rdb;
                RepoLoader.SetupRepoDatabase(cntx, rdb);
                tbl = rdb.CreatePostTagRepo();

                tbl.RDBContext.OpenRepoConnection(cntx);
                // Without UpdateTransaction, each RepoAddOrUpdate stands alone, so entities
                // written before a failure stay written.
                if (cntx.UpdateTransaction)
                    tbl.RDBContext.BeginRepoTransaction(cntx);
                var changedOnes = new List<PostTagUpdateResult>();
                var conflictOnes = new List<PostTagUpdateResult>();
                foreach (var entity in entities)
                {
                    var res = tbl.RepoAddOrUpdate(cntx, entity);
                    // A result with a ConflictItem goes to the conflict list; every other result
                    // counts as changed.
                    if (res.ConflictItem != null)
                        conflictOnes.Add(res);
                    else
                        changedOnes.Add(res);
                }
                if (cntx.UpdateTransaction)
                    tbl.RDBContext.CommitRepoAction(cntx);

                // Operation messages come from cntx.OpResults, which the repository calls may have
                // filled during the loop.
                ChangeOpResults<PostTagUpdateResult> result = new ChangeOpResults<PostTagUpdateResult>()
                {
                    OpMsgs = cntx.OpResults,
                    ChangedEntities = changedOnes.ToArray(),
                    ConflictEntities = conflictOnes.ToArray()
                };
                return result;
            }
            catch (Exception e)
            {
                // Rollback happens only when a transaction was opened above, that is, when
                // UpdateTransaction is set.
                if (cntx.UpdateTransaction)
                    tbl.RDBContext.RollbackRepoAction(cntx);
                HandleException(e);
                return null;
            }
            finally
            {
                rdb.CloseRepoConnection(cntx);
            }
        }


        /// <summary>
        /// Cached page-block lookup. The key joins the set's key, the query's key (or nothing), and
        /// the previous last item's key; a missing previous item appears as the literal "null", so
        /// the first block gets its own entry.
        /// </summary>
        public PostTagPageBlock NextPageBlock(CallContext cntx, PostTagSet set,
            QueryExpresion qexpr, PostTag prevlast)
        {
            if (cntx.DirectDataAccess)
            {
                return _NextPageBlock(cntx, set, qexpr, prevlast);
            }
            bool readlocked = false;
            bool writelocked = false;
            bool passingException = true;
            var __keyStr = Md5Key("NextPageBlock::" + cntx.CacheKey("PostTag") + '_' + set.CacheKey + '_' +
         (qexpr != null ? qexpr.CacheKey : "") + '_' + (prevlast == null ? "null" : prevlast.CacheKey));
            try
            {
                _lock.EnterReadLock();
                readlocked = true;
                var res_ = cache[__keyStr] as PostTagPageBlock;
                _lock.ExitReadLock();
                readlocked = false;
                if (res_ == null)
                {
                    _lock.EnterWriteLock();
                    writelocked = true;
                    res_ = cache[__keyStr] as PostTagPageBlock;
                    if (res_ == null)
                    {
                        passingException = false;
                        res_ = (_NextPageBlock(cntx, set, qexpr, prevlast));
                        passingException = true;
                        int cacheTime = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostTagCacheTime"]))
                            cacheTime = int.Parse(ConfigurationManager.AppSettings["PostTagCacheTime"]);
                        System.Runtime.Caching.CacheItem cacheItem = new System.Runtime.Caching.CacheItem(__keyStr);
                        cacheItem.Value = res_;
                        CacheItemPolicy policy = new CacheItemPolicy();
                        policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
                        policy.Priority = CacheItemPriority.Default;
                        cache.Add(cacheItem, policy);
                    }
                    _lock.ExitWriteLock();
                    writelocked = false;
                }
                return res_;
            }
            catch (Exception e)
            {
                if (passingException)
                {
                    HandleException(e);
                    return null;
                }
                throw;
            }
            finally
            {
                if (readlocked) _lock.ExitReadLock();
                else if (writelocked) _lock.ExitWriteLock();

            }
        }
        /// <summary>
        /// Resolves the query into a sort token and asks the repository for the blocks after
        /// prevlast, using the set's page size and page-block size.
        /// </summary>
        private PostTagPageBlock _NextPageBlock(CallContext cntx, PostTagSet set, QueryExpresion qexpr, PostTag prevlast)
        {
            StackExchangeRepoBase rdb = null;
            PostTagRepoBase tbl = null;
            try
            {
                rdb = datastore;
                cntx.CurrentDBContext = rdb;
                RepoLoader.SetupRepoDatabase(cntx, rdb);
                tbl = rdb.CreatePostTagRepo();

                tbl.RDBContext.OpenRepoConnection(cntx);
                // GetRepoQuery merges the optional query expression with the set to give the sort
                // token. Every query-style method below uses it the same way.
                SortToken sortOption = tbl.GetRepoQuery(qexpr, set);
                return tbl.RepoGetPageBlocks(cntx, set.PageSize_, sortOption, prevlast, set.PageBlockSize);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                tbl.RDBContext.CloseRepoConnection(cntx);
            }
        }


        /// <summary>
        /// Cached page of items. The key has the same parts as NextPageBlock but a different
        /// prefix, so the two methods never share entries.
        /// </summary>
        public IEnumerable<PostTag> GetPageItems(CallContext cntx, PostTagSet set,
            QueryExpresion qexpr, PostTag prevlast)
        {
            if (cntx.DirectDataAccess)
            {
                return _GetPageItems(cntx, set, qexpr, prevlast);
            }
            bool readlocked = false;
            bool writelocked = false;
            bool passingException = true;
            var __keyStr = Md5Key("GetPageItems::" + cntx.CacheKey("PostTag") + '_' + set.CacheKey + '_' +
         (qexpr != null ? qexpr.CacheKey : "") + '_' + (prevlast == null ? "null" : prevlast.CacheKey));
            try
            {
                _lock.EnterReadLock();
                readlocked = true;
                var res_ = cache[__keyStr] as IEnumerable<PostTag>;
                _lock.ExitReadLock();
                readlocked = false;
                if (res_ == null)
                {
                    _lock.EnterWriteLock();
                    writelocked = true;
                    res_ = cache[__keyStr] as IEnumerable<PostTag>;
                    if (res_ == null)
                    {
                        passingException = false;
                        res_ = (_GetPageItems(cntx, set, qexpr, prevlast));
                        passingException = true;
                        int cacheTime = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostTagCacheTime"]))
                            cacheTime = int.Parse(ConfigurationManager.AppSettings["PostTagCacheTime"]);
                        System.Runtime.Caching.CacheItem cacheItem = new System.Runtime.Caching.CacheItem(__keyStr);
                        cacheItem.Value = res_;
                        CacheItemPolicy policy = new CacheItemPolicy();
                        policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
                        policy.Priority = CacheItemPriority.Default;
                        cache.Add(cacheItem, policy);
                    }
                    _lock.ExitWriteLock();
                    writelocked = false;
                }
                return res_;
            }
            catch (Exception e)
            {
                if (passingException)
                {
                    HandleException(e);
                    return null;
                }
                throw;
            }
            finally
            {
                if (readlocked) _lock.ExitReadLock();
                else if (writelocked) _lock.ExitWriteLock();

            }
        }
        /// <summary>
        /// Returns the page of up to PageSize_ items that follows prevlast under the resolved sort
        /// order.
        /// </summary>
        private IEnumerable<PostTag> _GetPageItems(CallContext cntx, PostTagSet set, QueryExpresion qexpr, PostTag prevlast)
        {
            StackExchangeRepoBase rdb = null;
            PostTagRepoBase tbl = null;
            try
            {
                rdb = datastore;
                cntx.CurrentDBContext = rdb;
                RepoLoader.SetupRepoDatabase(cntx, rdb);
                tbl = rdb.CreatePostTagRepo();

                tbl.RDBContext.OpenRepoConnection(cntx);
                SortToken sortOption = tbl.GetRepoQuery(qexpr, set);
                return tbl.RepoGetPageItems(cntx,
                    set.PageSize_,
                    sortOption,
                    prevlast);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                tbl.RDBContext.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Cached count of entities that match the set and query. The count is stored as a boxed
        /// long and unboxed on return. An error outside the query gives 0.
        /// </summary>
        public long QueryEntityCount(CallContext cntx, PostTagSet set, QueryExpresion qexpr)
        {
            if (cntx.DirectDataAccess)
            {
                return _QueryEntityCount(cntx, set, qexpr);
            }
            bool readlocked = false;
            bool writelocked = false;
            bool passingException = true;
            var __keyStr = Md5Key("QueryEntityCount::" + cntx.CacheKey("PostTag") + '_' + set.CacheKey + '_' +
         (qexpr != null ? qexpr.CacheKey : ""));
            try
            {
                _lock.EnterReadLock();
                readlocked = true;
                // No "as" cast is used, because a long cannot be null; a null here simply means
                // the entry is missing.
                var res_ = cache[__keyStr];
                _lock.ExitReadLock();
                readlocked = false;
                if (res_ == null)
                {
                    _lock.EnterWriteLock();
                    writelocked = true;
                    res_ = cache[__keyStr];
                    if (res_ == null)
                    {
                        passingException = false;
                        res_ = (_QueryEntityCount(cntx, set, qexpr));
                        passingException = true;
                        int cacheTime = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostTagCacheTime"]))
                            cacheTime = int.Parse(ConfigurationManager.AppSettings["PostTagCacheTime"]);
                        System.Runtime.Caching.CacheItem cacheItem = new System.Runtime.Caching.CacheItem(__keyStr);
                        cacheItem.Value = res_;
                        CacheItemPolicy policy = new CacheItemPolicy();
                        policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
                        policy.Priority = CacheItemPriority.Default;
                        cache.Add(cacheItem, policy);
                    }
                    _lock.ExitWriteLock();
                    writelocked = false;
                }
                return (long)res_;
            }
            catch (Exception e)
            {
                if (passingException)
                {
                    HandleException(e);
                    return 0;
                }
                throw;
            }
            finally
            {
                if (readlocked) _lock.ExitReadLock();
                else if (writelocked) _lock.ExitWriteLock();

            }
        }
        /// <summary>
        /// A failure inside the query gives -1, and that -1 is then cached for cacheTime seconds
        /// like any real count.
        /// </summary>
        private long _QueryEntityCount(CallContext cntx, PostTagSet set, QueryExpresion qexpr)
        {
            StackExchangeRepoBase rdb = null;
            PostTagRepoBase tbl = null;
            try
            {
                rdb = datastore;
                cntx.CurrentDBContext = rdb;
                RepoLoader.SetupRepoDatabase(cntx, rdb);
                tbl = rdb.CreatePostTagRepo();

                tbl.RDBContext.OpenRepoConnection(cntx);
                SortToken sortOption = tbl.GetRepoQuery(qexpr, set);
                return tbl.RepoQueryItemCount(cntx, sortOption);
            }
            catch (Exception e)
            {
                HandleException(e);
                return -1;
            }
            finally
            {
                tbl.RDBContext.CloseRepoConnection(cntx);
            }
        }


        /// <summary>
        /// Cached full result of the query, with no record limit; the key holds the set's key and
        /// the query's key, or nothing when the query is null.
        /// </summary>
        public IEnumerable<PostTag> QueryDatabase(CallContext cntx, PostTagSet set, QueryExpresion qexpr)
        {
            if (cntx.DirectDataAccess)
            {
                return _QueryDatabase(cntx, set, qexpr);
            }
            bool readlocked = false;
            bool writelocked = false;
            bool passingException = true;
            var __keyStr = Md5Key("QueryDatabase::" + cntx.CacheKey("PostTag") + '_' + set.CacheKey + '_' +
         (qexpr != null ? qexpr.CacheKey : ""));
            try
            {
                _lock.EnterReadLock();
                readlocked = true;
                var res_ = cache[__keyStr] as IEnumerable<PostTag>;
                _lock.ExitReadLock();
                readlocked = false;
                if (res_ == null)
                {
                    _lock.EnterWriteLock();
                    writelocked = true;
                    res_ = cache[__keyStr] as IEnumerable<PostTag>;
                    if (res_ == null)
                    {
                        passingException = false;
                        res_ = (_QueryDatabase(cntx, set, qexpr));
                        passingException = true;
                        int cacheTime = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostTagCacheTime"]))
                            cacheTime = int.Parse(ConfigurationManager.AppSettings["PostTagCacheTime"]);
                        System.Runtime.Caching.CacheItem cacheItem = new System.Runtime.Caching.CacheItem(__keyStr);
                        cacheItem.Value = res_;
                        CacheItemPolicy policy = new CacheItemPolicy();
                        policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
                        policy.Priority = CacheItemPriority.Default;
                        cache.Add(cacheItem, policy);
                    }
                    _lock.ExitWriteLock();
                    writelocked = false;
                }
                return res_;
            }
            catch (Exception e)
            {
                if (passingException)
                {
                    HandleException(e);
                    return null;
                }
                throw;
            }
            finally
            {
                if (readlocked) _lock.ExitReadLock();
                else if (writelocked) _lock.ExitWriteLock();

            }
        }
        /// <summary>
        /// Returns every matching entity in the resolved sort order.
        /// </summary>
        private IEnumerable<PostTag> _QueryDatabase(CallContext cntx, PostTagSet set, QueryExpresion qexpr)
        {
            StackExchangeRepoBase rdb = null;
            PostTagRepoBase tbl = null;
            try
            {
                rdb = datastore;
                cntx.CurrentDBContext = rdb;
                RepoLoader.SetupRepoDatabase(cntx, rdb);
                tbl = rdb.CreatePostTagRepo();

                tbl.RDBContext.OpenRepoConnection(cntx);
                SortToken sortOption = tbl.GetRepoQuery(qexpr, set);
                return tbl.RepoQueryAll(cntx, sortOption);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                tbl.RDBContext.CloseRepoConnection(cntx);
            }
        }


        /// <summary>
        /// Like QueryDatabase, but with a record cap. The cap is part of the key, so maxRecords 50
        /// appends "_max:50" and different caps are cached apart.
        /// </summary>
        public IEnumerable<PostTag> QueryDatabaseLimited(CallContext cntx, PostTagSet set,
             QueryExpresion qexpr, int maxRecords)
        {
            if (cntx.DirectDataAccess)
            {
                return _QueryDatabaseLimited(cntx, set, qexpr, maxRecords);
            }
            bool readlocked = false;
            bool writelocked = false;
            bool passingException = true;
            var __keyStr = Md5Key("QueryDatabaseLimited::" + cntx.CacheKey("PostTag") + '_' + set.CacheKey + '_' +
         (qexpr == null ? "" : qexpr.CacheKey) + "_max:" + maxRecords);
            try
            {
                _lock.EnterReadLock();
                readlocked = true;
                var res_ = cache[__keyStr] as IEnumerable<PostTag>;
                _lock.ExitReadLock();
                readlocked = false;
                if (res_ == null)
                {
                    _lock.EnterWriteLock();
                    writelocked = true;
                    res_ = cache[__keyStr] as IEnumerable<PostTag>;
                    if (res_ == null)
                    {
                        passingException = false;
                        res_ = (_QueryDatabaseLimited(cntx, set, qexpr, maxRecords));
                        passingException = true;
                        int cacheTime = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostTagCacheTime"]))
                            cacheTime = int.Parse(ConfigurationManager.AppSettings["PostTagCacheTime"]);
                        System.Runtime.Caching.CacheItem cacheItem = new System.Runtime.Caching.CacheItem(__keyStr);
                        cacheItem.Value = res_;
                        CacheItemPolicy policy = new CacheItemPolicy();
                        policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
                        policy.Priority = CacheItemPriority.Default;
                        cache.Add(cacheItem, policy);
                    }
                    _lock.ExitWriteLock();
                    writelocked = false;
                }
                return res_;
            }
            catch (Exception e)
            {
                if (passingException)
                {
                    HandleException(e);
                    return null;
                }
                throw;
            }
            finally
            {
                if (readlocked) _lock.ExitReadLock();
                else if (writelocked) _lock.ExitWriteLock();

            }
        }
        /// <summary>
        /// Passes the cap on to RepoQueryAll; the repository decides how it is applied.
        /// </summary>
        private IEnumerable<PostTag> _QueryDatabaseLimited(CallContext cntx, PostTagSet set,
            QueryExpresion qexpr, int maxRecords)
        {
            StackExchangeRepoBase rdb = null;
            PostTagRepoBase tbl = null;
            try
            {
                rdb = datastore;
                cntx.CurrentDBContext = rdb;
                RepoLoader.SetupRepoDatabase(cntx, rdb);
                tbl = rdb.CreatePostTagRepo();

                tbl.RDBContext.OpenRepoConnection(cntx);
                SortToken sortOption = tbl.GetRepoQuery(qexpr, set);
                return tbl.RepoQueryAll(cntx, sortOption, maxRecords);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                tbl.RDBContext.CloseRepoConnection(cntx);
            }
        }


        /// <summary>
        /// Cached count under a set of constraints. The constraints' key is followed directly by
        /// the query's key, with no separator between them.
        /// </summary>
        public long ConstraintQueryEntityCount(CallContext cntx, PostTagSet set,
            PostTagSetConstraints constraints, QueryExpresion qexpr)
        {
            if (cntx.DirectDataAccess)
            {
                return _ConstraintQueryEntityCount(cntx, set, constraints, qexpr);
            }
            bool readlocked = false;
            bool writelocked = false;
            bool passingException = true;
            var __keyStr = Md5Key("ConstraintQueryEntityCount::" + cntx.CacheKey("PostTag") + '_' + set.CacheKey + '_' +
         constraints.CacheKey + (qexpr != null ? qexpr.CacheKey : ""));
            try
            {
                _lock.EnterReadLock();
                readlocked = true;
                var res_ = cache[__keyStr];
                _lock.ExitReadLock();
                readlocked = false;
                if (res_ == null)
                {
                    _lock.EnterWriteLock();
                    writelocked = true;
                    res_ = cache[__keyStr];
                    if (res_ == null)
                    {
                        passingException = false;
                        res_ = (_ConstraintQueryEntityCount(cntx, set, constraints, qexpr));
                        passingException = true;
                        int cacheTime = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostTagCacheTime"]))
                            cacheTime = int.Parse(ConfigurationManager.AppSettings["PostTagCacheTime"]);
                        System.Runtime.Caching.CacheItem cacheItem = new System.Runtime.Caching.CacheItem(__keyStr);
                        cacheItem.Value = res_;
                        CacheItemPolicy policy = new CacheItemPolicy();
                        policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
                        policy.Priority = CacheItemPriority.Default;
                        cache.Add(cacheItem, policy);
                    }
                    _lock.ExitWriteLock();
                    writelocked = false;
                }
                return (long)res_;
            }
            catch (Exception e)
            {
                if (passingException)
                {
                    HandleException(e);
                    return 0;
                }
                throw;
            }
            finally
            {
                if (readlocked) _lock.ExitReadLock();
                else if (writelocked) _lock.ExitWriteLock();

            }
        }
        /// <summary>
        /// The count comes from RepoConstraintQueryCount for the given constraints under the
        /// resolved sort token. A failure returns -1, which the caller then caches.
        /// </summary>
        private long _ConstraintQueryEntityCount(CallContext cntx, PostTagSet set,
            PostTagSetConstraints constraints, QueryExpresion qexpr)
        {
            StackExchangeRepoBase rdb = null;
            PostTagRepoBase tbl = null;
            try
            {
                rdb = datastore;
                cntx.CurrentDBContext = rdb;
                RepoLoader.SetupRepoDatabase(cntx, rdb);
                tbl = rdb.CreatePostTagRepo();

                tbl.RDBContext.OpenRepoConnection(cntx);
                SortToken sortOption = tbl.GetRepoQuery(qexpr, set);
                return tbl.RepoConstraintQueryCount(cntx, constraints, sortOption);
            }
            catch (Exception e)
            {
                HandleException(e);
                return -1;
            }
            finally
            {
                tbl.RDBContext.CloseRepoConnection(cntx);
            }
        }


        /// <summary>
        /// Cached search that matches several constraint sets at once. Every set's key goes into
        /// one cache key, in array order.
        /// </summary>
        public ConstraintsPtr[] ConstraintsFindMatches(CallContext cntx, PostTagSet set,
         PostTagSetConstraints[] cnstSets, QueryExpresion qexpr)
        {
            if (cntx.DirectDataAccess)
            {
                return _ConstraintsFindMatches(cntx, set, cnstSets, qexpr);
            }
            bool readlocked = false;
            bool writelocked = false;
            bool passingException = true;
            var __keyStr = Md5Key("ConstraintsFindMatches::" + cntx.CacheKey("PostTag") + '_' + set.CacheKey + '_' +
         _constraintSetsKey(cnstSets) + (qexpr != null ? qexpr.CacheKey : ""));
            try
            {
                _lock.EnterReadLock();
                readlocked = true;
                var res_ = cache[__keyStr] as ConstraintsPtr[];
                _lock.ExitReadLock();
                readlocked = false;
                if (res_ == null)
                {
                    _lock.EnterWriteLock();
                    writelocked = true;
                    res_ = cache[__keyStr] as ConstraintsPtr[];
                    if (res_ == null)
                    {
                        passingException = false;
                        res_ = (_ConstraintsFindMatches(cntx, set, cnstSets, qexpr));
                        passingException = true;
                        int cacheTime = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostTagCacheTime"]))
                            cacheTime = int.Parse(ConfigurationManager.AppSettings["PostTagCacheTime"]);
                        System.Runtime.Caching.CacheItem cacheItem = new System.Runtime.Caching.CacheItem(__keyStr);
                        cacheItem.Value = res_;
                        CacheItemPolicy policy = new CacheItemPolicy();
                        policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
                        policy.Priority = CacheItemPriority.Default;
                        cache.Add(cacheItem, policy);
                    }
                    _lock.ExitWriteLock();
                    writelocked = false;
                }
                return res_;
            }
            catch (Exception e)
            {
                if (passingException)
                {
                    HandleException(e);
                    return null;
                }
                throw;
            }
            finally
            {
                if (readlocked) _lock.ExitReadLock();
                else if (writelocked) _lock.ExitWriteLock();

            }
        }
        /// <summary>
        /// Joins each set's CacheKey with a trailing ", ": sets keyed "a" and "b" give "a, b, ",
        /// and an empty array gives "". The same sets in another order give a different key.
        /// </summary>
        private string _constraintSetsKey(PostTagSetConstraints[] cnstSets)
        {
            string key = "";
            foreach (var item in cnstSets)
            {
                key += item.CacheKey + ", ";
            }
            return key;
        }
        /// <summary>
        /// Hands all constraint sets to the repository in one call and returns its matches.
        /// </summary>
        private ConstraintsPtr[] _ConstraintsFindMatches(CallContext cntx,
            PostTagSet set, PostTagSetConstraints[] cnstSets, QueryExpresion qexpr)
        {
            StackExchangeRepoBase rdb = null;
            PostTagRepoBase tbl = null;
            try
            {
                rdb = datastore;
                cntx.CurrentDBContext = rdb;
                RepoLoader.SetupRepoDatabase(cntx, rdb);
                tbl = rdb.CreatePostTagRepo();

                tbl.RDBContext.OpenRepoConnection(cntx);
                SortToken sortOption = tbl.GetRepoQuery(qexpr, set);
                return tbl.RepoConstraintsFindMatches(cntx, cnstSets, sortOption);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                tbl.RDBContext.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Cached list of entities that satisfy one constraint set under the query. The key mirrors
        /// ConstraintQueryEntityCount with its own prefix.
        /// </summary>
        public IEnumerable<PostTag> ConstraintQuery(CallContext cntx, PostTagSet set,
            PostTagSetConstraints constraints, QueryExpresion qexpr)
        {
            if (cntx.DirectDataAccess)
            {
                return _ConstraintQuery(cntx, set, constraints, qexpr);
            }
            bool readlocked = false;
            bool writelocked = false;
            bool passingException = true;
            var __keyStr = Md5Key("ConstraintQuery::" + cntx.CacheKey("PostTag") + '_' + set.CacheKey + '_' +
         constraints.CacheKey + (qexpr != null ? qexpr.CacheKey : ""));
            try
            {
                _lock.EnterReadLock();
                readlocked = true;
                var res_ = cache[__keyStr] as IEnumerable<PostTag>;
                _lock.ExitReadLock();
                readlocked = false;
                if (res_ == null)
                {
                    _lock.EnterWriteLock();
                    writelocked = true;
                    res_ = cache[__keyStr] as IEnumerable<PostTag>;
                    if (res_ == null)
                    {
                        passingException = false;
                        res_ = (_ConstraintQuery(cntx, set, constraints, qexpr));
                        passingException = true;
                        int cacheTime = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostTagCacheTime"]))
                            cacheTime = int.Parse(ConfigurationManager.AppSettings["PostTagCacheTime"]);
                        System.Runtime.Caching.CacheItem cacheItem = new System.Runtime.Caching.CacheItem(__keyStr);
                        cacheItem.Value = res_;
                        CacheItemPolicy policy = new CacheItemPolicy();
                        policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
                        policy.Priority = CacheItemPriority.Default;
                        cache.Add(cacheItem, policy);
                    }
                    _lock.ExitWriteLock();
                    writelocked = false;
                }
                return res_;
            }
            catch (Exception e)
            {
                if (passingException)
                {
                    HandleException(e);
                    return null;
                }
                throw;
            }
            finally
            {
                if (readlocked) _lock.ExitReadLock();
                else if (writelocked) _lock.ExitWriteLock();

            }
        }
        /// <summary>
        /// Returns every entity that satisfies the constraints, in the resolved sort order.
        /// </summary>
        private IEnumerable<PostTag> _ConstraintQuery(CallContext cntx,
            PostTagSet set, PostTagSetConstraints constraints, QueryExpresion qexpr)
        {
            StackExchangeRepoBase rdb = null;
            PostTagRepoBase tbl = null;
            try
            {
                rdb = datastore;
                cntx.CurrentDBContext = rdb;
                RepoLoader.SetupRepoDatabase(cntx, rdb);
                tbl = rdb.CreatePostTagRepo();

                tbl.RDBContext.OpenRepoConnection(cntx);
                SortToken sortOption = tbl.GetRepoQuery(qexpr, set);
                return tbl.RepoConstraintQueryAll(cntx, constraints, sortOption);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                tbl.RDBContext.CloseRepoConnection(cntx);
            }
        }


        /// <summary>
        /// Capped version of ConstraintQuery. The cap ends the key as "_max:" followed by the
        /// number.
        /// </summary>
        public IEnumerable<PostTag> ConstraintQueryLimited(CallContext cntx, PostTagSet set,
            PostTagSetConstraints constraints, QueryExpresion qexpr, int maxRecords)
        {
            if (cntx.DirectDataAccess)
            {
                return _ConstraintQueryLimited(cntx, set, constraints, qexpr, maxRecords);
            }
            bool readlocked = false;
            bool writelocked = false;
            bool passingException = true;
            var __keyStr = Md5Key("ConstraintQueryLimited::" + cntx.CacheKey("PostTag") + '_' + set.CacheKey + '_' +
         constraints.CacheKey + (qexpr == null ? "" : qexpr.CacheKey) + "_max:" + maxRecords);
            try
            {
                _lock.EnterReadLock();
                readlocked = true;
                var res_ = cache[__keyStr] as IEnumerable<PostTag>;
                _lock.ExitReadLock();
                readlocked = false;
                if (res_ == null)
                {
                    _lock.EnterWriteLock();
                    writelocked = true;
                    res_ = cache[__keyStr] as IEnumerable<PostTag>;
                    if (res_ == null)
                    {
                        passingException = false;
                        res_ = (_ConstraintQueryLimited(cntx, set, constraints, qexpr, maxRecords));
                        passingException = true;
                        int cacheTime = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostTagCacheTime"]))
                            cacheTime = int.Parse(ConfigurationManager.AppSettings["PostTagCacheTime"]);
                        System.Runtime.Caching.CacheItem cacheItem = new System.Runtime.Caching.CacheItem(__keyStr);
                        cacheItem.Value = res_;
                        CacheItemPolicy policy = new CacheItemPolicy();
                        policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
                        policy.Priority = CacheItemPriority.Default;
                        cache.Add(cacheItem, policy);
                    }
                    _lock.ExitWriteLock();
                    writelocked = false;
                }
                return res_;
            }
            catch (Exception e)
            {
                if (passingException)
                {
                    HandleException(e);
                    return null;
                }
                throw;
            }
            finally
            {
                if (readlocked) _lock.ExitReadLock();
                else if (writelocked) _lock.ExitWriteLock();

            }
        }
        /// <summary>
        /// Same as _ConstraintQuery, with maxRecords passed to the repository.
        /// </summary>
        private IEnumerable<PostTag> _ConstraintQueryLimited(CallContext cntx, PostTagSet set,
            PostTagSetConstraints constraints, QueryExpresion qexpr, int maxRecords)
        {
            StackExchangeRepoBase rdb = null;
            PostTagRepoBase tbl = null;
            try
            {
                rdb = datastore;
                cntx.CurrentDBContext = rdb;
                RepoLoader.SetupRepoDatabase(cntx, rdb);
                tbl = rdb.CreatePostTagRepo();

                tbl.RDBContext.OpenRepoConnection(cntx);
                SortToken sortOption = tbl.GetRepoQuery(qexpr, set);
                return tbl.RepoConstraintQueryAll(cntx, constraints, sortOption, maxRecords);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                tbl.RDBContext.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Cached load of the Post that the given PostTag refers to, keyed by the entity's own
        /// cache key.
        /// </summary>
        public Post MaterializePostRef(CallContext cntx, PostTag entity)
        {
            if (cntx.DirectDataAccess)
            {
                return _MaterializePostRef(cntx, entity);
            }
            bool readlocked = false;
            bool writelocked = false;
            bool passingException = true;
            var __keyStr = Md5Key("MaterializePostRef::" + cntx.CacheKey("PostTag") + '_' + entity.CacheKey);
            try
            {
                _lock.EnterReadLock();
                readlocked = true;
                var res_ = cache[__keyStr] as Post;
                _lock.ExitReadLock();
                readlocked = false;
                if (res_ == null)
                {
                    _lock.EnterWriteLock();
                    writelocked = true;
                    res_ = cache[__keyStr] as Post;
                    if (res_ == null)
                    {
                        passingException = false;
                        res_ = (_MaterializePostRef(cntx, entity));
                        passingException = true;
                        int cacheTime = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostTagCacheTime"]))
                            cacheTime = int.Parse(ConfigurationManager.AppSettings["PostTagCacheTime"]);
                        System.Runtime.Caching.CacheItem cacheItem = new System.Runtime.Caching.CacheItem(__keyStr);
                        cacheItem.Value = res_;
                        CacheItemPolicy policy = new CacheItemPolicy();
                        policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
                        policy.Priority = CacheItemPriority.Default;
                        cache.Add(cacheItem, policy);
                    }
                    _lock.ExitWriteLock();
                    writelocked = false;
                }
                return res_;
            }
            catch (Exception e)
            {
                if (passingException)
                {
                    HandleException(e);
                    return null;
                }
                throw;
            }
            finally
            {
                if (readlocked) _lock.ExitReadLock();
                else if (writelocked) _lock.ExitWriteLock();

            }
        }
        private Post _MaterializePostRef(CallContext cntx, PostTag entity)
        {
            StackExchangeRepoBase rdb = null;
            PostTagRepoBase tbl = null;
            try
            {
                rdb = datastore;
                cntx.CurrentDBContext = rdb;
                RepoLoader.SetupRepoDatabase(cntx, rdb);
                tbl = rdb.CreatePostTagRepo();

                tbl.RDBContext.OpenRepoConnection(cntx);
                // LoadUpperPostRef resolves the referenced Post from this entity through the same
                // open connection.
                return tbl.LoadUpperPostRef(cntx, entity);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                tbl.RDBContext.CloseRepoConnection(cntx);
            }
        }
        /// <summary>
        /// Cached load of the Tag that the given PostTag refers to, keyed like MaterializePostRef
        /// but with its own prefix.
        /// </summary>
        public Tag MaterializeTagRef(CallContext cntx, PostTag entity)
        {
            if (cntx.DirectDataAccess)
            {
                return _MaterializeTagRef(cntx, entity);
            }
            bool readlocked = false;
            bool writelocked = false;
            bool passingException = true;
            var __keyStr = Md5Key("MaterializeTagRef::" + cntx.CacheKey("PostTag") + '_' + entity.CacheKey);
            try
            {
                _lock.EnterReadLock();
                readlocked = true;
                var res_ = cache[__keyStr] as Tag;
                _lock.ExitReadLock();
                readlocked = false;
                if (res_ == null)
                {
                    _lock.EnterWriteLock();
                    writelocked = true;
                    res_ = cache[__keyStr] as Tag;
                    if (res_ == null)
                    {
                        passingException = false;
                        res_ = (_MaterializeTagRef(cntx, entity));
                        passingException = true;
                        int cacheTime = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostTagCacheTime"]))
                            cacheTime = int.Parse(ConfigurationManager.AppSettings["PostTagCacheTime"]);
                        System.Runtime.Caching.CacheItem cacheItem = new System.Runtime.Caching.CacheItem(__keyStr);
                        cacheItem.Value = res_;
                        CacheItemPolicy policy = new CacheItemPolicy();
                        policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
                        policy.Priority = CacheItemPriority.Default;
                        cache.Add(cacheItem, policy);
                    }
                    _lock.ExitWriteLock();
                    writelocked = false;
                }
                return res_;
            }
            catch (Exception e)
            {
                if (passingException)
                {
                    HandleException(e);
                    return null;
                }
                throw;
            }
            finally
            {
                if (readlocked) _lock.ExitReadLock();
                else if (writelocked) _lock.ExitWriteLock();

            }
        }
        private Tag _MaterializeTagRef(CallContext cntx, PostTag entity)
        {
            StackExchangeRepoBase rdb = null;
            PostTagRepoBase tbl = null;
            try
            {
                rdb = datastore;
                cntx.CurrentDBContext = rdb;
                RepoLoader.SetupRepoDatabase(cntx, rdb);
                tbl = rdb.CreatePostTagRepo();

                tbl.RDBContext.OpenRepoConnection(cntx);
                // LoadUpperTagRef resolves the referenced Tag for this entity.
                return tbl.LoadUpperTagRef(cntx, entity);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                tbl.RDBContext.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Pages of constraints waiting to be fetched, keyed by a generated id. Each page is
        /// removed when it is read, so every id works once.
        /// </summary>
        private static Dictionary<string, PostTagSetConstraintsColl> __dicConstr = new Dictionary<string, PostTagSetConstraintsColl>();
        /// <summary>
        /// Splits a filtered set into distinct (PostId, TagId) constraints with occurrence counts,
        /// returned in pages of at most max entries. Later pages are fetched by passing the
        /// previous page's NextPageId as nextId. No lock is taken here.
        /// </summary>
        public PostTagSetConstraintsColl QuerySetConstraints(CallContext cntx,
            PostTagSet set, QueryExpresion qexpr, int max, string nextId)
        {
            PostTagSetConstraintsColl constr = null;
            // A continuation call returns the stored page and forgets it. An unknown or already
            // used id returns null.
            if (!string.IsNullOrEmpty(nextId))
            {
                if (__dicConstr.TryGetValue(nextId, out constr))
                {
                    __dicConstr.Remove(nextId);
                    return constr;
                }
                else return null;
            }
            // A set without a filter expression is rejected with an exception.
            if (string.IsNullOrEmpty(set.SetFilter))
            {
                throw new Exception("Unlimited set is not handled.");
            }
            // The count and the entity list come through the cached public methods, so either may
            // be up to cacheTime seconds old.
            var cnt = QueryEntityCount(cntx, set, qexpr);
            constr = new PostTagSetConstraintsColl();
            constr.AllCounts = cnt;
            var constraintsColl = constr;
            // A count of 0, or a failure value of 0 or -1, skips the grouping and returns a
            // collection that holds only AllCounts.
            if (cnt > 0)
            {
                // Grouping runs only when the matches are at most 5% of the set. With EntityCount
                // 1000, 60 matches (0.06) return counts only, while 40 matches (0.04) are grouped.
                // An EntityCount of 0 with matches gives infinity, which also returns counts only.
                if ((double)cnt / (double)set.EntityCount > 0.05)
                {
                    return constraintsColl;
                }
                List<PostTagSetConstraints> all = new List<PostTagSetConstraints>();
                List<PostTagSetConstraints> part = new List<PostTagSetConstraints>();
                var src = QueryDatabase(cntx, set, qexpr);
                string nextPartId = null;
                foreach (var item in src)
                {
                    // Each entity becomes a candidate constraint made of its foreign keys, PostId
                    // and TagId.
                    PostTagSetConstraints tmpConstr = new PostTagSetConstraints()
{
PostIdWrap = new ForeignKeyData<int>() { KeyValue=item.PostId },TagIdWrap = new ForeignKeyData<int>() { KeyValue=item.TagId }
};
                    // A linear scan of the pairs already seen. all holds only distinct pairs, so
                    // SingleOrDefault finds at most one.
                    var preSame = all.Where(d => d.IsTheSameAs(tmpConstr)).SingleOrDefault();
                    if (preSame == null)
                    {
                        tmpConstr.ItemCount = 1;
                        all.Add(tmpConstr);
                        part.Add(tmpConstr);

                        // With max 2 and distinct pairs a, b and c, the first collection gets [a,
                        // b] and a new NextPageId. A fresh collection is stored under that id and
                        // later receives [c].
                        if (part.Count >= max)
                        {
                            nextPartId = Guid.NewGuid().ToString();
                            constr.NextPageId = nextPartId;
                            constr.AvailableOnes = part.ToArray();
                            part = new List<PostTagSetConstraints>();
                            constr = new PostTagSetConstraintsColl();
                            // The stored collection is filled in later by the loop or by the final
                            // assignment; the dictionary holds the same object.
                            __dicConstr[nextPartId] = constr;
                        }
                    }
                    else
                    {
                        // Counts of repeats land on the shared object, so they also show in arrays
                        // already handed to earlier pages.
                        preSame.ItemCount++;
                    }
                }
                // The last collection gets the remainder. When the distinct count is an exact
                // multiple of max, the last stored page is empty.
                constr.AvailableOnes = part.ToArray();
            }
            // Returns the first collection, which carries AllCounts; AvailableOnes is empty only
            // when no pairs were grouped.
            return constraintsColl;
        }


        /// <summary>
        /// Cached lookup by the composite key (PostId, TagId). The key joins both numbers with
        /// underscores, so post 3 with tag 14 becomes "_3_14".
        /// </summary>
        public PostTag LoadEntityByKey(CallContext cntx, int _PostId, int _TagId)
        {
            if (cntx.DirectDataAccess)
            {
                return _LoadEntityByKey(cntx, _PostId, _TagId);
            }
            bool readlocked = false;
            bool writelocked = false;
            bool passingException = true;
            var __keyStr = Md5Key("LoadEntityByKey::" + cntx.CacheKey("PostTag") + '_' + _PostId + '_' + _TagId);
            try
            {
                _lock.EnterReadLock();
                readlocked = true;
                var res_ = cache[__keyStr] as PostTag;
                _lock.ExitReadLock();
                readlocked = false;
                if (res_ == null)
                {
                    _lock.EnterWriteLock();
                    writelocked = true;
                    res_ = cache[__keyStr] as PostTag;
                    if (res_ == null)
                    {
                        passingException = false;
                        res_ = (_LoadEntityByKey(cntx, _PostId, _TagId));
                        passingException = true;
                        int cacheTime = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostTagCacheTime"]))
                            cacheTime = int.Parse(ConfigurationManager.AppSettings["PostTagCacheTime"]);
                        // Only found entities are cached. A miss or failure returns null and the
                        // next call queries the database again.
                        if (res_ != null)
                        {
                            System.Runtime.Caching.CacheItem cacheItem = new System.Runtime.Caching.CacheItem(__keyStr);
                            cacheItem.Value = res_;
                            CacheItemPolicy policy = new CacheItemPolicy();
                            policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
                            policy.Priority = CacheItemPriority.Default;
                            cache.Add(cacheItem, policy);
                        }
                    }
                    _lock.ExitWriteLock();
                    writelocked = false;
                }
                return res_;
            }
            catch (Exception e)
            {
                if (passingException)
                {
                    HandleException(e);
                    return null;
                }
                throw;
            }
            finally
            {
                if (readlocked) _lock.ExitReadLock();
                else if (writelocked) _lock.ExitWriteLock();

            }
        }
        private PostTag _LoadEntityByKey(CallContext cntx, int _PostId, int _TagId)
        {
            StackExchangeRepoBase rdb = null;
            PostTagRepoBase tbl = null;
            try
            {
                rdb = datastore;
                cntx.CurrentDBContext = rdb;
                RepoLoader.SetupRepoDatabase(cntx, rdb);
                tbl = rdb.CreatePostTagRepo();

                tbl.RDBContext.OpenRepoConnection(cntx);
                // RepoLookupByKey does the key lookup; this method only wraps it in the connection
                // setup and teardown.
                var res = tbl.RepoLookupByKey(cntx, _PostId,  _TagId);
                return res;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                rdb.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Cached load of one entity with its related sets. The set choices are encoded in the key,
        /// so different drill settings are cached apart.
        /// </summary>
        public PostTag LoadEntityGraphRecurs(CallContext cntx, int _PostId, int _TagId,
EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
        {
            if (cntx.DirectDataAccess)
            {
                return _LoadEntityGraphRecurs(cntx, _PostId, _TagId, excludedSets, futherDrillSets);
            }
 // Null excludedSets appends "::ALL" and null futherDrillSets appends "::NONE". An excluded set A
 // plus one drill entry of type B with no related sets gives "::A::futher::B>>ALL".
 string futherDrillSetsKey="";
            if (excludedSets != null) {
                foreach (var item in excludedSets)
                {
                    futherDrillSetsKey += "::" + item.ToString();
                }
            }
            else futherDrillSetsKey += "::ALL";
            futherDrillSetsKey += "::futher";
            if (futherDrillSets != null) {
                foreach (var item in futherDrillSets)
                {
                    futherDrillSetsKey += "::" + item.SetType.ToString();
                    // When a drill entry lists related sets, ">>" is appended, followed by "::"
                    // and each related set in order.
                    if (item.RelatedSets != null) {
                        futherDrillSetsKey += ">>";
                        foreach (var nested in item.RelatedSets)
                        {
                            futherDrillSetsKey += "::" + nested.ToString();
                        }
                    }
                    else futherDrillSetsKey += ">>ALL";
                }
            }
            else futherDrillSetsKey += "::NONE";
            bool readlocked = false;
            bool writelocked = false;
            bool passingException = true;
            
            var __keyStr = Md5Key("LoadEntityGraphRecurs::" + cntx.CacheKey("PostTag") + '_' + _PostId + '_' + _TagId + futherDrillSetsKey);
            try
            {
                _lock.EnterReadLock();
                readlocked = true;
                var res_ = cache[__keyStr] as PostTag;
                _lock.ExitReadLock();
                readlocked = false;
                if (res_ == null)
                {
                    _lock.EnterWriteLock();
                    writelocked = true;
                    res_ = cache[__keyStr] as PostTag;
                    if (res_ == null)
                    {
                        passingException = false;
                        res_ = (_LoadEntityGraphRecurs(cntx, _PostId, _TagId, excludedSets, futherDrillSets));
                        passingException = true;
                        int cacheTime = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostTagCacheTime"]))
                            cacheTime = int.Parse(ConfigurationManager.AppSettings["PostTagCacheTime"]);
                        // A null graph, whether missing or failed, is not cached, just as in
                        // LoadEntityByKey.
                        if (res_ != null)
                        {
                            System.Runtime.Caching.CacheItem cacheItem = new System.Runtime.Caching.CacheItem(__keyStr);
                            cacheItem.Value = res_;
                            CacheItemPolicy policy = new CacheItemPolicy();
                            policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
                            policy.Priority = CacheItemPriority.Default;
                            cache.Add(cacheItem, policy);
                        }
                    }
                    _lock.ExitWriteLock();
                    writelocked = false;
                }
                return res_;
            }
            catch (Exception e)
            {
                if (passingException)
                {
                    HandleException(e);
                    return null;
                }
                throw;
            }
            finally
            {
                if (readlocked) _lock.ExitReadLock();
                else if (writelocked) _lock.ExitWriteLock();

            }
        }
        private PostTag _LoadEntityGraphRecurs(CallContext cntx, int _PostId, int _TagId,
            EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
        {
            StackExchangeRepoBase rdb = null;
            PostTagRepoBase tbl = null;
            try
            {
                rdb = datastore;
                cntx.CurrentDBContext = rdb;
                RepoLoader.SetupRepoDatabase(cntx, rdb);
                tbl = rdb.CreatePostTagRepo();

                tbl.RDBContext.OpenRepoConnection(cntx);
                // The repository walks the relations itself, skipping excludedSets and drilling
                // into futherDrillSets.
                var res = tbl.RepoLoadEntityGraphRecurs(cntx,
 _PostId, _TagId, excludedSets, futherDrillSets);
                return res;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                rdb.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Cached list of entities matching the given PostId and TagId through RepoLookupByNature.
        /// Unlike LoadEntityByKey it returns a list, and a null result is not cached.
        /// </summary>
        public List<PostTag> LoadEntityByNature(CallContext cntx, int _PostId, int _TagId)
        {
            if (cntx.DirectDataAccess)
            {
                return _LoadEntityByNature(cntx, _PostId, _TagId);
            }
            bool readlocked = false;
            bool writelocked = false;
            bool passingException = true;
            var __keyStr = Md5Key("LoadEntityByNature::" + cntx.CacheKey("PostTag") + '_' + _PostId + '_' + _TagId);
            try
            {
                _lock.EnterReadLock();
                readlocked = true;
                var res_ = cache[__keyStr] as List<PostTag>;
                _lock.ExitReadLock();
                readlocked = false;
                if (res_ == null)
                {
                    _lock.EnterWriteLock();
                    writelocked = true;
                    res_ = cache[__keyStr] as List<PostTag>;
                    if (res_ == null)
                    {
                        passingException = false;
                        res_ = (_LoadEntityByNature(cntx, _PostId, _TagId));
                        passingException = true;
                        int cacheTime = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostTagCacheTime"]))
                            cacheTime = int.Parse(ConfigurationManager.AppSettings["PostTagCacheTime"]);
                        if (res_ != null)
                        {
                            System.Runtime.Caching.CacheItem cacheItem = new System.Runtime.Caching.CacheItem(__keyStr);
                            cacheItem.Value = res_;
                            CacheItemPolicy policy = new CacheItemPolicy();
                            policy.AbsoluteExpiration = DateTime.Now.AddSeconds(cacheTime);
                            policy.Priority = CacheItemPriority.Default;
                            cache.Add(cacheItem, policy);
                        }
                    }
                    _lock.ExitWriteLock();
                    writelocked = false;
                }
                return res_;
            }
            catch (Exception e)
            {
                if (passingException)
                {
                    HandleException(e);
                    return null;
                }
                throw;
            }
            finally
            {
                if (readlocked) _lock.ExitReadLock();
                else if (writelocked) _lock.ExitWriteLock();

            }
        }
        private List<PostTag> _LoadEntityByNature(CallContext cntx, int _PostId, int _TagId)
        {
            StackExchangeRepoBase rdb = null;
            PostTagRepoBase tbl = null;
            try
            {
                rdb = datastore;
                cntx.CurrentDBContext = rdb;
                RepoLoader.SetupRepoDatabase(cntx, rdb);
                tbl = rdb.CreatePostTagRepo();

                tbl.RDBContext.OpenRepoConnection(cntx);
                var res = tbl.RepoLookupByNature(cntx, _PostId, _TagId);
                return res;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                rdb.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Uncached. It sets the thread's accept-language from the context first, so the sorter
        /// options that follow the given sorters come back localized.
        /// </summary>
        public TokenOptions GetNextSorterOps(CallContext cntx, List<QToken> sorters)
        {
            try
            {
                LexicContext.CurrentAcceptLang = cntx.AcceptLanguages;
                return PostTagRepoBase.NextSorters(sorters);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
        }

        /// <summary>
        /// Uncached. It applies the caller's languages, then asks which filter tokens may follow
        /// tkstr within the current query expression.
        /// </summary>
        public TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr)
        {
            try
            {
                LexicContext.CurrentAcceptLang = cntx.AcceptLanguages;
                return PostTagRepoBase.NextFilters(qexpr, tkstr);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
        }

    }
}
