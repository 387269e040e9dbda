/*
 * Serves reads and writes of Post records, with a shared in-memory cache in front of a repository
 * layer that is reached through a repository family. Each public query builds a text key from its
 * arguments and hashes it. It then looks the key up in the static MemoryCache under the static
 * reader-writer lock. On a miss it takes the write lock, checks again, runs its private underscore
 * twin against the database, and stores the result for PostCacheTime seconds (default 10). When
 * the context asks for direct data access, the cache and lock are skipped and the underscore
 * method runs at once. Writes go either straight through AddOrUpdateEntities or through per-caller
 * UpdateManager queues that a background task flushes in batches.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Configuration;
using System.ServiceModel;
using System.ServiceModel.Web;
using GarreLix.RDB.Data.StackExchange;
using System.Text;

namespace GarreLix.RDB.Data.StackExchange
{
    /// <summary>
    /// Abstract base for the Post data service: a derived class supplies HandleException and may
    /// set InstanceRepoFamily. The cache, lock, update-manager table and constraint pages below are
    /// static, so every instance in the process shares them. Deriving from MarshalByRefObject lets
    /// callers in another application domain reach an instance by reference rather than through a
    /// serialized copy.
    /// </summary>
    public abstract class PostServiceImpl : MarshalByRefObject
    {
        /// <summary>
        /// Receives the exceptions caught by the data methods here. When it returns normally, the
        /// calling method goes on to return null, 0 or -1, so a derived class that wants callers to
        /// see failures as exceptions must rethrow from here. In the cached wrappers it is also
        /// called for failures of the cache step itself, such as an unparsable PostCacheTime.
        /// </summary>
        internal abstract void HandleException(Exception e);

        /// <summary>
        /// Repository family for this instance. While it is null the data methods fall back to the
        /// static family on StackExchangeServiceImpl, so setting it sends all reads and writes of
        /// this instance to another store.
        /// </summary>
        public StackExchangeRepoBase InstanceRepoFamily { get; set; }

        /// <summary>
        /// Each data method resolves this once per call: it gives the instance family when one is
        /// set, and otherwise the static shared one, read under a lock on this instance.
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

        /// <summary>
        /// Turns a cache description of any length into a fixed-length key. The text is encoded as
        /// UTF-8 and hashed with SHA-256, and each of the 32 hash bytes is written as two lowercase
        /// hex digits, giving 64 characters. Equal inputs give equal keys, so two calls share a
        /// cache entry exactly when their key texts match.
        /// </summary>
        private static string Md5Key(string s)
        {
            var sha256 = System.Security.Cryptography.SHA256.Create();
            byte[] data = Encoding.UTF8.GetBytes(s);
            byte[] hash = sha256.ComputeHash(data);
            // Built by repeated concatenation with the x2 format: a byte of 10 becomes "0a" and a
            // byte of 255 becomes "ff". No byte shrinks to a single digit, so the result is always
            // 64 characters long.
            string key = "";
            foreach (var b in hash)
            {
                key += b.ToString("x2");
            }
            return key;
        }

        #region Post UpdateManager

        /// <summary>
        /// Per-caller write queue. EnqueueUpdates merges incoming posts into a pending list, and a
        /// background task started on demand flushes that list through AddOrUpdateEntities every
        /// few seconds. When nothing new has arrived, the task asks the owning service to drop this
        /// manager from the shared table. Through evt, an enqueuing caller waits until the task has
        /// started or has been signalled, not until the data is written.
        /// </summary>
        internal class UpdateManager
        {
            /// <summary>
            /// Owning service: the flush task calls its AddOrUpdateEntities to write batches and
            /// its RemoveUpdateManager to unregister this manager when idle.
            /// </summary>
            private PostServiceImpl svc;
            /// <summary>
            /// Guards the pending list between enqueuing callers and the flush task; every read or
            /// change of updates happens while holding it.
            /// </summary>
            private object SyncRoot = new object();

            /// <summary>
            /// Backing list for updates, created on first use by the updates property rather than
            /// in the constructor.
            /// </summary>
            private List<Post> _updates = null;
            /// <summary>
            /// Set by the task on entry and cleared on exit. TryActivateUpdateThread reads it to
            /// choose between starting a new task and signalling the running one.
            /// </summary>
            private bool IsUpdateThreadRunning = false;

            /// <summary>
            /// Last task started for this manager, kept so its Status can be checked when deciding
            /// whether a new one is needed.
            /// </summary>
            private System.Threading.Tasks.Task _updateTask = null;

            /// <summary>
            /// Starts unset. EnqueueUpdates resets it and then waits on it. It is set either by a
            /// freshly started task on its first step, or directly when a task is already running.
            /// </summary>
            private ManualResetEventSlim evt = new ManualResetEventSlim(false);

            public UpdateManager(PostServiceImpl svc)
            {
                this.svc = svc;
            }

            /// <summary>
            /// Context of the caller whose first enqueue created this manager. The flush task
            /// writes every batch with it, and its CallerID is the key under which the manager sits
            /// in UpdateManagerTable.
            /// </summary>
            public CallContext CContext { get; set; }

            /// <summary>
            /// Read by RemoveUpdateManager under the service write lock, so the manager is removed
            /// only when no post is waiting to be written.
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

            List<Post> updates { get { if (_updates == null) { _updates = new List<Post>(); } return _updates; } }

            /// <summary>
            /// Adds posts to the pending list, folding each into an already queued post for the
            /// same entity. It then makes sure a flush task runs and blocks until that task has
            /// started or been signalled. The caller holds SyncRoot for the whole wait, so the task
            /// cannot take its first batch until this method returns.
            /// </summary>
            public void EnqueueUpdates(Post[] entities)
            {
                lock (SyncRoot)
                {
                    // Nothing to queue: returns before touching evt or the task, so a null or
                    // empty array never starts a flush.
                    if (entities == null || entities.Length == 0)
                    {
                        return;
                    }

                    // Cleared before activation so the Wait below returns only after this call's
                    // own signal, not one left over from an earlier enqueue.
                    evt.Reset();

                    // Working copy of the incoming posts. Matched posts are removed from it, so
                    // only new entities remain to be appended.
                    var tmpupds = new List<Post>(entities);

                    // For each queued post, finds the first incoming post for the same entity,
                    // merges the two, puts the incoming post in the queued slot and drops it from
                    // the copy. Example: queued [A1, B1] and incoming [B2, C1] gives queued [A1,
                    // B2], with C1 left to append.
                    for (int i = 0; i < updates.Count; i++)
                    {
                        // The count is read once into j. The break right after RemoveAt keeps the
                        // shrinking list from being indexed past its end, and means each queued
                        // post takes at most one incoming match.
                        for (int j = tmpupds.Count, k = 0; k < j; k++)
                        {
                            if (updates[i].IsEntityTheSame(tmpupds[k]))
                            {
                                // Called with the queued post first and the incoming one second,
                                // before the queued slot is overwritten by the incoming post.
                                Post.MergeChanges(updates[i], tmpupds[k]);
                                updates[i] = tmpupds[k]; // replace with the newone
                                tmpupds.RemoveAt(k);
                                break;
                            }
                        }
                    }

                    // Incoming posts with no queued counterpart are appended in their original
                    // order; with the example above the queue ends as [A1, B2, C1].
                    foreach (var u in tmpupds)
                    {
                        updates.Add(u);
                    }

                    // wait until the update thread is signalled
                    TryActivateUpdateThread();
                    // Blocks while still holding SyncRoot. A new task sets evt before it ever
                    // locks SyncRoot, and a running task is signalled by TryActivateUpdateThread
                    // itself, so the wait ends in both cases.
                    evt.Wait();
                }
            }

            /// <summary>
            /// Chooses between starting a new flush task and signalling the existing one. The first
            /// enqueuer holds SyncRoot until the new task sets evt, and the task sets
            /// IsUpdateThreadRunning before that, so any later enqueue already sees the flag as
            /// true.
            /// </summary>
            void TryActivateUpdateThread()
            {
                // A new task is started when none is flagged as running, or when the recorded task
                // is not in the Running state.
                if (!IsUpdateThreadRunning || (_updateTask != null && _updateTask.Status != TaskStatus.Running))
                {
                    _updateTask = new System.Threading.Tasks.Task(UpdateThread);
                    _updateTask.Start();
                }
                else
                {
                    // A task is already looping, so the caller is released at once and the posts
                    // just queued are picked up by that task's next flush.
                    evt.Set();// aleardy in waiting indication mode
                }
            }

            /// <summary>
            /// Body of the flush task. Each round sleeps five seconds, writes everything queued in
            /// one AddOrUpdateEntities call, clears the queue and sleeps five more seconds. It
            /// stops only if the queue is still empty and the service agrees to remove this
            /// manager. A post queued at time zero is written at about five seconds, and if nothing
            /// else arrives the manager is removed at about ten.
            /// </summary>
            void UpdateThread()
            {
                // Raised before evt is set, so any enqueuer released by that signal sees a running
                // task.
                IsUpdateThreadRunning = true;

                // Releases the enqueuer that started this task. This must come before the first
                // lock of SyncRoot, because that enqueuer holds SyncRoot until its Wait returns.
                evt.Set();

                bool brk;
                do
                {
                    // Five-second delay before the flush, so posts arriving close together are
                    // written in one batch.
                    Thread.Sleep(5 * 1000);

                    // lock.. housekeeping when bulk update is performed.
                    lock (SyncRoot)
                    {
                        // Writes the whole pending list with the first caller's context and a new,
                        // empty PostSet. AddOrUpdateEntities handles its own failures through
                        // HandleException. Whatever still reaches this catch is ignored, such as
                        // the exception thrown when add-or-update is disabled.
                        try
                        {
                            // let's update database
                            svc.AddOrUpdateEntities(CContext, new PostSet(), updates.ToArray());
                        }
                        catch
                        {
                        }
                        finally
                        {
                            // Runs whether or not the write succeeded, so a failed batch is
                            // dropped rather than retried in the next round.
                            updates.Clear();
                        }
                    }

                    // Second five-second pause, giving callers a window to queue more posts before
                    // the task considers stopping.
                    Thread.Sleep(5 * 1000);

                    lock (SyncRoot)
                    {// check whether new updates arrived while idle
                        // Read under SyncRoot so the decision rests on a consistent count; any
                        // post queued during the pause keeps the loop going.
                        brk = (updates.Count == 0);
                    }

                    // An empty queue is not enough on its own. RemoveUpdateManager rechecks
                    // emptiness under the service write lock, which EnqueueNewOrUpdateEntities
                    // also holds while queuing. If a post slipped in, it returns false and the
                    // loop runs another round.
                    if (brk)
                    {
                        // primary recheck in case some update is in progress in UpdateManager thru manager lock while this lock also
                        brk = svc.RemoveUpdateManager(CContext.CallerID);
                    }
                } while (!brk);

                // Cleared on the way out so the next enqueue on this manager starts a fresh task.
                // After a successful removal, though, new calls for the caller create a new
                // manager instead.
                IsUpdateThreadRunning = false;
            }
        }

        /// <summary>
        /// One UpdateManager per caller id, shared by all instances. It is read or changed only
        /// while holding the write side of _lock.
        /// </summary>
        static Dictionary<string, UpdateManager> UpdateManagerTable = new Dictionary<string, UpdateManager>();
        /// <summary>
        /// Process-wide MemoryCache holding the results of the cached query methods under the
        /// hashed keys from Md5Key. Each entry expires absolutely after the configured number of
        /// seconds.
        /// </summary>
        internal static System.Runtime.Caching.MemoryCache cache = new System.Runtime.Caching.MemoryCache("cccache-Post");
        /// <summary>
        /// Shared reader-writer lock: cache lookups take the read side, while cache fills and
        /// UpdateManagerTable changes take the write side. The read side is released before the
        /// write side is requested. A ReaderWriterLockSlim created with the default policy does not
        /// allow taking the write lock while holding the read lock.
        /// </summary>
        internal static System.Threading.ReaderWriterLockSlim _lock = new System.Threading.ReaderWriterLockSlim();

        // Post Lock Removal RUN-THREAD
        internal bool RemoveUpdateManager(string ManagerId)
        {
            // Starts true, so an id with no manager in the table counts as already removed and
            // lets the calling task end.
            var removed = true;

            // The write lock serializes this check with EnqueueNewOrUpdateEntities, which queues
            // posts under the same lock, so no post can be queued between the emptiness check and
            // the removal.
            _lock.EnterWriteLock();
            {
                UpdateManager m = null;
                if (UpdateManagerTable.TryGetValue(ManagerId, out m))
                {
                    // Only an empty manager is removed. With posts pending it stays registered,
                    // and false tells its task to keep looping.
                    removed = m.IsQueueEmpty;
                    if (removed)
                    {
                        UpdateManagerTable.Remove(ManagerId);
                    }
                }
            }
            _lock.ExitWriteLock();

            return removed;
        }
        #endregion

        #region Post Data-Query Implementaion

        /// <summary>
        /// Queues posts for deferred writing on the manager registered for the caller's CallerID,
        /// creating and registering one on the first call. Registration and enqueue both run under
        /// the write lock. The call returns once the manager's flush task has started or been
        /// signalled; that task writes the posts later.
        /// </summary>
        public void EnqueueNewOrUpdateEntities(CallContext cntx, PostSet set, Post[] entities)
        {
            // Unlike the cached DisableAddOrUpdateOp property, this reads the setting from
            // configuration on every call. Only the exact text "true" disables the operation, so
            // "True" or "1" leave it enabled.
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["DisableAddOrUpdateOp"])
                && ConfigurationManager.AppSettings["DisableAddOrUpdateOp"] == "true")
            {
                throw new Exception("Add or update is disabled for the service!");
            }

            // Held across EnqueueUpdates, including its wait for the task, so RemoveUpdateManager
            // cannot drop this manager while posts are being added to it.
            _lock.EnterWriteLock();
            try {
            // intiialize UpdateManagerTable in case not    
            UpdateManager m = null;
            // The first call for a caller id creates the manager and fixes its context. Later
            // calls for the same id reuse it, so their batches are written with the context of
            // that first call.
            if (!UpdateManagerTable.TryGetValue(cntx.CallerID, out m))
            {
                m = new UpdateManager(this);
                m.CContext = cntx;
                UpdateManagerTable.Add(cntx.CallerID, m);
            }

            m.EnqueueUpdates(entities);

            } finally { _lock.ExitWriteLock(); }
        }

        /// <summary>
        /// Cached result of the DisableAddOrUpdateOp setting, null until first read. It is kept per
        /// instance, so a configuration change after the first read is not seen by this instance.
        /// </summary>
        private bool? _disableAddOrUpdateOp = null; // intercept available appfig value
        /// <summary>
        /// Reads the setting once per instance and remembers it. As in EnqueueNewOrUpdateEntities,
        /// only the exact value "true" counts as disabled.
        /// </summary>
        bool DisableAddOrUpdateOp
        {
            get
            {
                if (!_disableAddOrUpdateOp.HasValue)
                {
                    _disableAddOrUpdateOp = (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["DisableAddOrUpdateOp"])
                            && ConfigurationManager.AppSettings["DisableAddOrUpdateOp"] == "true");
                }

                return _disableAddOrUpdateOp.Value;
            }
        }

        #region AddOrUpdateEntities API
        /// <summary>
        /// Writes a batch of posts through one repository connection, optionally inside a
        /// transaction, and reports which ones were applied and which met a conflict. Entities are
        /// handled in array order, so a parent inserted earlier in the batch can pass its new key
        /// to children that follow it. On failure the transaction, if any, is rolled back,
        /// HandleException is called and null is returned.
        /// </summary>
        public ChangeOpResults<PostUpdateResult> AddOrUpdateEntities(CallContext cntx, PostSet set, Post[] entities)
        {
            // Uses the per-instance cached setting. This throw happens before the try, so it goes
            // to the caller, or to the flush task's catch when the call comes from an
            // UpdateManager.
            if (DisableAddOrUpdateOp)
            {
                throw new Exception("Add or update is disabled for the service!");
            }

            StackExchangeRepoBase repoFam = null;
            PostRepoBase repo = null;
            try
            {
                // Order matters: the family is resolved, stored on the context and prepared by
                // RepoLoader, and only then is the Post repository created from it and its
                // connection opened.
                repoFam = datastore;
                cntx.CurrentDBContext = repoFam;
                RepoLoader.SetupRepoDatabase(cntx, repoFam);
                repo = repoFam.CreatePostRepo();

                // maintain a transactioned manner
                repo.RDBContext.OpenRepoConnection(cntx);
                // A transaction is opened only when the context asks for one; the commit and
                // rollback below check the same flag.
                if (cntx.UpdateTransaction)
                {
                    repo.RDBContext.BeginRepoTransaction(cntx);
                }

                List<PostUpdateResult> updated = new List<PostUpdateResult>();
                List<PostUpdateResult> conflicted = new List<PostUpdateResult>();
                // Maps the Id an entity carried in this batch to the Id the repository gave it on
                // insert, so later entities can have their ParentId rewritten. Example: the first
                // entity, Id 0, is inserted as 812; a later entity with ParentId 0 is then sent
                // with ParentId 812.
                Dictionary<int, int> keyMapTable = new Dictionary<int, int>();

                foreach (var curr in entities)
                {
                    // Taken before the repository call, so the map is keyed by the Id the batch
                    // used, whatever the returned item carries.
                    int key = curr.Id;
                    int newkey;
                    // To permit new Pk mapping for related entities
                    if (curr.ParentId.HasValue && keyMapTable.TryGetValue(curr.ParentId.Value, out newkey))
                    {
                        // Rewritten only when the parent appears earlier in the same array and was
                        // inserted. A parent that comes later, was only updated, or met a conflict
                        // leaves ParentId as sent.
                        curr.ParentId = newkey;
                    }

                    // One repository call per entity, in array order; each result either reports a
                    // conflict or counts as applied.
                    var result = repo.RepoAddOrUpdate(cntx, curr);
                    // A result with a conflict item goes to the conflict list and adds no key
                    // mapping.
                    if (result.ConflictItem != null)
                    {
                        conflicted.Add(result);
                    }
                    else
                    {
                        // OpStatus is tested as a bit flag, so the mapping is recorded whenever
                        // the Inserted bit is set, even alongside other status bits.
                        if ((result.OpStatus & PostUpdateResult.Status.Inserted) != 0)
                        {
                            keyMapTable[key] = result.UpdatedItem.Id;
                        }
                        updated.Add(result);
                    }
                }

                // The commit is issued once, after the whole loop; an exception anywhere in the
                // loop leads to the rollback below instead.
                if (cntx.UpdateTransaction)
                {
                    repo.RDBContext.CommitRepoAction(cntx);
                }

                // Messages collected on the context during the batch are returned with the applied
                // and conflicting results, each list in batch order.
                var chres = new ChangeOpResults<PostUpdateResult>()
                {
                    OpMsgs = cntx.OpResults,
                    ChangedEntities = updated.ToArray(),
                    ConflictEntities = conflicted.ToArray()
                };

                return chres;
            }
            catch (Exception e)
            {
                // Rolls back only when a transaction was requested for this call.
                if (cntx.UpdateTransaction)
                {
                    repo.RDBContext.RollbackRepoAction(cntx);
                }

                HandleException(e);
                // After HandleException the caller gets null rather than a partial result.
                return null;
            }
            finally
            {
                // Runs on success and failure alike, closing the connection through the family.
                repoFam.CloseRepoConnection(cntx);
            }

        }

        #endregion

        #region Overridings

        /// <summary>
        /// Get the set information of the post set, optionally restricted by a filter expression.
        /// </summary>
        /// <param name="cntx">The context with the service hint state.</param>
        /// <param name="filter">The filter expression over the post set, or null.</param>
        /// <returns>The set descriptor with the entity count and the available sorters.</returns>
        public PostSet GetSetInfo(CallContext cntx, string filter)
        {
            // With direct data access the cache and lock are bypassed and the database is always
            // queried; every cached method below starts with the same switch.
            if (cntx.DirectDataAccess)
                return _GetSetInfo(cntx, filter);

            // The two flags record which side of _lock is held, so the finally block can release
            // exactly that side. The key joins the method name, the context's Post cache key and
            // the filter. A null filter concatenates as empty text, so null and "" share one
            // entry.
            bool locked_r = false, locked_w = false;
            // Tells the catch whether an exception came from the cache step (true) or escaped the
            // uncached call (false).
            bool handled = true;

            // get cache key
            var ckey = Md5Key("GetSetInfo::" + cntx.CacheKey("Post") + "_" + filter);

            PostSet found;

            try
            {
                // Fast path: many readers can look up the cache at once, and a hit returns without
                // touching the write lock.
                _lock.EnterReadLock(); locked_r = true;
                found = cache[ckey] as PostSet;
                _lock.ExitReadLock(); locked_r = false;

                // The read lock was released before this point, then the write lock is taken.
                // Another thread may fill the entry in between, hence the second lookup.
                if (found == null)
                {
                    _lock.EnterWriteLock(); locked_w = true;

                    found = cache[ckey] as PostSet;
                    if (found == null)
                    {
                        // Cleared just around the uncached call. An exception escaping it, such as
                        // one raised by HandleException or while closing the connection, is then
                        // rethrown instead of being handed to HandleException again.
                        handled = false;
                        found = _GetSetInfo(cntx, filter);
                        handled = true;

                        // Expiry in seconds: 10 unless PostCacheTime is set. With PostCacheTime
                        // "30" an entry lives 30 seconds. A non-numeric value makes int.Parse
                        // throw while handled is true, so HandleException gets it, null is
                        // returned and nothing is cached.
                        var tout = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostCacheTime"]))
                        {
                            tout = int.Parse(ConfigurationManager.AppSettings["PostCacheTime"]);
                        }
                        {
                            var citem = new System.Runtime.Caching.CacheItem(ckey);
                            citem.Value = found;

                            var cpolicy = new System.Runtime.Caching.CacheItemPolicy();
                            // Absolute expiration counted from the moment of storing, so frequent
                            // reads do not extend an entry's life and a result can be up to the
                            // configured age.
                            cpolicy.AbsoluteExpiration = DateTime.Now.AddSeconds(tout);
                            cpolicy.Priority = System.Runtime.Caching.CacheItemPriority.Default;

                            // Stored while still holding the write lock, so threads that missed on
                            // the read side find this value on their second lookup instead of
                            // querying again.
                            cache.Add(citem, cpolicy);
                        }
                    }

                    _lock.ExitWriteLock(); locked_w = false;
                }

                return found;
            }
            catch (Exception e)
            {
                // Failures of the cache step are reported through HandleException and turned into
                // a null result, like failures inside the uncached call.
                if (handled)
                {
                    HandleException(e);
                    return null;
                }
                else
                {
                    throw;
                }
            }
            finally
            {
                // At most one flag can be set, because the read side is released before the write
                // side is taken; this frees whichever lock an exception left held.
                if (locked_r)
                {
                    _lock.ExitReadLock();
                }
                else if (locked_w)
                {
                    _lock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Builds the set descriptor: all sort options as tokens and, when at least one sort option
        /// exists, the number of posts matching the optional filter. The filter text is parsed with
        /// the first sort option's provider and rejected unless it parses into the PostFilter node
        /// supplied for it.
        /// </summary>
        private PostSet _GetSetInfo(CallContext cntx, string filter)
        {
            StackExchangeRepoBase repoFam = null;
            PostRepoBase repo = null;
            try
            {
                repoFam = datastore;
                cntx.CurrentDBContext = repoFam;
                RepoLoader.SetupRepoDatabase(cntx, repoFam);
                repo = repoFam.CreatePostRepo();
                repoFam.OpenRepoConnection(cntx);

                var si = new PostSet();
                si.Sorters = new List<QToken>();
                // Sort options come from the repository type itself, not from this instance; the
                // first one also serves as the query used for counting.
                var sorts = PostRepoBase.GetSortOptions(false);
                // With no sort options, the filter is neither parsed nor stored and EntityCount
                // keeps its default.
                var first = sorts.Count > 0 ? sorts[0] : null;
                if (first != null)
                {
                    if (filter != null)
                    {
                        IExpressionNode flt = new PostFilter();
                        // The provider fills flt from the filter text and returns the node it
                        // ended on.
                        var parsed = first.Provider.ParseBlock(flt, filter);
                        // Any other node coming back means the text did not parse into the filter
                        // as a whole, so the method fails through HandleException and returns
                        // null.
                        if (parsed != flt)
                        {
                            throw new Exception("filter expression error");
                        }
                        (first.Provider as PostRepoBase.QueryProvider).InitQuery(flt);
                        // The filter text is stored only after a successful parse and query setup.
                        si.SetFilter = filter;
                    }
                    // Counted with the first sort option as the query, so the count reflects the
                    // filter set on it just above, or all posts when no filter was given.
                    si.EntityCount = repo.RepoQueryItemCount(cntx, first);
                }

                // Every sort option, including the first, is offered as a sorter token with its
                // name, label and entity-access flag.
                foreach (var s in sorts)
                {
                    var tk = new QToken();
                    tk.TkName = s.Name;
                    tk.DisplayAs = s.DisplayLabel;
                    tk.IsEntityAccess = s.IsEntityAccess;
                    si.Sorters.Add(tk);
                }

                return si;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                // Closes the connection through the family, on success and failure alike.
                repoFam.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Get a index driven page block for the current post set, which represents all posts in the database. 
        /// </summary>
        /// <param name="cntx">The context with the service hint state.</param>
        /// <param name="set">The entity set descriptor which include definition for filter expression, page size etc.</param>
        /// <param name="qexpr">The filter expression over the post set.</param>
        /// <param name="prevlast">Supply the last entity in the previous page for pagenation.</param>
        /// <returns>A page block of keys with the corresponding sorting key and physical pk value</returns>
        public PostPageBlock NextPageBlock(CallContext cntx, PostSet set, QueryExpresion qexpr, Post prevlast)
        {
            // Returns the page block that follows the given previous last post, with the same
            // cache-and-lock flow as GetSetInfo.
            if (cntx.DirectDataAccess)
                return _NextPageBlock(cntx, set, qexpr, prevlast);

            // Key parts: context key, set key, the query expression key or empty text when there
            // is none, and the previous last post's key or the literal "null". So the first block
            // and each following block have separate entries.
            bool locked_r = false, locked_w = false;
            bool handled = true;

            // get cache key
            var ckey = Md5Key("NextPageBlock::" + cntx.CacheKey("Post") + "_" +
                set.CacheKey + "_" +
                (qexpr != null ? qexpr.CacheKey : "") + "_" +
                (prevlast != null ? prevlast.CacheKey : "null")
                );

            PostPageBlock found;

            try
            {
                _lock.EnterReadLock(); locked_r = true;
                found = cache[ckey] as PostPageBlock;
                _lock.ExitReadLock(); locked_r = false;

                if (found == null)
                {
                    _lock.EnterWriteLock(); locked_w = true;

                    found = cache[ckey] as PostPageBlock;
                    if (found == null)
                    {
                        handled = false;
                        // Runs with handled false, so only exceptions escaping _NextPageBlock
                        // itself are rethrown. Its own failures come back as null and are then
                        // stored like any other result.
                        found = _NextPageBlock(cntx, set, qexpr, prevlast);
                        handled = true;

                        var tout = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostCacheTime"]))
                        {
                            tout = int.Parse(ConfigurationManager.AppSettings["PostCacheTime"]);
                        }
                        {
                            var citem = new System.Runtime.Caching.CacheItem(ckey);
                            citem.Value = found;

                            var cpolicy = new System.Runtime.Caching.CacheItemPolicy();
                            cpolicy.AbsoluteExpiration = DateTime.Now.AddSeconds(tout);
                            cpolicy.Priority = System.Runtime.Caching.CacheItemPriority.Default;

                            cache.Add(citem, cpolicy);
                        }
                    }

                    _lock.ExitWriteLock(); locked_w = false;
                }

                return found;
            }
            catch (Exception e)
            {
                if (handled)
                {
                    HandleException(e);
                    return null;
                }
                else
                {
                    throw;
                }
            }
            finally
            {
                if (locked_r)
                {
                    _lock.ExitReadLock();
                }
                else if (locked_w)
                {
                    _lock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Builds the repository query from the expression and the set, then asks for page blocks
        /// using the set's page size and page block size, starting after prevlast.
        /// </summary>
        private PostPageBlock _NextPageBlock(CallContext cntx, PostSet set, QueryExpresion qexpr, Post prevlast)
        {
            StackExchangeRepoBase repoFam = null;
            PostRepoBase repo = null;
            try
            {
                repoFam = datastore;
                cntx.CurrentDBContext = repoFam;
                RepoLoader.SetupRepoDatabase(cntx, repoFam);
                repo = repoFam.CreatePostRepo();
                repo.RDBContext.OpenRepoConnection(cntx);
                // The query expression and the set together define the query; both are passed on
                // even when the expression is null.
                var qry = repo.GetRepoQuery(qexpr, set);

                // prevlast is passed unchanged; a null value asks for the blocks from the start of
                // the set.
                var pblock = repo.RepoGetPageBlocks(cntx, set.PageSize_, qry, prevlast, set.PageBlockSize);

                return pblock;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                // Closed through the repository's context here, whereas _GetSetInfo closes through
                // the family.
                repo.RDBContext.CloseRepoConnection(cntx);
            }
        }


        /// <summary>
        /// Get entity items for a user specified page, spanning from the specified end. 
        /// End is deminating the page with respect to the PageSize.
        /// Each end entity in the required page can be generated by the start for next succeeding end.
        /// First end in eac page is denominated by the last of the previous page.
        /// Page variation needs reconstruction of the end provider.
        /// </summary>
        /// <param name="cntx">Service execution context holder with scanario specific state informations.</param>
        /// <param name="set">The Post post set definition.</param>
        /// <param name="qexpr">The filter expression over the post set.</param>
        /// <param name="prevlast">Exclusive front entity. Set this to null for the first page. 
        /// Only the other fiels rather than it keys will not produce any effect.
        /// Supply the prevlast with OOB(App Specific Out Of band hints) for pages
        /// other than the first, to enable the server to identify the last page-end in order to maintain 
        /// page size variation in the proceeding pages</param>
        /// <returns>The entities of the page.</returns>
        public IEnumerable<Post> GetPageItems(CallContext cntx, PostSet set, QueryExpresion qexpr, Post prevlast)
        {
            // Returns the posts of one page after the given previous last post. The key has the
            // same parts as NextPageBlock's under a different method prefix, so the two never
            // share entries.
            if (cntx.DirectDataAccess)
                return _GetPageItems(cntx, set, qexpr, prevlast);

            bool locked_r = false, locked_w = false;
            bool handled = true;

            // get cache key
            var ckey = Md5Key("GetPageItems::" + cntx.CacheKey("Post") + "_" +
                set.CacheKey + "_" +
                (qexpr != null ? qexpr.CacheKey : "") + "_" +
                (prevlast != null ? prevlast.CacheKey : "null")
                );

            IEnumerable<Post> found;

            try
            {
                _lock.EnterReadLock(); locked_r = true;
                found = cache[ckey] as IEnumerable<Post>;
                _lock.ExitReadLock(); locked_r = false;

                if (found == null)
                {
                    _lock.EnterWriteLock(); locked_w = true;

                    found = cache[ckey] as IEnumerable<Post>;
                    if (found == null)
                    {
                        handled = false;
                        // The result of _GetPageItems is cached as returned, keyed per page
                        // through prevlast.
                        found = _GetPageItems(cntx, set, qexpr, prevlast);
                        handled = true;

                        var tout = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostCacheTime"]))
                        {
                            tout = int.Parse(ConfigurationManager.AppSettings["PostCacheTime"]);
                        }
                        {
                            var citem = new System.Runtime.Caching.CacheItem(ckey);
                            citem.Value = found;

                            var cpolicy = new System.Runtime.Caching.CacheItemPolicy();
                            cpolicy.AbsoluteExpiration = DateTime.Now.AddSeconds(tout);
                            cpolicy.Priority = System.Runtime.Caching.CacheItemPriority.Default;

                            cache.Add(citem, cpolicy);
                        }
                    }

                    _lock.ExitWriteLock(); locked_w = false;
                }

                return found;
            }
            catch (Exception e)
            {
                if (handled)
                {
                    HandleException(e);
                    return null;
                }
                else
                {
                    throw;
                }
            }
            finally
            {
                if (locked_r)
                {
                    _lock.ExitReadLock();
                }
                else if (locked_w)
                {
                    _lock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Same setup as _NextPageBlock, but asks the repository for the page's items using only
        /// the page size and prevlast.
        /// </summary>
        private IEnumerable<Post> _GetPageItems(CallContext cntx, PostSet set, QueryExpresion qexpr, Post prevlast)
        {
            StackExchangeRepoBase repoFam = null;
            PostRepoBase repo = null;
            try
            {
                repoFam = datastore;
                cntx.CurrentDBContext = repoFam;
                RepoLoader.SetupRepoDatabase(cntx, repoFam);
                repo = repoFam.CreatePostRepo();
                repo.RDBContext.OpenRepoConnection(cntx);
                var qry = repo.GetRepoQuery(qexpr, set);

                // A null prevlast requests the first page.
                var items = repo.RepoGetPageItems(cntx, set.PageSize_, qry, prevlast);

                return items;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                repo.RDBContext.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Get a database post count for the filter expression over the dataSet.
        /// </summary>
        /// <param name="cntx">Service execution context holder with scanario specific state informations.</param>
        /// <param name="set">The Post post set definition.</param>
        /// <param name="qexpr">Filter expresion.</param>
        /// <returns>The number of matching entities.</returns>
        public long QueryEntityCount(CallContext cntx, PostSet set, QueryExpresion qexpr)
        {
            // Count of posts matching the expression within the set, cached as a boxed value.
            if (cntx.DirectDataAccess)
                return _QueryEntityCount(cntx, set, qexpr);

            // Key: method prefix, context key, set key and expression key (empty when there is no
            // expression). No page data is part of the key.
            bool locked_r = false, locked_w = false;
            bool handled = true;

            // get cache key
            var ckey = Md5Key("QueryEntityCount::" + cntx.CacheKey("Post") + "_" +
                set.CacheKey + "_" +
                (qexpr != null ? qexpr.CacheKey : "")
                );

            // Typed as object because the cache holds the long boxed; the cast at the end unboxes
            // it.
            object found;

            try
            {
                _lock.EnterReadLock(); locked_r = true;
                found = cache[ckey];
                _lock.ExitReadLock(); locked_r = false;

                if (found == null)
                {
                    _lock.EnterWriteLock(); locked_w = true;

                    found = cache[ckey];
                    if (found == null)
                    {
                        handled = false;
                        // The -1 that _QueryEntityCount returns after a handled failure is cached
                        // and returned like any other count.
                        found = _QueryEntityCount(cntx, set, qexpr);
                        handled = true;

                        var tout = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostCacheTime"]))
                        {
                            tout = int.Parse(ConfigurationManager.AppSettings["PostCacheTime"]);
                        }
                        {
                            var citem = new System.Runtime.Caching.CacheItem(ckey);
                            citem.Value = found;

                            var cpolicy = new System.Runtime.Caching.CacheItemPolicy();
                            cpolicy.AbsoluteExpiration = DateTime.Now.AddSeconds(tout);
                            cpolicy.Priority = System.Runtime.Caching.CacheItemPriority.Default;

                            cache.Add(citem, cpolicy);
                        }
                    }

                    _lock.ExitWriteLock(); locked_w = false;
                }

                // Unboxes either the fresh value or the cached one; both are longs stored by this
                // method.
                return (long)found;
            }
            catch (Exception e)
            {
                if (handled)
                {
                    HandleException(e);
                    // A failure in the cache step yields 0, whereas a failure inside the uncached
                    // call yields -1.
                    return 0;
                }
                else
                {
                    throw;
                }

            }
            finally
            {
                if (locked_r)
                {
                    _lock.ExitReadLock();
                }
                else if (locked_w)
                {
                    _lock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Counts matching posts with a repository query built from the expression and the set, and
        /// returns -1 after HandleException on failure.
        /// </summary>
        private long _QueryEntityCount(CallContext cntx, PostSet set, QueryExpresion qexpr)
        {
            StackExchangeRepoBase repoFam = null;
            PostRepoBase repo = null;
            try
            {
                repoFam = datastore;
                cntx.CurrentDBContext = repoFam;
                RepoLoader.SetupRepoDatabase(cntx, repoFam);
                repo = repoFam.CreatePostRepo();
                repo.RDBContext.OpenRepoConnection(cntx);
                var qry = repo.GetRepoQuery(qexpr, set);

                // The query built just above, not the set alone, decides which posts are counted.
                var result = repo.RepoQueryItemCount(cntx, qry);

                return result;
            }
            catch (Exception e)
            {
                HandleException(e);
                return -1;
            }
            finally
            {
                repo.RDBContext.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Execute database query for the post set. Result is not filtered and without any projection.
        /// </summary>
        /// <param name="cntx">Service execution context holder with scanario specific state informations.</param>
        /// <param name="set">The Post post set definition.</param>
        /// <param name="qexpr">Filter expresion.</param>
        /// <returns>The matching entities.</returns>
        public IEnumerable<Post> QueryDatabase(CallContext cntx, PostSet set, QueryExpresion qexpr)
        {
            // Runs the query for all matching posts, cached by context, set and expression.
            if (cntx.DirectDataAccess)
                return _QueryDatabase(cntx, set, qexpr);

            bool locked_r = false, locked_w = false;
            bool handled = true;

            // get cache key
            var ckey = Md5Key("QueryDatabase::" + cntx.CacheKey("Post") + "_" +
                set.CacheKey + "_" +
                (qexpr != null ? qexpr.CacheKey : "")
                );

            IEnumerable<Post> found;

            try
            {
                _lock.EnterReadLock(); locked_r = true;
                found = cache[ckey] as IEnumerable<Post>;
                _lock.ExitReadLock(); locked_r = false;

                if (found == null)
                {
                    _lock.EnterWriteLock(); locked_w = true;

                    found = cache[ckey] as IEnumerable<Post>;
                    if (found == null)
                    {
                        handled = false;
                        // The full result is cached as returned by _QueryDatabase.
                        found = _QueryDatabase(cntx, set, qexpr);
                        handled = true;

                        var tout = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostCacheTime"]))
                        {
                            tout = int.Parse(ConfigurationManager.AppSettings["PostCacheTime"]);
                        }
                        {
                            var citem = new System.Runtime.Caching.CacheItem(ckey);
                            citem.Value = found;

                            var cpolicy = new System.Runtime.Caching.CacheItemPolicy();
                            cpolicy.AbsoluteExpiration = DateTime.Now.AddSeconds(tout);
                            cpolicy.Priority = System.Runtime.Caching.CacheItemPriority.Default;

                            cache.Add(citem, cpolicy);
                        }
                    }

                    _lock.ExitWriteLock(); locked_w = false;
                }

                return found;
            }
            catch (Exception e)
            {
                if (handled)
                {
                    HandleException(e);
                    return null;
                }
                else
                {
                    throw;
                }

            }
            finally
            {
                if (locked_r)
                {
                    _lock.ExitReadLock();
                }
                else if (locked_w)
                {
                    _lock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Builds the repository query and fetches every matching post through RepoQueryAll with no
        /// record limit.
        /// </summary>
        private IEnumerable<Post> _QueryDatabase(CallContext cntx, PostSet set, QueryExpresion qexpr)
        {
            StackExchangeRepoBase repoFam = null;
            PostRepoBase repo = null;
            try
            {
                repoFam = datastore;
                cntx.CurrentDBContext = repoFam;
                RepoLoader.SetupRepoDatabase(cntx, repoFam);
                repo = repoFam.CreatePostRepo();
                repo.RDBContext.OpenRepoConnection(cntx);
                var qry = repo.GetRepoQuery(qexpr, set);

                var result = repo.RepoQueryAll(cntx, qry);

                return result;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                repo.RDBContext.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Execute database query for the post set,
        /// with limiting the resultset to the specified number of records. 
        /// Result is not filtered and no projection defined.
        /// </summary>
        /// <param name="cntx">Service execution context holder with scanario specific state informations.</param>
        /// <param name="set">The Post post set definition.</param>
        /// <param name="qexpr">Filter expresion.</param>
        /// <param name="maxRecords">Denotes the maximum number of the records to be fetched.</param>
        /// <returns>The matching entities.</returns>
        public IEnumerable<Post> QueryDatabaseLimited(CallContext cntx, PostSet set, QueryExpresion qexpr, int maxRecords)
        {
            // Same as QueryDatabase, but the record limit is part of the key, so the same query
            // with limits 10 and 50 has two entries.
            if (cntx.DirectDataAccess)
                return _QueryDatabaseLimited(cntx, set, qexpr, maxRecords);

            // The limit is appended as "_max:" plus the number, so a limit of 25 adds "_max:25" to
            // the key text.
            bool locked_r = false, locked_w = false;
            bool handled = true;

            // get cache key
            var ckey = Md5Key("QueryDatabaseLimited::" + cntx.CacheKey("Post") + "_" +
                set.CacheKey + "_" +
                (qexpr != null ? qexpr.CacheKey : "") +
                "_max:" + maxRecords
                );

            IEnumerable<Post> found;

            try
            {
                _lock.EnterReadLock(); locked_r = true;
                found = cache[ckey] as IEnumerable<Post>;
                _lock.ExitReadLock(); locked_r = false;

                if (found == null)
                {
                    _lock.EnterWriteLock(); locked_w = true;

                    found = cache[ckey] as IEnumerable<Post>;
                    if (found == null)
                    {
                        handled = false;
                        // The limited result from the uncached call is cached as returned.
                        found = _QueryDatabaseLimited(cntx, set, qexpr, maxRecords);
                        handled = true;

                        var tout = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostCacheTime"]))
                        {
                            tout = int.Parse(ConfigurationManager.AppSettings["PostCacheTime"]);
                        }
                        {
                            var citem = new System.Runtime.Caching.CacheItem(ckey);
                            citem.Value = found;

                            var cpolicy = new System.Runtime.Caching.CacheItemPolicy();
                            cpolicy.AbsoluteExpiration = DateTime.Now.AddSeconds(tout);
                            cpolicy.Priority = System.Runtime.Caching.CacheItemPriority.Default;

                            cache.Add(citem, cpolicy);
                        }
                    }

                    _lock.ExitWriteLock(); locked_w = false;
                }

                return found;
            }
            catch (Exception e)
            {
                if (handled)
                {
                    HandleException(e);
                    return null;
                }
                else
                {
                    throw;
                }

            }
            finally
            {
                if (locked_r)
                {
                    _lock.ExitReadLock();
                }
                else if (locked_w)
                {
                    _lock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Passes maxRecords to the RepoQueryAll overload that takes a limit; the repository
        /// decides how the limit is applied.
        /// </summary>
        private IEnumerable<Post> _QueryDatabaseLimited(CallContext cntx, PostSet set, QueryExpresion qexpr, int maxRecords)
        {
            StackExchangeRepoBase repoFam = null;
            PostRepoBase repo = null;
            try
            {
                repoFam = datastore;
                cntx.CurrentDBContext = repoFam;
                RepoLoader.SetupRepoDatabase(cntx, repoFam);
                repo = repoFam.CreatePostRepo();
                repo.RDBContext.OpenRepoConnection(cntx);
                var qry = repo.GetRepoQuery(qexpr, set);

                var result = repo.RepoQueryAll(cntx, qry, maxRecords);

                return result;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                repo.RDBContext.CloseRepoConnection(cntx);
            }
        }
        #endregion

        #region Chunk extraction methods

        /// <summary>
        /// Get entity constraints count for the user specified constraints over the chunk specified by the filter expreeion of the dataSet.
        /// </summary>
        /// <param name="cntx">Service execution context holder with scanario specific state informations.</param>
        /// <param name="set">The Post post set definition.</param>
        /// <param name="constraints">Constraint set for the filter expresion.</param>
        /// <param name="qexpr">Filter expresion.</param>
        /// <returns>The number of matching entities.</returns>
        public long ConstraintQueryEntityCount(CallContext cntx, PostSet set, PostSetConstraints constraints, QueryExpresion qexpr)
        {
            // Count of posts matching both the constraints and the expression, cached as a boxed
            // long like QueryEntityCount.
            if (cntx.DirectDataAccess)
                return _ConstraintQueryEntityCount(cntx, set, constraints, qexpr);

            // The key joins the set key, then the constraints key, then the expression key, with
            // no separator between the last two.
            bool locked_r = false, locked_w = false;
            bool handled = true;

            // get cache key
            var ckey = Md5Key("ConstraintQueryEntityCount::" + cntx.CacheKey("Post") + "_" +
                set.CacheKey + "_" + constraints.CacheKey + 
                (qexpr != null ? qexpr.CacheKey : "")
                );

            // Boxed long, either from the cache or from the uncached call.
            object found;

            try
            {
                _lock.EnterReadLock(); locked_r = true;
                found = cache[ckey];
                _lock.ExitReadLock(); locked_r = false;

                if (found == null)
                {
                    _lock.EnterWriteLock(); locked_w = true;

                    found = cache[ckey];
                    if (found == null)
                    {
                        handled = false;
                        found = _ConstraintQueryEntityCount(cntx, set, constraints, qexpr);
                        handled = true;

                        var tout = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostCacheTime"]))
                        {
                            tout = int.Parse(ConfigurationManager.AppSettings["PostCacheTime"]);
                        }
                        {
                            var citem = new System.Runtime.Caching.CacheItem(ckey);
                            citem.Value = found;

                            var cpolicy = new System.Runtime.Caching.CacheItemPolicy();
                            cpolicy.AbsoluteExpiration = DateTime.Now.AddSeconds(tout);
                            cpolicy.Priority = System.Runtime.Caching.CacheItemPriority.Default;

                            cache.Add(citem, cpolicy);
                        }
                    }

                    _lock.ExitWriteLock(); locked_w = false;
                }

                // Unboxes the stored or freshly computed count; a cached -1 comes back as -1.
                return (long)found;
            }
            catch (Exception e)
            {
                if (handled)
                {
                    HandleException(e);
                    // Cache-step failures give 0, as in QueryEntityCount.
                    return 0;
                }
                else
                {
                    throw;
                }
            }
            finally
            {
                if (locked_r)
                {
                    _lock.ExitReadLock();
                }
                else if (locked_w)
                {
                    _lock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Builds the repository query from the expression and the set, then asks for the count
        /// under the given constraints; returns -1 after HandleException on failure.
        /// </summary>
        private long _ConstraintQueryEntityCount(CallContext cntx, PostSet set, PostSetConstraints constraints, QueryExpresion qexpr)
        {
            StackExchangeRepoBase repoFam = null;
            PostRepoBase repo = null;
            try
            {
                repoFam = datastore;
                cntx.CurrentDBContext = repoFam;
                RepoLoader.SetupRepoDatabase(cntx, repoFam);
                repo = repoFam.CreatePostRepo();
                repo.RDBContext.OpenRepoConnection(cntx);
                var qry = repo.GetRepoQuery(qexpr, set);

                var result = repo.RepoConstraintQueryCount(cntx, constraints, qry);

                return result;
            }
            catch (Exception e)
            {
                HandleException(e);
                return -1;
            }
            finally
            {
                repo.RDBContext.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Partition the specificed filtered dataset into chuncks with the sample matching constraints,
        /// Constraints are the attributes corresponding to foreign-keys in entity data set and
        /// all entities with the same constraints will be in the same partition. The cost of identification
        /// of these constraint-chuck is linear in the database size with the number of constraints set.
        /// Typically the constraints are subset of leaf attributes in large group-by description.
        /// </summary>
        /// <param name="cntx">Service execution context holder with scanario specific state informations.</param>
        /// <param name="set">The Post post set definition.</param>
        /// <param name="cnstSets">Constraints set for the filter expression.</param>
        /// <param name="qexpr">Filter expresion.</param>
        /// <returns>ConstraintsPtr array, denoting the constraint identities for each partitions, 
        /// Each ConstraintsPtr item is associated with an array of constriant filter value for each attributes.</returns>
        public ConstraintsPtr[] ConstraintsFindMatches(CallContext cntx, PostSet set, PostSetConstraints[] cnstSets, QueryExpresion qexpr)
        {
            // Groups the filtered posts by the given constraint sets and returns one
            // ConstraintsPtr per group found, cached under a key that covers every constraint set.
            if (cntx.DirectDataAccess)
                return _ConstraintsFindMatches(cntx, set, cnstSets, qexpr);

            // The key is built before the try, so a null cnstSets array or null entry makes
            // _constraintSetsKey throw straight to the caller rather than through HandleException.
            bool locked_r = false, locked_w = false;
            bool handled = true;

            // get cache key
            var ckey = Md5Key("ConstraintsFindMatches::" + cntx.CacheKey("Post") + "_" +
                set.CacheKey + "_" + _constraintSetsKey(cnstSets) +
                (qexpr != null ? qexpr.CacheKey : "")
                );

            ConstraintsPtr[] found;

            try
            {
                _lock.EnterReadLock(); locked_r = true;
                found = cache[ckey] as ConstraintsPtr[];
                _lock.ExitReadLock(); locked_r = false;

                if (found == null)
                {
                    _lock.EnterWriteLock(); locked_w = true;

                    found = cache[ckey] as ConstraintsPtr[];
                    if (found == null)
                    {
                        handled = false;
                        // The array from the uncached call is stored as returned.
                        found = _ConstraintsFindMatches(cntx, set, cnstSets, qexpr);
                        handled = true;

                        var tout = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostCacheTime"]))
                        {
                            tout = int.Parse(ConfigurationManager.AppSettings["PostCacheTime"]);
                        }
                        {
                            var citem = new System.Runtime.Caching.CacheItem(ckey);
                            citem.Value = found;

                            var cpolicy = new System.Runtime.Caching.CacheItemPolicy();
                            cpolicy.AbsoluteExpiration = DateTime.Now.AddSeconds(tout);
                            cpolicy.Priority = System.Runtime.Caching.CacheItemPriority.Default;

                            cache.Add(citem, cpolicy);
                        }
                    }

                    _lock.ExitWriteLock(); locked_w = false;
                }

                return found;
            }
            catch (Exception e)
            {
                if (handled)
                {
                    HandleException(e);
                    return null;
                }
                else
                {
                    throw;
                }
            }
            finally
            {
                if (locked_r)
                {
                    _lock.ExitReadLock();
                }
                else if (locked_w)
                {
                    _lock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Joins the cache keys of all constraint sets in array order, each followed by ", ". Sets
        /// with keys "a" and "b" give "a, b, ", and an empty array gives empty text. The same sets
        /// in another order produce a different cache key.
        /// </summary>
        private string _constraintSetsKey(PostSetConstraints[] cnstSets)
        {
            string keyString = "";
            foreach(var s in cnstSets)
            {
                keyString += (s.CacheKey + ", ");
            }

            return keyString;
        }

        /// <summary>
        /// Builds the query from the expression and the set, and lets the repository find the
        /// matching constraint groups.
        /// </summary>
        private ConstraintsPtr[] _ConstraintsFindMatches(CallContext cntx, PostSet set, PostSetConstraints[] cnstSets, QueryExpresion qexpr)
        {
            StackExchangeRepoBase repoFam = null;
            PostRepoBase repo = null;
            try
            {
                repoFam = datastore;
                cntx.CurrentDBContext = repoFam;
                RepoLoader.SetupRepoDatabase(cntx, repoFam);
                repo = repoFam.CreatePostRepo();
                repo.RDBContext.OpenRepoConnection(cntx);
                var qry = repo.GetRepoQuery(qexpr, set);

                // All constraint sets are passed to the repository in one call.
                var result = repo.RepoConstraintsFindMatches(cntx, cnstSets, qry);

                return result;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                repo.RDBContext.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Execute query for the constraints over the part of the post set
        /// identified by the supplied filter expression.
        /// </summary>
        /// <param name="cntx">Service execution context holder with scanario specific state informations.</param>
        /// <param name="set">The Post post set definition.</param>
        /// <param name="constraints">Constraint set for the filter expresion.</param>
        /// <param name="qexpr">Filter expresion.</param>
        /// <returns>The matching entities.</returns>
        public IEnumerable<Post> ConstraintQuery(CallContext cntx, PostSet set, PostSetConstraints constraints, QueryExpresion qexpr)
        {
            // Fetches every post matching both the constraints and the expression, cached by
            // context, set, constraints and expression.
            if (cntx.DirectDataAccess)
                return _ConstraintQuery(cntx, set, constraints, qexpr);

            bool locked_r = false, locked_w = false;
            bool handled = true;

            // get cache key
            var ckey = Md5Key("ConstraintQuery::" + cntx.CacheKey("Post") + "_" +
                set.CacheKey + "_" + constraints.CacheKey +
                (qexpr != null ? qexpr.CacheKey : "")
                );

            IEnumerable<Post> found;

            try
            {
                _lock.EnterReadLock(); locked_r = true;
                found = cache[ckey] as IEnumerable<Post>;
                _lock.ExitReadLock(); locked_r = false;

                if (found == null)
                {
                    _lock.EnterWriteLock(); locked_w = true;

                    found = cache[ckey] as IEnumerable<Post>;
                    if (found == null)
                    {
                        handled = false;
                        // The result from _ConstraintQuery is cached as returned.
                        found = _ConstraintQuery(cntx, set, constraints, qexpr);
                        handled = true;

                        var tout = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostCacheTime"]))
                        {
                            tout = int.Parse(ConfigurationManager.AppSettings["PostCacheTime"]);
                        }
                        {
                            var citem = new System.Runtime.Caching.CacheItem(ckey);
                            citem.Value = found;

                            var cpolicy = new System.Runtime.Caching.CacheItemPolicy();
                            cpolicy.AbsoluteExpiration = DateTime.Now.AddSeconds(tout);
                            cpolicy.Priority = System.Runtime.Caching.CacheItemPriority.Default;

                            cache.Add(citem, cpolicy);
                        }
                    }

                    _lock.ExitWriteLock(); locked_w = false;
                }

                return found;
            }
            catch (Exception e)
            {
                if (handled)
                {
                    HandleException(e);
                    return null;
                }
                else
                {
                    throw;
                }
            }
            finally
            {
                if (locked_r)
                {
                    _lock.ExitReadLock();
                }
                else if (locked_w)
                {
                    _lock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Builds the query and passes it with the constraints to RepoConstraintQueryAll, with no
        /// record limit.
        /// </summary>
        private IEnumerable<Post> _ConstraintQuery(CallContext cntx, PostSet set, PostSetConstraints constraints, QueryExpresion qexpr)
        {
            StackExchangeRepoBase repoFam = null;
            PostRepoBase repo = null;
            try
            {
                repoFam = datastore;
                cntx.CurrentDBContext = repoFam;
                RepoLoader.SetupRepoDatabase(cntx, repoFam);
                repo = repoFam.CreatePostRepo();
                repo.RDBContext.OpenRepoConnection(cntx);
                var qry = repo.GetRepoQuery(qexpr, set);

                var result = repo.RepoConstraintQueryAll(cntx, constraints, qry);

                return result;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                repo.RDBContext.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Execute query for the constraints,
        /// identifying range by the supplied filter expreesion.
        /// Additionally the resultset is also limited to 
        /// the specified number of records. 
        /// Result is not filtered and no projection defined.
        /// </summary>
        /// <param name="cntx">Service execution context holder with scanario specific state informations.</param>
        /// <param name="set">The Post post set definition.</param>
        /// <param name="constraints">Constraint set for the filter expresion.</param>
        /// <param name="qexpr">Filter expresion.</param>
        /// <param name="maxRecords">Denotes the maximum number of the records to be fetched.</param>
        /// <returns>The matching entities.</returns>
        public IEnumerable<Post> ConstraintQueryLimited(CallContext cntx, PostSet set, PostSetConstraints constraints, QueryExpresion qexpr, int maxRecords)
        {
            // Limited form of ConstraintQuery; the limit joins the key as "_max:" plus the number.
            if (cntx.DirectDataAccess)
                return _ConstraintQueryLimited(cntx, set, constraints, qexpr, maxRecords);

            bool locked_r = false, locked_w = false;
            bool handled = true;

            // get cache key
            var ckey = Md5Key("ConstraintQueryLimited::" + cntx.CacheKey("Post") + "_" +
                set.CacheKey + "_" + constraints.CacheKey  +
                (qexpr != null ? qexpr.CacheKey : "") +
                "_max:" + maxRecords
                );

            IEnumerable<Post> found;

            try
            {
                _lock.EnterReadLock(); locked_r = true;
                found = cache[ckey] as IEnumerable<Post>;
                _lock.ExitReadLock(); locked_r = false;

                if (found == null)
                {
                    _lock.EnterWriteLock(); locked_w = true;

                    found = cache[ckey] as IEnumerable<Post>;
                    if (found == null)
                    {
                        handled = false;
                        // Stored under the key that includes the limit.
                        found = _ConstraintQueryLimited(cntx, set, constraints, qexpr, maxRecords);
                        handled = true;

                        var tout = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostCacheTime"]))
                        {
                            tout = int.Parse(ConfigurationManager.AppSettings["PostCacheTime"]);
                        }
                        {
                            var citem = new System.Runtime.Caching.CacheItem(ckey);
                            citem.Value = found;

                            var cpolicy = new System.Runtime.Caching.CacheItemPolicy();
                            cpolicy.AbsoluteExpiration = DateTime.Now.AddSeconds(tout);
                            cpolicy.Priority = System.Runtime.Caching.CacheItemPriority.Default;

                            cache.Add(citem, cpolicy);
                        }
                    }

                    _lock.ExitWriteLock(); locked_w = false;
                }

                return found;
            }
            catch (Exception e)
            {
                if (handled)
                {
                    HandleException(e);
                    return null;
                }
                else
                {
                    throw;
                }
            }
            finally
            {
                if (locked_r)
                {
                    _lock.ExitReadLock();
                }
                else if (locked_w)
                {
                    _lock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Same as _ConstraintQuery, but calls the RepoConstraintQueryAll overload that takes
        /// maxRecords.
        /// </summary>
        private IEnumerable<Post> _ConstraintQueryLimited(CallContext cntx, PostSet set, PostSetConstraints constraints, QueryExpresion qexpr, int maxRecords)
        {
            StackExchangeRepoBase repoFam = null;
            PostRepoBase repo = null;
            try
            {
                repoFam = datastore;
                cntx.CurrentDBContext = repoFam;
                RepoLoader.SetupRepoDatabase(cntx, repoFam);
                repo = repoFam.CreatePostRepo();
                repo.RDBContext.OpenRepoConnection(cntx);
                var qry = repo.GetRepoQuery(qexpr, set);

                var result = repo.RepoConstraintQueryAll(cntx, constraints, qry, maxRecords);

                return result;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                repo.RDBContext.CloseRepoConnection(cntx);
            }
        }
        #endregion

        #region Entity Relationship Material Retrievals
        
        /// <summary>
        /// Cache results for 10 seconds (app.config:PostCacheTime) for this query.
        /// </summary>
        /// <param name="cntx">The context object with the service state hint.</param>
        /// <param name="entity">The current entity with context.</param>
        /// <returns>Exact relatied entity material of the context entity.</returns>
        public Post MaterializeUpperRef(CallContext cntx, Post entity)
        {
            // Loads the post referenced upward by this post, cached by the entity's cache key.
            if (cntx.DirectDataAccess)
                return _MaterializeUpperRef(cntx, entity);

            // Key: method prefix, context key and the entity's own cache key. A null entity throws
            // while the key is built, before the try.
            bool locked_r = false, locked_w = false;
            bool handled = true;

            // get cache key
            var ckey = Md5Key("MaterializeUpperRef::" + cntx.CacheKey("Post") + "_" +
                entity.CacheKey);

            Post found;

            try
            {
                _lock.EnterReadLock(); locked_r = true;
                found = cache[ckey] as Post;
                _lock.ExitReadLock(); locked_r = false;

                if (found == null)
                {
                    _lock.EnterWriteLock(); locked_w = true;

                    found = cache[ckey] as Post;
                    if (found == null)
                    {
                        handled = false;
                        found = _MaterializeUpperRef(cntx, entity);
                        handled = true;

                        var tout = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostCacheTime"]))
                        {
                            tout = int.Parse(ConfigurationManager.AppSettings["PostCacheTime"]);
                        }
                        // Only a found post is cached. A null result is returned without being
                        // stored, so the next call queries again.
                        if (found != null)
                        {
                            var citem = new System.Runtime.Caching.CacheItem(ckey);
                            citem.Value = found;

                            var cpolicy = new System.Runtime.Caching.CacheItemPolicy();
                            cpolicy.AbsoluteExpiration = DateTime.Now.AddSeconds(tout);
                            cpolicy.Priority = System.Runtime.Caching.CacheItemPriority.Default;

                            cache.Add(citem, cpolicy);
                        }
                    }

                    _lock.ExitWriteLock(); locked_w = false;
                }

                return found;
            }
            catch (Exception e)
            {
                if (handled)
                {
                    HandleException(e);
                    return null;
                }
                else
                {
                    throw;
                }
            }
            finally
            {
                if (locked_r)
                {
                    _lock.ExitReadLock();
                }
                else if (locked_w)
                {
                    _lock.ExitWriteLock();
                }
            }
        }
		
        /// <summary>
        /// Opens a connection and asks the repository for the upper post of the entity.
        /// </summary>
        private Post _MaterializeUpperRef(CallContext cntx, Post entity)
        {
            StackExchangeRepoBase repoFam = null;
            PostRepoBase repo = null;
            try
            {
                repoFam = datastore;
                cntx.CurrentDBContext = repoFam;
                RepoLoader.SetupRepoDatabase(cntx, repoFam);
                repo = repoFam.CreatePostRepo();
                repo.RDBContext.OpenRepoConnection(cntx);
                
                var upper = repo.LoadUpperUpperRef(cntx, entity);               

                return upper;
            }
            catch(Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                repo.RDBContext.CloseRepoConnection(cntx);
            }
        }
        
        /// <summary>
        /// Cache results for 10 seconds (app.config:PostCacheTime) for this query.
        /// </summary>
        /// <param name="cntx">The context object with the service state hint.</param>
        /// <param name="entity">The current entity with context.</param>
        /// <returns>Exact relatied entity material of the context entity.</returns>
        public PostType MaterializePostTypeRef(CallContext cntx, Post entity)
        {
            // Loads the PostType the post refers to, cached by the entity's cache key.
            if (cntx.DirectDataAccess)
                return _MaterializePostTypeRef(cntx, entity);

            bool locked_r = false, locked_w = false;
            bool handled = true;

            // get cache key
            var ckey = Md5Key("MaterializePostTypeRef::" + cntx.CacheKey("Post") + "_" +
                entity.CacheKey);

            PostType found;

            try
            {
                _lock.EnterReadLock(); locked_r = true;
                found = cache[ckey] as PostType;
                _lock.ExitReadLock(); locked_r = false;

                if (found == null)
                {
                    _lock.EnterWriteLock(); locked_w = true;

                    found = cache[ckey] as PostType;
                    if (found == null)
                    {
                        handled = false;
                        // Unlike the upper-post and user references, the result is stored without
                        // a null check.
                        found = _MaterializePostTypeRef(cntx, entity);
                        handled = true;

                        var tout = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostCacheTime"]))
                        {
                            tout = int.Parse(ConfigurationManager.AppSettings["PostCacheTime"]);
                        }
                        {
                            var citem = new System.Runtime.Caching.CacheItem(ckey);
                            citem.Value = found;

                            var cpolicy = new System.Runtime.Caching.CacheItemPolicy();
                            cpolicy.AbsoluteExpiration = DateTime.Now.AddSeconds(tout);
                            cpolicy.Priority = System.Runtime.Caching.CacheItemPriority.Default;

                            cache.Add(citem, cpolicy);
                        }
                    }

                    _lock.ExitWriteLock(); locked_w = false;
                }

                return found;
            }
            catch (Exception e)
            {
                if (handled)
                {
                    HandleException(e);
                    return null;
                }
                else
                {
                    throw;
                }
            }
            finally
            {
                if (locked_r)
                {
                    _lock.ExitReadLock();
                }
                else if (locked_w)
                {
                    _lock.ExitWriteLock();
                }
            }
        }
		
        /// <summary>
        /// Opens a connection and asks the repository for the entity's PostType.
        /// </summary>
        private PostType _MaterializePostTypeRef(CallContext cntx, Post entity)
        {
            StackExchangeRepoBase repoFam = null;
            PostRepoBase repo = null;
            try
            {
                repoFam = datastore;
                cntx.CurrentDBContext = repoFam;
                RepoLoader.SetupRepoDatabase(cntx, repoFam);
                repo = repoFam.CreatePostRepo();
                repo.RDBContext.OpenRepoConnection(cntx);
                
                var upper = repo.LoadUpperPostTypeRef(cntx, entity);               

                return upper;
            }
            catch(Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                repo.RDBContext.CloseRepoConnection(cntx);
            }
        }
        
        /// <summary>
        /// Cache results for 10 seconds (app.config:PostCacheTime) for this query.
        /// </summary>
        /// <param name="cntx">The context object with the service state hint.</param>
        /// <param name="entity">The current entity with context.</param>
        /// <returns>Exact relatied entity material of the context entity.</returns>
        public User MaterializeUser_LastEditorUserId(CallContext cntx, Post entity)
        {
            // Loads the user recorded as the post's last editor, cached per entity.
            if (cntx.DirectDataAccess)
                return _MaterializeUser_LastEditorUserId(cntx, entity);

            bool locked_r = false, locked_w = false;
            bool handled = true;

            // get cache key
            var ckey = Md5Key("MaterializeUser_LastEditorUserId::" + cntx.CacheKey("Post") + "_" +
                entity.CacheKey);

            User found;

            try
            {
                _lock.EnterReadLock(); locked_r = true;
                found = cache[ckey] as User;
                _lock.ExitReadLock(); locked_r = false;

                if (found == null)
                {
                    _lock.EnterWriteLock(); locked_w = true;

                    found = cache[ckey] as User;
                    if (found == null)
                    {
                        handled = false;
                        found = _MaterializeUser_LastEditorUserId(cntx, entity);
                        handled = true;

                        var tout = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostCacheTime"]))
                        {
                            tout = int.Parse(ConfigurationManager.AppSettings["PostCacheTime"]);
                        }
                        // A null editor is not cached, so such posts are looked up again on each
                        // call.
                        if (found != null)
                        {
                            var citem = new System.Runtime.Caching.CacheItem(ckey);
                            citem.Value = found;

                            var cpolicy = new System.Runtime.Caching.CacheItemPolicy();
                            cpolicy.AbsoluteExpiration = DateTime.Now.AddSeconds(tout);
                            cpolicy.Priority = System.Runtime.Caching.CacheItemPriority.Default;

                            cache.Add(citem, cpolicy);
                        }
                    }

                    _lock.ExitWriteLock(); locked_w = false;
                }

                return found;
            }
            catch (Exception e)
            {
                if (handled)
                {
                    HandleException(e);
                    return null;
                }
                else
                {
                    throw;
                }
            }
            finally
            {
                if (locked_r)
                {
                    _lock.ExitReadLock();
                }
                else if (locked_w)
                {
                    _lock.ExitWriteLock();
                }
            }
        }
		
        /// <summary>
        /// Asks the repository for the user referenced by LastEditorUserId.
        /// </summary>
        private User _MaterializeUser_LastEditorUserId(CallContext cntx, Post entity)
        {
            StackExchangeRepoBase repoFam = null;
            PostRepoBase repo = null;
            try
            {
                repoFam = datastore;
                cntx.CurrentDBContext = repoFam;
                RepoLoader.SetupRepoDatabase(cntx, repoFam);
                repo = repoFam.CreatePostRepo();
                repo.RDBContext.OpenRepoConnection(cntx);
                
                var upper = repo.LoadUpperUser_LastEditorUserId(cntx, entity);               

                return upper;
            }
            catch(Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                repo.RDBContext.CloseRepoConnection(cntx);
            }
        }
        
        /// <summary>
        /// Cache results for 10 seconds (app.config:PostCacheTime) for this query.
        /// </summary>
        /// <param name="cntx">The context object with the service state hint.</param>
        /// <param name="entity">The current entity with context.</param>
        /// <returns>Exact relatied entity material of the context entity.</returns>
        public User MaterializeUser_OwnerUserId(CallContext cntx, Post entity)
        {
            // Loads the user recorded as the post's owner, cached per entity.
            if (cntx.DirectDataAccess)
                return _MaterializeUser_OwnerUserId(cntx, entity);

            bool locked_r = false, locked_w = false;
            bool handled = true;

            // get cache key
            var ckey = Md5Key("MaterializeUser_OwnerUserId::" + cntx.CacheKey("Post") + "_" +
                entity.CacheKey);

            User found;

            try
            {
                _lock.EnterReadLock(); locked_r = true;
                found = cache[ckey] as User;
                _lock.ExitReadLock(); locked_r = false;

                if (found == null)
                {
                    _lock.EnterWriteLock(); locked_w = true;

                    found = cache[ckey] as User;
                    if (found == null)
                    {
                        handled = false;
                        found = _MaterializeUser_OwnerUserId(cntx, entity);
                        handled = true;

                        var tout = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostCacheTime"]))
                        {
                            tout = int.Parse(ConfigurationManager.AppSettings["PostCacheTime"]);
                        }
                        // Only a found owner is cached.
                        if (found != null)
                        {
                            var citem = new System.Runtime.Caching.CacheItem(ckey);
                            citem.Value = found;

                            var cpolicy = new System.Runtime.Caching.CacheItemPolicy();
                            cpolicy.AbsoluteExpiration = DateTime.Now.AddSeconds(tout);
                            cpolicy.Priority = System.Runtime.Caching.CacheItemPriority.Default;

                            cache.Add(citem, cpolicy);
                        }
                    }

                    _lock.ExitWriteLock(); locked_w = false;
                }

                return found;
            }
            catch (Exception e)
            {
                if (handled)
                {
                    HandleException(e);
                    return null;
                }
                else
                {
                    throw;
                }
            }
            finally
            {
                if (locked_r)
                {
                    _lock.ExitReadLock();
                }
                else if (locked_w)
                {
                    _lock.ExitWriteLock();
                }
            }
        }
		
        /// <summary>
        /// Asks the repository for the user referenced by OwnerUserId.
        /// </summary>
        private User _MaterializeUser_OwnerUserId(CallContext cntx, Post entity)
        {
            StackExchangeRepoBase repoFam = null;
            PostRepoBase repo = null;
            try
            {
                repoFam = datastore;
                cntx.CurrentDBContext = repoFam;
                RepoLoader.SetupRepoDatabase(cntx, repoFam);
                repo = repoFam.CreatePostRepo();
                repo.RDBContext.OpenRepoConnection(cntx);
                
                var upper = repo.LoadUpperUser_OwnerUserId(cntx, entity);               

                return upper;
            }
            catch(Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                repo.RDBContext.CloseRepoConnection(cntx);
            }
        }
        #endregion
        #region Set constraints
        /// <summary>
        /// Continuation pages for QuerySetConstraints, keyed by the generated page id. Each page is
        /// removed when it is fetched, so each id works once. The dictionary is static and shared
        /// by all instances.
        /// </summary>
        static Dictionary<string, PostSetConstraintsColl> __dicConstr = new Dictionary<string, PostSetConstraintsColl>();

        /// <summary>
        /// Splits the filtered set into groups of posts that share PostTypeId, LastEditorUserId,
        /// OwnerUserId and ParentId, counting each group, and hands the groups out max at a time. A
        /// call with nextId returns a page stored by an earlier call. A call without it computes
        /// everything, returns the first page and stores the rest.
        /// </summary>
        public PostSetConstraintsColl QuerySetConstraints(CallContext cntx, PostSet set, QueryExpresion qexpr, int max, string nextId)
        {
            PostSetConstraintsColl constrSets = null;

            // various options should be presented based on nextId
            if (!string.IsNullOrEmpty(nextId))
            {// Try and return
                // A known id returns its stored page and removes it; an unknown or already used id
                // returns null.
                if (__dicConstr.TryGetValue(nextId, out constrSets))
                {
                    __dicConstr.Remove(nextId);
                    return constrSets;
                }
                else
                {
                    return null;
                }
            }

            // The set must carry a filter; an unfiltered set is refused before any query runs.
            if (string.IsNullOrEmpty(set.SetFilter))
            {
                throw new Exception("Unlimited set is not handled.");
            }

            constrSets = new PostSetConstraintsColl();
            // The total matching count goes through the cached QueryEntityCount unless the context
            // asks for direct access.
            constrSets.AllCounts = QueryEntityCount(cntx, set, qexpr);

            // Kept as the first page, which is what the method returns; constrSets moves on to
            // later pages as they fill.
            PostSetConstraintsColl pcons = constrSets;

            // A count of 0, or the -1 or 0 that a failed count gives, skips grouping and returns a
            // page with only AllCounts set.
            if (constrSets.AllCounts > 0)
            {
                // Experiment :  DONT GO FOR CONSTRAINT RECORDING IF THE 5T% ALREADY MATCHES
                if ((1.0 * constrSets.AllCounts / set.EntityCount) > 0.05)
                {
                    // With EntityCount 1000, a count of 60 gives 0.06 and stops here, while 40
                    // gives 0.04 and goes on to grouping. An EntityCount of 0 divides to infinity
                    // and also stops here.
                    return constrSets;
                }

                // Every distinct group seen so far, used to find the existing group for each post.
                var allCnts = new List<PostSetConstraints>();
                // Groups for the page currently being filled.
                var currCnts = new List<PostSetConstraints>();

                // read all entities
                var qresult = QueryDatabase(cntx, set, qexpr);

                // Holds the id of the page most recently stored for continuation.
                string key = null;
                // do the constraint matching
                foreach (var curr in qresult)
                {
                    // Group signature of the post: its four foreign key values wrapped as
                    // constraint data.
                    var cnst = new PostSetConstraints() { 
                        PostTypeIdWrap = new ForeignKeyData<byte>() { KeyValue = curr.PostTypeId } , 
                        LastEditorUserIdWrap = new ForeignKeyData<int?>() { KeyValue = curr.LastEditorUserId } , 
                        OwnerUserIdWrap = new ForeignKeyData<int?>() { KeyValue = curr.OwnerUserId } , 
                        ParentIdWrap = new ForeignKeyData<int?>() { KeyValue = curr.ParentId}};

                    // Looks for an existing group with the same signature. A group is added only
                    // when none matches, so at most one is found.
                    var cnt = allCnts.Where(d => d.IsTheSameAs(cnst)).SingleOrDefault();
                    if (cnt == null)
                    {
                        // A new group starts with this post as its first member and goes into both
                        // the full list and the current page.
                        cnst.ItemCount = 1;
                        allCnts.Add(cnst);
                        currCnts.Add(cnst);

                        // create a continuation page and keep it for the next call.
                        if (currCnts.Count >= max)
                        {
                            // The current page is full: it gets a fresh GUID as NextPageId plus
                            // its groups, and a new empty page is stored under that GUID for the
                            // following groups. With max 2 and posts in groups X, Y, X, Z, the
                            // first page holds X and Y, X's count becomes 2, and Z goes to the
                            // stored second page.
                            key = Guid.NewGuid().ToString();
                            constrSets.NextPageId = key;

                            constrSets.AvailableOnes = currCnts.ToArray();
                            currCnts = new List<PostSetConstraints>();

                            // When the last group exactly fills a page, this new page stays empty;
                            // a later call with its id then gets a page with no groups.
                            constrSets = new PostSetConstraintsColl();
                            __dicConstr[key] = constrSets;
                        }

                    }
                    else
                    {
                        // The group object is shared with the page it was placed on, so later
                        // posts still raise its count after that page was closed.
                        cnt.ItemCount++;
                    }
                }


                // The remaining groups go to the last page, which is the first page when fewer
                // than max groups were found.
                constrSets.AvailableOnes = currCnts.ToArray();
            }

            // The first page is returned; later pages are reached through NextPageId.
            return pcons;
        }
        #endregion
        #region CommentSet
        /// <summary>
        /// Describes the comments of this post as a filter over the Comments table rather than
        /// loading them; for a post with Id 42 the filter is "PostId == 42". The family is prepared
        /// as in the other methods, and failures return null after HandleException.
        /// </summary>
        public CommentSet MaterializeComments(CallContext cntx, Post entity)
        {
            StackExchangeRepoBase repoFam = null;
            try
            {
                repoFam = datastore;
                cntx.CurrentDBContext = repoFam;
                RepoLoader.SetupRepoDatabase(cntx, repoFam);
                repoFam.CreatePostRepo();
                
                // The name joins the table name with the Table string from StringResources.
                return new CommentSet()
                {
                    NameSpace = "dbo",
                    Name = "Comments " + GarreLix.RDB.Data.StackExchange.Resources.StringResources.Table,
                    EntityName = "Comment",
                    SetFilter = $"PostId == {entity.Id}"
                };
            }
            catch(Exception e)
            {
                HandleException(e);
                return null;
            }
        }
        
        /// <summary>
        /// Cache results for 10 seconds (app.config:PostCacheTime) for this query.
        /// </summary>
        /// <param name="cntx">The context object with the service state hint.</param>
        /// <param name="entity">The current entity with context.</param>
        /// <returns>Exact relatied entity material of the context entity.</returns>
        public IEnumerable<Comment> MaterializeAllComments(CallContext cntx, Post entity)
        {
            // Loads all comments of the post, cached per entity.
            if (cntx.DirectDataAccess)
                return _MaterializeAllComments(cntx, entity);

            bool locked_r = false, locked_w = false;
            bool handled = true;

            // get cache key
            var ckey = Md5Key("MaterializeAllComments::" + cntx.CacheKey("Post") + "_" +
                entity.CacheKey);

            IEnumerable<Comment> found;

            try
            {
                _lock.EnterReadLock(); locked_r = true;
                found = cache[ckey] as IEnumerable<Comment>;
                _lock.ExitReadLock(); locked_r = false;

                if (found == null)
                {
                    _lock.EnterWriteLock(); locked_w = true;

                    found = cache[ckey] as IEnumerable<Comment>;
                    if (found == null)
                    {
                        handled = false;
                        // The comment list is stored as returned by the uncached call.
                        found = _MaterializeAllComments(cntx, entity);
                        handled = true;

                        var tout = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostCacheTime"]))
                        {
                            tout = int.Parse(ConfigurationManager.AppSettings["PostCacheTime"]);
                        }
                        {
                            var citem = new System.Runtime.Caching.CacheItem(ckey);
                            citem.Value = found;

                            var cpolicy = new System.Runtime.Caching.CacheItemPolicy();
                            cpolicy.AbsoluteExpiration = DateTime.Now.AddSeconds(tout);
                            cpolicy.Priority = System.Runtime.Caching.CacheItemPriority.Default;

                            cache.Add(citem, cpolicy);
                        }
                    }

                    _lock.ExitWriteLock(); locked_w = false;
                }

                return found as IEnumerable<Comment>;
            }
            catch (Exception e)
            {
                if (handled)
                {
                    HandleException(e);
                    return null;
                }
                else
                {
                    throw;
                }

            }
            finally
            {
                if (locked_r)
                {
                    _lock.ExitReadLock();
                }
                else if (locked_w)
                {
                    _lock.ExitWriteLock();
                }
            }
        }
		
        /// <summary>
        /// Asks the repository for every comment referencing this post, passing null as the third
        /// argument.
        /// </summary>
        private IEnumerable<Comment> _MaterializeAllComments(CallContext cntx, Post entity)
        {
            StackExchangeRepoBase repoFam = null;
            PostRepoBase repo = null;
            try
            {
                repoFam = datastore;
                cntx.CurrentDBContext = repoFam;
                RepoLoader.SetupRepoDatabase(cntx, repoFam);
                repo = repoFam.CreatePostRepo();
                repo.RDBContext.OpenRepoConnection(cntx);
                
                // This operation is not limited
                var lowers = repo.RepoQueryAllLowerComments(cntx, entity, null);
                return lowers;
            }
            catch(Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                repo.RDBContext.CloseRepoConnection(cntx);
            }
        }
        #endregion
        #region PostHistorySet
        /// <summary>
        /// Describes the post's history records as a "PostId == &lt;Id&gt;" filter over the
        /// PostHistory table, without loading them.
        /// </summary>
        public PostHistorySet MaterializePostHistorys(CallContext cntx, Post entity)
        {
            StackExchangeRepoBase repoFam = null;
            try
            {
                repoFam = datastore;
                cntx.CurrentDBContext = repoFam;
                RepoLoader.SetupRepoDatabase(cntx, repoFam);
                repoFam.CreatePostRepo();
                
                // Same shape as the comment set: namespace dbo, the table name plus the Table
                // string, and the post's Id in the filter.
                return new PostHistorySet()
                {
                    NameSpace = "dbo",
                    Name = "PostHistory " + GarreLix.RDB.Data.StackExchange.Resources.StringResources.Table,
                    EntityName = "PostHistory",
                    SetFilter = $"PostId == {entity.Id}"
                };
            }
            catch(Exception e)
            {
                HandleException(e);
                return null;
            }
        }
        
        /// <summary>
        /// Cache results for 10 seconds (app.config:PostCacheTime) for this query.
        /// </summary>
        /// <param name="cntx">The context object with the service state hint.</param>
        /// <param name="entity">The current entity with context.</param>
        /// <returns>Exact relatied entity material of the context entity.</returns>
        public IEnumerable<PostHistory> MaterializeAllPostHistorys(CallContext cntx, Post entity)
        {
            // Loads all history records of the post, cached per entity.
            if (cntx.DirectDataAccess)
                return _MaterializeAllPostHistorys(cntx, entity);

            bool locked_r = false, locked_w = false;
            bool handled = true;

            // get cache key
            var ckey = Md5Key("MaterializeAllPostHistorys::" + cntx.CacheKey("Post") + "_" +
                entity.CacheKey);

            IEnumerable<PostHistory> found;

            try
            {
                _lock.EnterReadLock(); locked_r = true;
                found = cache[ckey] as IEnumerable<PostHistory>;
                _lock.ExitReadLock(); locked_r = false;

                if (found == null)
                {
                    _lock.EnterWriteLock(); locked_w = true;

                    found = cache[ckey] as IEnumerable<PostHistory>;
                    if (found == null)
                    {
                        handled = false;
                        // The history list is stored as returned.
                        found = _MaterializeAllPostHistorys(cntx, entity);
                        handled = true;

                        var tout = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostCacheTime"]))
                        {
                            tout = int.Parse(ConfigurationManager.AppSettings["PostCacheTime"]);
                        }
                        {
                            var citem = new System.Runtime.Caching.CacheItem(ckey);
                            citem.Value = found;

                            var cpolicy = new System.Runtime.Caching.CacheItemPolicy();
                            cpolicy.AbsoluteExpiration = DateTime.Now.AddSeconds(tout);
                            cpolicy.Priority = System.Runtime.Caching.CacheItemPriority.Default;

                            cache.Add(citem, cpolicy);
                        }
                    }

                    _lock.ExitWriteLock(); locked_w = false;
                }

                return found as IEnumerable<PostHistory>;
            }
            catch (Exception e)
            {
                if (handled)
                {
                    HandleException(e);
                    return null;
                }
                else
                {
                    throw;
                }

            }
            finally
            {
                if (locked_r)
                {
                    _lock.ExitReadLock();
                }
                else if (locked_w)
                {
                    _lock.ExitWriteLock();
                }
            }
        }
		
        /// <summary>
        /// Fetches every PostHistory row referencing this post.
        /// </summary>
        private IEnumerable<PostHistory> _MaterializeAllPostHistorys(CallContext cntx, Post entity)
        {
            StackExchangeRepoBase repoFam = null;
            PostRepoBase repo = null;
            try
            {
                repoFam = datastore;
                cntx.CurrentDBContext = repoFam;
                RepoLoader.SetupRepoDatabase(cntx, repoFam);
                repo = repoFam.CreatePostRepo();
                repo.RDBContext.OpenRepoConnection(cntx);
                
                // This operation is not limited
                var lowers = repo.RepoQueryAllLowerPostHistorys(cntx, entity, null);
                return lowers;
            }
            catch(Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                repo.RDBContext.CloseRepoConnection(cntx);
            }
        }
        #endregion
        #region PostSet
        /// <summary>
        /// Describes this post's child posts. Unlike the other related sets the filter is on
        /// ParentId, so a post with Id 42 gives "ParentId == 42" over the Posts table.
        /// </summary>
        public PostSet MaterializePosts(CallContext cntx, Post entity)
        {
            StackExchangeRepoBase repoFam = null;
            try
            {
                repoFam = datastore;
                cntx.CurrentDBContext = repoFam;
                RepoLoader.SetupRepoDatabase(cntx, repoFam);
                repoFam.CreatePostRepo();
                
                return new PostSet()
                {
                    NameSpace = "dbo",
                    Name = "Posts " + GarreLix.RDB.Data.StackExchange.Resources.StringResources.Table,
                    EntityName = "Post",
                    SetFilter = $"ParentId == {entity.Id}"
                };
            }
            catch(Exception e)
            {
                HandleException(e);
                return null;
            }
        }
        
        /// <summary>
        /// Cache results for 10 seconds (app.config:PostCacheTime) for this query.
        /// </summary>
        /// <param name="cntx">The context object with the service state hint.</param>
        /// <param name="entity">The current entity with context.</param>
        /// <returns>Exact relatied entity material of the context entity.</returns>
        public IEnumerable<Post> MaterializeAllPosts(CallContext cntx, Post entity)
        {
            // Loads all posts whose parent is this post, cached per entity.
            if (cntx.DirectDataAccess)
                return _MaterializeAllPosts(cntx, entity);

            bool locked_r = false, locked_w = false;
            bool handled = true;

            // get cache key
            var ckey = Md5Key("MaterializeAllPosts::" + cntx.CacheKey("Post") + "_" +
                entity.CacheKey);

            IEnumerable<Post> found;

            try
            {
                _lock.EnterReadLock(); locked_r = true;
                found = cache[ckey] as IEnumerable<Post>;
                _lock.ExitReadLock(); locked_r = false;

                if (found == null)
                {
                    _lock.EnterWriteLock(); locked_w = true;

                    found = cache[ckey] as IEnumerable<Post>;
                    if (found == null)
                    {
                        handled = false;
                        // The child list is stored as returned.
                        found = _MaterializeAllPosts(cntx, entity);
                        handled = true;

                        var tout = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostCacheTime"]))
                        {
                            tout = int.Parse(ConfigurationManager.AppSettings["PostCacheTime"]);
                        }
                        {
                            var citem = new System.Runtime.Caching.CacheItem(ckey);
                            citem.Value = found;

                            var cpolicy = new System.Runtime.Caching.CacheItemPolicy();
                            cpolicy.AbsoluteExpiration = DateTime.Now.AddSeconds(tout);
                            cpolicy.Priority = System.Runtime.Caching.CacheItemPriority.Default;

                            cache.Add(citem, cpolicy);
                        }
                    }

                    _lock.ExitWriteLock(); locked_w = false;
                }

                return found as IEnumerable<Post>;
            }
            catch (Exception e)
            {
                if (handled)
                {
                    HandleException(e);
                    return null;
                }
                else
                {
                    throw;
                }

            }
            finally
            {
                if (locked_r)
                {
                    _lock.ExitReadLock();
                }
                else if (locked_w)
                {
                    _lock.ExitWriteLock();
                }
            }
        }
		
        /// <summary>
        /// Fetches every post that references this post as its parent.
        /// </summary>
        private IEnumerable<Post> _MaterializeAllPosts(CallContext cntx, Post entity)
        {
            StackExchangeRepoBase repoFam = null;
            PostRepoBase repo = null;
            try
            {
                repoFam = datastore;
                cntx.CurrentDBContext = repoFam;
                RepoLoader.SetupRepoDatabase(cntx, repoFam);
                repo = repoFam.CreatePostRepo();
                repo.RDBContext.OpenRepoConnection(cntx);
                
                // This operation is not limited
                var lowers = repo.RepoQueryAllLowerPosts(cntx, entity, null);
                return lowers;
            }
            catch(Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                repo.RDBContext.CloseRepoConnection(cntx);
            }
        }
        #endregion
        #region PostTagSet
        /// <summary>
        /// Describes the post's tag links as a "PostId == &lt;Id&gt;" filter over the PostTags
        /// table.
        /// </summary>
        public PostTagSet MaterializePostTags(CallContext cntx, Post entity)
        {
            StackExchangeRepoBase repoFam = null;
            try
            {
                repoFam = datastore;
                cntx.CurrentDBContext = repoFam;
                RepoLoader.SetupRepoDatabase(cntx, repoFam);
                repoFam.CreatePostRepo();
                
                return new PostTagSet()
                {
                    NameSpace = "dbo",
                    Name = "PostTags " + GarreLix.RDB.Data.StackExchange.Resources.StringResources.Table,
                    EntityName = "PostTag",
                    SetFilter = $"PostId == {entity.Id}"
                };
            }
            catch(Exception e)
            {
                HandleException(e);
                return null;
            }
        }
        
        /// <summary>
        /// Cache results for 10 seconds (app.config:PostCacheTime) for this query.
        /// </summary>
        /// <param name="cntx">The context object with the service state hint.</param>
        /// <param name="entity">The current entity with context.</param>
        /// <returns>Exact relatied entity material of the context entity.</returns>
        public IEnumerable<PostTag> MaterializeAllPostTags(CallContext cntx, Post entity)
        {
            // Loads all PostTag rows of the post, cached per entity.
            if (cntx.DirectDataAccess)
                return _MaterializeAllPostTags(cntx, entity);

            bool locked_r = false, locked_w = false;
            bool handled = true;

            // get cache key
            var ckey = Md5Key("MaterializeAllPostTags::" + cntx.CacheKey("Post") + "_" +
                entity.CacheKey);

            IEnumerable<PostTag> found;

            try
            {
                _lock.EnterReadLock(); locked_r = true;
                found = cache[ckey] as IEnumerable<PostTag>;
                _lock.ExitReadLock(); locked_r = false;

                if (found == null)
                {
                    _lock.EnterWriteLock(); locked_w = true;

                    found = cache[ckey] as IEnumerable<PostTag>;
                    if (found == null)
                    {
                        handled = false;
                        // The tag list is stored as returned.
                        found = _MaterializeAllPostTags(cntx, entity);
                        handled = true;

                        var tout = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostCacheTime"]))
                        {
                            tout = int.Parse(ConfigurationManager.AppSettings["PostCacheTime"]);
                        }
                        {
                            var citem = new System.Runtime.Caching.CacheItem(ckey);
                            citem.Value = found;

                            var cpolicy = new System.Runtime.Caching.CacheItemPolicy();
                            cpolicy.AbsoluteExpiration = DateTime.Now.AddSeconds(tout);
                            cpolicy.Priority = System.Runtime.Caching.CacheItemPriority.Default;

                            cache.Add(citem, cpolicy);
                        }
                    }

                    _lock.ExitWriteLock(); locked_w = false;
                }

                return found as IEnumerable<PostTag>;
            }
            catch (Exception e)
            {
                if (handled)
                {
                    HandleException(e);
                    return null;
                }
                else
                {
                    throw;
                }

            }
            finally
            {
                if (locked_r)
                {
                    _lock.ExitReadLock();
                }
                else if (locked_w)
                {
                    _lock.ExitWriteLock();
                }
            }
        }
		
        /// <summary>
        /// Fetches every PostTag row referencing this post.
        /// </summary>
        private IEnumerable<PostTag> _MaterializeAllPostTags(CallContext cntx, Post entity)
        {
            StackExchangeRepoBase repoFam = null;
            PostRepoBase repo = null;
            try
            {
                repoFam = datastore;
                cntx.CurrentDBContext = repoFam;
                RepoLoader.SetupRepoDatabase(cntx, repoFam);
                repo = repoFam.CreatePostRepo();
                repo.RDBContext.OpenRepoConnection(cntx);
                
                // This operation is not limited
                var lowers = repo.RepoQueryAllLowerPostTags(cntx, entity, null);
                return lowers;
            }
            catch(Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                repo.RDBContext.CloseRepoConnection(cntx);
            }
        }
        #endregion
        #region VoteSet
        /// <summary>
        /// Describes the votes on the post as a "PostId == &lt;Id&gt;" filter over the Votes table.
        /// </summary>
        public VoteSet MaterializeVotes(CallContext cntx, Post entity)
        {
            StackExchangeRepoBase repoFam = null;
            try
            {
                repoFam = datastore;
                cntx.CurrentDBContext = repoFam;
                RepoLoader.SetupRepoDatabase(cntx, repoFam);
                repoFam.CreatePostRepo();
                
                return new VoteSet()
                {
                    NameSpace = "dbo",
                    Name = "Votes " + GarreLix.RDB.Data.StackExchange.Resources.StringResources.Table,
                    EntityName = "Vote",
                    SetFilter = $"PostId == {entity.Id}"
                };
            }
            catch(Exception e)
            {
                HandleException(e);
                return null;
            }
        }
        
        /// <summary>
        /// Cache results for 10 seconds (app.config:PostCacheTime) for this query.
        /// </summary>
        /// <param name="cntx">The context object with the service state hint.</param>
        /// <param name="entity">The current entity with context.</param>
        /// <returns>Exact relatied entity material of the context entity.</returns>
        public IEnumerable<Vote> MaterializeAllVotes(CallContext cntx, Post entity)
        {
            // Loads all votes on the post, cached per entity.
            if (cntx.DirectDataAccess)
                return _MaterializeAllVotes(cntx, entity);

            bool locked_r = false, locked_w = false;
            bool handled = true;

            // get cache key
            var ckey = Md5Key("MaterializeAllVotes::" + cntx.CacheKey("Post") + "_" +
                entity.CacheKey);

            IEnumerable<Vote> found;

            try
            {
                _lock.EnterReadLock(); locked_r = true;
                found = cache[ckey] as IEnumerable<Vote>;
                _lock.ExitReadLock(); locked_r = false;

                if (found == null)
                {
                    _lock.EnterWriteLock(); locked_w = true;

                    found = cache[ckey] as IEnumerable<Vote>;
                    if (found == null)
                    {
                        handled = false;
                        // The vote list is stored as returned.
                        found = _MaterializeAllVotes(cntx, entity);
                        handled = true;

                        var tout = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostCacheTime"]))
                        {
                            tout = int.Parse(ConfigurationManager.AppSettings["PostCacheTime"]);
                        }
                        {
                            var citem = new System.Runtime.Caching.CacheItem(ckey);
                            citem.Value = found;

                            var cpolicy = new System.Runtime.Caching.CacheItemPolicy();
                            cpolicy.AbsoluteExpiration = DateTime.Now.AddSeconds(tout);
                            cpolicy.Priority = System.Runtime.Caching.CacheItemPriority.Default;

                            cache.Add(citem, cpolicy);
                        }
                    }

                    _lock.ExitWriteLock(); locked_w = false;
                }

                return found as IEnumerable<Vote>;
            }
            catch (Exception e)
            {
                if (handled)
                {
                    HandleException(e);
                    return null;
                }
                else
                {
                    throw;
                }

            }
            finally
            {
                if (locked_r)
                {
                    _lock.ExitReadLock();
                }
                else if (locked_w)
                {
                    _lock.ExitWriteLock();
                }
            }
        }
		
        /// <summary>
        /// Fetches every Vote row referencing this post.
        /// </summary>
        private IEnumerable<Vote> _MaterializeAllVotes(CallContext cntx, Post entity)
        {
            StackExchangeRepoBase repoFam = null;
            PostRepoBase repo = null;
            try
            {
                repoFam = datastore;
                cntx.CurrentDBContext = repoFam;
                RepoLoader.SetupRepoDatabase(cntx, repoFam);
                repo = repoFam.CreatePostRepo();
                repo.RDBContext.OpenRepoConnection(cntx);
                
                // This operation is not limited
                var lowers = repo.RepoQueryAllLowerVotes(cntx, entity, null);
                return lowers;
            }
            catch(Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                repo.RDBContext.CloseRepoConnection(cntx);
            }
        }
        #endregion
        #region Key lookup

        /// <summary>
        /// Cache results for 10 seconds (app.config:PostCacheTime) for this query.
        /// </summary>
        /// <param name="cntx">The context object with the service state hint.</param>
        /// <param name="_Id">The key value to lookup the Post entity with.</param>
        /// <returns>The entity corresponding to the mentioned key.</returns>
        public Post LoadEntityByKey(CallContext cntx, Int32 _Id)
        {
            // Looks up one post by primary key, cached per context and key.
            if (cntx.DirectDataAccess)
                return _LoadEntityByKey(cntx, _Id);

            // Key: prefix, context key and the Id as text, so Id 7 and Id 70 produce different key
            // texts.
            bool locked_r = false, locked_w = false;
            bool handled = true;

            // get cache key
            var ckey = Md5Key("LoadEntityByKey::" + cntx.CacheKey("Post") + "_" + _Id);

            Post found;

            try
            {
                _lock.EnterReadLock(); locked_r = true;
                found = cache[ckey] as Post;
                _lock.ExitReadLock(); locked_r = false;

                if (found == null)
                {
                    _lock.EnterWriteLock(); locked_w = true;

                    found = cache[ckey] as Post;
                    if (found == null)
                    {
                        handled = false;
                        found = _LoadEntityByKey(cntx, _Id);
                        handled = true;

                        var tout = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostCacheTime"]))
                        {
                            tout = int.Parse(ConfigurationManager.AppSettings["PostCacheTime"]);
                        }
                        // A key with no post is not cached; it is looked up again on the next
                        // call.
                        if (found != null)
                        {
                            var citem = new System.Runtime.Caching.CacheItem(ckey);
                            citem.Value = found;

                            var cpolicy = new System.Runtime.Caching.CacheItemPolicy();
                            cpolicy.AbsoluteExpiration = DateTime.Now.AddSeconds(tout);
                            cpolicy.Priority = System.Runtime.Caching.CacheItemPriority.Default;

                            cache.Add(citem, cpolicy);
                        }
                    }

                    _lock.ExitWriteLock(); locked_w = false;
                }

                return found;
            }
            catch (Exception e)
            {
                if (handled)
                {
                    HandleException(e);
                    return null;
                }
                else
                {
                    throw;
                }

            }
            finally
            {
                if (locked_r)
                {
                    _lock.ExitReadLock();
                }
                else if (locked_w)
                {
                    _lock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Opens a connection and asks the repository for the post with this primary key.
        /// </summary>
        private Post _LoadEntityByKey(CallContext cntx, Int32 _Id)
        {
            StackExchangeRepoBase repoFam = null;
            PostRepoBase repo = null;
            try
            {
                repoFam = datastore;
                cntx.CurrentDBContext = repoFam;
                RepoLoader.SetupRepoDatabase(cntx, repoFam);
                repo = repoFam.CreatePostRepo();
                repo.RDBContext.OpenRepoConnection(cntx);
                
                var found = repo.RepoLookupByKey(cntx, _Id);

                return found;
            }
            catch(Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                // Closed through the family, as in the other key lookups.
                repoFam.CloseRepoConnection(cntx);
            }

        }
        #endregion
        #region Graph Lookup
        /// <summary>
        /// Cache results for 10 seconds (app.config:PostCacheTime) for this query.
        /// </summary>
        /// <param name="cntx">The context object with the service state hint.</param>
        /// <param name="_Id">The key value to lookup the Post entity with.</param>
        public Post LoadEntityGraphRecurs(CallContext cntx, Int32 _Id, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
        {
            // Loads a post together with a graph of related records, shaped by the excluded sets
            // and the further drill sets; both shape the cache key.
            if (cntx.DirectDataAccess)
                return _LoadEntityGraphRecurs(cntx, _Id, excludedSets, futherDrillSets);

            // Key suffix describing the graph shape, built from the enum names of the sets.
            string ckeyStr = "";
            // xclusions
            if (excludedSets != null)
            {
                // Each excluded set adds "::" and its name, in array order. An empty array adds
                // nothing, which keeps it distinct from null.
                foreach (var exclSt in excludedSets)
                {
                    ckeyStr += "::" + exclSt.ToString();
                }
            }
            else
            {
                // Null exclusions are written as "::ALL".
                ckeyStr += "::ALL";
            }

            // Separator between the exclusion part and the drill part of the suffix.
            ckeyStr += "::futher";
            // additionals drills
            if (futherDrillSets != null)
            {
                foreach (var drillSt in futherDrillSets)
                {
                    // Each drill set adds its set type name. Its related set names follow after
                    // ">>" when RelatedSets is given; otherwise ">>ALL" is added.
                    ckeyStr += "::" + drillSt.SetType.ToString();

                    if (drillSt.RelatedSets != null)
                    {
                        ckeyStr += ">>";
                        foreach (var relSt in drillSt.RelatedSets)
                        {
                            ckeyStr += "::" + relSt.ToString();
                        }
                    }
                    else
                    {
                        ckeyStr += ">>ALL";
                    }
                }
            }
            else
            {
                // No drill sets gives "::NONE". With both arrays null the suffix is
                // "::ALL::futher::NONE". Excluding [A, B] with one drill on S and no related sets
                // gives "::A::B::futher::S>>ALL".
                ckeyStr += "::NONE";
            }

            bool locked_r = false, locked_w = false;
            bool handled = true;
            

            // get cache key
            var ckey = Md5Key("LoadEntityGraphRecurs::" + cntx.CacheKey("Post") + "_" + _Id + ckeyStr);

            Post found;

            try
            {
                _lock.EnterReadLock(); locked_r = true;
                found = cache[ckey] as Post;
                _lock.ExitReadLock(); locked_r = false;

                if (found == null)
                {
                    _lock.EnterWriteLock(); locked_w = true;

                    found = cache[ckey] as Post;
                    if (found == null)
                    {
                        handled = false;
                        found = _LoadEntityGraphRecurs(cntx, _Id, excludedSets, futherDrillSets);
                        handled = true;

                        var tout = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostCacheTime"]))
                        {
                            tout = int.Parse(ConfigurationManager.AppSettings["PostCacheTime"]);
                        }
                        // Only a found graph is cached.
                        if (found != null)
                        {
                            var citem = new System.Runtime.Caching.CacheItem(ckey);
                            citem.Value = found;

                            var cpolicy = new System.Runtime.Caching.CacheItemPolicy();
                            cpolicy.AbsoluteExpiration = DateTime.Now.AddSeconds(tout);
                            cpolicy.Priority = System.Runtime.Caching.CacheItemPriority.Default;

                            cache.Add(citem, cpolicy);
                        }
                    }

                    _lock.ExitWriteLock(); locked_w = false;
                }

                return found;
            }
            catch (Exception e)
            {
                if (handled)
                {
                    HandleException(e);
                    return null;
                }
                else
                {
                    throw;
                }

            }
            finally
            {
                if (locked_r)
                {
                    _lock.ExitReadLock();
                }
                else if (locked_w)
                {
                    _lock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Opens a connection and hands both set arrays unchanged to the repository's recursive
        /// graph loader.
        /// </summary>
        private Post _LoadEntityGraphRecurs(CallContext cntx, Int32 _Id, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
        {
            StackExchangeRepoBase repoFam = null;
            PostRepoBase repo = null;
            try
            {
                repoFam = datastore;
                cntx.CurrentDBContext = repoFam;
                RepoLoader.SetupRepoDatabase(cntx, repoFam);
                repo = repoFam.CreatePostRepo();
                repo.RDBContext.OpenRepoConnection(cntx);

                var found = repo.RepoLoadEntityGraphRecurs(cntx, _Id, excludedSets, futherDrillSets);

                return found;
            }
            catch(Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                repoFam.CloseRepoConnection(cntx);
            }

        }
        #endregion
        #region Natural Key Lookup

        /// <summary>
        /// Cache results for 10 seconds (app.config:PostCacheTime) for this query.
        /// </summary>
        /// <param name="cntx">The context object with the service state hint.</param>
        /// <param name="_PostTypeId">Part of the natual key values to lookup the Post entity with.</param>
        /// <param name="_OwnerUserId">Part of the natual key values to lookup the Post entity with.</param>
        /// <param name="_Title">Part of the natual key values to lookup the Post entity with.</param>
        /// <param name="_CreationDate">Part of the natual key values to lookup the Post entity with.</param>
        public List<Post> LoadEntityByNature(CallContext cntx, Byte _PostTypeId, Nullable<Int32> _OwnerUserId, String _Title, DateTime _CreationDate)
        {
            // Finds the posts with the given natural key parts and returns them as a list, cached
            // per context and parts.
            if (cntx.DirectDataAccess)
                return _LoadEntityByNature(cntx, _PostTypeId, _OwnerUserId, _Title, _CreationDate);

            // The key text starts with the "LoadEntityByKey::" prefix and joins the four parts
            // with underscores. A null OwnerUserId adds empty text, and the date is written with
            // DateTime's default ToString for the current culture.
            bool locked_r = false, locked_w = false;
            bool handled = true;

            // get cache key
            var ckey = Md5Key("LoadEntityByKey::" + cntx.CacheKey("Post") + "_" + _PostTypeId + "_" + _OwnerUserId + "_" + _Title + "_" + _CreationDate);

            List<Post> found;

            try
            {
                _lock.EnterReadLock(); locked_r = true;
                found = cache[ckey] as List<Post>;
                _lock.ExitReadLock(); locked_r = false;

                if (found == null)
                {
                    _lock.EnterWriteLock(); locked_w = true;

                    found = cache[ckey] as List<Post>;
                    if (found == null)
                    {
                        handled = false;
                        found = _LoadEntityByNature(cntx, _PostTypeId, _OwnerUserId, _Title, _CreationDate);
                        handled = true;

                        var tout = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostCacheTime"]))
                        {
                            tout = int.Parse(ConfigurationManager.AppSettings["PostCacheTime"]);
                        }
                        // A null list is not cached; an empty list is.
                        if (found != null)
                        {
                            var citem = new System.Runtime.Caching.CacheItem(ckey);
                            citem.Value = found;

                            var cpolicy = new System.Runtime.Caching.CacheItemPolicy();
                            cpolicy.AbsoluteExpiration = DateTime.Now.AddSeconds(tout);
                            cpolicy.Priority = System.Runtime.Caching.CacheItemPriority.Default;

                            cache.Add(citem, cpolicy);
                        }
                    }

                    _lock.ExitWriteLock(); locked_w = false;
                }

                return found as List<Post>;
            }
            catch (Exception e)
            {
                if (handled)
                {
                    HandleException(e);
                    return null;
                }
                else
                {
                    throw;
                }

            }
            finally
            {
                if (locked_r)
                {
                    _lock.ExitReadLock();
                }
                else if (locked_w)
                {
                    _lock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Opens a connection and passes the four parts to the repository's natural-key lookup.
        /// </summary>
        private List<Post> _LoadEntityByNature(CallContext cntx, Byte _PostTypeId, Nullable<Int32> _OwnerUserId, String _Title, DateTime _CreationDate)
        {
            StackExchangeRepoBase repoFam = null;
            PostRepoBase repo = null;
            try
            {
                repoFam = datastore;
                cntx.CurrentDBContext = repoFam;
                RepoLoader.SetupRepoDatabase(cntx, repoFam);
                repo = repoFam.CreatePostRepo();
                repo.RDBContext.OpenRepoConnection(cntx);

                var found = repo.RepoLookupByNature(cntx,_PostTypeId, _OwnerUserId, _Title, _CreationDate);

                return found;
            }
            catch(Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                repoFam.CloseRepoConnection(cntx);
            }

        }
        #endregion

        #region Self Hierarchy Load

        /// <summary>
        /// Loads the root nodes of the post hierarchy, cached per context only, since the method
        /// takes no other argument.
        /// </summary>
        public IEnumerable<EntityAbs<Post>> LoadEntitySetRoots(CallContext cntx)
        {
            if (cntx.DirectDataAccess)
                return _LoadEntitySetRoots(cntx);

            // The key is just the prefix and the context key.
            bool locked_r = false, locked_w = false;
            bool handled = true;

            // get cache key
            var ckey = Md5Key("LoadEntitySetRoots::" + cntx.CacheKey("Post"));

            IEnumerable<EntityAbs<Post>> found;

            try
            {
                _lock.EnterReadLock(); locked_r = true;
                found = cache[ckey] as IEnumerable<EntityAbs<Post>>;
                _lock.ExitReadLock(); locked_r = false;

                if (found == null)
                {
                    _lock.EnterWriteLock(); locked_w = true;

                    found = cache[ckey] as IEnumerable<EntityAbs<Post>>;
                    if (found == null)
                    {
                        handled = false;
                        // The roots are stored as returned.
                        found = _LoadEntitySetRoots(cntx);
                        handled = true;

                        var tout = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostCacheTime"]))
                        {
                            tout = int.Parse(ConfigurationManager.AppSettings["PostCacheTime"]);
                        }
                        {
                            var citem = new System.Runtime.Caching.CacheItem(ckey);
                            citem.Value = found;

                            var cpolicy = new System.Runtime.Caching.CacheItemPolicy();
                            cpolicy.AbsoluteExpiration = DateTime.Now.AddSeconds(tout);
                            cpolicy.Priority = System.Runtime.Caching.CacheItemPriority.Default;

                            cache.Add(citem, cpolicy);
                        }
                    }

                    _lock.ExitWriteLock(); locked_w = false;
                }

                return found;
            }
            catch (Exception e)
            {
                if (handled)
                {
                    HandleException(e);
                    return null;
                }
                else
                {
                    throw;
                }

            }
            finally
            {
                if (locked_r)
                {
                    _lock.ExitReadLock();
                }
                else if (locked_w)
                {
                    _lock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Opens a connection and asks the repository for the hierarchy roots.
        /// </summary>
        private IEnumerable<EntityAbs<Post>> _LoadEntitySetRoots(CallContext cntx)
        {
            StackExchangeRepoBase repoFam = null;
            PostRepoBase repo = null;
            try
            {
                repoFam = datastore;
                cntx.CurrentDBContext = repoFam;
                RepoLoader.SetupRepoDatabase(cntx, repoFam);
                repo = repoFam.CreatePostRepo();
                repo.RDBContext.OpenRepoConnection(cntx);

                var found = repo.RepoLoadRoots(cntx);

                return found;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                repoFam.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Loads the parent node of a hierarchy node, cached under the cache key of the post behind
        /// the node.
        /// </summary>
        public EntityAbs<Post> LoadEntityParent(CallContext cntx, EntityAbs<Post> node)
        {
            if (cntx.DirectDataAccess)
                return _LoadEntityParent(cntx, node);

            // Keyed by node.DataBehind, so nodes whose posts have equal cache keys share one
            // entry. A node with no post behind it throws while the key is built, outside the try.
            bool locked_r = false, locked_w = false;
            bool handled = true;

            // get cache key
            var ckey = Md5Key("LoadEntityParent::" + cntx.CacheKey("Post") + "_" + node.DataBehind.CacheKey);

            EntityAbs<Post> found;

            try
            {
                _lock.EnterReadLock(); locked_r = true;
                found = cache[ckey] as EntityAbs<Post>;
                _lock.ExitReadLock(); locked_r = false;

                if (found == null)
                {
                    _lock.EnterWriteLock(); locked_w = true;

                    found = cache[ckey] as EntityAbs<Post>;
                    if (found == null)
                    {
                        handled = false;
                        found = _LoadEntityParent(cntx, node);
                        handled = true;

                        var tout = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostCacheTime"]))
                        {
                            tout = int.Parse(ConfigurationManager.AppSettings["PostCacheTime"]);
                        }
                        // A null parent is not cached.
                        if (found != null)
                        {
                            var citem = new System.Runtime.Caching.CacheItem(ckey);
                            citem.Value = found;

                            var cpolicy = new System.Runtime.Caching.CacheItemPolicy();
                            cpolicy.AbsoluteExpiration = DateTime.Now.AddSeconds(tout);
                            cpolicy.Priority = System.Runtime.Caching.CacheItemPriority.Default;

                            cache.Add(citem, cpolicy);
                        }
                    }

                    _lock.ExitWriteLock(); locked_w = false;
                }

                return found;
            }
            catch (Exception e)
            {
                if (handled)
                {
                    HandleException(e);
                    return null;
                }
                else
                {
                    throw;
                }

            }
            finally
            {
                if (locked_r)
                {
                    _lock.ExitReadLock();
                }
                else if (locked_w)
                {
                    _lock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Opens a connection and asks the repository for the node's parent.
        /// </summary>
        private EntityAbs<Post> _LoadEntityParent(CallContext cntx, EntityAbs<Post> node)
        {
            StackExchangeRepoBase repoFam = null;
            PostRepoBase repo = null;
            try
            {
                repoFam = datastore;
                cntx.CurrentDBContext = repoFam;
                RepoLoader.SetupRepoDatabase(cntx, repoFam);
                repo = repoFam.CreatePostRepo();
                repo.RDBContext.OpenRepoConnection(cntx);

                var found = repo.RepoLoadParent(cntx, node);

                return found;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                repoFam.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Loads the child nodes of a hierarchy node, keyed like LoadEntityParent.
        /// </summary>
        public IEnumerable<EntityAbs<Post>> LoadEntityChildren(CallContext cntx, EntityAbs<Post> node)
        {
            if (cntx.DirectDataAccess)
                return _LoadEntityChildren(cntx, node);

            bool locked_r = false, locked_w = false;
            bool handled = true;

            // get cache key
            var ckey = Md5Key("LoadEntityChildren::" + cntx.CacheKey("Post") + "_" + node.DataBehind.CacheKey);

            IEnumerable<EntityAbs<Post>> found;

            try
            {
                _lock.EnterReadLock(); locked_r = true;
                found = cache[ckey] as IEnumerable<EntityAbs<Post>>;
                _lock.ExitReadLock(); locked_r = false;

                if (found == null)
                {
                    _lock.EnterWriteLock(); locked_w = true;

                    found = cache[ckey] as IEnumerable<EntityAbs<Post>>;
                    if (found == null)
                    {
                        handled = false;
                        // The child list is stored as returned.
                        found = _LoadEntityChildren(cntx, node);
                        handled = true;

                        var tout = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostCacheTime"]))
                        {
                            tout = int.Parse(ConfigurationManager.AppSettings["PostCacheTime"]);
                        }
                        {
                            var citem = new System.Runtime.Caching.CacheItem(ckey);
                            citem.Value = found;

                            var cpolicy = new System.Runtime.Caching.CacheItemPolicy();
                            cpolicy.AbsoluteExpiration = DateTime.Now.AddSeconds(tout);
                            cpolicy.Priority = System.Runtime.Caching.CacheItemPriority.Default;

                            cache.Add(citem, cpolicy);
                        }
                    }

                    _lock.ExitWriteLock(); locked_w = false;
                }

                return found;
            }
            catch (Exception e)
            {
                if (handled)
                {
                    HandleException(e);
                    return null;
                }
                else
                {
                    throw;
                }

            }
            finally
            {
                if (locked_r)
                {
                    _lock.ExitReadLock();
                }
                else if (locked_w)
                {
                    _lock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Opens a connection and asks the repository for the node's children.
        /// </summary>
        private IEnumerable<EntityAbs<Post>> _LoadEntityChildren(CallContext cntx, EntityAbs<Post> node)
        {
            StackExchangeRepoBase repoFam = null;
            PostRepoBase repo = null;
            try
            {
                repoFam = datastore;
                cntx.CurrentDBContext = repoFam;
                RepoLoader.SetupRepoDatabase(cntx, repoFam);
                repo = repoFam.CreatePostRepo();
                repo.RDBContext.OpenRepoConnection(cntx);

                var found = repo.RepoLoadChildren(cntx, node);

                return found;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                repoFam.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Loads the hierarchy around a post with both level arguments fixed. Its entries stay
        /// separate from LoadEntityHierarchyRecurs for the same post because the prefixes differ.
        /// </summary>
        public EntityAbs<Post> LoadEntityFullHierarchyRecurs(CallContext cntx, Post entity)
        {
            if (cntx.DirectDataAccess)
                return _LoadEntityFullHierarchyRecurs(cntx, entity);

            bool locked_r = false, locked_w = false;
            bool handled = true;

            // get cache key
            var ckey = Md5Key("LoadEntityFullHierarchyRecurs::" + cntx.CacheKey("Post") + "_" + entity.CacheKey);

            EntityAbs<Post> found;

            try
            {
                _lock.EnterReadLock(); locked_r = true;
                found = cache[ckey] as EntityAbs<Post>;
                _lock.ExitReadLock(); locked_r = false;

                if (found == null)
                {
                    _lock.EnterWriteLock(); locked_w = true;

                    found = cache[ckey] as EntityAbs<Post>;
                    if (found == null)
                    {
                        handled = false;
                        // The hierarchy is stored as returned.
                        found = _LoadEntityFullHierarchyRecurs(cntx, entity);
                        handled = true;

                        var tout = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostCacheTime"]))
                        {
                            tout = int.Parse(ConfigurationManager.AppSettings["PostCacheTime"]);
                        }
                        {
                            var citem = new System.Runtime.Caching.CacheItem(ckey);
                            citem.Value = found;

                            var cpolicy = new System.Runtime.Caching.CacheItemPolicy();
                            cpolicy.AbsoluteExpiration = DateTime.Now.AddSeconds(tout);
                            cpolicy.Priority = System.Runtime.Caching.CacheItemPriority.Default;

                            cache.Add(citem, cpolicy);
                        }
                    }

                    _lock.ExitWriteLock(); locked_w = false;
                }

                return found;
            }
            catch (Exception e)
            {
                if (handled)
                {
                    HandleException(e);
                    return null;
                }
                else
                {
                    throw;
                }

            }
            finally
            {
                if (locked_r)
                {
                    _lock.ExitReadLock();
                }
                else if (locked_w)
                {
                    _lock.ExitWriteLock();
                }
            }
        }

        private EntityAbs<Post> _LoadEntityFullHierarchyRecurs(CallContext cntx, Post entity)
        {
            StackExchangeRepoBase repoFam = null;
            PostRepoBase repo = null;
            try
            {
                repoFam = datastore;
                cntx.CurrentDBContext = repoFam;
                RepoLoader.SetupRepoDatabase(cntx, repoFam);
                repo = repoFam.CreatePostRepo();
                repo.RDBContext.OpenRepoConnection(cntx);

                // Passes -1 for both of the level arguments that LoadEntityHierarchyRecurs takes
                // from its caller.
                var found = repo.RepoLoadHierarchyRecurs(cntx, entity, -1, -1);

                return found;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                repoFam.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Loads the hierarchy around a post with caller-given upper and lower levels. Both levels
        /// are part of the key, so each pair has its own entry.
        /// </summary>
        public EntityAbs<Post> LoadEntityHierarchyRecurs(CallContext cntx, Post entity, int uplev, int lowlev)
        {
            if (cntx.DirectDataAccess)
                return _LoadEntityHierarchyRecurs(cntx, entity, uplev, lowlev);

            // With uplev 2 and lowlev 3, the key text ends in "_2_3" after the entity key.
            bool locked_r = false, locked_w = false;
            bool handled = true;

            // get cache key
            var ckey = Md5Key("LoadEntityHierarchyRecurs::" + cntx.CacheKey("Post") + "_" + entity.CacheKey + "_" + uplev + "_" + lowlev);

            EntityAbs<Post> found;

            try
            {
                _lock.EnterReadLock(); locked_r = true;
                found = cache[ckey] as EntityAbs<Post>;
                _lock.ExitReadLock(); locked_r = false;

                if (found == null)
                {
                    _lock.EnterWriteLock(); locked_w = true;

                    found = cache[ckey] as EntityAbs<Post>;
                    if (found == null)
                    {
                        handled = false;
                        // The hierarchy is stored as returned.
                        found = _LoadEntityHierarchyRecurs(cntx, entity, uplev, lowlev);
                        handled = true;

                        var tout = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostCacheTime"]))
                        {
                            tout = int.Parse(ConfigurationManager.AppSettings["PostCacheTime"]);
                        }
                        {
                            var citem = new System.Runtime.Caching.CacheItem(ckey);
                            citem.Value = found;

                            var cpolicy = new System.Runtime.Caching.CacheItemPolicy();
                            cpolicy.AbsoluteExpiration = DateTime.Now.AddSeconds(tout);
                            cpolicy.Priority = System.Runtime.Caching.CacheItemPriority.Default;

                            cache.Add(citem, cpolicy);
                        }
                    }

                    _lock.ExitWriteLock(); locked_w = false;
                }

                return found;
            }
            catch (Exception e)
            {
                if (handled)
                {
                    HandleException(e);
                    return null;
                }
                else
                {
                    throw;
                }

            }
            finally
            {
                if (locked_r)
                {
                    _lock.ExitReadLock();
                }
                else if (locked_w)
                {
                    _lock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Passes the caller's levels straight to the repository's recursive hierarchy loader.
        /// </summary>
        private EntityAbs<Post> _LoadEntityHierarchyRecurs(CallContext cntx, Post entity, int uplev, int lowlev)
        {
            StackExchangeRepoBase repoFam = null;
            PostRepoBase repo = null;
            try
            {
                repoFam = datastore;
                cntx.CurrentDBContext = repoFam;
                RepoLoader.SetupRepoDatabase(cntx, repoFam);
                repo = repoFam.CreatePostRepo();
                repo.RDBContext.OpenRepoConnection(cntx);

                var found = repo.RepoLoadHierarchyRecurs(cntx, entity, uplev, lowlev);

                return found;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                repoFam.CloseRepoConnection(cntx);
            }
        }

        #endregion

        #region Entity Body Lookup

        /// <summary>
        /// Cache results for 10 seconds (app.config:PostCacheTime) for this query.
        /// </summary>
        /// <param name="cntx">The context object with the service state hint.</param>
        /// <param name="_Id">The key value to lookup the Post entity with.</param>
        public string LoadEntityBody(CallContext cntx, Int32 _Id)
        {
            // Loads only the body text of a post by primary key, cached per context and Id.
            if (cntx.DirectDataAccess)
                return _LoadEntityBody(cntx, _Id);

            bool locked_r = false, locked_w = false;
            bool handled = true;

            // get cache key
            var ckey = Md5Key("LoadEntityBody::" + cntx.CacheKey("Post") + "_" + _Id);

            string found;

            try
            {
                _lock.EnterReadLock(); locked_r = true;
                found = cache[ckey] as string;
                _lock.ExitReadLock(); locked_r = false;

                if (found == null)
                {
                    _lock.EnterWriteLock(); locked_w = true;

                    found = cache[ckey] as string;
                    if (found == null)
                    {
                        handled = false;
                        found = _LoadEntityBody(cntx, _Id);
                        handled = true;

                        var tout = 10;
                        if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["PostCacheTime"]))
                        {
                            tout = int.Parse(ConfigurationManager.AppSettings["PostCacheTime"]);
                        }
                        // A null body is not cached, so it is queried again on each call.
                        if (found != null)
                        {
                            var citem = new System.Runtime.Caching.CacheItem(ckey);
                            citem.Value = found;

                            var cpolicy = new System.Runtime.Caching.CacheItemPolicy();
                            cpolicy.AbsoluteExpiration = DateTime.Now.AddSeconds(tout);
                            cpolicy.Priority = System.Runtime.Caching.CacheItemPriority.Default;

                            cache.Add(citem, cpolicy);
                        }
                    }

                    _lock.ExitWriteLock(); locked_w = false;
                }

                return found;
            }
            catch (Exception e)
            {
                if (handled)
                {
                    HandleException(e);
                    return null;
                }
                else
                {
                    throw;
                }

            }
            finally
            {
                if (locked_r)
                {
                    _lock.ExitReadLock();
                }
                else if (locked_w)
                {
                    _lock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Opens a connection and asks the repository for the body; the repository returns a pair.
        /// </summary>
        private string _LoadEntityBody(CallContext cntx, Int32 _Id)
        {
            StackExchangeRepoBase repoFam = null;
            PostRepoBase repo = null;
            try
            {
                repoFam = datastore;
                cntx.CurrentDBContext = repoFam;
                RepoLoader.SetupRepoDatabase(cntx, repoFam);
                repo = repoFam.CreatePostRepo();
                repo.RDBContext.OpenRepoConnection(cntx);
                
                var found = repo.RepoLoadEntityBody(cntx, _Id);

                // The text is used only when the second item is true; otherwise the result is
                // null, which the caller then does not cache.
                return found.Item2?found.Item1:null;
            }
            catch(Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                repoFam.CloseRepoConnection(cntx);
            }

        }
        #endregion

        #region Filter and Sorter Enums

        /// <summary>
        /// Session less calls to get Query Sorters
        /// </summary>
        /// <param name="sorters">The current sorter set.</param>
        /// <returns>Next possible sorter.</returns>
        public TokenOptions GetNextSorterOps(CallContext cntx, List<QToken> sorters)
        {
            // Uses no database, cache or lock: sets the request's accept languages on LexicContext
            // and returns the sorter options that can follow the given ones.
            try
            {
                // Set first, so the lookup below runs with the caller's languages.
                LexicContext.CurrentAcceptLang = cntx.AcceptLanguages;

                // Static call on the repository type; failures return null after HandleException.
                return PostRepoBase.NextSorters(sorters);

            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
        }

        /// <summary>
        /// Session less calls to get Query Filters.
        /// </summary>
        /// <param name="qexpr">The context filter selection query.</param>
        /// <param name="tkstr">The current filter token.</param>
        /// <returns>Next possible set of filters</returns>
        public TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr)
        {
            // Like GetNextSorterOps, runs without cache, lock or database access.
            try
            {
                // Set before the options are built, so the lookup runs with the caller's
                // languages.
                LexicContext.CurrentAcceptLang = cntx.AcceptLanguages;

                // Returns the filter options that can follow the current token within the
                // expression.
                return PostRepoBase.NextFilters(qexpr, tkstr);

            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
        }
        #endregion
        #endregion
    }
}
