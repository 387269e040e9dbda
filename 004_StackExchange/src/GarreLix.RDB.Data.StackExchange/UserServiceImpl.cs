using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using GarreLix.RDB.Data.StackExchange;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Web;
using System.Web.Configuration;
using System.IO;
using System.Data;  
using System.Threading;

using Repo = GarreLix.RDB.Data.StackExchange;

namespace GarreLix.RDB.Data.StackExchange
{
	// This service implementation controls concurrency.
	// We serialize repository instances in the service implementation, and start new contexts.
	// Note that the DB datastore instance is NOT in thread local storage in this implementation,
	// as this implementation allows for a large number of simultaneous contexts, with limited single 
	// calls at a time, so using thread local storage would allow for too many datastore instances.
	public abstract class UserServiceImpl : MarshalByRefObject 
	{
        abstract internal void HandleException(Exception e);

        // this property allows us to override the datastore with another family instance; useful for testing...
        public StackExchange.StackExchangeRepoBase InstanceRepoFamily { get; set; }

        internal StackExchange.StackExchangeRepoBase datastore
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
                return InstanceRepoFamily;
            }
        }

        private static Dictionary<string, UpdateManager> UpdateManagerTable = new Dictionary<string, UpdateManager>(); 
        internal static System.Runtime.Caching.MemoryCache cache = new System.Runtime.Caching.MemoryCache("cccache-User");
        internal static System.Threading.ReaderWriterLockSlim _lock = new System.Threading.ReaderWriterLockSlim();

        private static string Md5Key(string s)
        {
            var sha256Hasher = System.Security.Cryptography.SHA256.Create();
            var bytes = Encoding.UTF8.GetBytes(s);
            var hash = sha256Hasher.ComputeHash(bytes); 
            string key = ""; 
            foreach (var b in hash) key += b.ToString("x2");
            return key;
        }     
        
        
        
        
        // GetSetInfo gets information about an EntitySet instance over User instances.
        // Essentially, it provide "hit count" information, and available sort options,
        // since we are using a standard transfer model between client and service for
        // entity sets, which includes the URI of the type of endpoint.

        public UserSet GetSetInfo(CallContext cntx, string filter)
        {
            if (cntx.DirectDataAccess)
                return _GetSetInfo(cntx, filter);
            bool accquiredReader = false, accquiredWriter = false;
            var safeToCallService = true;
            string key = Md5Key("GetSetInfo::" + cntx.CacheKey("User") + "_" + filter);
            try
            {
                _lock.EnterReadLock(); accquiredReader = true;
                var result = cache[key] as UserSet;
                _lock.ExitReadLock(); accquiredReader = false;
                if (result == null)
                {
                    _lock.EnterWriteLock(); accquiredWriter = true;
                    result = cache[key] as UserSet;
                    if (result == null)
                    {
                        safeToCallService = false; result = _GetSetInfo(cntx, filter); safeToCallService = true;
                        int span = 10;
                        if (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings["UserCacheTime"]))
                            span = int.Parse(WebConfigurationManager.AppSettings["UserCacheTime"]);
                        var policy = new System.Runtime.Caching.CacheItemPolicy() { AbsoluteExpiration = DateTime.Now.AddSeconds(span), Priority = System.Runtime.Caching.CacheItemPriority.Default };
                        var item = new System.Runtime.Caching.CacheItem(key) { Value = result };

                        cache.Add(item, policy);
                    }
                    _lock.ExitWriteLock(); accquiredWriter = false;

                }
                return result;
            }
            catch (Exception e)
            {
                if (safeToCallService)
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
                if (accquiredReader) _lock.ExitReadLock();
                else if (accquiredWriter) _lock.ExitWriteLock();
            }

        }
        private UserSet _GetSetInfo(CallContext cntx, string filter)
        {
            StackExchange.StackExchangeRepoBase repoBase = null;
            UserRepoBase repo = null;

            try
            {
                repoBase = datastore;
                cntx.CurrentDBContext = repoBase;
                RepoLoader.SetupRepoDatabase(cntx, repoBase);
                repo = repoBase.CreateUserRepo();
				
                // open a connection to the database for this request
                repoBase.OpenRepoConnection(cntx, null);

                // create a new entity set over User
                var iSet = new UserSet();
                iSet.Sorters = new List<QToken>();

                var sorts = UserRepoBase.GetSortOptions(false);
                var defaultSorter = (sorts.Count > 0) ? sorts[0] : null;
                if (defaultSorter != null)
                {
                    // set the entity count...
                    if (filter != null)
                    {
                        // validate the filter...
                        IExpressionNode test = new UserFilter();
                        var node = defaultSorter.Provider.ParseBlock(test, filter);
                        if (node != test) throw new Exception("filter expression error");
                        var prov = defaultSorter.Provider as UserRepoBase.QueryProvider;
                        prov.InitQuery(test); // reset filter double lex parse fix...
                        iSet.SetFilter = filter;
                    }
                    iSet.EntityCount = repo.RepoQueryItemCount(cntx,  defaultSorter);
                    
                }

                // set the sorters...
                foreach (var tk in sorts)
                {
                    var iSorter = new QToken();
                    iSorter.TkName = tk.Name;
                    iSorter.DisplayAs = tk.DisplayLabel;
                    iSorter.IsEntityAccess = tk.IsEntityAccess;
                    iSet.Sorters.Add(iSorter);
                }

                return iSet;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                // close the connection to the datastore
                repoBase.CloseRepoConnection(cntx);
            }
        }




        #region UPDATE QUEUES AND BACKGROUND THREADS

        // this will be called from a reaping thread; only remove if the update queue is empty
        internal bool RemoveUpdateManager(string ManagerId)
        {
            bool removed = true;
            _lock.EnterWriteLock();

            UpdateManager mgr = null;
            if (UpdateManagerTable.TryGetValue(ManagerId, out mgr))
            {
                removed = mgr.IsQueueEmpty;
                if (removed)
                    UpdateManagerTable.Remove(ManagerId);
            }

            _lock.ExitWriteLock();
            return removed;
        }

        // EnqueueNewOrUpdateEntities queues new and existing User instances of a caller, 
        // to be persisted in a batch by a background thread...
        public void EnqueueNewOrUpdateEntities(CallContext cntx, UserSet set, User[] entities)
        {
            if (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings["DisableAddOrUpdateOp"])
                && WebConfigurationManager.AppSettings["DisableAddOrUpdateOp"] == "true")
                throw new Exception("Add or update is disabled for the service!");
            _lock.EnterWriteLock();
            try {

            UpdateManager mgr = null;
            if (!UpdateManagerTable.TryGetValue(cntx.CallerID, out mgr))
            {
                mgr = new UpdateManager(this);
                mgr.CContext = cntx;
                UpdateManagerTable.Add(cntx.CallerID, mgr);
            }
            mgr.EnqueueUpdates(entities);

            } finally { _lock.ExitWriteLock(); }
        }

        internal class UpdateManager
        {
            UserServiceImpl svc;
            object SyncRoot = new object();
            System.Threading.ManualResetEventSlim evt = new System.Threading.ManualResetEventSlim(false);
            List<User> _updates = null;
            bool IsUpdateThreadRunning = false;
            System.Threading.Tasks.Task _updateTask = null;

            public UpdateManager(UserServiceImpl svc)
            {
                this.svc = svc;
            }

            public CallContext CContext
            {
                get;
                set;
            }

            public bool IsQueueEmpty
            {
                get
                {
                    bool result = false;
                    lock (SyncRoot)
                    {
                        result = (this.updates.Count == 0);
                    }
                    return result;
                }
            }

            private List<User> updates
            {
                get
                {
                    if (_updates == null)
                        _updates = new List<User>();
                    return _updates;
                }
            }

            public void EnqueueUpdates(User[] entities)
            {
                lock (SyncRoot)
                {
                    if (entities == null || entities.Length == 0) return;
                    evt.Reset();

                    var epool = new List<User>(entities);
                    for (int i = 0; i < updates.Count; i++)
                    {
                        for (int j = epool.Count, k = 0; k < j; k++)
                        {
                            if (updates[i].IsEntityTheSame(epool[k]))
                            {
                                Repo.User.MergeChanges(updates[i], epool[k]); // merge them...
                                updates[i] = epool[k];
                                epool.RemoveAt(k);
                                break;
                            }
                        }
                    }
                    foreach (var u in epool)
                        updates.Add(u);

                    TryActivateUpdateThread();
                    evt.Wait();

                }
            }

            // determines if the update thread should be started... 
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

            private void UpdateThread()
            { 
                IsUpdateThreadRunning = true;
                evt.Set();  // this will release the current calling thread back to the caller...
                bool exitThread = false;
                while (!exitThread)
                {
                    // wait 5 secs before writing out the updates...
                    System.Threading.Thread.Sleep(5000);
                    lock (SyncRoot)
                    {
                        try
                        {
                            svc.AddOrUpdateEntities(this.CContext, new UserSet(), updates.ToArray());
                        }
                        catch 
                        {
                        }
                        finally
                        {
                            updates.Clear();
                        }
                    }
                    // wait 5 secs before deciding to de-activate this thread...
                    System.Threading.Thread.Sleep(5000);
                    lock (SyncRoot)
                    {
                        exitThread = (updates.Count == 0);
                    }
                    if (exitThread)
                    {
                        exitThread = svc.RemoveUpdateManager(this.CContext.CallerID);
                    }
                }
                IsUpdateThreadRunning = false;
            }
        }
        #endregion

        // this property determines if we do not do database update or add operations
        private bool? _disableAddOrUpdateOp = null;
        private bool DisableAddOrUpdateOp
        {
            get
            {
                if (_disableAddOrUpdateOp == null)
                    _disableAddOrUpdateOp = (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings["DisableAddOrUpdateOp"])
                        && (WebConfigurationManager.AppSettings["DisableAddOrUpdateOp"] == "true"));


                return _disableAddOrUpdateOp.Value;
            }
        }
        
        // AddOrUpdateEntities simply persists new and existing information in an EntitySet over User.
        // This set of operations is done under transaction control, so the
        // complete list can get rolled back in case of failure. The ChangeOpResults instance
        // returned provides status on individual entities in the set.
        public ChangeOpResults<UserUpdateResult> AddOrUpdateEntities(CallContext cntx, UserSet set, User[] entities)
        {
            if (this.DisableAddOrUpdateOp)
                throw new Exception("Add or update is disabled for the service!");

            StackExchange.StackExchangeRepoBase repoBase = null;
            UserRepoBase repo = null;
			List<UserUpdateResult> changed, rejected;

            try
            {
                repoBase = datastore;
                cntx.CurrentDBContext = repoBase;
                RepoLoader.SetupRepoDatabase(cntx, repoBase);
                repo = repoBase.CreateUserRepo();
				
                // open a connection to the database for this request
                repo.RDBContext.OpenRepoConnection(cntx, null);

                // check if we are updating things together in a single transaction... 
                if (cntx.UpdateTransaction) repo.RDBContext.BeginRepoTransaction(cntx);
				
				changed = new List<UserUpdateResult>();
				rejected = new List<UserUpdateResult>();
                foreach (var entity in entities)
                {
                    // now add or update each instance, and build an EntityChangeStatus... 
                   var res =  repo.RepoAddOrUpdate(cntx, entity);
				   if (res.ConflictItem != null) rejected.Add(res); else changed.Add(res);
                }

                if (cntx.UpdateTransaction)
                    // commit the transaction in case it was started...
                    repo.RDBContext.CommitRepoAction(cntx);

                return new ChangeOpResults<UserUpdateResult>()
                {
                    OpMsgs = cntx.OpResults,
					ChangedEntities = changed.ToArray(),
					ConflictEntities = rejected.ToArray(),
                };

            }
            catch (Exception e)
            {
                if (cntx.UpdateTransaction)
                    // rollback the transaction in case it was started...
                    repo.RDBContext.RollbackRepoAction(cntx);
                HandleException(e);
                return null;
            }
            finally
            {
                // close the connection to the datastore
                repoBase.CloseRepoConnection(cntx);
            }
        }

        
        

                


            
        // NextPageBlock returns the next available collection of PageItems from the server, based on the set instance
        // passed as a set argument...
        public UserPageBlock NextPageBlock(CallContext cntx, UserSet set, QueryExpresion qexpr, User prevlast)
        {
            if (cntx.DirectDataAccess)
                return _NextPageBlock(cntx, set, qexpr, prevlast);
            bool accquiredReader = false, accquiredWriter = false;
            var safeToCallService = true;
            string key = Md5Key("NextPageBlock::" + cntx.CacheKey("User") + "_" + set.CacheKey + "_" + ((qexpr != null) ? qexpr.CacheKey : "")
                                        + "_" + ((prevlast == null) ? "null" : prevlast.CacheKey));
            try
            {
                _lock.EnterReadLock(); accquiredReader = true;
                var result = cache[key] as UserPageBlock;
                _lock.ExitReadLock(); accquiredReader = false;
                if (result == null)
                {
                    _lock.EnterWriteLock(); accquiredWriter = true;
                    result = cache[key] as UserPageBlock;
                    if (result == null)
                    {
                        safeToCallService = false; result = _NextPageBlock(cntx, set, qexpr, prevlast); safeToCallService = true;
                        int span = 10;
                        if (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings["UserCacheTime"]))
                            span = int.Parse(WebConfigurationManager.AppSettings["UserCacheTime"]);
                        var policy = new System.Runtime.Caching.CacheItemPolicy() { AbsoluteExpiration = DateTime.Now.AddSeconds(span), Priority = System.Runtime.Caching.CacheItemPriority.Default };
                        var item = new System.Runtime.Caching.CacheItem(key) { Value = result };

                        cache.Add(item, policy);
                    }
                    _lock.ExitWriteLock(); accquiredWriter = false;

                }
                return result;
            }
            catch (Exception e)
            {
                if (safeToCallService)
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
                if (accquiredReader) _lock.ExitReadLock();
                else if (accquiredWriter) _lock.ExitWriteLock();
            }

        }
        private UserPageBlock _NextPageBlock(CallContext cntx, UserSet set, QueryExpresion qexpr, User prevlast)
        {
            StackExchange.StackExchangeRepoBase repoBase = null;
            UserRepoBase repo = null;
            

            try
            {
                repoBase = datastore;
                cntx.CurrentDBContext = repoBase;
                RepoLoader.SetupRepoDatabase(cntx, repoBase);
                repo = repoBase.CreateUserRepo();
				
                // open a connection to the database for this request
                repo.RDBContext.OpenRepoConnection(cntx, null);

                
				// first set up the sorter...
				var sortTk = repo.GetRepoQuery(qexpr, set);
				
				// ok get the page block...
                var result = repo.RepoGetPageBlocks(cntx, set.PageSize_, sortTk, prevlast, set.PageBlockSize);
				return result;	
			}
			catch (Exception e)
			{
				HandleException(e);
				return null;
			}
			finally
			{
				// close the connection to the datastore
				repo.RDBContext.CloseRepoConnection(cntx);
			}
        }

        // GetPageItems gets all the rows from a page after some item in an EntitySet over User sorted as specified...
        public IEnumerable<User> GetPageItems(CallContext cntx, UserSet set,  QueryExpresion qexpr, User prevlast)
        {
            if (cntx.DirectDataAccess)
                return _GetPageItems(cntx, set, qexpr, prevlast);
            bool accquiredReader = false, accquiredWriter = false;
            var safeToCallService = true;
            string key = Md5Key("GetPageItems::" + cntx.CacheKey("User") + "_" + set.CacheKey + "_" + ((qexpr != null) ? qexpr.CacheKey : "")
                                        + "_" + ((prevlast == null) ? "null" : prevlast.CacheKey));
            try
            {
                _lock.EnterReadLock(); accquiredReader = true;
                var result = cache[key] as IEnumerable<User>;
                _lock.ExitReadLock(); accquiredReader = false;
                if (result == null)
                {
                    _lock.EnterWriteLock(); accquiredWriter = true;
                    result = cache[key] as IEnumerable<User>;
                    if (result == null)
                    {
                        safeToCallService = false; result = _GetPageItems(cntx, set, qexpr, prevlast); safeToCallService = true;
                        int span = 10;
                        if (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings["UserCacheTime"]))
                            span = int.Parse(WebConfigurationManager.AppSettings["UserCacheTime"]);
                        var policy = new System.Runtime.Caching.CacheItemPolicy() { AbsoluteExpiration = DateTime.Now.AddSeconds(span), Priority = System.Runtime.Caching.CacheItemPriority.Default };
                        var item = new System.Runtime.Caching.CacheItem(key) { Value = result };

                        cache.Add(item, policy);
                    }
                    _lock.ExitWriteLock(); accquiredWriter = false;

                }
                return result;
            }
            catch (Exception e)
            {
                if (safeToCallService)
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
                if (accquiredReader) _lock.ExitReadLock();
                else if (accquiredWriter) _lock.ExitWriteLock();
            }

        }
        private IEnumerable<User> _GetPageItems(CallContext cntx, UserSet set,  QueryExpresion qexpr, User prevlast)
        {
            StackExchange.StackExchangeRepoBase repoBase = null;
            UserRepoBase repo = null;
            
            try
            {
                repoBase = datastore;
                cntx.CurrentDBContext = repoBase;
                RepoLoader.SetupRepoDatabase(cntx, repoBase);
                repo = repoBase.CreateUserRepo();
				
                // open a connection to the database for this request
                repo.RDBContext.OpenRepoConnection(cntx, null);

                
				// first set up the sorter...
				var sortTk = repo.GetRepoQuery(qexpr, set);
				
				// ok get the rows...
                var result = repo.RepoGetPageItems(cntx, set.PageSize_, sortTk, prevlast);
				return result;	
			}
			catch (Exception e)
			{
				HandleException(e);
				return null;
			}
			finally
			{
				// close the connection to the datastore
				repo.RDBContext.CloseRepoConnection(cntx);
			}
        }

        // QueryEntityCount gets the count of the actual records that would be returned from a query over User for an entity set.
        public Int64 QueryEntityCount(CallContext cntx, UserSet set,  QueryExpresion qexpr)
        {
            if (cntx.DirectDataAccess)
                return _QueryEntityCount(cntx, set, qexpr);
            bool accquiredReader = false, accquiredWriter = false;
            var safeToCallService = true;
            string key = Md5Key("QueryEntityCount::" + cntx.CacheKey("User") + "_" + set.CacheKey + "_" + ((qexpr != null) ? qexpr.CacheKey : ""));                                
            try
            {
               _lock.EnterReadLock(); accquiredReader = true;
                var result = cache[key];
               _lock.ExitReadLock(); accquiredReader = false;
                if (result == null)
                {
                   _lock.EnterWriteLock(); accquiredWriter = true;
                   result = cache[key];
                   if (result == null)
                   {
                       safeToCallService = false; result = _QueryEntityCount(cntx, set, qexpr); safeToCallService = true;
                       int span = 10;
                       if (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings["UserCacheTime"]))
                           span = int.Parse(WebConfigurationManager.AppSettings["UserCacheTime"]);
                       var policy = new System.Runtime.Caching.CacheItemPolicy() { AbsoluteExpiration = DateTime.Now.AddSeconds(span), Priority = System.Runtime.Caching.CacheItemPriority.Default };
                       var item = new System.Runtime.Caching.CacheItem(key) { Value = result };

                       cache.Add(item, policy);
                   }
                   _lock.ExitWriteLock(); accquiredWriter = false;

                }
                return (long) result;
            }
            catch (Exception e)
            {
                if (safeToCallService)
                {
                    HandleException(e);
                    return 0;
                }
                else
                {
                    throw;
                }
            }
            finally
            {
                if (accquiredReader) _lock.ExitReadLock();
               else if (accquiredWriter) _lock.ExitWriteLock();
            }

        }
        private Int64 _QueryEntityCount(CallContext cntx, UserSet set,  QueryExpresion qexpr)
        {
           StackExchange.StackExchangeRepoBase repoBase = null;
           UserRepoBase repo = null;

            
            try
            {
                repoBase = datastore;
                cntx.CurrentDBContext = repoBase;
                RepoLoader.SetupRepoDatabase(cntx, repoBase);
                repo = repoBase.CreateUserRepo();
				
                // open a connection to the database for this request
                repo.RDBContext.OpenRepoConnection(cntx, null);
				
				// first set up the sorter...
				var sortTk = repo.GetRepoQuery(qexpr, set);
				
				// just get the count...
				return repo.RepoQueryItemCount(cntx, sortTk);	
			}
			catch (Exception e)
			{
				HandleException(e);
				return -1;
			}
			finally
			{
				// close the connection to the datastore
				repo.RDBContext.CloseRepoConnection(cntx);
			}
		}

        // QueryDatabase gets all the rows that would be returned from a query over User for an entity set, in sorted order.
        public IEnumerable<User> QueryDatabase(CallContext cntx, UserSet set, QueryExpresion qexpr)
        {
            if (cntx.DirectDataAccess)
                return _QueryDatabase(cntx, set, qexpr);
            bool accquiredReader = false, accquiredWriter = false;
            var safeToCallService = true;
            string key = Md5Key("QueryDatabase::" + cntx.CacheKey("User") + "_" + set.CacheKey + "_" + ((qexpr != null) ? qexpr.CacheKey : ""));                                
            try
            {
               _lock.EnterReadLock(); accquiredReader = true;
                var result = cache[key] as IEnumerable<User>;
               _lock.ExitReadLock(); accquiredReader = false;
                if (result == null)
                {
                   _lock.EnterWriteLock(); accquiredWriter = true;
                   result = cache[key] as IEnumerable<User>;
                   if (result == null)
                   {
                       safeToCallService = false; result = _QueryDatabase(cntx, set, qexpr); safeToCallService = true;
                       int span = 10;
                       if (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings["UserCacheTime"]))
                           span = int.Parse(WebConfigurationManager.AppSettings["UserCacheTime"]);
                       var policy = new System.Runtime.Caching.CacheItemPolicy() { AbsoluteExpiration = DateTime.Now.AddSeconds(span), Priority = System.Runtime.Caching.CacheItemPriority.Default };
                       var item = new System.Runtime.Caching.CacheItem(key) { Value = result };

                       cache.Add(item, policy);
                   }
                   _lock.ExitWriteLock(); accquiredWriter = false;

                }
                return result;
            }
            catch (Exception e)
            {
                if (safeToCallService)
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
                if (accquiredReader) _lock.ExitReadLock();
               else if (accquiredWriter) _lock.ExitWriteLock();
            }

        }
        private IEnumerable<User> _QueryDatabase(CallContext cntx, UserSet set, QueryExpresion qexpr)
        {
           StackExchange.StackExchangeRepoBase repoBase = null;
           UserRepoBase repo = null;
            

            try
            {
                repoBase = datastore;
                cntx.CurrentDBContext = repoBase;
                RepoLoader.SetupRepoDatabase(cntx, repoBase);
                repo = repoBase.CreateUserRepo();
				
                // open a connection to the database for this request
                repo.RDBContext.OpenRepoConnection(cntx, null);

				// first set up the sorter...
				var sortTk = repo.GetRepoQuery(qexpr, set);
				
				// ok get the pages...
				var Users = repo.RepoQueryAll(cntx, sortTk, null);
				return Users;	
			}
			catch (Exception e)
			{
				HandleException(e);
				return null;
			}
			finally
			{
				// close the connection to the datastore
				repo.RDBContext.CloseRepoConnection(cntx);
			}
		}

        // QueryDatabaseLimited gets max records from a query, over User for an entity set, in sorted order.
        public IEnumerable<User> QueryDatabaseLimited(CallContext cntx, UserSet set, QueryExpresion qexpr, int maxRecords)
        {
            if (cntx.DirectDataAccess)
                return _QueryDatabaseLimited(cntx, set, qexpr, maxRecords);
            bool accquiredReader = false, accquiredWriter = false;
            var safeToCallService = true;
            string key = Md5Key("QueryDatabaseLimited::" + cntx.CacheKey("User") + "_" + set.CacheKey + "_" + (qexpr == null ? "" : qexpr.CacheKey) 
                + "_max:" + maxRecords);
            try
            {
                _lock.EnterReadLock(); accquiredReader = true;
                var result = cache[key] as IEnumerable<User>;
                _lock.ExitReadLock(); accquiredReader = false;
                if (result == null)
                {
                    _lock.EnterWriteLock(); accquiredWriter = true;
                    result = cache[key] as IEnumerable<User>;
                    if (result == null)
                    {
                        safeToCallService = false; result = _QueryDatabaseLimited(cntx, set, qexpr, maxRecords); safeToCallService = true;
                        int span = 10;
                        if (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings["UserCacheTime"]))
                            span = int.Parse(WebConfigurationManager.AppSettings["UserCacheTime"]);
                        var policy = new System.Runtime.Caching.CacheItemPolicy() { AbsoluteExpiration = DateTime.Now.AddSeconds(span), Priority = System.Runtime.Caching.CacheItemPriority.Default };
                        var item = new System.Runtime.Caching.CacheItem(key) { Value = result };

                        cache.Add(item, policy);
                    }
                    _lock.ExitWriteLock(); accquiredWriter = false;

                }
                return result;
            }
            catch (Exception e)
            {
                if (safeToCallService)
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
                if (accquiredReader) _lock.ExitReadLock();
                else if (accquiredWriter) _lock.ExitWriteLock();
            }

        }
        private IEnumerable<User> _QueryDatabaseLimited(CallContext cntx, UserSet set, QueryExpresion qexpr, int maxRecords)
        {
            StackExchange.StackExchangeRepoBase repoBase = null;
            UserRepoBase repo = null;


            try
            {
                repoBase = datastore;
                cntx.CurrentDBContext = repoBase;
                RepoLoader.SetupRepoDatabase(cntx, repoBase);
                repo = repoBase.CreateUserRepo();

                // open a connection to the database for this request
                repo.RDBContext.OpenRepoConnection(cntx, null);

                // first set up the sorter...
                var sortTk = repo.GetRepoQuery(qexpr, set);

                // ok get the pages...
                var Users = repo.RepoQueryAll(cntx, sortTk, maxRecords);
                return Users;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                // close the connection to the datastore
                repo.RDBContext.CloseRepoConnection(cntx);
            }
        }


		
        
        #region Badges MART IMPLEMENTATION
        
        // MaterializeBadges gets an EntitySet instance for General RDBMS Browsing view. 
		// This function is called by the client infrastructure to get an EntitySet object
		// to represent the relation navigation from the Badges set to the Badges 
		// description for Badge instances that are associate with a given User
		// via the many-to-one bidirectional relationship UserId. It returns an EntitySet, 
		// which can then be used to actually retrieve only the Badges 
		// via the NextSetRow call provided
		// on the User service.
		public BadgeSet MaterializeBadges(CallContext cntx, User entity) 
		{
			StackExchange.StackExchangeRepoBase repoBase = null;
			
			try
			{
				repoBase = datastore;
				cntx.CurrentDBContext = repoBase;
				RepoLoader.SetupRepoDatabase(cntx, repoBase);
				var repo = repoBase.CreateUserRepo();
				
				// build the set navigation information...
				return new GarreLix.RDB.Data.StackExchange.BadgeSet() { NameSpace = "dbo", Name = "Badges " + GarreLix.RDB.Data.StackExchange.Resources.StringResources.Table, EntityName = "Badge", SetFilter = "UserId == " + entity.Id };				
			}
			catch (Exception e)
			{
				HandleException(e);
				return null;
			}
		}
		
		// MaterializeAllBadges gets a list of Badges instances that pertain to
		// this User instance via a query based set navigation. This call is 
		// suitable for smaller sets of target entities that are associated with
		// this instance. In the case of large/unlimited sets, this method is not
        // suitable.
		public IEnumerable<Badge> MaterializeAllBadges(CallContext cntx, User entity) 
        {
            if (cntx.DirectDataAccess)
                return _MaterializeAllBadges(cntx, entity);
            bool accquiredReader = false, accquiredWriter = false;
            var safeToCallService = true;
            string key = Md5Key("MaterializeAllBadges::" + cntx.CacheKey("User") + "_" + entity.CacheKey);                                
            try
            {
               _lock.EnterReadLock(); accquiredReader = true;
                var result = cache[key] as IEnumerable<Badge>;
               _lock.ExitReadLock(); accquiredReader = false;
                if (result == null)
                {
                   _lock.EnterWriteLock(); accquiredWriter = true;
                   result = cache[key] as IEnumerable<Badge>;
                   if (result == null)
                   {
                       safeToCallService = false; result = _MaterializeAllBadges(cntx, entity); safeToCallService = true;
                       int span = 10;
                       if (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings["UserCacheTime"]))
                           span = int.Parse(WebConfigurationManager.AppSettings["UserCacheTime"]);
                       var policy = new System.Runtime.Caching.CacheItemPolicy() { AbsoluteExpiration = DateTime.Now.AddSeconds(span), Priority = System.Runtime.Caching.CacheItemPriority.Default };
                       var item = new System.Runtime.Caching.CacheItem(key) { Value = result };

                       cache.Add(item, policy);
                   }
                   _lock.ExitWriteLock(); accquiredWriter = false;

                }
                return result;
            }
            catch (Exception e)
            {
                if (safeToCallService)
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
                if (accquiredReader) _lock.ExitReadLock();
               else if (accquiredWriter) _lock.ExitWriteLock();
            }

        }
		private IEnumerable<Badge> _MaterializeAllBadges(CallContext cntx, User entity) 
		{
            StackExchange.StackExchangeRepoBase repoBase = null;
            UserRepoBase repo = null;
            
			
			try
			{
                repoBase = datastore;
                cntx.CurrentDBContext = repoBase;
                RepoLoader.SetupRepoDatabase(cntx, repoBase);
                repo = repoBase.CreateUserRepo();
				
                // open a connection to the database for this request
                repo.RDBContext.OpenRepoConnection(cntx, null);

				var children =  repo.RepoQueryAllLowerBadges(cntx, entity, null);
				return children;				
			}
			catch (Exception e)
			{
				HandleException(e);
				return null;
			}
			finally
			{
				// close the connection to the datastore
				repo.RDBContext.CloseRepoConnection(cntx);
				
			}
			
			
		}
		        
        #endregion
        
        #region Comments MART IMPLEMENTATION
        
        // MaterializeComments gets an EntitySet instance for General RDBMS Browsing view. 
		// This function is called by the client infrastructure to get an EntitySet object
		// to represent the relation navigation from the Comments set to the Comments 
		// description for Comment instances that are associate with a given User
		// via the many-to-one bidirectional relationship UserId. It returns an EntitySet, 
		// which can then be used to actually retrieve only the Comments 
		// via the NextSetRow call provided
		// on the User service.
		public CommentSet MaterializeComments(CallContext cntx, User entity) 
		{
			StackExchange.StackExchangeRepoBase repoBase = null;
			
			try
			{
				repoBase = datastore;
				cntx.CurrentDBContext = repoBase;
				RepoLoader.SetupRepoDatabase(cntx, repoBase);
				var repo = repoBase.CreateUserRepo();
				
				// build the set navigation information...
				return new GarreLix.RDB.Data.StackExchange.CommentSet() { NameSpace = "dbo", Name = "Comments " + GarreLix.RDB.Data.StackExchange.Resources.StringResources.Table, EntityName = "Comment", SetFilter = "UserId == " + entity.Id };				
			}
			catch (Exception e)
			{
				HandleException(e);
				return null;
			}
		}
		
		// MaterializeAllComments gets a list of Comments instances that pertain to
		// this User instance via a query based set navigation. This call is 
		// suitable for smaller sets of target entities that are associated with
		// this instance. In the case of large/unlimited sets, this method is not
        // suitable.
		public IEnumerable<Comment> MaterializeAllComments(CallContext cntx, User entity) 
        {
            if (cntx.DirectDataAccess)
                return _MaterializeAllComments(cntx, entity);
            bool accquiredReader = false, accquiredWriter = false;
            var safeToCallService = true;
            string key = Md5Key("MaterializeAllComments::" + cntx.CacheKey("User") + "_" + entity.CacheKey);                                
            try
            {
               _lock.EnterReadLock(); accquiredReader = true;
                var result = cache[key] as IEnumerable<Comment>;
               _lock.ExitReadLock(); accquiredReader = false;
                if (result == null)
                {
                   _lock.EnterWriteLock(); accquiredWriter = true;
                   result = cache[key] as IEnumerable<Comment>;
                   if (result == null)
                   {
                       safeToCallService = false; result = _MaterializeAllComments(cntx, entity); safeToCallService = true;
                       int span = 10;
                       if (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings["UserCacheTime"]))
                           span = int.Parse(WebConfigurationManager.AppSettings["UserCacheTime"]);
                       var policy = new System.Runtime.Caching.CacheItemPolicy() { AbsoluteExpiration = DateTime.Now.AddSeconds(span), Priority = System.Runtime.Caching.CacheItemPriority.Default };
                       var item = new System.Runtime.Caching.CacheItem(key) { Value = result };

                       cache.Add(item, policy);
                   }
                   _lock.ExitWriteLock(); accquiredWriter = false;

                }
                return result;
            }
            catch (Exception e)
            {
                if (safeToCallService)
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
                if (accquiredReader) _lock.ExitReadLock();
               else if (accquiredWriter) _lock.ExitWriteLock();
            }

        }
		private IEnumerable<Comment> _MaterializeAllComments(CallContext cntx, User entity) 
		{
            StackExchange.StackExchangeRepoBase repoBase = null;
            UserRepoBase repo = null;
            
			
			try
			{
                repoBase = datastore;
                cntx.CurrentDBContext = repoBase;
                RepoLoader.SetupRepoDatabase(cntx, repoBase);
                repo = repoBase.CreateUserRepo();
				
                // open a connection to the database for this request
                repo.RDBContext.OpenRepoConnection(cntx, null);

				var children =  repo.RepoQueryAllLowerComments(cntx, entity, null);
				return children;				
			}
			catch (Exception e)
			{
				HandleException(e);
				return null;
			}
			finally
			{
				// close the connection to the datastore
				repo.RDBContext.CloseRepoConnection(cntx);
				
			}
			
			
		}
		        
        #endregion
        
        #region PostHistorys MART IMPLEMENTATION
        
        // MaterializePostHistorys gets an EntitySet instance for General RDBMS Browsing view. 
		// This function is called by the client infrastructure to get an EntitySet object
		// to represent the relation navigation from the PostHistorys set to the PostHistorys 
		// description for PostHistory instances that are associate with a given User
		// via the many-to-one to user id. It returns an EntitySet, 
		// which can then be used to actually retrieve only the PostHistorys 
		// via the NextSetRow call provided
		// on the User service.
		public PostHistorySet MaterializePostHistorys(CallContext cntx, User entity) 
		{
			StackExchange.StackExchangeRepoBase repoBase = null;
			
			try
			{
				repoBase = datastore;
				cntx.CurrentDBContext = repoBase;
				RepoLoader.SetupRepoDatabase(cntx, repoBase);
				var repo = repoBase.CreateUserRepo();
				
				// build the set navigation information...
				return new GarreLix.RDB.Data.StackExchange.PostHistorySet() { NameSpace = "dbo", Name = "PostHistory " + GarreLix.RDB.Data.StackExchange.Resources.StringResources.Table, EntityName = "PostHistory", SetFilter = "UserId == " + entity.Id };				
			}
			catch (Exception e)
			{
				HandleException(e);
				return null;
			}
		}
		
		// MaterializeAllPostHistorys gets a list of PostHistorys instances that pertain to
		// this User instance via a query based set navigation. This call is 
		// suitable for smaller sets of target entities that are associated with
		// this instance. In the case of large/unlimited sets, this method is not
        // suitable.
		public IEnumerable<PostHistory> MaterializeAllPostHistorys(CallContext cntx, User entity) 
        {
            if (cntx.DirectDataAccess)
                return _MaterializeAllPostHistorys(cntx, entity);
            bool accquiredReader = false, accquiredWriter = false;
            var safeToCallService = true;
            string key = Md5Key("MaterializeAllPostHistorys::" + cntx.CacheKey("User") + "_" + entity.CacheKey);                                
            try
            {
               _lock.EnterReadLock(); accquiredReader = true;
                var result = cache[key] as IEnumerable<PostHistory>;
               _lock.ExitReadLock(); accquiredReader = false;
                if (result == null)
                {
                   _lock.EnterWriteLock(); accquiredWriter = true;
                   result = cache[key] as IEnumerable<PostHistory>;
                   if (result == null)
                   {
                       safeToCallService = false; result = _MaterializeAllPostHistorys(cntx, entity); safeToCallService = true;
                       int span = 10;
                       if (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings["UserCacheTime"]))
                           span = int.Parse(WebConfigurationManager.AppSettings["UserCacheTime"]);
                       var policy = new System.Runtime.Caching.CacheItemPolicy() { AbsoluteExpiration = DateTime.Now.AddSeconds(span), Priority = System.Runtime.Caching.CacheItemPriority.Default };
                       var item = new System.Runtime.Caching.CacheItem(key) { Value = result };

                       cache.Add(item, policy);
                   }
                   _lock.ExitWriteLock(); accquiredWriter = false;

                }
                return result;
            }
            catch (Exception e)
            {
                if (safeToCallService)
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
                if (accquiredReader) _lock.ExitReadLock();
               else if (accquiredWriter) _lock.ExitWriteLock();
            }

        }
		private IEnumerable<PostHistory> _MaterializeAllPostHistorys(CallContext cntx, User entity) 
		{
            StackExchange.StackExchangeRepoBase repoBase = null;
            UserRepoBase repo = null;
            
			
			try
			{
                repoBase = datastore;
                cntx.CurrentDBContext = repoBase;
                RepoLoader.SetupRepoDatabase(cntx, repoBase);
                repo = repoBase.CreateUserRepo();
				
                // open a connection to the database for this request
                repo.RDBContext.OpenRepoConnection(cntx, null);

				var children =  repo.RepoQueryAllLowerPostHistorys(cntx, entity, null);
				return children;				
			}
			catch (Exception e)
			{
				HandleException(e);
				return null;
			}
			finally
			{
				// close the connection to the datastore
				repo.RDBContext.CloseRepoConnection(cntx);
				
			}
			
			
		}
		        
        #endregion
        
        #region Post_OwnerUserIds MART IMPLEMENTATION
        
        // MaterializePost_OwnerUserIds gets an EntitySet instance for General RDBMS Browsing view. 
		// This function is called by the client infrastructure to get an EntitySet object
		// to represent the relation navigation from the Post_OwnerUserIds set to the Posts 
		// description for Post instances that are associate with a given User
		// via the many-to-one to owner user id. It returns an EntitySet, 
		// which can then be used to actually retrieve only the Post_OwnerUserIds 
		// via the NextSetRow call provided
		// on the User service.
		public PostSet MaterializePost_OwnerUserIds(CallContext cntx, User entity) 
		{
			StackExchange.StackExchangeRepoBase repoBase = null;
			
			try
			{
				repoBase = datastore;
				cntx.CurrentDBContext = repoBase;
				RepoLoader.SetupRepoDatabase(cntx, repoBase);
				var repo = repoBase.CreateUserRepo();
				
				// build the set navigation information...
				return new GarreLix.RDB.Data.StackExchange.PostSet() { NameSpace = "dbo", Name = "Posts " + GarreLix.RDB.Data.StackExchange.Resources.StringResources.Table, EntityName = "Post", SetFilter = "OwnerUserId == " + entity.Id };				
			}
			catch (Exception e)
			{
				HandleException(e);
				return null;
			}
		}
		
		// MaterializeAllPost_OwnerUserIds gets a list of Post_OwnerUserIds instances that pertain to
		// this User instance via a query based set navigation. This call is 
		// suitable for smaller sets of target entities that are associated with
		// this instance. In the case of large/unlimited sets, this method is not
        // suitable.
		public IEnumerable<Post> MaterializeAllPost_OwnerUserIds(CallContext cntx, User entity) 
        {
            if (cntx.DirectDataAccess)
                return _MaterializeAllPost_OwnerUserIds(cntx, entity);
            bool accquiredReader = false, accquiredWriter = false;
            var safeToCallService = true;
            string key = Md5Key("MaterializeAllPost_OwnerUserIds::" + cntx.CacheKey("User") + "_" + entity.CacheKey);                                
            try
            {
               _lock.EnterReadLock(); accquiredReader = true;
                var result = cache[key] as IEnumerable<Post>;
               _lock.ExitReadLock(); accquiredReader = false;
                if (result == null)
                {
                   _lock.EnterWriteLock(); accquiredWriter = true;
                   result = cache[key] as IEnumerable<Post>;
                   if (result == null)
                   {
                       safeToCallService = false; result = _MaterializeAllPost_OwnerUserIds(cntx, entity); safeToCallService = true;
                       int span = 10;
                       if (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings["UserCacheTime"]))
                           span = int.Parse(WebConfigurationManager.AppSettings["UserCacheTime"]);
                       var policy = new System.Runtime.Caching.CacheItemPolicy() { AbsoluteExpiration = DateTime.Now.AddSeconds(span), Priority = System.Runtime.Caching.CacheItemPriority.Default };
                       var item = new System.Runtime.Caching.CacheItem(key) { Value = result };

                       cache.Add(item, policy);
                   }
                   _lock.ExitWriteLock(); accquiredWriter = false;

                }
                return result;
            }
            catch (Exception e)
            {
                if (safeToCallService)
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
                if (accquiredReader) _lock.ExitReadLock();
               else if (accquiredWriter) _lock.ExitWriteLock();
            }

        }
		private IEnumerable<Post> _MaterializeAllPost_OwnerUserIds(CallContext cntx, User entity) 
		{
            StackExchange.StackExchangeRepoBase repoBase = null;
            UserRepoBase repo = null;
            
			
			try
			{
                repoBase = datastore;
                cntx.CurrentDBContext = repoBase;
                RepoLoader.SetupRepoDatabase(cntx, repoBase);
                repo = repoBase.CreateUserRepo();
				
                // open a connection to the database for this request
                repo.RDBContext.OpenRepoConnection(cntx, null);

				var children =  repo.RepoQueryAllLowerPost_OwnerUserIds(cntx, entity, null);
				return children;				
			}
			catch (Exception e)
			{
				HandleException(e);
				return null;
			}
			finally
			{
				// close the connection to the datastore
				repo.RDBContext.CloseRepoConnection(cntx);
				
			}
			
			
		}
		        
        #endregion
        
        #region Post_LastEditorUserIds MART IMPLEMENTATION
        
        // MaterializePost_LastEditorUserIds gets an EntitySet instance for General RDBMS Browsing view. 
		// This function is called by the client infrastructure to get an EntitySet object
		// to represent the relation navigation from the Post_LastEditorUserIds set to the Posts 
		// description for Post instances that are associate with a given User
		// via the many-to-one to last editor user id. It returns an EntitySet, 
		// which can then be used to actually retrieve only the Post_LastEditorUserIds 
		// via the NextSetRow call provided
		// on the User service.
		public PostSet MaterializePost_LastEditorUserIds(CallContext cntx, User entity) 
		{
			StackExchange.StackExchangeRepoBase repoBase = null;
			
			try
			{
				repoBase = datastore;
				cntx.CurrentDBContext = repoBase;
				RepoLoader.SetupRepoDatabase(cntx, repoBase);
				var repo = repoBase.CreateUserRepo();
				
				// build the set navigation information...
				return new GarreLix.RDB.Data.StackExchange.PostSet() { NameSpace = "dbo", Name = "Posts " + GarreLix.RDB.Data.StackExchange.Resources.StringResources.Table, EntityName = "Post", SetFilter = "LastEditorUserId == " + entity.Id };				
			}
			catch (Exception e)
			{
				HandleException(e);
				return null;
			}
		}
		
		// MaterializeAllPost_LastEditorUserIds gets a list of Post_LastEditorUserIds instances that pertain to
		// this User instance via a query based set navigation. This call is 
		// suitable for smaller sets of target entities that are associated with
		// this instance. In the case of large/unlimited sets, this method is not
        // suitable.
		public IEnumerable<Post> MaterializeAllPost_LastEditorUserIds(CallContext cntx, User entity) 
        {
            if (cntx.DirectDataAccess)
                return _MaterializeAllPost_LastEditorUserIds(cntx, entity);
            bool accquiredReader = false, accquiredWriter = false;
            var safeToCallService = true;
            string key = Md5Key("MaterializeAllPost_LastEditorUserIds::" + cntx.CacheKey("User") + "_" + entity.CacheKey);                                
            try
            {
               _lock.EnterReadLock(); accquiredReader = true;
                var result = cache[key] as IEnumerable<Post>;
               _lock.ExitReadLock(); accquiredReader = false;
                if (result == null)
                {
                   _lock.EnterWriteLock(); accquiredWriter = true;
                   result = cache[key] as IEnumerable<Post>;
                   if (result == null)
                   {
                       safeToCallService = false; result = _MaterializeAllPost_LastEditorUserIds(cntx, entity); safeToCallService = true;
                       int span = 10;
                       if (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings["UserCacheTime"]))
                           span = int.Parse(WebConfigurationManager.AppSettings["UserCacheTime"]);
                       var policy = new System.Runtime.Caching.CacheItemPolicy() { AbsoluteExpiration = DateTime.Now.AddSeconds(span), Priority = System.Runtime.Caching.CacheItemPriority.Default };
                       var item = new System.Runtime.Caching.CacheItem(key) { Value = result };

                       cache.Add(item, policy);
                   }
                   _lock.ExitWriteLock(); accquiredWriter = false;

                }
                return result;
            }
            catch (Exception e)
            {
                if (safeToCallService)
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
                if (accquiredReader) _lock.ExitReadLock();
               else if (accquiredWriter) _lock.ExitWriteLock();
            }

        }
		private IEnumerable<Post> _MaterializeAllPost_LastEditorUserIds(CallContext cntx, User entity) 
		{
            StackExchange.StackExchangeRepoBase repoBase = null;
            UserRepoBase repo = null;
            
			
			try
			{
                repoBase = datastore;
                cntx.CurrentDBContext = repoBase;
                RepoLoader.SetupRepoDatabase(cntx, repoBase);
                repo = repoBase.CreateUserRepo();
				
                // open a connection to the database for this request
                repo.RDBContext.OpenRepoConnection(cntx, null);

				var children =  repo.RepoQueryAllLowerPost_LastEditorUserIds(cntx, entity, null);
				return children;				
			}
			catch (Exception e)
			{
				HandleException(e);
				return null;
			}
			finally
			{
				// close the connection to the datastore
				repo.RDBContext.CloseRepoConnection(cntx);
				
			}
			
			
		}
		        
        #endregion
        
        #region Votes MART IMPLEMENTATION
        
        // MaterializeVotes gets an EntitySet instance for General RDBMS Browsing view. 
		// This function is called by the client infrastructure to get an EntitySet object
		// to represent the relation navigation from the Votes set to the Votes 
		// description for Vote instances that are associate with a given User
		// via the many-to-one to user id. It returns an EntitySet, 
		// which can then be used to actually retrieve only the Votes 
		// via the NextSetRow call provided
		// on the User service.
		public VoteSet MaterializeVotes(CallContext cntx, User entity) 
		{
			StackExchange.StackExchangeRepoBase repoBase = null;
			
			try
			{
				repoBase = datastore;
				cntx.CurrentDBContext = repoBase;
				RepoLoader.SetupRepoDatabase(cntx, repoBase);
				var repo = repoBase.CreateUserRepo();
				
				// build the set navigation information...
				return new GarreLix.RDB.Data.StackExchange.VoteSet() { NameSpace = "dbo", Name = "Votes " + GarreLix.RDB.Data.StackExchange.Resources.StringResources.Table, EntityName = "Vote", SetFilter = "UserId == " + entity.Id };				
			}
			catch (Exception e)
			{
				HandleException(e);
				return null;
			}
		}
		
		// MaterializeAllVotes gets a list of Votes instances that pertain to
		// this User instance via a query based set navigation. This call is 
		// suitable for smaller sets of target entities that are associated with
		// this instance. In the case of large/unlimited sets, this method is not
        // suitable.
		public IEnumerable<Vote> MaterializeAllVotes(CallContext cntx, User entity) 
        {
            if (cntx.DirectDataAccess)
                return _MaterializeAllVotes(cntx, entity);
            bool accquiredReader = false, accquiredWriter = false;
            var safeToCallService = true;
            string key = Md5Key("MaterializeAllVotes::" + cntx.CacheKey("User") + "_" + entity.CacheKey);                                
            try
            {
               _lock.EnterReadLock(); accquiredReader = true;
                var result = cache[key] as IEnumerable<Vote>;
               _lock.ExitReadLock(); accquiredReader = false;
                if (result == null)
                {
                   _lock.EnterWriteLock(); accquiredWriter = true;
                   result = cache[key] as IEnumerable<Vote>;
                   if (result == null)
                   {
                       safeToCallService = false; result = _MaterializeAllVotes(cntx, entity); safeToCallService = true;
                       int span = 10;
                       if (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings["UserCacheTime"]))
                           span = int.Parse(WebConfigurationManager.AppSettings["UserCacheTime"]);
                       var policy = new System.Runtime.Caching.CacheItemPolicy() { AbsoluteExpiration = DateTime.Now.AddSeconds(span), Priority = System.Runtime.Caching.CacheItemPriority.Default };
                       var item = new System.Runtime.Caching.CacheItem(key) { Value = result };

                       cache.Add(item, policy);
                   }
                   _lock.ExitWriteLock(); accquiredWriter = false;

                }
                return result;
            }
            catch (Exception e)
            {
                if (safeToCallService)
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
                if (accquiredReader) _lock.ExitReadLock();
               else if (accquiredWriter) _lock.ExitWriteLock();
            }

        }
		private IEnumerable<Vote> _MaterializeAllVotes(CallContext cntx, User entity) 
		{
            StackExchange.StackExchangeRepoBase repoBase = null;
            UserRepoBase repo = null;
            
			
			try
			{
                repoBase = datastore;
                cntx.CurrentDBContext = repoBase;
                RepoLoader.SetupRepoDatabase(cntx, repoBase);
                repo = repoBase.CreateUserRepo();
				
                // open a connection to the database for this request
                repo.RDBContext.OpenRepoConnection(cntx, null);

				var children =  repo.RepoQueryAllLowerVotes(cntx, entity, null);
				return children;				
			}
			catch (Exception e)
			{
				HandleException(e);
				return null;
			}
			finally
			{
				// close the connection to the datastore
				repo.RDBContext.CloseRepoConnection(cntx);
				
			}
			
			
		}
		        
        #endregion
        

        
        // LoadEntityByKey returns a User instance from the persistent datastore, based on
        // the actual primary key of the instance.
        public User LoadEntityByKey(CallContext cntx, Int32 _Id)
        {
            if (cntx.DirectDataAccess)
                return _LoadEntityByKey(cntx, _Id);
            bool accquiredReader = false, accquiredWriter = false;
            var safeToCallService = true;
            string key = Md5Key("LoadEntityByKey::" + cntx.CacheKey("User") + "_" + _Id);                                
            try
            {
               _lock.EnterReadLock(); accquiredReader = true;
                var result = cache[key] as User;
               _lock.ExitReadLock(); accquiredReader = false;
                if (result == null)
                {
                   _lock.EnterWriteLock(); accquiredWriter = true;
                   result = cache[key] as User;
                   if (result == null)
                   {
                       safeToCallService = false; result = _LoadEntityByKey(cntx, _Id); safeToCallService = true;
                       int span = 10;
                       if (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings["UserCacheTime"]))
                           span = int.Parse(WebConfigurationManager.AppSettings["UserCacheTime"]);
                       if (result != null)
                       { var policy = new System.Runtime.Caching.CacheItemPolicy() { AbsoluteExpiration = DateTime.Now.AddSeconds(span), Priority = System.Runtime.Caching.CacheItemPriority.Default };
                           var item = new System.Runtime.Caching.CacheItem(key) { Value = result };

                           cache.Add(item, policy);
                       }
                   }
                   _lock.ExitWriteLock(); accquiredWriter = false;

                }
                return result;
            }
            catch (Exception e)
            {
                if (safeToCallService)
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
                if (accquiredReader) _lock.ExitReadLock();
               else if (accquiredWriter) _lock.ExitWriteLock();
            }

        }
        private User _LoadEntityByKey(CallContext cntx, Int32 _Id)
        {
			StackExchange.StackExchangeRepoBase repoBase = null;
            UserRepoBase repo = null;

            try
            {
                repoBase = datastore;
                cntx.CurrentDBContext = repoBase;
                RepoLoader.SetupRepoDatabase(cntx, repoBase);
				repo = repoBase.CreateUserRepo();
				
				// open a connection to the database for this request
				repo.RDBContext.OpenRepoConnection(cntx, null);

				// ok, now get the instance...
                var result = repo.RepoLookupByKey(cntx, _Id);

                return result;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
			finally 
			{
				// close the connection to the datastore
				repoBase.CloseRepoConnection(cntx);
				
			}


        }

        


        // LoadEntityGraphRecurs gets an entity graph rooted in the instance for User, by pulling in all source entities,
        // lower entities and previous instances within the users RDBMS view. Essentially, it queries and joins in all information
        // to realize a complete root entity instance, complete with all lists of dependent entity inlines, in a single call.
        // Due to the sheer amount of data returned, this call cannot provide as much data as we'd like for parallel relations...
        // hence, the array of excluded set types, which can be used to make this call succeed on second and third tries...
        public User LoadEntityGraphRecurs(CallContext cntx, Int32 _Id,  EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)        
        {
            if (cntx.DirectDataAccess)
                return _LoadEntityGraphRecurs(cntx, _Id, excludedSets, futherDrillSets);
            string moreHash = "";
            if (excludedSets != null)
                foreach (var exSet in excludedSets)
                    moreHash += "::" + exSet.ToString();
            else moreHash += "::ALL";
            moreHash += "::futher";
            if (futherDrillSets != null)
                foreach (var moreSet in futherDrillSets)
                {
                    moreHash += "::" + moreSet.SetType.ToString();
                    if (moreSet.RelatedSets != null)
                    {
                        moreHash += ">>";
                        foreach (var lsSet in moreSet.RelatedSets)
                            moreHash += "::" + lsSet.ToString();
                    }
                    else moreHash += ">>ALL";
                }
            else moreHash += "::NONE";

            bool accquiredReader = false, accquiredWriter = false;
            var safeToCallService = true;
            string key = Md5Key("LoadEntityGraphRecurs::" + cntx.CacheKey("User") + "_" + _Id + moreHash);                                
            try
            {
               _lock.EnterReadLock(); accquiredReader = true;
                var result = cache[key] as User;
               _lock.ExitReadLock(); accquiredReader = false;
                if (result == null)
                {
                   _lock.EnterWriteLock(); accquiredWriter = true;
                   result = cache[key] as User;
                   if (result == null)
                   {
                       safeToCallService = false; result = _LoadEntityGraphRecurs(cntx, _Id,excludedSets, futherDrillSets); safeToCallService = true;
                       int span = 10;
                       if (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings["UserCacheTime"]))
                           span = int.Parse(WebConfigurationManager.AppSettings["UserCacheTime"]);
                       if (result != null)
                       { var policy = new System.Runtime.Caching.CacheItemPolicy() { AbsoluteExpiration = DateTime.Now.AddSeconds(span), Priority = System.Runtime.Caching.CacheItemPriority.Default };
                           var item = new System.Runtime.Caching.CacheItem(key) { Value = result };

                           cache.Add(item, policy);
                       }
                   }
                   _lock.ExitWriteLock(); accquiredWriter = false;

                }
                return result;
            }
            catch (Exception e)
            {
                if (safeToCallService)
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
                if (accquiredReader) _lock.ExitReadLock();
               else if (accquiredWriter) _lock.ExitWriteLock();
            }

        }
        private User _LoadEntityGraphRecurs(CallContext cntx, Int32 _Id,  EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets)        
        {
            StackExchange.StackExchangeRepoBase repoBase = null;
            UserRepoBase repo = null;

            try
            {
                repoBase = datastore;
                cntx.CurrentDBContext = repoBase;
                RepoLoader.SetupRepoDatabase(cntx, repoBase);
                repo = repoBase.CreateUserRepo();

                // open a connection to the database for this request
                repo.RDBContext.OpenRepoConnection(cntx, null);

                // ok, now get the instance...
                var result = repo.RepoLoadEntityGraphRecurs(cntx, _Id, excludedSets, futherDrillSets);

                return result;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
            finally
            {
                // close the connection to the datastore
                repoBase.CloseRepoConnection(cntx);

            }
        }

        

        // LoadEntityByNature returns a list of User instances from 
        // the persistent datastore, based on search queries specified as arguments...
        public List<User> LoadEntityByNature(CallContext cntx, DateTime _CreationDate,string _DisplayName)
        {
            if (cntx.DirectDataAccess)
                return _LoadEntityByNature(cntx, _CreationDate, _DisplayName);
            bool accquiredReader = false, accquiredWriter = false;
            var safeToCallService = true;
            string key = Md5Key("LoadEntityByKey::" + cntx.CacheKey("User") + "_" + _CreationDate + "_" + _DisplayName);                                
            try
            {
               _lock.EnterReadLock(); accquiredReader = true;
                var result = cache[key] as List<User>;
               _lock.ExitReadLock(); accquiredReader = false;
                if (result == null)
                {
                   _lock.EnterWriteLock(); accquiredWriter = true;
                   result = cache[key] as List<User>;
                   if (result == null)
                   {
                       safeToCallService = false; result = _LoadEntityByNature(cntx, _CreationDate, _DisplayName); safeToCallService = true;
                       int span = 10;
                       if (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings["UserCacheTime"]))
                           span = int.Parse(WebConfigurationManager.AppSettings["UserCacheTime"]);
                       if (result != null)
                       { var policy = new System.Runtime.Caching.CacheItemPolicy() { AbsoluteExpiration = DateTime.Now.AddSeconds(span), Priority = System.Runtime.Caching.CacheItemPriority.Default };
                           var item = new System.Runtime.Caching.CacheItem(key) { Value = result };

                           cache.Add(item, policy);
                       }
                   }
                   _lock.ExitWriteLock(); accquiredWriter = false;

                }
                return result;
            }
            catch (Exception e)
            {
                if (safeToCallService)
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
                if (accquiredReader) _lock.ExitReadLock();
               else if (accquiredWriter) _lock.ExitWriteLock();
            }

        }
        private List<User> _LoadEntityByNature(CallContext cntx, DateTime _CreationDate, string _DisplayName)
        {
			StackExchange.StackExchangeRepoBase repoBase = null;
            UserRepoBase repo = null;

            try
            {
                repoBase = datastore;
                cntx.CurrentDBContext = repoBase;
                RepoLoader.SetupRepoDatabase(cntx, repoBase);
				repo = repoBase.CreateUserRepo();
				
				// open a connection to the database for this request
				repo.RDBContext.OpenRepoConnection(cntx, null);

                var result = repo.RepoLookupByNature(cntx, _CreationDate,_DisplayName);

                return result;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
			finally 
			{
				// close the connection to the datastore
				repoBase.CloseRepoConnection(cntx);
				
			}


        }

        

        

// LoadEntityAboutMe gets the details about the instance for User...
public string LoadEntityAboutMe(CallContext cntx, Int32 _Id)
{
    if (cntx.DirectDataAccess)
        return _LoadEntityAboutMe(cntx, _Id);
    bool accquiredReader = false, accquiredWriter = false;
    var safeToCallService = true;
    string key = Md5Key("LoadEntityAboutMe::" + cntx.CacheKey("User") + "_" + _Id);
    try
    {
        _lock.EnterReadLock(); accquiredReader = true;
        var result = cache[key] as String;
        _lock.ExitReadLock(); accquiredReader = false;
        if (result == null)
        {
            _lock.EnterWriteLock(); accquiredWriter = true;
            result = cache[key] as string;
            if (result == null)
            {
                safeToCallService = false; result = _LoadEntityAboutMe(cntx, _Id); safeToCallService = true;
                int span = 10;
                if (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings["UserCacheTime"]))
                    span = int.Parse(WebConfigurationManager.AppSettings["UserCacheTime"]);
                if (result != null)
                {
                    var policy = new System.Runtime.Caching.CacheItemPolicy() { AbsoluteExpiration = DateTime.Now.AddSeconds(span), Priority = System.Runtime.Caching.CacheItemPriority.Default };
                    var item = new System.Runtime.Caching.CacheItem(key) { Value = result };

                    cache.Add(item, policy);
                }
            }
            _lock.ExitWriteLock(); accquiredWriter = false;

        }
        return result;
    }
    catch (Exception e)
    {
        if (safeToCallService)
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
        if (accquiredReader) _lock.ExitReadLock();
        else if (accquiredWriter) _lock.ExitWriteLock();
    }

}
private string _LoadEntityAboutMe(CallContext cntx, Int32 _Id)
{
	StackExchange.StackExchangeRepoBase repoBase = null;
    UserRepoBase repo = null;

    try
    {
        repoBase = datastore;
        cntx.CurrentDBContext = repoBase;
        RepoLoader.SetupRepoDatabase(cntx, repoBase);
		repo = repoBase.CreateUserRepo();
		
		// open a connection to the database for this request
		repo.RDBContext.OpenRepoConnection(cntx, null);

        var result = repo.RepoLoadEntityAboutMe(cntx, _Id);

        return (result.Item2) ? result.Item1 : null ;
    }
    catch (Exception e)
    {
        HandleException(e);
        return null;
    }
	finally 
	{
		// close the connection to the datastore
		repoBase.CloseRepoConnection(cntx);
		
	}
}

        // GetNextSorterOps gets the next available sorter ops
        public TokenOptions GetNextSorterOps(CallContext cntx, List<QToken> sorters)
        {
            try
            {
                LexicContext.CurrentAcceptLang = cntx.AcceptLanguages; // for the translations
                var result = UserRepoBase.NextSorters(sorters);
                return result;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
        }

        // GetNextFilterOps gets the next available filter ops 
        public TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr)
        {
            try
            {
                LexicContext.CurrentAcceptLang = cntx.AcceptLanguages; // for the translations
                var result = UserRepoBase.NextFilters(qexpr,tkstr);
                return result;
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
        }

    }
}
