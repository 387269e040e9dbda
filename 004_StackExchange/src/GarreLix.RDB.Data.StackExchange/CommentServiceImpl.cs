/*
 * Serves reads and writes of Comment entities against a repository backend, with a shared
 * in-memory cache in front of each read. Each public read builds a text key from the call context
 * and its arguments, hashes it with Md5Key, and probes the static MemoryCache under the static
 * reader-writer lock. On a miss it calls the matching private underscore method, which opens a
 * repository connection, makes one repository call and closes the connection; the result is then
 * stored for CommentCacheTime seconds, and a context asking for direct data access bypasses the
 * cache entirely. Writes go straight to the repository in AddOrUpdateEntities, or are batched per
 * caller by the nested UpdateManager, whose background task flushes queued comments back through
 * AddOrUpdateEntities. QuerySetConstraints splits distinct PostId and UserId pairs into pages,
 * keeping the follow-up pages in a static table until they are fetched.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Runtime.Caching;
using System.Configuration;
using System.Security.Cryptography;

namespace GarreLix.RDB.Data.StackExchange
{
    
    /// <summary>
    /// Abstract base whose subclasses decide how failures are reported through HandleException;
    /// every underscore method catches its own exceptions, passes them there and returns a default
    /// value. Deriving from MarshalByRefObject lets an instance be called by reference across
    /// application domain boundaries.
    /// </summary>
    public abstract class CommentServiceImpl : MarshalByRefObject
    {
	/// <summary>
	/// Maps a caller's CallerID to its UpdateManager. The table is static, so callers of every
	/// instance share it, and each lookup, insert and removal shown here happens while holding the
	/// write side of _lock.
	/// </summary>
	static Dictionary<string, UpdateManager> UpdateManagerTable = new Dictionary<string, UpdateManager> ();
	
        /// <summary>
        /// Process-wide cache for all read results of this class. Entries are keyed by a SHA-256
        /// hex digest of the request key and expire at an absolute time fixed when they are added.
        /// </summary>
        internal static readonly MemoryCache cache = new MemoryCache("cccache-Comment");
        /// <summary>
        /// Guards both the cache lookups and UpdateManagerTable. Readers take the read side only to
        /// probe the cache; any miss takes the write side for the recheck, the database call and
        /// the insert, so while one miss is being filled every other read of any key waits.
        /// </summary>
        internal static ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();
        /// <summary>
        /// Lazily filled copy of the DisableAddOrUpdateOp setting. Null means it has not been read
        /// yet; after the first read the value is kept for the life of this instance.
        /// </summary>
        private Nullable<bool> _disableAddOrUpdateOp = null;
    
        /// <summary>
        /// Called by every catch block with the caught exception. The method then returns null, 0
        /// or -1 instead of throwing, so callers must treat those values as failure markers.
        /// </summary>
        abstract internal void HandleException(Exception e);
        
        /// <summary>
        /// When set, this repository family is used by this instance instead of the shared
        /// StackExchangeServiceImpl.RepoFamily.
        /// </summary>
        public StackExchangeRepoBase InstanceRepoFamily { get; set; }
        
        /// <summary>
        /// Picks the repository family for one operation: the instance's own family when it is
        /// non-null, otherwise the static family from StackExchangeServiceImpl, read inside a lock
        /// on this object.
        /// </summary>
        internal StackExchangeRepoBase datastore
        {
            get
            {
                StackExchangeRepoBase __repoFamily;
                if (InstanceRepoFamily == null)
                {
                    lock (this)
                    {
                        __repoFamily = StackExchangeServiceImpl.RepoFamily;
                    }
                }
                else
                {
                    return InstanceRepoFamily;
                }

                return __repoFamily;
            }
        }

        
        
        /// <summary>
        /// Turns an arbitrary request key into a fixed 64-character lowercase hex string. The key
        /// is UTF-8 encoded and hashed with SHA-256 into 32 bytes, and each byte is written as two
        /// hex digits, so byte 10 becomes "0a" and byte 255 becomes "ff". Equal keys always give
        /// equal digests, which is what lets separate calls share a cache entry.
        /// </summary>
        static string Md5Key (string s)
        {
        	// key may be too long to be used as cache key.
        	// so call SHA-256 hash to shorten the key.
        	using (SHA256 sha256 = System.Security.Cryptography.SHA256.Create())
	        {
	            byte[] inputBytes = Encoding.UTF8.GetBytes(s);
	            byte[] hash = sha256.ComputeHash(inputBytes);

	            string result = "";
	            foreach (byte b in hash)
	            {
	                // The x2 format pads to two digits. Without the padding, byte 10 would give
	                // "a" and different hashes could collapse to the same string.
	                result += b.ToString("x2");
	            }
	            return result;
	        }
        }
        
        /// <summary>
        /// Returns set-level information: the entity count, under an optional filter, and the
        /// available sort options. The result is cached per context key and filter text.
        /// </summary>
        public CommentSet GetSetInfo(CallContext cntx, string filter)
        {
            // Direct data access skips both the lock and the cache, so every such call reaches the
            // database.
            if (cntx.DirectDataAccess) 
            { 
            return _GetSetInfo (cntx, filter);  
            }
            // Each flag mirrors whether its lock is currently held by this call, so the finally
            // block knows which one, if any, still needs releasing.
            bool readLocked = false;
            bool writeLocked = false;

            // True means an exception caught below has not gone through HandleException yet and
            // should be reported here. It is false only while the underscore method runs, because
            // that method reports its own failures.
            bool hasExceptionReported = true;
            // The filter text goes into the key exactly as given, so two filters that differ only
            // in spacing get separate cache entries.
            string key="GetSetInfo::" + cntx.CacheKey("Comment") + "_" + filter;
            key = Md5Key (key);
            
            try
            {
                // The read lock is held only long enough to probe the cache. readLocked stays true
                // while it is held, so the finally block can release it if the probe throws.
                _lock.EnterReadLock();
                readLocked = true;
                CommentSet ret = cache [key] as CommentSet;
                _lock.ExitReadLock();
                readLocked = false;
                // By this point the read lock has been released. ReaderWriterLockSlim cannot
                // upgrade a plain read lock, so the write lock is taken afresh.
                if (ret == null)
                {
                    _lock.EnterWriteLock();
                    writeLocked = true;
                    // Recheck after taking the write lock, because another thread may have filled
                    // the entry between the read-lock release and this point. Reusing its result
                    // avoids a second database call.
                    ret = cache [key] as CommentSet;
                    if (ret == null)
                    {
                        // we already have "Exceptions" protocol when we get here.
                        hasExceptionReported = false;
                        ret = _GetSetInfo(cntx, filter);
                        hasExceptionReported = true;
                        int seconds = 10;   // 10 seconds default value
                        // A non-empty CommentCacheTime overrides the default, so "30" keeps
                        // entries for 30 seconds. A value that int.Parse rejects throws here after
                        // hasExceptionReported is true again, so it is reported through
                        // HandleException and the method returns null.
                        if (String.IsNullOrEmpty(ConfigurationManager.AppSettings["CommentCacheTime"]) == false)
                        {
                            seconds = int.Parse (ConfigurationManager.AppSettings["CommentCacheTime"]);
                        }
                        
                        // The entry expires at a fixed moment, now plus the chosen seconds,
                        // however often it is read. Add leaves an existing entry under the same
                        // key in place.
                        var citem = new CacheItem(key);
                        citem.Value = ret;
                        CacheItemPolicy policy = new CacheItemPolicy();
                        policy.AbsoluteExpiration = DateTime.Now.AddSeconds(seconds);
                        policy.Priority = CacheItemPriority.Default;
                        cache.Add(citem, policy);
                    }
                    _lock.ExitWriteLock();
                    writeLocked = false;
                }

                // A hit is returned without touching the database, and every caller gets the same
                // cached object until it expires.
                return ret;
            }
            catch (Exception e)
            {
                // Exceptions thrown outside the underscore call are reported and turned into a
                // null result; these include failures in key building, in parsing the cache time
                // and in the cache itself. An exception that escapes the underscore call is
                // rethrown unchanged.
                if (hasExceptionReported)
                {
                    HandleException(e);
                    return null;
                }
                throw;
            }
            finally
            {
                // Releases whichever lock an exception left held. Each flag is cleared right after
                // its explicit exit, so no lock is released twice.
                if (readLocked)
                {
                    _lock.ExitReadLock();
                }
                else if (writeLocked)
                {
                    _lock.ExitWriteLock();
                }
            }
        }
        
        /// <summary>
        /// Builds the CommentSet in three steps: the first sort option, if any, carries the query
        /// used for counting; the optional filter is parsed into that query; and every sort option
        /// is copied into Sorters as a QToken. With no sort options, EntityCount and SetFilter keep
        /// their defaults even when a filter is given.
        /// </summary>
        private CommentSet _GetSetInfo(CallContext cntx, string filter)
        {
            StackExchangeRepoBase __repoFamily = null;
            CommentRepoBase __repo = null;
            try
            {
                __repoFamily = datastore;
                // The context's CurrentDBContext is set before the setup and connection calls,
                // which receive that same context.
                cntx.CurrentDBContext = __repoFamily;
                RepoLoader.SetupRepoDatabase(cntx, __repoFamily);
                __repo = __repoFamily.CreateCommentRepo();
                __repoFamily.OpenRepoConnection(cntx);
                
                CommentSet info = new CommentSet();
                info.Sorters = new List<QToken>();
                List<SortToken> sortOptions = CommentRepoBase.GetSortOptions(false);
                // Only the first sort option is used to carry the filter and to count. A set with
                // no sort options gets no count at all.
                SortToken token = sortOptions.Count > 0 ? sortOptions[0] : null;
                if (token != null)
                {
                    if (filter != null)
                    {
                        // The filter is parsed into a fresh CommentFilter root, and ParseBlock
                        // must hand back that same root. Any other returned node counts as a parse
                        // failure: the method throws "filter expression error", which the catch
                        // below reports and turns into a null result.
                        IExpressionNode root = new CommentFilter();
                        IExpressionNode parsed = token.Provider.ParseBlock(root, filter);
                        if (parsed != root)
                        {
                            throw new Exception("filter expression error");
                        }
                        (token.Provider as CommentRepoBase.QueryProvider).InitQuery(root);
                        info.SetFilter = filter;
                    }
                    // Counted with the same token that now carries the filter. When filter is null
                    // the token's query is left as GetSortOptions produced it.
                    info.EntityCount = __repo.RepoQueryItemCount(cntx, token);
                }
                // Each sort option becomes a QToken holding its name, display label and
                // entity-access flag, in the order GetSortOptions returned them.
                foreach (var opt in sortOptions)
                {
                    QToken qt = new QToken();
                    qt.TkName = opt.Name;
                    qt.DisplayAs = opt.DisplayLabel;
                    qt.IsEntityAccess = opt.IsEntityAccess;
                    info.Sorters.Add(qt);
                }
                return info;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                // The connection is closed even when the body failed, after the catch has already
                // chosen the null result.
                __repoFamily.CloseRepoConnection(cntx);
            }
        }
        
        /// <summary>
        /// Per-caller write batcher. EnqueueUpdates merges incoming comments into a pending list
        /// and makes sure a background task is running. That task waits, writes the whole list
        /// through AddOrUpdateEntities, and keeps looping until the list stays empty and the
        /// manager has left UpdateManagerTable. SyncRoot guards the list, and evt lets
        /// EnqueueUpdates wait until a worker is active.
        /// </summary>
        internal class UpdateManager
        {
            CommentServiceImpl svc;
            private object SyncRoot = new object();
            /// <summary>
            /// Context of the call that created this manager. Every batch is written with it,
            /// including comments queued later by other calls under the same CallerID.
            /// </summary>
            public CallContext CContext { get; set; }
            /// <summary>
            /// Starts unset. EnqueueUpdates resets it and then waits on it; it is set either when a
            /// new worker task begins or at once when a worker is already running.
            /// </summary>
            ManualResetEventSlim evt = new ManualResetEventSlim(false);

            public UpdateManager(CommentServiceImpl svc)
            {
                this.svc = svc;
            }

            /// <summary>
            /// Read by RemoveUpdateManager under _lock to decide whether this manager can be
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

            private List<Comment> _updates;
            /// <summary>
            /// Created on first use. Every access to the list happens while SyncRoot is held.
            /// </summary>
            private List<Comment> updates
            {
                get
                {
                    if (_updates == null)
                        _updates = new List<Comment>();
                    return _updates;
                }
            }

            
            /// <summary>
            /// Merges entities into the pending list and returns once a worker is active. For each
            /// queued comment, the first incoming comment for the same entity is merged with it
            /// through Comment.MergeChanges and takes its place; incoming comments left unmatched
            /// are appended. Example: queued [A1, B1] and incoming [B2, C1] end as [A1, B2, C1],
            /// with B1 and B2 combined by MergeChanges. A null or empty array returns at once and
            /// starts nothing.
            /// </summary>
            public void EnqueueUpdates(Comment[] entities)
            {
                lock (SyncRoot)
                {
                    if (entities == null || entities.Length == 0) return;
                    
                    // Cleared before the worker is touched, so the Wait below blocks until a
                    // signal given for this call rather than one left over from an earlier call.
                    evt.Reset();
                    
                    List<Comment> news = new List<Comment>(entities);
                    for (int i = 0; i < updates.Count; i++)
                    {
                        // Each queued comment consumes at most one incoming match, and the scan
                        // stops there. Two comments for the same entity in one array are therefore
                        // not merged with each other; with nothing queued, both are appended.
                        int ni = news.Count;
                        for (int j = 0; j < ni; j++)
                        {
                            if (updates[i].IsEntityTheSame(news[j]))
                            {
                                // The merge runs before the replacement, so the list keeps the
                                // incoming object after MergeChanges has combined it with the one
                                // already queued.
                                Comment.MergeChanges(updates[i], news[j]);
                                updates[i] = news[j];
                                news.RemoveAt(j);
                                break;
                            }
                        }
                    }

                    foreach (var u in news)
                    {
                        updates.Add(u);
                    }

                    TryActivateUpdateThread();
                    
                    // Blocks while still holding SyncRoot until evt is set. The worker sets evt
                    // before it first takes SyncRoot, which is what lets this wait end. Callers
                    // coming through EnqueueNewOrUpdateEntities also hold the write side of _lock
                    // during this wait.
                    evt.Wait();
                }
            }
            
            /// <summary>
            /// Handles three cases. If no worker has marked itself running, a new task is started.
            /// If the flag is set but the recorded task is not in the Running state, another task
            /// is started. Otherwise the running worker will pick up the new items, and evt is set
            /// at once so the caller does not wait.
            /// </summary>
            void TryActivateUpdateThread()
            {
                if (IsUpdateThreadRunning == false)
                {
                    _updateTask = new Task(this.UpdateThread);
                    _updateTask.Start();
                }
                else if (_updateTask != null && _updateTask.Status != TaskStatus.Running)
                {
                    _updateTask = new Task(this.UpdateThread);
                    _updateTask.Start();
                }
                else
                {
                    evt.Set();
                }
            }

            /// <summary>
            /// Set by the worker itself when it begins and cleared when its loop ends, so it stays
            /// false between Start and the worker's first line.
            /// </summary>
            bool IsUpdateThreadRunning = false;
            Task _updateTask;
            /// <summary>
            /// Worker loop: wait five seconds so a burst of enqueues collects into one batch, write
            /// and clear the whole list, wait five more seconds, and stop only when the list is
            /// empty and RemoveUpdateManager agrees. Example: items queued at 0 s and 3 s are
            /// written together at about 5 s; an item queued at 7 s is seen at the 10 s check and
            /// written at about 15 s.
            /// </summary>
            void UpdateThread()
            {
                IsUpdateThreadRunning = true;
                // Signals the enqueuing caller, which is blocked in evt.Wait inside SyncRoot,
                // before this task tries to take SyncRoot itself.
                evt.Set();
                bool IsUpdatesQueueEmpty;
                do
                {
                    // update queued entities
                    Thread.Sleep(5000);
                    lock (SyncRoot)
                    {
			try
			{
                        	// Every pending comment is sent in one call, with a fresh CommentSet
                        	// and the creating caller's context. Any exception is discarded and
                        	// the list is cleared either way, so items from a failed write are not
                        	// queued again; a null result is ignored as well.
                        	svc.AddOrUpdateEntities(CContext, new CommentSet(), updates.ToArray());
			}
			catch {}
                        updates.Clear();
                    }

                    Thread.Sleep(5000);
                    
                    lock (SyncRoot)
                    {
                        // Checking for an empty list and removing the manager are separate steps.
                        // RemoveUpdateManager checks the list again under _lock, so an item queued
                        // in between keeps the manager in the table and the loop running.
                        IsUpdatesQueueEmpty = updates.Count == 0;
                    }
                    if (IsUpdatesQueueEmpty)
                    {
                        // A true result ends the loop: either the manager was removed, or no entry
                        // exists for this CallerID.
                        IsUpdatesQueueEmpty = svc.RemoveUpdateManager (CContext.CallerID);
                    }
                    
                } while (!IsUpdatesQueueEmpty);
                IsUpdateThreadRunning = false;
            }
        }

        /// <summary>
        /// Removes the manager for ManagerId only when its pending list is empty, all under the
        /// write side of _lock, so no enqueue through EnqueueNewOrUpdateEntities can add to the
        /// list meanwhile. Returns true when the manager was removed or none is registered under
        /// that id, and false when items are still pending.
        /// </summary>
        internal bool RemoveUpdateManager (string ManagerId)
        {
            bool ret = true;
            _lock.EnterWriteLock ();

            UpdateManager man = null;
            if (UpdateManagerTable.TryGetValue (ManagerId, out man))
            {
                ret = man.IsQueueEmpty;
                if (ret)
                {
                    UpdateManagerTable.Remove (ManagerId);
                }
            }

            _lock.ExitWriteLock ();
            return ret;
        }
        
        /// <summary>
        /// Queues comments for a background write instead of writing now. The caller's manager is
        /// looked up or created under the write side of _lock. The call returns after the merge,
        /// once a worker for that caller is active; the write itself happens about five seconds
        /// later and returns nothing to this caller.
        /// </summary>
        public void EnqueueNewOrUpdateEntities(CallContext cntx, CommentSet set, Comment[] entities)
        {
            // The setting is read on every call here, and only the exact text "true" disables the
            // operation; "True" or "1" leave it enabled.
            if (String.IsNullOrEmpty(ConfigurationManager.AppSettings["DisableAddOrUpdateOp"]) == false
             && ConfigurationManager.AppSettings["DisableAddOrUpdateOp"] == "true")
                throw new Exception ( "Add or update is disabled for the service!");
        
            // typical queueing pattern of producer/consumer bursting pattern
            _lock.EnterWriteLock();   // write protection required for this section
            try {
            UpdateManager man = null;
            // The first call for a CallerID creates the manager and fixes its context. Later calls
            // from the same CallerID reuse it for as long as it stays in the table.
            if (UpdateManagerTable.TryGetValue (cntx.CallerID, out man) == false)
            {
                man = new UpdateManager (this);
                man.CContext = cntx;
                UpdateManagerTable.Add (cntx.CallerID, man);
            }
            man.EnqueueUpdates (entities);
            } finally { _lock.ExitWriteLock(); }
        }

        /// <summary>
        /// Applies the same "true" rule as EnqueueNewOrUpdateEntities, but evaluates it once per
        /// instance; later changes to the setting are not read again here.
        /// </summary>
        bool DisableAddOrUpdateOp
        {
            get
            {
                if (_disableAddOrUpdateOp == null)
                {
                    _disableAddOrUpdateOp = ( String.IsNullOrEmpty(ConfigurationManager.AppSettings["DisableAddOrUpdateOp"]) == false
                                  && ConfigurationManager.AppSettings["DisableAddOrUpdateOp"] == "true");
                }
                return _disableAddOrUpdateOp.Value;
            }
        }
        /// <summary>
        /// Writes each comment directly through the repository and sorts the outcomes. Results with
        /// a ConflictItem go to ConflictEntities and the rest to ChangedEntities, both in input
        /// order; three comments where the second conflicts give two changed and one conflict. With
        /// UpdateTransaction set, all writes share one transaction that is committed after the loop
        /// or rolled back on any exception.
        /// </summary>
        public ChangeOpResults<CommentUpdateResult> AddOrUpdateEntities(CallContext cntx, CommentSet set, Comment[] entities)
        {
            if (DisableAddOrUpdateOp)
                throw new Exception ( "Add or update is disabled for the service!");
                
            StackExchangeRepoBase __repoFamily = null;
            CommentRepoBase __repo = null;
            
            try
            {
                __repoFamily = datastore;
                cntx.CurrentDBContext = __repoFamily;
                RepoLoader.SetupRepoDatabase(cntx, __repoFamily);
                __repo = __repoFamily.CreateCommentRepo();
                __repo.RDBContext.OpenRepoConnection(cntx);
                // The transaction is begun only when the context asks for one. The commit and
                // rollback below test the same flag.
                if (cntx.UpdateTransaction)
                {
                    __repo.RDBContext.BeginRepoTransaction(cntx);
                }

                List<CommentUpdateResult> lstChanged = new List<CommentUpdateResult> ();
                List<CommentUpdateResult> lstConflict = new List<CommentUpdateResult> ();
                foreach (var e in entities)
                {
                    CommentUpdateResult result = __repo.RepoAddOrUpdate(cntx, e);
                    if (result.ConflictItem != null)
                    {
                        lstConflict.Add (result);
                    }
                    else
                    {
                        lstChanged.Add (result);
                    }
                }
                
                if (cntx.UpdateTransaction)
                {
                    __repo.RDBContext.CommitRepoAction(cntx);
                }

                // OpMsgs carries whatever messages the context collected during the writes.
                var ret = new ChangeOpResults<CommentUpdateResult> ()
                {
                    OpMsgs = cntx.OpResults,
                    ChangedEntities = lstChanged.ToArray(),
                    ConflictEntities = lstConflict.ToArray()
                };
                return ret; 
            }
            catch (Exception e)
            {
                // With a transaction open, a failure on any entity undoes the whole batch. The
                // exception is then reported and the method returns null instead of partial
                // results.
                if (cntx.UpdateTransaction)
                {
                    __repo.RDBContext.RollbackRepoAction(cntx);
                }
                HandleException(e);

                return null;
            }
            finally
            {
                __repoFamily.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Returns a CommentPageBlock for the query within the set, starting after prevlast. It is
        /// cached per context, set, query and starting item.
        /// </summary>
        public CommentPageBlock NextPageBlock(CallContext cntx, CommentSet set, QueryExpresion qexpr, Comment prevlast)
        {
            if (cntx.DirectDataAccess) 
            { 
            return _NextPageBlock (cntx, set, qexpr, prevlast);  
            }
            bool readLocked = false;
            bool writeLocked = false;

            bool hasExceptionReported = true;
            // A null query contributes an empty segment and a null prevlast contributes the text
            // "null". The first block of a query therefore has its own cache entry, separate from
            // blocks that follow a given item.
            string key="NextPageBlock::" + cntx.CacheKey("Comment") + "_" + set.CacheKey + "_" + (qexpr != null ? qexpr.CacheKey : "") + "_" + (prevlast == null ? "null" : prevlast.CacheKey);
            key = Md5Key (key);
            
            try
            {
                _lock.EnterReadLock();
                readLocked = true;
                CommentPageBlock ret = cache [key] as CommentPageBlock;
                _lock.ExitReadLock();
                readLocked = false;
                if (ret == null)
                {
                    _lock.EnterWriteLock();
                    writeLocked = true;
                    ret = cache [key] as CommentPageBlock;
                    if (ret == null)
                    {
                        // we already have "Exceptions" protocol when we get here.
                        hasExceptionReported = false;
                        ret = _NextPageBlock(cntx, set, qexpr, prevlast);
                        hasExceptionReported = true;
                        int seconds = 10;   // 10 seconds default value
                        if (String.IsNullOrEmpty(ConfigurationManager.AppSettings["CommentCacheTime"]) == false)
                        {
                            seconds = int.Parse (ConfigurationManager.AppSettings["CommentCacheTime"]);
                        }
                        
                        var citem = new CacheItem(key);
                        citem.Value = ret;
                        CacheItemPolicy policy = new CacheItemPolicy();
                        policy.AbsoluteExpiration = DateTime.Now.AddSeconds(seconds);
                        policy.Priority = CacheItemPriority.Default;
                        cache.Add(citem, policy);
                    }
                    _lock.ExitWriteLock();
                    writeLocked = false;
                }

                return ret;
            }
            catch (Exception e)
            {
                if (hasExceptionReported)
                {
                    HandleException(e);
                    return null;
                }
                throw;
            }
            finally
            {
                if (readLocked)
                {
                    _lock.ExitReadLock();
                }
                else if (writeLocked)
                {
                    _lock.ExitWriteLock();
                }
            }
        }
        
        private CommentPageBlock _NextPageBlock(CallContext cntx, CommentSet set, QueryExpresion qexpr, Comment prevlast)
        {
            StackExchangeRepoBase __repoFamily = null;
            CommentRepoBase __repo = null;
            try
            {
                __repoFamily = datastore;
                cntx.CurrentDBContext = __repoFamily;
                RepoLoader.SetupRepoDatabase(cntx, __repoFamily);
                __repo = __repoFamily.CreateCommentRepo();
                __repo.RDBContext.OpenRepoConnection(cntx);
                
                SortToken token = __repo.GetRepoQuery (qexpr, set);
                // GetRepoQuery turns the expression and set into a sort token. The set's PageSize_
                // and PageBlockSize are then passed with prevlast as the starting point.
                return __repo.RepoGetPageBlocks(cntx, set.PageSize_, token, prevlast, set.PageBlockSize);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                __repo.RDBContext.CloseRepoConnection(cntx);
            }
        }
        

        /// <summary>
        /// Returns one page of comments following prevlast. The key has the same parts as in
        /// NextPageBlock under a different prefix, so the two methods never share entries.
        /// </summary>
        public IEnumerable<Comment> GetPageItems(CallContext cntx, CommentSet set, QueryExpresion qexpr, Comment prevlast)
        {
            if (cntx.DirectDataAccess) 
            { 
            return _GetPageItems (cntx, set, qexpr, prevlast);  
            }
            bool readLocked = false;
            bool writeLocked = false;
            bool hasExceptionReported = true;
            
            string key="GetPageItems::" + cntx.CacheKey("Comment") + "_" + set.CacheKey + "_" + (qexpr != null ? qexpr.CacheKey : "") + "_" + (prevlast == null ? "null" : prevlast.CacheKey);
            key = Md5Key (key);
            
            try
            {
                _lock.EnterReadLock();
                readLocked = true;
                IEnumerable<Comment> ret = cache [key] as IEnumerable<Comment>;
                _lock.ExitReadLock();
                readLocked = false;
                if (ret == null)
                {
                    _lock.EnterWriteLock();
                    writeLocked = true;
                    ret = cache [key] as IEnumerable<Comment>;
                    if (ret == null)
                    {
                        // we already have "Exceptions" protocol when we get here.
                        hasExceptionReported = false;
                        ret = _GetPageItems(cntx, set, qexpr, prevlast);
                        hasExceptionReported = true;
                        int seconds = 10;   // 10 seconds default value
                        if (String.IsNullOrEmpty(ConfigurationManager.AppSettings["CommentCacheTime"]) == false)
                        {
                            seconds = int.Parse (ConfigurationManager.AppSettings["CommentCacheTime"]);
                        }
                        var citem = new CacheItem(key);
                        citem.Value = ret;
                        CacheItemPolicy policy = new CacheItemPolicy();
                        policy.AbsoluteExpiration = DateTime.Now.AddSeconds(seconds);
                        policy.Priority = CacheItemPriority.Default;
                        cache.Add(citem, policy);
                    }
                    _lock.ExitWriteLock();
                    writeLocked = false;
                }

                return ret;
            }
            catch (Exception e)
            {
                if (hasExceptionReported)
                {
                    HandleException(e);
                    return null;
                }
                throw;
            }
            finally
            {
                if (readLocked)
                {
                    _lock.ExitReadLock();
                }
                else if (writeLocked)
                {
                    _lock.ExitWriteLock();
                }
            }
        }
        
        private IEnumerable<Comment> _GetPageItems(CallContext cntx, CommentSet set, QueryExpresion qexpr, Comment prevlast)
        {
            StackExchangeRepoBase __repoFamily = null;
            CommentRepoBase __repo = null;
            
            try
            {
                __repoFamily = datastore;
                cntx.CurrentDBContext = __repoFamily;
                RepoLoader.SetupRepoDatabase(cntx, __repoFamily);
                __repo = __repoFamily.CreateCommentRepo();
                __repo.RDBContext.OpenRepoConnection(cntx);
                
                SortToken token = __repo.GetRepoQuery (qexpr, set);
                // Only PageSize_ bounds this page; PageBlockSize is used by _NextPageBlock alone.
                return __repo.RepoGetPageItems(cntx, set.PageSize_, token, prevlast);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                __repo.RDBContext.CloseRepoConnection(cntx);
            }
        }
        
        /// <summary>
        /// Counts the entities that match the query within the set. The count is cached as a boxed
        /// long, and the cast on return unboxes it.
        /// </summary>
        public long QueryEntityCount(CallContext cntx, CommentSet set, QueryExpresion qexpr)
        {
            if (cntx.DirectDataAccess) 
            { 
            return _QueryEntityCount (cntx, set, qexpr);  
            }
            bool readLocked = false;
            bool writeLocked = false;
            
            bool hasExceptionReported = true;
            string key="QueryEntityCount::" + cntx.CacheKey("Comment") + "_" + set.CacheKey + "_" + (qexpr != null ? qexpr.CacheKey : "");
            key = Md5Key (key);
            
            try
            {
                _lock.EnterReadLock();
                readLocked = true;
                // Read without an as cast, because the value is a boxed long; only null means a
                // miss.
                object ret = cache [key];
                _lock.ExitReadLock();
                readLocked = false;
                if (ret == null)
                {
                    _lock.EnterWriteLock();
                    writeLocked = true;
                    ret = cache [key];
                    if (ret == null)
                    {
                        // we already have "Exceptions" protocol when we get here.
                        hasExceptionReported = false;
                        ret = _QueryEntityCount(cntx, set, qexpr);
                        hasExceptionReported = true;
                        int seconds = 10;   // 10 seconds default value
                        if (String.IsNullOrEmpty(ConfigurationManager.AppSettings["CommentCacheTime"]) == false)
                        {
                            seconds = int.Parse (ConfigurationManager.AppSettings["CommentCacheTime"]);
                        }
                        var citem = new CacheItem(key);
                        citem.Value = ret;
                        CacheItemPolicy policy = new CacheItemPolicy();
                        policy.AbsoluteExpiration = DateTime.Now.AddSeconds(seconds);
                        policy.Priority = CacheItemPriority.Default;
                        cache.Add(citem, policy);
                    }
                    _lock.ExitWriteLock();
                    writeLocked = false;
                }

                // Returns 0 when this wrapper reports an error itself. The underscore method
                // returns -1 on its own errors, and that -1 is cached like any other count for the
                // cache lifetime.
                return (long)ret;
            }
            catch (Exception e)
            {
                if (hasExceptionReported)
                {
                    HandleException(e);
                    return 0;
                }
                throw;
            }
            finally
            {
                if (readLocked)
                {
                    _lock.ExitReadLock();
                }
                else if (writeLocked)
                {
                    _lock.ExitWriteLock();
                }
            }
        }
        
        /// <summary>
        /// Builds the sort token from the expression and set and asks the repository how many items
        /// match. A return of -1 marks a failure that has already been reported.
        /// </summary>
        private long _QueryEntityCount(CallContext cntx, CommentSet set, QueryExpresion qexpr)
        {
            StackExchangeRepoBase __repoFamily = null;
            CommentRepoBase __repo = null;
            
            try
            {
                __repoFamily = datastore;
                cntx.CurrentDBContext = __repoFamily;
                RepoLoader.SetupRepoDatabase(cntx, __repoFamily);
                __repo = __repoFamily.CreateCommentRepo();
                __repo.RDBContext.OpenRepoConnection(cntx);
                
                SortToken token = __repo.GetRepoQuery (qexpr, set);
                return __repo.RepoQueryItemCount (cntx, token);
            }
            catch (Exception e)
            {
                HandleException(e);
                return -1;
            }
            finally
            {
                __repo.RDBContext.CloseRepoConnection(cntx);
            }
        }
        

        /// <summary>
        /// Returns every comment matching the query within the set, cached per set and query.
        /// </summary>
        public IEnumerable<Comment> QueryDatabase(CallContext cntx, CommentSet set, QueryExpresion qexpr)
        {
            if (cntx.DirectDataAccess) 
            { 
            return _QueryDatabase (cntx, set, qexpr);  
            }
            bool readLocked = false;
            bool writeLocked = false;
            bool hasExceptionReported = true;
            
            string key="QueryDatabase::" + cntx.CacheKey("Comment") + "_" + set.CacheKey + "_" + (qexpr != null ? qexpr.CacheKey : "");
            key = Md5Key (key);
            
            try
            {
                _lock.EnterReadLock();
                readLocked = true;
                IEnumerable<Comment> ret = cache [key] as IEnumerable<Comment>;
                _lock.ExitReadLock();
                readLocked = false;
                if (ret == null)
                {
                    _lock.EnterWriteLock();
                    writeLocked = true;
                    ret = cache [key] as IEnumerable<Comment>;
                    if (ret == null)
                    {
                        // we already have "Exceptions" protocol when we get here.
                        hasExceptionReported = false;
                        ret = _QueryDatabase(cntx, set, qexpr);
                        hasExceptionReported = true;
                        int seconds = 10;   // 10 seconds default value
                        if (String.IsNullOrEmpty(ConfigurationManager.AppSettings["CommentCacheTime"]) == false)
                        {
                            seconds = int.Parse (ConfigurationManager.AppSettings["CommentCacheTime"]);
                        }
                        var citem = new CacheItem(key);
                        citem.Value = ret;
                        CacheItemPolicy policy = new CacheItemPolicy();
                        policy.AbsoluteExpiration = DateTime.Now.AddSeconds(seconds);
                        policy.Priority = CacheItemPriority.Default;
                        cache.Add(citem, policy);
                    }
                    _lock.ExitWriteLock();
                    writeLocked = false;
                }

                return ret;
            }
            catch (Exception e)
            {
                if (hasExceptionReported)
                {
                    HandleException(e);
                    return null;
                }
                throw;
            }
            finally
            {
                if (readLocked)
                {
                    _lock.ExitReadLock();
                }
                else if (writeLocked)
                {
                    _lock.ExitWriteLock();
                }
            }
        }
        
        private IEnumerable<Comment> _QueryDatabase(CallContext cntx, CommentSet set, QueryExpresion qexpr)
        {
            StackExchangeRepoBase __repoFamily = null;
            CommentRepoBase __repo = null;
            
            try
            {
                __repoFamily = datastore;
                cntx.CurrentDBContext = __repoFamily;
                RepoLoader.SetupRepoDatabase(cntx, __repoFamily);
                __repo = __repoFamily.CreateCommentRepo();
                __repo.RDBContext.OpenRepoConnection(cntx);
                
                SortToken token = __repo.GetRepoQuery (qexpr, set);
                // Passes null in the limit position; _QueryDatabaseLimited passes its maxRecords
                // in the same place.
                return __repo.RepoQueryAll(cntx, token, null);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                __repo.RDBContext.CloseRepoConnection(cntx);
            }
        }
        
        /// <summary>
        /// Same as QueryDatabase, but passes maxRecords to the repository as the row limit.
        /// </summary>
        public IEnumerable<Comment> QueryDatabaseLimited(CallContext cntx, CommentSet set, QueryExpresion qexpr, int maxRecords)
        {
            if (cntx.DirectDataAccess) 
            { 
            return _QueryDatabaseLimited (cntx, set, qexpr, maxRecords);  
            }
            bool readLocked = false;
            bool writeLocked = false;
            bool hasExceptionReported = true;
            
            // The limit is part of the key, as a suffix such as "_max:50", so the same query with
            // different limits is cached separately.
            string key="QueryDatabaseLimited::" + cntx.CacheKey("Comment") + "_" + set.CacheKey + "_" + (qexpr == null ? "" : qexpr.CacheKey) +"_max:"+ maxRecords;
            key = Md5Key (key);
            
            try
            {
                _lock.EnterReadLock();
                readLocked = true;
                IEnumerable<Comment> ret = cache [key] as IEnumerable<Comment>;
                _lock.ExitReadLock();
                readLocked = false;
                if (ret == null)
                {
                    _lock.EnterWriteLock();
                    writeLocked = true;
                    ret = cache [key] as IEnumerable<Comment>;
                    if (ret == null)
                    {
                        // we already have "Exceptions" protocol when we get here.
                        hasExceptionReported = false;
                        ret = _QueryDatabaseLimited(cntx, set, qexpr, maxRecords);
                        hasExceptionReported = true;
                        int seconds = 10;   // 10 seconds default value
                        if (String.IsNullOrEmpty(ConfigurationManager.AppSettings["CommentCacheTime"]) == false)
                        {
                            seconds = int.Parse (ConfigurationManager.AppSettings["CommentCacheTime"]);
                        }
                        var citem = new CacheItem(key);
                        citem.Value = ret;
                        CacheItemPolicy policy = new CacheItemPolicy();
                        policy.AbsoluteExpiration = DateTime.Now.AddSeconds(seconds);
                        policy.Priority = CacheItemPriority.Default;
                        cache.Add(citem, policy);
                    }
                    _lock.ExitWriteLock();
                    writeLocked = false;
                }

                return ret;
            }
            catch (Exception e)
            {
                if (hasExceptionReported)
                {
                    HandleException(e);
                    return null;
                }
                throw;
            }
            finally
            {
                if (readLocked)
                {
                    _lock.ExitReadLock();
                }
                else if (writeLocked)
                {
                    _lock.ExitWriteLock();
                }
            }
        }
        
        private IEnumerable<Comment> _QueryDatabaseLimited(CallContext cntx, CommentSet set, QueryExpresion qexpr, int maxRecords)
        {
            StackExchangeRepoBase __repoFamily = null;
            CommentRepoBase __repo = null;
            
            try
            {
                __repoFamily = datastore;
                cntx.CurrentDBContext = __repoFamily;
                RepoLoader.SetupRepoDatabase(cntx, __repoFamily);
                __repo = __repoFamily.CreateCommentRepo();
                __repo.RDBContext.OpenRepoConnection(cntx);
                
                SortToken token = __repo.GetRepoQuery (qexpr, set);
                return __repo.RepoQueryAll(cntx, token, maxRecords);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                __repo.RDBContext.CloseRepoConnection(cntx);
            }
        }
        

        /// <summary>
        /// Counts the entities within the set that satisfy both the given constraints and the
        /// query. The result is cached as a boxed long, as in QueryEntityCount.
        /// </summary>
        public long ConstraintQueryEntityCount(CallContext cntx, CommentSet set, CommentSetConstraints constraints, QueryExpresion qexpr)
        {
            if (cntx.DirectDataAccess) 
            { 
            return _ConstraintQueryEntityCount (cntx, set, constraints, qexpr);  
            }
            bool readLocked = false;
            bool writeLocked = false;
            
            bool hasExceptionReported = true;
            // The constraints key and the query key are joined with no separator between them, and
            // a null query adds nothing.
            string key="ConstraintQueryEntityCount::" + cntx.CacheKey("Comment") + "_" + set.CacheKey + "_" + constraints.CacheKey + (qexpr != null ? qexpr.CacheKey : "");
            key = Md5Key (key);
            
            try
            {
                _lock.EnterReadLock();
                readLocked = true;
                object ret = cache [key];
                _lock.ExitReadLock();
                readLocked = false;
                if (ret == null)
                {
                    _lock.EnterWriteLock();
                    writeLocked = true;
                    ret = cache [key];
                    if (ret == null)
                    {
                        // we already have "Exceptions" protocol when we get here.
                        hasExceptionReported = false;
                        ret = _ConstraintQueryEntityCount(cntx, set, constraints, qexpr);
                        hasExceptionReported = true;
                        int seconds = 10;   // 10 seconds default value
                        if (String.IsNullOrEmpty(ConfigurationManager.AppSettings["CommentCacheTime"]) == false)
                        {
                            seconds = int.Parse (ConfigurationManager.AppSettings["CommentCacheTime"]);
                        }
                        var citem = new CacheItem(key);
                        citem.Value = ret;
                        CacheItemPolicy policy = new CacheItemPolicy();
                        policy.AbsoluteExpiration = DateTime.Now.AddSeconds(seconds);
                        policy.Priority = CacheItemPriority.Default;
                        cache.Add(citem, policy);
                    }
                    _lock.ExitWriteLock();
                    writeLocked = false;
                }

                return (long)ret;
            }
            catch (Exception e)
            {
                if (hasExceptionReported)
                {
                    HandleException(e);
                    return 0;
                }
                throw;
            }
            finally
            {
                if (readLocked)
                {
                    _lock.ExitReadLock();
                }
                else if (writeLocked)
                {
                    _lock.ExitWriteLock();
                }
            }
        }
        
        private long _ConstraintQueryEntityCount(CallContext cntx, CommentSet set, CommentSetConstraints constraints, QueryExpresion qexpr)
        {
            StackExchangeRepoBase __repoFamily = null;
            CommentRepoBase __repo = null;
            
            try
            {
                __repoFamily = datastore;
                cntx.CurrentDBContext = __repoFamily;
                RepoLoader.SetupRepoDatabase(cntx, __repoFamily);
                __repo = __repoFamily.CreateCommentRepo();
                __repo.RDBContext.OpenRepoConnection(cntx);
                
                SortToken token = __repo.GetRepoQuery (qexpr, set);
                // The constraints are applied together with the sort token built from the query
                // and set.
                return __repo.RepoConstraintQueryCount (cntx, constraints, token);
            }
            catch (Exception e)
            {
                HandleException(e);
                return -1;
            }
            finally
            {
                __repo.RDBContext.CloseRepoConnection(cntx);
            }
        }
        

        /// <summary>
        /// Asks the repository which of the given constraint sets match the query within the set.
        /// The resulting ConstraintsPtr array is cached per combination of constraint sets.
        /// </summary>
        public ConstraintsPtr[] ConstraintsFindMatches(CallContext cntx, CommentSet set, CommentSetConstraints[] cnstSets, QueryExpresion qexpr)
        {
            if (cntx.DirectDataAccess) 
            { 
            return _ConstraintsFindMatches (cntx, set, cnstSets, qexpr);  
            }
            bool readLocked = false;
            bool writeLocked = false;
            bool hasExceptionReported = true;
            
            string key="ConstraintsFindMatches::" + cntx.CacheKey("Comment") + "_" + set.CacheKey + "_" + _constraintSetsKey(cnstSets) +(qexpr != null ? qexpr.CacheKey : "");
            key = Md5Key (key);
            
            try
            {
                _lock.EnterReadLock();
                readLocked = true;
                ConstraintsPtr[] ret = cache [key] as ConstraintsPtr[];
                _lock.ExitReadLock();
                readLocked = false;
                if (ret == null)
                {
                    _lock.EnterWriteLock();
                    writeLocked = true;
                    ret = cache [key] as ConstraintsPtr[];
                    if (ret == null)
                    {
                        // we already have "Exceptions" protocol when we get here.
                        hasExceptionReported = false;
                        ret = _ConstraintsFindMatches(cntx, set, cnstSets, qexpr);
                        hasExceptionReported = true;
                        int seconds = 10;   // 10 seconds default value
                        if (String.IsNullOrEmpty(ConfigurationManager.AppSettings["CommentCacheTime"]) == false)
                        {
                            seconds = int.Parse (ConfigurationManager.AppSettings["CommentCacheTime"]);
                        }
                        var citem = new CacheItem(key);
                        citem.Value = ret;
                        CacheItemPolicy policy = new CacheItemPolicy();
                        policy.AbsoluteExpiration = DateTime.Now.AddSeconds(seconds);
                        policy.Priority = CacheItemPriority.Default;
                        cache.Add(citem, policy);
                    }
                    _lock.ExitWriteLock();
                    writeLocked = false;
                }

                return ret;
            }
            catch (Exception e)
            {
                if (hasExceptionReported)
                {
                    HandleException(e);
                    return null;
                }
                throw;
            }
            finally
            {
                if (readLocked)
                {
                    _lock.ExitReadLock();
                }
                else if (writeLocked)
                {
                    _lock.ExitWriteLock();
                }
            }
        }
        
        /// <summary>
        /// Concatenates each constraint set's CacheKey followed by ", ", in array order: [k1, k2]
        /// gives "k1, k2, " and an empty array gives an empty string. Order matters, so the same
        /// sets in another order produce another key.
        /// </summary>
        string _constraintSetsKey (CommentSetConstraints[] cnstSets)
        {
            string ret = "";
            foreach (var cnst in cnstSets)
            {
                ret += cnst.CacheKey + ", ";
            }
            return ret;
        }
        
        private ConstraintsPtr[] _ConstraintsFindMatches(CallContext cntx, CommentSet set, CommentSetConstraints[] cnstSets, QueryExpresion qexpr)
        {
            StackExchangeRepoBase __repoFamily = null;
            CommentRepoBase __repo = null;
            
            try
            {
                __repoFamily = datastore;
                cntx.CurrentDBContext = __repoFamily;
                RepoLoader.SetupRepoDatabase(cntx, __repoFamily);
                __repo = __repoFamily.CreateCommentRepo();
                __repo.RDBContext.OpenRepoConnection(cntx);
                
                SortToken token = __repo.GetRepoQuery (qexpr, set);
                // All the constraint sets are evaluated against the same token in a single
                // repository call.
                return __repo.RepoConstraintsFindMatches (cntx, cnstSets, token);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                __repo.RDBContext.CloseRepoConnection(cntx);
            }
        }
        

        /// <summary>
        /// Returns every comment in the set that satisfies both the constraints and the query,
        /// cached per constraints and query.
        /// </summary>
        public IEnumerable<Comment> ConstraintQuery(CallContext cntx, CommentSet set, CommentSetConstraints constraints, QueryExpresion qexpr)
        {
            if (cntx.DirectDataAccess) 
            { 
            return _ConstraintQuery (cntx, set, constraints, qexpr);  
            }
            bool readLocked = false;
            bool writeLocked = false;
            bool hasExceptionReported = true;
            
            string key="ConstraintQuery::" + cntx.CacheKey("Comment") + "_" + set.CacheKey + "_" + constraints.CacheKey + (qexpr != null ? qexpr.CacheKey : "");
            key = Md5Key (key);
            
            try
            {
                _lock.EnterReadLock();
                readLocked = true;
                IEnumerable<Comment> ret = cache [key] as IEnumerable<Comment>;
                _lock.ExitReadLock();
                readLocked = false;
                if (ret == null)
                {
                    _lock.EnterWriteLock();
                    writeLocked = true;
                    ret = cache [key] as IEnumerable<Comment>;
                    if (ret == null)
                    {
                        // we already have "Exceptions" protocol when we get here.
                        hasExceptionReported = false;
                        ret = _ConstraintQuery(cntx, set, constraints, qexpr);
                        hasExceptionReported = true;
                        int seconds = 10;   // 10 seconds default value
                        if (String.IsNullOrEmpty(ConfigurationManager.AppSettings["CommentCacheTime"]) == false)
                        {
                            seconds = int.Parse (ConfigurationManager.AppSettings["CommentCacheTime"]);
                        }
                        var citem = new CacheItem(key);
                        citem.Value = ret;
                        CacheItemPolicy policy = new CacheItemPolicy();
                        policy.AbsoluteExpiration = DateTime.Now.AddSeconds(seconds);
                        policy.Priority = CacheItemPriority.Default;
                        cache.Add(citem, policy);
                    }
                    _lock.ExitWriteLock();
                    writeLocked = false;
                }

                return ret;
            }
            catch (Exception e)
            {
                if (hasExceptionReported)
                {
                    HandleException(e);
                    return null;
                }
                throw;
            }
            finally
            {
                if (readLocked)
                {
                    _lock.ExitReadLock();
                }
                else if (writeLocked)
                {
                    _lock.ExitWriteLock();
                }
            }
        }
        
        private IEnumerable<Comment> _ConstraintQuery(CallContext cntx, CommentSet set, CommentSetConstraints constraints, QueryExpresion qexpr)
        {
            StackExchangeRepoBase __repoFamily = null;
            CommentRepoBase __repo = null;
            
            try
            {
                __repoFamily = datastore;
                cntx.CurrentDBContext = __repoFamily;
                RepoLoader.SetupRepoDatabase(cntx, __repoFamily);
                __repo = __repoFamily.CreateCommentRepo();
                __repo.RDBContext.OpenRepoConnection(cntx);
                
                SortToken token = __repo.GetRepoQuery (qexpr, set);
                return __repo.RepoConstraintQueryAll(cntx, constraints, token, null);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                __repo.RDBContext.CloseRepoConnection(cntx);
            }
        }
        
        /// <summary>
        /// Same as ConstraintQuery, but passes maxRecords to the repository as the row limit, and
        /// the limit is part of the cache key.
        /// </summary>
        public IEnumerable<Comment> ConstraintQueryLimited(CallContext cntx, CommentSet set, CommentSetConstraints constraints, QueryExpresion qexpr, int maxRecords)
        {
            if (cntx.DirectDataAccess) 
            { 
            return _ConstraintQueryLimited (cntx, set, constraints, qexpr, maxRecords);  
            }
            bool readLocked = false;
            bool writeLocked = false;
            bool hasExceptionReported = true;
            
            string key="ConstraintQueryLimited::" + cntx.CacheKey("Comment") + "_" + set.CacheKey + "_" + constraints.CacheKey + (qexpr == null ? "" : qexpr.CacheKey) +"_max:"+ maxRecords;
            key = Md5Key (key);
            
            try
            {
                _lock.EnterReadLock();
                readLocked = true;
                IEnumerable<Comment> ret = cache [key] as IEnumerable<Comment>;
                _lock.ExitReadLock();
                readLocked = false;
                if (ret == null)
                {
                    _lock.EnterWriteLock();
                    writeLocked = true;
                    ret = cache [key] as IEnumerable<Comment>;
                    if (ret == null)
                    {
                        // we already have "Exceptions" protocol when we get here.
                        hasExceptionReported = false;
                        ret = _ConstraintQueryLimited(cntx, set, constraints, qexpr, maxRecords);
                        hasExceptionReported = true;
                        int seconds = 10;   // 10 seconds default value
                        if (String.IsNullOrEmpty(ConfigurationManager.AppSettings["CommentCacheTime"]) == false)
                        {
                            seconds = int.Parse (ConfigurationManager.AppSettings["CommentCacheTime"]);
                        }
                        var citem = new CacheItem(key);
                        citem.Value = ret;
                        CacheItemPolicy policy = new CacheItemPolicy();
                        policy.AbsoluteExpiration = DateTime.Now.AddSeconds(seconds);
                        policy.Priority = CacheItemPriority.Default;
                        cache.Add(citem, policy);
                    }
                    _lock.ExitWriteLock();
                    writeLocked = false;
                }

                return ret;
            }
            catch (Exception e)
            {
                if (hasExceptionReported)
                {
                    HandleException(e);
                    return null;
                }
                throw;
            }
            finally
            {
                if (readLocked)
                {
                    _lock.ExitReadLock();
                }
                else if (writeLocked)
                {
                    _lock.ExitWriteLock();
                }
            }
        }
        
        private IEnumerable<Comment> _ConstraintQueryLimited(CallContext cntx, CommentSet set, CommentSetConstraints constraints, QueryExpresion qexpr, int maxRecords)
        {
            StackExchangeRepoBase __repoFamily = null;
            CommentRepoBase __repo = null;
            
            try
            {
                __repoFamily = datastore;
                cntx.CurrentDBContext = __repoFamily;
                RepoLoader.SetupRepoDatabase(cntx, __repoFamily);
                __repo = __repoFamily.CreateCommentRepo();
                __repo.RDBContext.OpenRepoConnection(cntx);
                
                SortToken token = __repo.GetRepoQuery (qexpr, set);
                return __repo.RepoConstraintQueryAll(cntx, constraints, token, maxRecords);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                __repo.RDBContext.CloseRepoConnection(cntx);
            }
        }
        
        /// <summary>
        /// Loads the Post the given comment refers to through LoadUpperPostRef, cached per the
        /// comment's CacheKey.
        /// </summary>
        public Post MaterializePostRef(CallContext cntx, Comment entity)
        {
            if (cntx.DirectDataAccess) 
            { 
            return _MaterializePostRef (cntx, entity);  
            }
            bool readLocked = false;
            bool writeLocked = false;
            bool hasExceptionReported = true;
            
            string key="MaterializePostRef::" + cntx.CacheKey("Comment") + "_" + entity.CacheKey;
            key = Md5Key (key);
            
            try
            {
                _lock.EnterReadLock();
                readLocked = true;
                Post ret = cache [key] as Post;
                _lock.ExitReadLock();
                readLocked = false;
                if (ret == null)
                {
                    _lock.EnterWriteLock();
                    writeLocked = true;
                    ret = cache [key] as Post;
                    if (ret == null)
                    {
                        // we already have "Exceptions" protocol when we get here.
                        hasExceptionReported = false;
                        ret = _MaterializePostRef(cntx, entity);
                        hasExceptionReported = true;
                        int seconds = 10;   // 10 seconds default value
                        if (String.IsNullOrEmpty(ConfigurationManager.AppSettings["CommentCacheTime"]) == false)
                        {
                            seconds = int.Parse (ConfigurationManager.AppSettings["CommentCacheTime"]);
                        }
                        
                        var citem = new CacheItem(key);
                        citem.Value = ret;
                        CacheItemPolicy policy = new CacheItemPolicy();
                        policy.AbsoluteExpiration = DateTime.Now.AddSeconds(seconds);
                        policy.Priority = CacheItemPriority.Default;
                        cache.Add(citem, policy);
                    }
                    _lock.ExitWriteLock();
                    writeLocked = false;
                }

                return ret;
            }
            catch (Exception e)
            {
                if (hasExceptionReported)
                {
                    HandleException(e);
                    return null;
                }
                throw;
            }
            finally
            {
                if (readLocked)
                {
                    _lock.ExitReadLock();
                }
                else if (writeLocked)
                {
                    _lock.ExitWriteLock();
                }
            }
        }
        
        private Post _MaterializePostRef(CallContext cntx, Comment entity)
        {
            StackExchangeRepoBase __repoFamily = null;
            CommentRepoBase __repo = null;
            try
            {
                __repoFamily = datastore;
                cntx.CurrentDBContext = __repoFamily;
                RepoLoader.SetupRepoDatabase(cntx, __repoFamily);
                __repo = __repoFamily.CreateCommentRepo();
                __repo.RDBContext.OpenRepoConnection(cntx);
                return __repo.LoadUpperPostRef(cntx, entity);
            }
            catch (Exception ex)
            {
                HandleException(ex);
                return null;
            }
            finally
            {
                __repo.RDBContext.CloseRepoConnection(cntx);
            }
        }
        
        /// <summary>
        /// Loads the User the given comment refers to through LoadUpperUserRef. Only a non-null
        /// result is cached, so a null result leads to a new repository call each time.
        /// </summary>
        public User MaterializeUserRef(CallContext cntx, Comment entity)
        {
            if (cntx.DirectDataAccess) 
            { 
            return _MaterializeUserRef (cntx, entity);  
            }
            bool readLocked = false;
            bool writeLocked = false;
            bool hasExceptionReported = true;
            
            string key="MaterializeUserRef::" + cntx.CacheKey("Comment") + "_" + entity.CacheKey;
            key = Md5Key (key);
            
            try
            {
                _lock.EnterReadLock();
                readLocked = true;
                User ret = cache [key] as User;
                _lock.ExitReadLock();
                readLocked = false;
                if (ret == null)
                {
                    _lock.EnterWriteLock();
                    writeLocked = true;
                    ret = cache [key] as User;
                    if (ret == null)
                    {
                        // we already have "Exceptions" protocol when we get here.
                        hasExceptionReported = false;
                        ret = _MaterializeUserRef(cntx, entity);
                        hasExceptionReported = true;
                        int seconds = 10;   // 10 seconds default value
                        if (String.IsNullOrEmpty(ConfigurationManager.AppSettings["CommentCacheTime"]) == false)
                        {
                            seconds = int.Parse (ConfigurationManager.AppSettings["CommentCacheTime"]);
                        }
                        
                        if (ret != null)
                        {
                            var citem = new CacheItem(key);
                            citem.Value = ret;
                            CacheItemPolicy policy = new CacheItemPolicy();
                            policy.AbsoluteExpiration = DateTime.Now.AddSeconds(seconds);
                            policy.Priority = CacheItemPriority.Default;
                            cache.Add(citem, policy);
                        }
                    }
                    _lock.ExitWriteLock();
                    writeLocked = false;
                }

                return ret;
            }
            catch (Exception e)
            {
                if (hasExceptionReported)
                {
                    HandleException(e);
                    return null;
                }
                throw;
            }
            finally
            {
                if (readLocked)
                {
                    _lock.ExitReadLock();
                }
                else if (writeLocked)
                {
                    _lock.ExitWriteLock();
                }
            }
        }
        
        /// <summary>
        /// Opens a connection, resolves the comment's user reference, and closes the connection
        /// through the repository's own context.
        /// </summary>
        private User _MaterializeUserRef(CallContext cntx, Comment entity)
        {
            StackExchangeRepoBase __repoFamily = null;
            CommentRepoBase __repo = null;
            try
            {
                __repoFamily = datastore;
                cntx.CurrentDBContext = __repoFamily;
                RepoLoader.SetupRepoDatabase(cntx, __repoFamily);
                __repo = __repoFamily.CreateCommentRepo();
                __repo.RDBContext.OpenRepoConnection(cntx);
                return __repo.LoadUpperUserRef(cntx, entity);
            }
            catch (Exception ex)
            {
                HandleException(ex);
                return null;
            }
            finally
            {
                __repo.RDBContext.CloseRepoConnection(cntx);
            }
        }
        
        /// <summary>
        /// Holds follow-up pages of constraint results produced by QuerySetConstraints, keyed by
        /// the random id handed out as NextPageId. Each entry is removed when it is fetched;
        /// entries that are never fetched stay in this static table.
        /// </summary>
        static Dictionary<string, CommentSetConstraintsColl> __dicConstr = new Dictionary<string, CommentSetConstraintsColl> ();
        
        /// <summary>
        /// Groups the comments of a filtered set by their PostId and UserId pair, counting rows per
        /// pair, and returns the distinct pairs in pages of max. All pages are built during the
        /// first call, which returns the first page with the total count. When more pairs exist,
        /// NextPageId names the next page, which a later call passing that id collects.
        /// </summary>
        public CommentSetConstraintsColl QuerySetConstraints(CallContext cntx, CommentSet set, QueryExpresion qexpr, int max, string nextId)
        {
            CommentSetConstraintsColl coll = null;
            if (string.IsNullOrEmpty(nextId) == false)
            {
                // A page id works once: the page is removed as it is returned, and a second call
                // with the same id returns null.
                if (__dicConstr.TryGetValue (nextId, out coll))
                {
                    __dicConstr.Remove (nextId);
                    return coll;
                }
                return null;
            }
            
            // Only filtered sets are handled; a set with no SetFilter throws.
            if (string.IsNullOrEmpty(set.SetFilter))
            {
                throw new Exception ("Unlimited set is not handled.");
            }
                
            coll = new CommentSetConstraintsColl();
            // AllCounts is set on the first page only; later pages keep the default value.
            coll.AllCounts = QueryEntityCount (cntx, set, qexpr);
            var ret = coll;
            
            // Worked ratio with a set EntityCount of 1000: 40 matches is 4%, so pairs are
            // gathered, while 60 matches is 6%, so only the count is returned. An EntityCount of 0
            // divides to infinity and also returns early. A count of 0, or the -1 failure value,
            // skips grouping and returns just AllCounts.
            if (coll.AllCounts > 0)
            {
                // when set constraints are more that 5% of data set, 
                // constraint may not be effective. 
                // so we just leave as is. NextPageId is null in this case.
                if (((double)coll.AllCounts) / ((double)set.EntityCount) > 0.05)
                    return coll;

                // lstConstr holds every distinct pair seen so far, for duplicate detection and
                // counting. currList holds only the pairs of the page being filled.
                List<CommentSetConstraints> lstConstr = new List<CommentSetConstraints> ();
                List<CommentSetConstraints> currList = new List<CommentSetConstraints> ();
                // have to select all into memory
                IEnumerable<Comment> e = QueryDatabase (cntx, set, qexpr);
                string newId = null;
                foreach (var d in e)
                {
                    // The candidate pair is built from the comment's PostId and nullable UserId;
                    // IsTheSameAs decides whether two pairs match.
                    CommentSetConstraints no = new CommentSetConstraints ()
                    {
                        PostIdWrap = new ForeignKeyData<int> {KeyValue = d.PostId},
                        UserIdWrap = new ForeignKeyData<Nullable<int>> {KeyValue = d.UserId}
                    };
                    // Linear search over all pairs so far. A match raises that pair's ItemCount
                    // instead of adding a new pair, even when the pair sits on an earlier, already
                    // closed page.
                    var exist = lstConstr.Where(cf => cf.IsTheSameAs (no)).SingleOrDefault();
                    if (exist == null)
                    {
                        no.ItemCount = 1;
                        lstConstr.Add (no);
                        currList.Add (no);

                        // Page closing, traced with max 2 and five distinct pairs a to e. After b,
                        // the first page gets [a, b] and NextPageId g1, and a new empty page is
                        // stored under g1. After d, that page gets [c, d] and g2. After the loop,
                        // the last page gets [e] and no NextPageId. With exactly four pairs, the
                        // page stored under g2 ends with an empty AvailableOnes.
                        if (currList.Count >= max)
                        {
                            newId = Guid.NewGuid().ToString();
                            coll.NextPageId = newId;
                            coll.AvailableOnes = currList.ToArray();
                            currList = new List<CommentSetConstraints>();
                            coll = new CommentSetConstraintsColl();
                            __dicConstr [newId] = coll;
                        }
                    }
                    else
                    {
                        exist.ItemCount ++;
                    }
                }
                // Fills whichever page is current when the loop ends. If no page was ever closed,
                // this is the returned first page.
                coll.AvailableOnes = currList.ToArray ();
            }
            
            return ret;
        }
        

        /// <summary>
        /// Loads one comment by its Id. Only found comments are cached, so an Id that returns null
        /// is queried again on the next call.
        /// </summary>
        public Comment LoadEntityByKey (CallContext cntx, System.Int32 _Id)
        {
            if (cntx.DirectDataAccess) 
            { 
            return _LoadEntityByKey (cntx, _Id);  
            }
            bool readLocked = false;
            bool writeLocked = false;
            bool hasExceptionReported = true;
            
            string key="LoadEntityByKey::" + cntx.CacheKey("Comment") + "_" + _Id;
            key = Md5Key (key);
            
            try
            {
                _lock.EnterReadLock();
                readLocked = true;
                Comment ret = cache [key] as Comment;
                _lock.ExitReadLock();
                readLocked = false;
                if (ret == null)
                {
                    _lock.EnterWriteLock();
                    writeLocked = true;
                    ret = cache [key] as Comment;
                    if (ret == null)
                    {
                        // we already have "Exceptions" protocol when we get here.
                        hasExceptionReported = false;
                        ret = _LoadEntityByKey(cntx, _Id);
                        hasExceptionReported = true;
                        int seconds = 10;   // 10 seconds default value
                        if (String.IsNullOrEmpty(ConfigurationManager.AppSettings["CommentCacheTime"]) == false)
                        {
                            seconds = int.Parse (ConfigurationManager.AppSettings["CommentCacheTime"]);
                        }
                        
                        if (ret != null)
                        {
                            var citem = new CacheItem(key);
                            citem.Value = ret;
                            CacheItemPolicy policy = new CacheItemPolicy();
                            policy.AbsoluteExpiration = DateTime.Now.AddSeconds(seconds);
                            policy.Priority = CacheItemPriority.Default;
                            cache.Add(citem, policy);
                        }
                    }
                    _lock.ExitWriteLock();
                    writeLocked = false;
                }

                return ret;
            }
            catch (Exception e)
            {
                if (hasExceptionReported)
                {
                    HandleException(e);
                    return null;
                }
                throw;
            }
            finally
            {
                if (readLocked)
                {
                    _lock.ExitReadLock();
                }
                else if (writeLocked)
                {
                    _lock.ExitWriteLock();
                }
            }
        }
        
        /// <summary>
        /// Opens a connection, looks up the comment by key, and closes the connection through the
        /// family even when the lookup throws.
        /// </summary>
        private Comment _LoadEntityByKey (CallContext cntx, int _Id)
        {
            StackExchangeRepoBase __repoFamily = null;
            CommentRepoBase __repo = null;
            try
            {
                __repoFamily = datastore;
                cntx.CurrentDBContext = __repoFamily;
                RepoLoader.SetupRepoDatabase(cntx, __repoFamily);
                __repo = __repoFamily.CreateCommentRepo();
                __repo.RDBContext.OpenRepoConnection(cntx);
                var ret = __repo.RepoLookupByKey (cntx, _Id);
                return ret;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                __repoFamily.CloseRepoConnection(cntx);
            }
        }

	/// <summary>
	/// Loads a comment with related entity sets, leaving out excludedSets and drilling further into
	/// futherDrillSets. Both arrays are encoded in the cache key, so each combination is cached
	/// separately.
	/// </summary>
	public Comment LoadEntityGraphRecurs (CallContext cntx, System.Int32 _Id,
    EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
	{
        if (cntx.DirectDataAccess) 
        { 
            return _LoadEntityGraphRecurs (cntx, _Id, excludedSets, futherDrillSets);  
        }
        // Example keys: with both arrays null, cachepart is "::ALL::futher::NONE". Excluded [A]
        // with one drill set B that has no RelatedSets gives "::A::futher::B>>ALL", and with
        // RelatedSets [C, D] the tail becomes "::B>>::C::D". A null excludedSets and an empty one
        // produce different keys.
        string cachepart = "";
        if (excludedSets != null)
        {
            foreach (var xs in excludedSets)
            {
            	cachepart += "::" + xs;
            }
        }
        else
        {
            cachepart += "::ALL";
        }
        cachepart += "::futher";
        if (futherDrillSets != null)
        {
            foreach (var xs in futherDrillSets)
            {
            	cachepart += "::" + xs.SetType;
            	if (xs.RelatedSets != null)
            	{
            	    cachepart += ">>";
                    foreach (var rs in xs.RelatedSets)
                    {
                        cachepart += "::" + rs;
                    }
            	}
            	else
            	{
            	    cachepart += ">>ALL";
            	}
            }
        }
        else
        {
            cachepart += "::NONE";
        }
        
            bool readLocked = false;
            bool writeLocked = false;
            bool hasExceptionReported = true;

            string key="LoadEntityGraphRecurs::" + cntx.CacheKey("Comment") + "_" + _Id + cachepart;
            key = Md5Key (key);
        
            try
            {
                _lock.EnterReadLock();
                readLocked = true;
                var ret = cache[key] as Comment;
                _lock.ExitReadLock();
                readLocked = false;
                if (ret == null)
                {
                    _lock.EnterWriteLock();
                    writeLocked = true;
                    ret = cache[key] as Comment;
                    if (ret == null)
                    {
                        // we already have "Exceptions" protocol when we get here.
                        hasExceptionReported = false;
                        ret = _LoadEntityGraphRecurs (cntx, _Id, excludedSets, futherDrillSets);
                        hasExceptionReported = true;
                        int seconds = 10;   // 10 seconds default value
                        if (String.IsNullOrEmpty(ConfigurationManager.AppSettings["CommentCacheTime"]) == false)
                        {
                            seconds = int.Parse (ConfigurationManager.AppSettings["CommentCacheTime"]);
                        }
                        if (ret != null)
                        {
                            var citem = new CacheItem(key);
                            citem.Value = ret;
                            CacheItemPolicy policy = new CacheItemPolicy();
                            policy.AbsoluteExpiration = DateTime.Now.AddSeconds(seconds);
                            policy.Priority = CacheItemPriority.Default;
                            cache.Add(citem, policy);
                        }
                    }
                    _lock.ExitWriteLock();
                    writeLocked = false;
                }

                return ret;
            }
            catch (Exception e)
            {
                if (hasExceptionReported)
                {
                    HandleException(e);
                    return null;
                }
                throw;
            }
            finally
            {
                if (readLocked)
                {
                    _lock.ExitReadLock();
                }
                else if (writeLocked)
                {
                    _lock.ExitWriteLock();
                }
            }
        }
        
        private Comment _LoadEntityGraphRecurs (CallContext cntx, System.Int32 _Id,
    EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)
        {
            StackExchangeRepoBase __repoFamily = null;
            CommentRepoBase __repo = null;
            try
            {
                __repoFamily = datastore;
                cntx.CurrentDBContext = __repoFamily;
                RepoLoader.SetupRepoDatabase(cntx, __repoFamily);
                __repo = __repoFamily.CreateCommentRepo();
                __repo.RDBContext.OpenRepoConnection(cntx);
                // Both arrays are passed to the repository unchanged.
                var ret = __repo.RepoLoadEntityGraphRecurs (cntx, _Id,
    excludedSets, futherDrillSets);
                return ret;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                __repoFamily.CloseRepoConnection(cntx);
            }
        }

        /// <summary>
        /// Looks up the comments matching a PostId, an optional UserId and a CreationDate, and
        /// returns them as a list. Any non-null list is cached, including an empty one.
        /// </summary>
        public List<Comment> LoadEntityByNature (CallContext cntx, System.Int32 _PostId, Nullable<System.Int32> _UserId, System.DateTime _CreationDate)
        {
            if (cntx.DirectDataAccess) 
            { 
            return _LoadEntityByNature (cntx, _PostId, _UserId, _CreationDate);  
            }
            bool readLocked = false;
            bool writeLocked = false;
            bool hasExceptionReported = true;
            
            // The key uses the LoadEntityByKey prefix followed by three segments. A null UserId
            // leaves an empty segment, so PostId 7 gives "_7__" before the date, and the date is
            // formatted with the current culture.
            string key="LoadEntityByKey::" + cntx.CacheKey("Comment") + "_" + _PostId + "_" + _UserId + "_" + _CreationDate;
            key = Md5Key (key);
            
            try
            {
                _lock.EnterReadLock();
                readLocked = true;
                List<Comment> ret = cache [key] as List<Comment>;
                _lock.ExitReadLock();
                readLocked = false;
                if (ret == null)
                {
                    _lock.EnterWriteLock();
                    writeLocked = true;
                    ret = cache [key] as List<Comment>;
                    if (ret == null)
                    {
                        // we already have "Exceptions" protocol when we get here.
                        hasExceptionReported = false;
                        ret = _LoadEntityByNature(cntx, _PostId, _UserId, _CreationDate);
                        hasExceptionReported = true;
                        int seconds = 10;   // 10 seconds default value
                        if (String.IsNullOrEmpty(ConfigurationManager.AppSettings["CommentCacheTime"]) == false)
                        {
                            seconds = int.Parse (ConfigurationManager.AppSettings["CommentCacheTime"]);
                        }
                        
                        if (ret != null)
                        {
                            var citem = new CacheItem(key);
                            citem.Value = ret;
                            CacheItemPolicy policy = new CacheItemPolicy();
                            policy.AbsoluteExpiration = DateTime.Now.AddSeconds(seconds);
                            policy.Priority = CacheItemPriority.Default;
                            cache.Add(citem, policy);
                        }
                    }
                    _lock.ExitWriteLock();
                    writeLocked = false;
                }

                return ret;
            }
            catch (Exception e)
            {
                if (hasExceptionReported)
                {
                    HandleException(e);
                    return null;
                }
                throw;
            }
            finally
            {
                if (readLocked)
                {
                    _lock.ExitReadLock();
                }
                else if (writeLocked)
                {
                    _lock.ExitWriteLock();
                }
            }
        }
        
        private List<Comment> _LoadEntityByNature (CallContext cntx, int _PostId, Nullable<int> _UserId, System.DateTime _CreationDate)
        {
            StackExchangeRepoBase __repoFamily = null;
            CommentRepoBase __repo = null;
            try
            {
                __repoFamily = datastore;
                cntx.CurrentDBContext = __repoFamily;
                RepoLoader.SetupRepoDatabase(cntx, __repoFamily);
                __repo = __repoFamily.CreateCommentRepo();
                __repo.RDBContext.OpenRepoConnection(cntx);
                var ret = __repo.RepoLookupByNature (cntx, _PostId, _UserId, _CreationDate);
                return ret;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                __repoFamily.CloseRepoConnection(cntx);
            }
        }
        

    /// <summary>
    /// Returns the text of one comment by Id, or null when the repository reports it absent. Only
    /// found text is cached.
    /// </summary>
    public string LoadEntityText(CallContext cntx, System.Int32 _Id)
    {
        if (cntx.DirectDataAccess) 
        { 
        return _LoadEntityText (cntx, _Id);  
        }
        bool readLocked = false;
        bool writeLocked = false;

        bool hasExceptionReported = true;
        string key="LoadEntityText::" + cntx.CacheKey("Comment") + "_" + _Id;
        key = Md5Key (key);

        try
        {
            _lock.EnterReadLock();
            readLocked = true;
            string ret = cache [key] as string;
            _lock.ExitReadLock();
            readLocked = false;
            if (ret == null)
            {
                _lock.EnterWriteLock();
                writeLocked = true;
                ret = cache [key] as string;
                if (ret == null)
                {
                    // we already have "Exceptions" protocol when we get here.
                    hasExceptionReported = false;
                    ret = _LoadEntityText(cntx, _Id);
                    hasExceptionReported = true;
                    int seconds = 10;   // 10 seconds default value
                    if (String.IsNullOrEmpty(ConfigurationManager.AppSettings["CommentCacheTime"]) == false)
                    {
                        seconds = int.Parse (ConfigurationManager.AppSettings["CommentCacheTime"]);
                    }

                    if (ret != null)
                    {
                        var citem = new CacheItem(key);
                        citem.Value = ret;
                        CacheItemPolicy policy = new CacheItemPolicy();
                        policy.AbsoluteExpiration = DateTime.Now.AddSeconds(seconds);
                        policy.Priority = CacheItemPriority.Default;
                        cache.Add(citem, policy);
                    }
                }
                _lock.ExitWriteLock();
                writeLocked = false;
            }

            return ret;
        }
        catch (Exception e)
        {
            if (hasExceptionReported)
            {
                HandleException(e);
                return null;
            }
            throw;
        }
        finally
        {
            if (readLocked)
            {
                _lock.ExitReadLock();
            }
            else if (writeLocked)
            {
                _lock.ExitWriteLock();
            }
        }
    }

    private string _LoadEntityText(CallContext cntx, int _Id)
    {
        StackExchangeRepoBase __repoFamily = null;
        CommentRepoBase __repo = null;
        try
        {
            __repoFamily = datastore;
            cntx.CurrentDBContext = __repoFamily;
            RepoLoader.SetupRepoDatabase(cntx, __repoFamily);
            __repo = __repoFamily.CreateCommentRepo();
            __repo.RDBContext.OpenRepoConnection(cntx);
            var ret = __repo.RepoLoadEntityText(cntx, _Id);
            // The repository returns the text together with a found flag. Item1 is returned only
            // when the flag is true, so an absent comment yields null, which LoadEntityText then
            // leaves out of the cache.
            if (ret.Item2)
                return ret.Item1;
            return null;
        }
        catch (Exception e)
        {
            HandleException(e);
            return null;
        }
        finally
        {
            __repoFamily.CloseRepoConnection(cntx);
        }
    }
        
        /// <summary>
        /// Computes the sort options that may follow the given sorters, without using the cache or
        /// a repository connection. LexicContext.CurrentAcceptLang is first set from the caller's
        /// accept languages.
        /// </summary>
        public TokenOptions GetNextSorterOps(CallContext cntx, List<QToken> sorters)
        {
            try
            {
		LexicContext.CurrentAcceptLang = cntx.AcceptLanguages;
                return CommentRepoBase.NextSorters(sorters);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
        }

        /// <summary>
        /// Computes the filter tokens that may follow the partial expression and the text typed so
        /// far, after setting the accept language in the same way. Failures are reported and give
        /// null.
        /// </summary>
        public TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr)
        {
            try
            {
		LexicContext.CurrentAcceptLang = cntx.AcceptLanguages;
                return CommentRepoBase.NextFilters(qexpr, tkstr);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
        }        
    }
}
