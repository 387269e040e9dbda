/*
 * Serves PostType entities from the StackExchange repository. Most read methods first look in a
 * shared MemoryCache guarded by a ReaderWriterLockSlim, and only on a miss do they call their
 * underscore-prefixed twin, which resolves the data store, opens a repo connection, runs one repo
 * call and closes the connection. Cache keys are SHA-256 hex digests of the operation name, the
 * context's cache key and the arguments, and entries expire after PostTypeCacheTime seconds, 10 by
 * default. Writes go straight through AddOrUpdateEntities or are queued per caller in an
 * UpdateManager, whose background task flushes them in batches. Errors go to the subclass's
 * HandleException.
 */
using GarreLix.RDB.Data.StackExchange;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.IO;
using System;
using System.Text;
using System.Collections.Generic;

namespace GarreLix.RDB.Data.StackExchange
{
	/// <summary>
	/// The cache, the lock and the update-manager table are static on this non-generic class, so
	/// PostTypeService, PostTypeService2 and all of their instances share one copy of each.
	/// </summary>
	public abstract class PostTypeServiceImpl : MarshalByRefObject
	{
		/// <summary>
		/// Every catch block here ends in this call. The subclasses shown always throw from it, so
		/// the null, 0 or -1 returned after it would reach a caller only through an implementation
		/// that returns.
		/// </summary>
		internal abstract void HandleException(Exception e);

		/// <summary>
		/// Optional per-instance store. When it is left null, datastore falls back to the static
		/// StackExchangeServiceImpl.RepoFamily.
		/// </summary>
		public StackExchangeRepoBase InstanceRepoFamily { get; set; }
		internal StackExchangeRepoBase datastore
		{
			get {
				lock (this) {
					return InstanceRepoFamily ?? StackExchangeServiceImpl.RepoFamily;
				}
			}
		}

		/// <summary>
		/// Maps a CallerID to that caller's pending-update batch. It is a plain Dictionary and is
		/// read or changed only while _lock's write lock is held.
		/// </summary>
		static Dictionary<string,UpdateManager> UpdateManagerTable = new Dictionary<string,UpdateManager>();
		/// <summary>
		/// Holds the results of the cached read methods for all callers. Every key includes
		/// cntx.CacheKey("PostType"), so contexts with different cache keys get separate entries.
		/// </summary>
		internal static System.Runtime.Caching.MemoryCache cache = new System.Runtime.Caching.MemoryCache("cccache-PostType");
		/// <summary>
		/// Guards cache lookups and UpdateManagerTable together. It is built with default settings
		/// and so rejects recursive entry: code that runs while holding it, such as the underscore
		/// methods or EnqueueUpdates, must not call anything that takes it again on the same
		/// thread.
		/// </summary>
		internal static System.Threading.ReaderWriterLockSlim _lock = new System.Threading.ReaderWriterLockSlim();

		/// <summary>
		/// Hashes the UTF-8 bytes of s with SHA-256 and writes two lowercase hex digits per byte,
		/// so every key is 64 characters long whatever the query text. A byte of 10, for example,
		/// becomes "0a".
		/// </summary>
		static string Md5Key( string s ) {
       		System.Security.Cryptography.SHA256 sha256Hash = System.Security.Cryptography.SHA256.Create();
        	byte[] data = System.Text.Encoding.UTF8.GetBytes( s );
        	byte[] hash = sha256Hash.ComputeHash( data );
        	string res = "";
        	foreach (byte by in hash) {
            	res += by.ToString("x2");
        	}
			return res;
		}

		/// <summary>
		/// With DirectDataAccess set, this skips both the cache and the lock and always reads the
		/// database. Otherwise it follows the pattern shared by the cached methods below: check
		/// under the read lock and release it, then on a miss take the write lock and look again,
		/// because another thread may have filled the key between the two locks.
		/// </summary>
		public PostTypeSet GetSetInfo( CallContext cntx, string filter ) {
			if( cntx.DirectDataAccess ) {
				return _GetSetInfo( cntx, filter );
			}
			
			bool readlock = false;
			bool writelock = false;
			bool handleexcption = true;
			string key = Md5Key( "GetSetInfo::" + cntx.CacheKey( "PostType" ) + "_" + filter );
			try {
				_lock.EnterReadLock();
				readlock = true;
				
				PostTypeSet res = cache[ key ] as PostTypeSet;
				_lock.ExitReadLock();
				readlock = false;
				// The load runs inside the write lock, so while one miss is being filled, every
				// other cached read for any key waits, and only one cached load runs at a time.
				if( res == null ) {
					_lock.EnterWriteLock();
					writelock = true;
					
					res = cache[ key ] as PostTypeSet;
					if( res == null ) {
						// The flag is cleared around the loader because the loader has already
						// passed its own failures to HandleException; the catch below then
						// rethrows them unchanged instead of handling them twice. Errors from the
						// caching steps still go to HandleException, for example a non-numeric
						// PostTypeCacheTime that makes Int32.Parse throw.
						handleexcption = false;
						res = _GetSetInfo( cntx, filter );
						handleexcption = true;
						// Entry lifetime in seconds. It is 10 unless the appSetting
						// PostTypeCacheTime is set; for example "60" keeps results for a minute.
						// The setting is read on every miss, not once.
						int cachetime = 10;
						if( ! String.IsNullOrEmpty( System.Configuration.ConfigurationManager.AppSettings[ "PostTypeCacheTime" ] ) ) {
							cachetime = Int32.Parse( System.Configuration.ConfigurationManager.AppSettings[ "PostTypeCacheTime" ] );
						}
						System.Runtime.Caching.CacheItem item = new System.Runtime.Caching.CacheItem(key);
						item.Value = res;
						System.Runtime.Caching.CacheItemPolicy pol = new System.Runtime.Caching.CacheItemPolicy();
						// Expiry counts from insertion, not from the last access: an entry added
						// at time T with 10 seconds is gone at T+10 however often it is hit.
						pol.AbsoluteExpiration = DateTime.Now.AddSeconds( cachetime );
						pol.Priority = System.Runtime.Caching.CacheItemPriority.Default;
						cache.Add( item, pol );
					}
					_lock.ExitWriteLock();
					writelock = false;
				}
				return res;
			}
			catch( Exception e ) {
				if( handleexcption ) {
					HandleException( e );
					return null;
				}
				else throw;
			}
			finally {
				// The two flags record which lock this thread still holds. Each is cleared right
				// after its explicit exit, so this block releases exactly what an exception left
				// held and never exits a lock twice, which would throw
				// SynchronizationLockException.
				if( readlock ) _lock.ExitReadLock();
				else if( writelock ) _lock.ExitWriteLock();
			}
		}

		/// <summary>
		/// Binds the context to the resolved store, prepares the repo and opens the connection; the
		/// finally block closes it. Only the first sort option applies the filter and counts the
		/// rows. With no sort options, the filter is ignored and EntityCount keeps its default.
		/// </summary>
		PostTypeSet _GetSetInfo( CallContext cntx, string filter ) {
			StackExchangeRepoBase dbe = null;
			PostTypeRepoBase repo = null;
			try {
				dbe = datastore;
				cntx.CurrentDBContext = dbe;
				RepoLoader.SetupRepoDatabase( cntx, dbe );
				repo = dbe.CreatePostTypeRepo( );
				
				dbe.OpenRepoConnection(cntx);
				
				PostTypeSet res = new PostTypeSet{Sorters = new List<QToken>()};
				var sorters = PostTypeRepoBase.GetSortOptions(false);
				SortToken sorter = sorters.Count > 0 ? sorters[0] : null;
				if(sorter != null) {
					if(filter != null) {
						PostTypeFilter fltr = new PostTypeFilter();
						// ParseBlock must hand back the same filter object it was given. Any other
						// result, null included, fails the call with "filter expression error".
						if(sorter.Provider.ParseBlock(fltr, filter) != fltr) throw new Exception("filter expression error");
						(sorter.Provider as PostTypeRepoBase.QueryProvider).InitQuery(fltr);
						// SetFilter is recorded only after the provider was initialised with the
						// parsed filter, so the returned set carries a filter only when that
						// filter was applied to EntityCount.
						res.SetFilter = filter;
					}
					
					res.EntityCount = repo.RepoQueryItemCount( cntx, sorter );
				}
					
				// Every sort option, not just the first, is returned to the client as a QToken
				// with its name, display label and entity-access flag.
				foreach(var toksorter in sorters) {
					QToken qt = new QToken();
					qt.TkName = toksorter.Name;
					qt.DisplayAs = toksorter.DisplayLabel;
					qt.IsEntityAccess = toksorter.IsEntityAccess;
					res.Sorters.Add(qt);
				}
				return res;
			}
			catch( Exception e ) {
				HandleException( e );
				return null;
			}
			finally {
				dbe.CloseRepoConnection(cntx);
			}
		}

        /// <summary>
        /// Queues entities for a delayed, batched write. The disable switch is read on every call
        /// here, unlike the per-instance memo in DisableAddOrUpdateOp, and matches only the exact
        /// string "true", so "True" leaves updates enabled.
        /// </summary>
        public void EnqueueNewOrUpdateEntities( CallContext cntx, PostTypeSet set, PostType[] entities) {
			if( ! String.IsNullOrEmpty( System.Configuration.ConfigurationManager.AppSettings[ "DisableAddOrUpdateOp" ] ) 
				&& System.Configuration.ConfigurationManager.AppSettings[ "DisableAddOrUpdateOp" ] == "true" ) {
				throw new Exception( "Add or update is disabled for the service!" );
			}
			
			_lock.EnterWriteLock();
			try {
			UpdateManager cur_upd_mgr = null; 
			// The first call for a CallerID creates its manager and stores that call's
			// CallContext. That context is then used for every flush of the caller's batch until
			// the manager removes itself.
			if(!UpdateManagerTable.TryGetValue( cntx.CallerID, out cur_upd_mgr )) {
				cur_upd_mgr = new UpdateManager(this);
				cur_upd_mgr.CContext = cntx;
				UpdateManagerTable.Add( cntx.CallerID, cur_upd_mgr );
			}
			// EnqueueUpdates blocks until the background task has started or been signalled. That
			// wait happens while the write lock is still held, so cached reads and other enqueues
			// stall until it ends.
			cur_upd_mgr.EnqueueUpdates( entities );
			} finally { _lock.ExitWriteLock(); }
		}

		/// <summary>
		/// Memo of the DisableAddOrUpdateOp appSetting, read on first use and kept for this
		/// instance's lifetime. An UpdateManager keeps the instance that created it, so its flushes
		/// keep seeing the value read at that time.
		/// </summary>
		bool? _disableAddOrUpdateOp = null;
		bool DisableAddOrUpdateOp {
			get {
				if( ! _disableAddOrUpdateOp.HasValue ) {
					_disableAddOrUpdateOp = ! String.IsNullOrEmpty( System.Configuration.ConfigurationManager.AppSettings[ "DisableAddOrUpdateOp" ] ) 
					&& System.Configuration.ConfigurationManager.AppSettings[ "DisableAddOrUpdateOp" ] == "true";
				}
				return _disableAddOrUpdateOp.Value;
			}
		}

		/// <summary>
		/// Called by a manager's background task when its queue looked empty. Returns true when no
		/// manager is stored under ManagerId, or when the queue is still empty and the manager has
		/// been dropped. False means items arrived in the meantime and the task must keep running.
		/// </summary>
		internal bool RemoveUpdateManager( string ManagerId ) {
			bool remove = true;
			_lock.EnterWriteLock();
			UpdateManager upm = null;
			if( UpdateManagerTable.TryGetValue( ManagerId, out upm ) ) {
				// IsQueueEmpty takes the manager's SyncRoot while _lock is held. This is the same
				// _lock-then-SyncRoot order that EnqueueNewOrUpdateEntities uses, so a caller must
				// not hold SyncRoot here.
				remove = upm.IsQueueEmpty;
				if( remove )
					UpdateManagerTable.Remove( ManagerId );
			}
			_lock.ExitWriteLock();
			return remove;
		}

		/// <summary>
		/// Writes each entity through RepoAddOrUpdate on one connection. When
		/// cntx.UpdateTransaction is set, the writes share one transaction that is committed at the
		/// end or handed to RollbackRepoAction on any failure. Nothing here reads or clears the
		/// cache, so cached reads can show old values for up to PostTypeCacheTime seconds.
		/// </summary>
		public ChangeOpResults<PostTypeUpdateResult> AddOrUpdateEntities( CallContext cntx, PostTypeSet set, PostType[] entities ) {
			if( DisableAddOrUpdateOp ) {
				throw new Exception( "Add or update is disabled for the service!" );
			}
			
			StackExchangeRepoBase dbe = null;
			PostTypeRepoBase repo = null;
			try {
				dbe = datastore;
				cntx.CurrentDBContext = dbe;
				RepoLoader.SetupRepoDatabase( cntx, dbe );
				repo = dbe.CreatePostTypeRepo( );

				repo.RDBContext.OpenRepoConnection(cntx);
				if( cntx.UpdateTransaction ) repo.RDBContext.BeginRepoTransaction( cntx );
				
				List<PostTypeUpdateResult> changed = new List<PostTypeUpdateResult>();
				List<PostTypeUpdateResult> conflicts = new List<PostTypeUpdateResult>();
				
				foreach( var entity in entities ) {
					PostTypeUpdateResult addres = repo.RepoAddOrUpdate( cntx, entity );

					// A result that carries a ConflictItem counts as a conflict, not a change. For
					// example, three entities with a conflict on the second give two
					// ChangedEntities and one ConflictEntities.
					if(addres.ConflictItem != null)
						conflicts.Add(addres);
					else
						changed.Add(addres);
				}
				
				if( cntx.UpdateTransaction ) repo.RDBContext.CommitRepoAction( cntx );
				
				ChangeOpResults<PostTypeUpdateResult> resAll = new ChangeOpResults<PostTypeUpdateResult>{ OpMsgs = cntx.OpResults, ChangedEntities = changed.ToArray(), ConflictEntities = conflicts.ToArray() };
				return resAll;
			}
			catch( Exception e ) {
				if( cntx.UpdateTransaction ) repo.RDBContext.RollbackRepoAction( cntx );
				HandleException( e );
				return null;
			}
			finally {
				dbe.CloseRepoConnection(cntx);
			}
		}


		/// <summary>
		/// The key covers the set, the query and the last item seen, using an empty string for a
		/// null query and "null" for no previous item. Each position in a paging run is therefore
		/// cached separately.
		/// </summary>
		public PostTypePageBlock NextPageBlock( CallContext cntx, PostTypeSet set, QueryExpresion qexpr, PostType prevlast ) {
			if( cntx.DirectDataAccess ) {
				return _NextPageBlock( cntx, set, qexpr, prevlast );
			}
			
			bool readlock = false;
			bool writelock = false;
			bool handleexcption = true;
			string key = Md5Key( "NextPageBlock::" + cntx.CacheKey("PostType") + "_" + set.CacheKey + "_" + (qexpr != null ? qexpr.CacheKey : "") + "_" + (prevlast == null ? "null" : prevlast.CacheKey ) );
			try {
				_lock.EnterReadLock();
				readlock = true;

				PostTypePageBlock res = cache[ key ] as PostTypePageBlock;
				_lock.ExitReadLock();
				readlock = false;
				if( res == null ) {
					_lock.EnterWriteLock();
					writelock = true;
					
					res = cache[ key ] as PostTypePageBlock;
					if( res == null ) {
						handleexcption = false;
						res = _NextPageBlock( cntx, set, qexpr, prevlast );
						handleexcption = true;
						int cachetime = 10;
						if( ! String.IsNullOrEmpty( System.Configuration.ConfigurationManager.AppSettings[ "PostTypeCacheTime" ] ) ) {
							cachetime = Int32.Parse( System.Configuration.ConfigurationManager.AppSettings[ "PostTypeCacheTime" ] );
						}
						System.Runtime.Caching.CacheItem item = new System.Runtime.Caching.CacheItem(key);
						item.Value = res;
						System.Runtime.Caching.CacheItemPolicy pol = new System.Runtime.Caching.CacheItemPolicy();
						pol.AbsoluteExpiration = DateTime.Now.AddSeconds( cachetime );
						pol.Priority = System.Runtime.Caching.CacheItemPriority.Default;
						cache.Add( item, pol );
					}
					_lock.ExitWriteLock();
					writelock = false;
				}
				return res;
			}
			catch( Exception e ) {
				if( handleexcption ) {
					HandleException( e );
					return null;
				}
				else throw;
			}
			finally {
				if( readlock ) _lock.ExitReadLock();
				else if( writelock ) _lock.ExitWriteLock();
			}
		}

		PostTypePageBlock _NextPageBlock( CallContext cntx, PostTypeSet set, QueryExpresion qexpr, PostType prevlast ) {
			StackExchangeRepoBase dbe = null;
			PostTypeRepoBase repo = null;
			try {
				dbe = datastore;
				cntx.CurrentDBContext = dbe;
				RepoLoader.SetupRepoDatabase( cntx, dbe );
				repo = dbe.CreatePostTypeRepo( );
				
				repo.RDBContext.OpenRepoConnection(cntx);

				var query = repo.GetRepoQuery( qexpr, set );
				// Builds the repo query from qexpr and set, then asks for page blocks after
				// prevlast using the set's PageSize_ and PageBlockSize.
				return repo.RepoGetPageBlocks(cntx, set.PageSize_, query, prevlast, set.PageBlockSize);
			}
			catch(Exception e) {
				HandleException( e );
				return null;
			}
			finally {
				repo.RDBContext.CloseRepoConnection(cntx);
			}
		}
		
		public IEnumerable<PostType> GetPageItems( CallContext cntx, PostTypeSet set, QueryExpresion qexpr, PostType prevlast ) {
			if( cntx.DirectDataAccess ) {
				return _GetPageItems( cntx, set, qexpr, prevlast );
			}
			
			bool readlock = false;
			bool writelock = false;
			bool handleexcption = true;
			// Same pattern as NextPageBlock. The separate "GetPageItems::" prefix keeps a page's
			// items and the block containing that page from sharing a key.
			string key = Md5Key( "GetPageItems::" + cntx.CacheKey("PostType") + "_" + set.CacheKey + "_" + (qexpr != null ? qexpr.CacheKey : "") + "_" + (prevlast == null ? "null" : prevlast.CacheKey ) );
			try {
				_lock.EnterReadLock();
				readlock = true;

				IEnumerable<PostType> res = cache[ key ] as IEnumerable<PostType>;
				_lock.ExitReadLock();
				readlock = false;
				if( res == null ) {
					_lock.EnterWriteLock();
					writelock = true;
					
					res = cache[ key ] as IEnumerable<PostType>;
					if( res == null ) {
						handleexcption = false;
						res = _GetPageItems( cntx, set, qexpr, prevlast );
						handleexcption = true;
						int cachetime = 10;
						if( ! String.IsNullOrEmpty( System.Configuration.ConfigurationManager.AppSettings[ "PostTypeCacheTime" ] ) ) {
							cachetime = Int32.Parse( System.Configuration.ConfigurationManager.AppSettings[ "PostTypeCacheTime" ] );
						}
						System.Runtime.Caching.CacheItem item = new System.Runtime.Caching.CacheItem(key);
						item.Value = res;
						System.Runtime.Caching.CacheItemPolicy pol = new System.Runtime.Caching.CacheItemPolicy();
						pol.AbsoluteExpiration = DateTime.Now.AddSeconds( cachetime );
						pol.Priority = System.Runtime.Caching.CacheItemPriority.Default;
						cache.Add( item, pol );
					}
					_lock.ExitWriteLock();
					writelock = false;
				}
				return res;
			}
			catch( Exception e ) {
				if( handleexcption ) {
					HandleException( e );
					return null;
				}
				else throw;
			}
			finally {
				if( readlock ) _lock.ExitReadLock();
				else if( writelock ) _lock.ExitWriteLock();
			}
		}

		IEnumerable<PostType> _GetPageItems( CallContext cntx, PostTypeSet set, QueryExpresion qexpr, PostType prevlast ) {
			StackExchangeRepoBase dbe = null;
			PostTypeRepoBase repo = null;
			try {
				dbe = datastore;
				cntx.CurrentDBContext = dbe;
				RepoLoader.SetupRepoDatabase( cntx, dbe );
				repo = dbe.CreatePostTypeRepo( );
				
				repo.RDBContext.OpenRepoConnection(cntx);

				var query = repo.GetRepoQuery( qexpr, set );
				return repo.RepoGetPageItems(cntx, set.PageSize_, query, prevlast);
			}
			catch(Exception e) {
				HandleException( e );
				return null;
			}
			finally {
				repo.RDBContext.CloseRepoConnection(cntx);
			}
		}
		
		/// <summary>
		/// The count is stored in the cache boxed as a long.
		/// </summary>
		public long QueryEntityCount( CallContext cntx, PostTypeSet set, QueryExpresion qexpr) {
			if( cntx.DirectDataAccess ) {
				return _QueryEntityCount( cntx, set, qexpr );
			}
			
			bool readlock = false;
			bool writelock = false;
			bool handleexcption = true;
			string key = Md5Key( "QueryEntityCount::" + cntx.CacheKey("PostType") + "_" + set.CacheKey + "_" + (qexpr != null ? qexpr.CacheKey : "") );
			try {
				_lock.EnterReadLock();
				readlock = true;

				// The value is read as a plain object because a long cannot be tested with as. A
				// null result means a miss, while a cached count of 0 is a boxed value and still
				// counts as a hit.
				var res = cache[ key ];
				_lock.ExitReadLock();
				readlock = false;
				if( res == null ) {
					_lock.EnterWriteLock();
					writelock = true;
					
					res = cache[ key ];
					if( res == null ) {
						handleexcption = false;
						res = _QueryEntityCount( cntx, set, qexpr );
						handleexcption = true;
						int cachetime = 10;
						if( ! String.IsNullOrEmpty( System.Configuration.ConfigurationManager.AppSettings[ "PostTypeCacheTime" ] ) ) {
							cachetime = Int32.Parse( System.Configuration.ConfigurationManager.AppSettings[ "PostTypeCacheTime" ] );
						}
						System.Runtime.Caching.CacheItem item = new System.Runtime.Caching.CacheItem(key);
						item.Value = res;
						System.Runtime.Caching.CacheItemPolicy pol = new System.Runtime.Caching.CacheItemPolicy();
						pol.AbsoluteExpiration = DateTime.Now.AddSeconds( cachetime );
						pol.Priority = System.Runtime.Caching.CacheItemPriority.Default;
						cache.Add( item, pol );
					}
					_lock.ExitWriteLock();
					writelock = false;
				}
				// The unboxing works because _QueryEntityCount returns long; any other cached type
				// here would throw InvalidCastException.
				return (long) res;
			}
			catch( Exception e ) {
				if( handleexcption ) {
					HandleException( e );
					return 0;
				}
				else throw;
			}
			finally {
				if( readlock ) _lock.ExitReadLock();
				else if( writelock ) _lock.ExitWriteLock();
			}
		}

		long _QueryEntityCount( CallContext cntx, PostTypeSet set, QueryExpresion qexpr) {
			StackExchangeRepoBase dbe = null;
			PostTypeRepoBase repo = null;
			try {
				dbe = datastore;
				cntx.CurrentDBContext = dbe;
				RepoLoader.SetupRepoDatabase( cntx, dbe );
				repo = dbe.CreatePostTypeRepo( );
				
				repo.RDBContext.OpenRepoConnection(cntx);
				
				var query = repo.GetRepoQuery( qexpr, set );
				return repo.RepoQueryItemCount( cntx, query );
			}
			catch( Exception e ) {
				HandleException( e );
				return -1;
			}
			finally {
				repo.RDBContext.CloseRepoConnection(cntx);
			}
		}
		
		/// <summary>
		/// The key has no record-limit part and its own prefix, so it never matches a
		/// QueryDatabaseLimited entry.
		/// </summary>
		public IEnumerable<PostType> QueryDatabase( CallContext cntx, PostTypeSet set, QueryExpresion qexpr) {
			if( cntx.DirectDataAccess ) {
				return _QueryDatabase( cntx, set, qexpr );
			}
			
			bool readlock = false;
			bool writelock = false;
			bool handleexcption = true;
			string key = Md5Key( "QueryDatabase::" + cntx.CacheKey("PostType") + "_" + set.CacheKey + "_" + (qexpr != null ? qexpr.CacheKey : "") );
			try {
				_lock.EnterReadLock();
				readlock = true;

				IEnumerable<PostType> res = cache[ key ] as IEnumerable<PostType>;
				_lock.ExitReadLock();
				readlock = false;
				if( res == null ) {
					_lock.EnterWriteLock();
					writelock = true;
					
					res = cache[ key ] as IEnumerable<PostType>;
					if( res == null ) {
						handleexcption = false;
						res = _QueryDatabase( cntx, set, qexpr );
						handleexcption = true;
						int cachetime = 10;
						if( ! String.IsNullOrEmpty( System.Configuration.ConfigurationManager.AppSettings[ "PostTypeCacheTime" ] ) ) {
							cachetime = Int32.Parse( System.Configuration.ConfigurationManager.AppSettings[ "PostTypeCacheTime" ] );
						}
						System.Runtime.Caching.CacheItem item = new System.Runtime.Caching.CacheItem(key);
						item.Value = res;
						System.Runtime.Caching.CacheItemPolicy pol = new System.Runtime.Caching.CacheItemPolicy();
						pol.AbsoluteExpiration = DateTime.Now.AddSeconds( cachetime );
						pol.Priority = System.Runtime.Caching.CacheItemPriority.Default;
						cache.Add( item, pol );
					}
					_lock.ExitWriteLock();
					writelock = false;
				}
				return res;
			}
			catch( Exception e ) {
				if( handleexcption ) {
					HandleException( e );
					return null;
				}
				else throw;
			}
			finally {
				if( readlock ) _lock.ExitReadLock();
				else if( writelock ) _lock.ExitWriteLock();
			}
		}

		IEnumerable<PostType> _QueryDatabase( CallContext cntx, PostTypeSet set, QueryExpresion qexpr) {
			StackExchangeRepoBase dbe = null;
			PostTypeRepoBase repo = null;
			try {
				dbe = datastore;
				cntx.CurrentDBContext = dbe;
				RepoLoader.SetupRepoDatabase( cntx, dbe );
				repo = dbe.CreatePostTypeRepo( );
				
				repo.RDBContext.OpenRepoConnection(cntx);

				var query = repo.GetRepoQuery( qexpr, set );
				return repo.RepoQueryAll( cntx, query, null);
			}
			catch( Exception e ) {
				HandleException( e );
				return null;
			}
			finally {
				repo.RDBContext.CloseRepoConnection(cntx);
			}
		}
		
		public IEnumerable<PostType> QueryDatabaseLimited( CallContext cntx, PostTypeSet set, QueryExpresion qexpr, int maxRecords ) {
			if( cntx.DirectDataAccess ) {
				return _QueryDatabaseLimited( cntx, set, qexpr, maxRecords );
			}
			
			bool readlock = false;
			bool writelock = false;
			bool handleexcption = true;
			// The limit is part of the key, so asking for 50 records and then 100 runs two queries
			// and keeps two entries.
			string key = Md5Key( "QueryDatabaseLimited::" + cntx.CacheKey("PostType") + "_" + set.CacheKey + "_" + (qexpr == null ? "" : qexpr.CacheKey) + "_max:" + maxRecords );
			try {
				_lock.EnterReadLock();
				readlock = true;

				IEnumerable<PostType> res = cache[ key ] as IEnumerable<PostType>;
				_lock.ExitReadLock();
				readlock = false;
				if( res == null ) {
					_lock.EnterWriteLock();
					writelock = true;
					
					res = cache[ key ] as IEnumerable<PostType>;
					if( res == null ) {
						handleexcption = false;
						res = _QueryDatabaseLimited( cntx, set, qexpr, maxRecords );
						handleexcption = true;
						int cachetime = 10;
						if( ! String.IsNullOrEmpty( System.Configuration.ConfigurationManager.AppSettings[ "PostTypeCacheTime" ] ) ) {
							cachetime = Int32.Parse( System.Configuration.ConfigurationManager.AppSettings[ "PostTypeCacheTime" ] );
						}
						System.Runtime.Caching.CacheItem item = new System.Runtime.Caching.CacheItem(key);
						item.Value = res;
						System.Runtime.Caching.CacheItemPolicy pol = new System.Runtime.Caching.CacheItemPolicy();
						pol.AbsoluteExpiration = DateTime.Now.AddSeconds( cachetime );
						pol.Priority = System.Runtime.Caching.CacheItemPriority.Default;
						cache.Add( item, pol );
					}
					_lock.ExitWriteLock();
					writelock = false;
				}
				return res;
			}
			catch( Exception e ) {
				if( handleexcption ) {
					HandleException( e );
					return null;
				}
				else throw;
			}
			finally {
				if( readlock ) _lock.ExitReadLock();
				else if( writelock ) _lock.ExitWriteLock();
			}
		}

		IEnumerable<PostType> _QueryDatabaseLimited( CallContext cntx, PostTypeSet set, QueryExpresion qexpr, int maxRecords ) {
			StackExchangeRepoBase dbe = null;
			PostTypeRepoBase repo = null;
			try {
				dbe = datastore;
				cntx.CurrentDBContext = dbe;
				RepoLoader.SetupRepoDatabase( cntx, dbe );
				repo = dbe.CreatePostTypeRepo( );
				
				repo.RDBContext.OpenRepoConnection(cntx);

				var query = repo.GetRepoQuery( qexpr, set );
				return repo.RepoQueryAll( cntx, query, maxRecords );
			}
			catch( Exception e ) {
				HandleException( e );
				return null;
			}
			finally {
				repo.RDBContext.CloseRepoConnection(cntx);
			}
		}
		
		/// <summary>
		/// Builds a PostSet that describes the posts of this post type, without opening a repo
		/// connection and without using the cache; only entity.Id is read from the entity.
		/// </summary>
		public PostSet MaterializePosts( CallContext cntx, PostType entity ) {
			StackExchangeRepoBase dbe = null;
			
			try {
				dbe = datastore;
				cntx.CurrentDBContext = dbe;
				RepoLoader.SetupRepoDatabase( cntx, dbe );
				dbe.CreatePostTypeRepo( );
				
				// SetFilter is a filter expression over the Posts table; for an entity with Id 2
				// it reads "PostTypeId == 2".
				return new PostSet{ NameSpace = "dbo", Name = "Posts " + Resources.StringResources.Table, 
					EntityName = "Post", SetFilter = "PostTypeId == " + entity.Id
				};
			}
			catch( Exception e ) {
				HandleException( e );
				return null;
			}
		}
		
		public IEnumerable<Post> MaterializeAllPosts( CallContext cntx, PostType entity ) {
			if( cntx.DirectDataAccess ) {
				return _MaterializeAllPosts( cntx, entity );
			}
			
			bool readlock = false;
			bool writelock = false;
			bool handleexcption = true;
			// The entity's own CacheKey separates the entries of different post types.
			string key = Md5Key( "MaterializeAllPosts::" + cntx.CacheKey("PostType") + "_" + entity.CacheKey );
			try {
				_lock.EnterReadLock();
				readlock = true;

				IEnumerable<Post> res = cache[ key ] as IEnumerable<Post>;
				_lock.ExitReadLock();
				readlock = false;
				if( res == null ) {
					_lock.EnterWriteLock();
					writelock = true;
					
					res = cache[ key ] as IEnumerable<Post>;
					if( res == null ) {
						handleexcption = false;
						res = _MaterializeAllPosts( cntx, entity );
						handleexcption = true;
						int cachetime = 10;
						if( ! String.IsNullOrEmpty( System.Configuration.ConfigurationManager.AppSettings[ "PostTypeCacheTime" ] ) ) {
							cachetime = Int32.Parse( System.Configuration.ConfigurationManager.AppSettings[ "PostTypeCacheTime" ] );
						}
						System.Runtime.Caching.CacheItem item = new System.Runtime.Caching.CacheItem(key);
						item.Value = res;
						System.Runtime.Caching.CacheItemPolicy pol = new System.Runtime.Caching.CacheItemPolicy();
						pol.AbsoluteExpiration = DateTime.Now.AddSeconds( cachetime );
						pol.Priority = System.Runtime.Caching.CacheItemPriority.Default;
						cache.Add( item, pol );
					}
					_lock.ExitWriteLock();
					writelock = false;
				}
				return res;
			}
			catch( Exception e ) {
				if( handleexcption ) {
					HandleException( e );
					return null;
				}
				else throw;
			}
			finally {
				if( readlock ) _lock.ExitReadLock();
				else if( writelock ) _lock.ExitWriteLock();
			}
		}
		
		IEnumerable<Post> _MaterializeAllPosts( CallContext cntx, PostType entity ) {
			StackExchangeRepoBase dbe = null;
			PostTypeRepoBase repo = null;
			try {
				dbe = datastore;
				cntx.CurrentDBContext = dbe;
				RepoLoader.SetupRepoDatabase( cntx, dbe );
				repo = dbe.CreatePostTypeRepo( );
				
				repo.RDBContext.OpenRepoConnection(cntx);

				return repo.RepoQueryAllLowerPosts(cntx, entity, null);
			}
			catch( Exception e ) {
				HandleException( e );
				return null;
			}
			finally {
				repo.RDBContext.CloseRepoConnection(cntx);
			}
		}
		
		/// <summary>
		/// A missing entity comes back as null and is not cached, so each request for an absent Id
		/// goes to the database again under the write lock.
		/// </summary>
		public PostType LoadEntityByKey( CallContext cntx, Byte _Id ) {
			if( cntx.DirectDataAccess ) {
				return _LoadEntityByKey( cntx, _Id );
			}
			
			bool readlock = false;
			bool writelock = false;
			bool handleexcption = true;
			// The Id is appended in decimal; for example, Id 3 ends the text with "_3" before
			// hashing.
			string key = Md5Key( "LoadEntityByKey::" + cntx.CacheKey("PostType") + "_" + _Id );
			try {
				_lock.EnterReadLock();
				readlock = true;

				PostType res = cache[ key ] as PostType;
				_lock.ExitReadLock();
				readlock = false;
				if( res == null ) {
					_lock.EnterWriteLock();
					writelock = true;
					
					res = cache[ key ] as PostType;
					if( res == null ) {
						handleexcption = false;
						res = _LoadEntityByKey( cntx, _Id );
						handleexcption = true;
						int cachetime = 10;
						if( ! String.IsNullOrEmpty( System.Configuration.ConfigurationManager.AppSettings[ "PostTypeCacheTime" ] ) ) {
							cachetime = Int32.Parse( System.Configuration.ConfigurationManager.AppSettings[ "PostTypeCacheTime" ] );
						}
						if(res != null) {
							System.Runtime.Caching.CacheItem item = new System.Runtime.Caching.CacheItem(key);
							item.Value = res;
							System.Runtime.Caching.CacheItemPolicy pol = new System.Runtime.Caching.CacheItemPolicy();
							pol.AbsoluteExpiration = DateTime.Now.AddSeconds( cachetime );
							pol.Priority = System.Runtime.Caching.CacheItemPriority.Default;
							cache.Add( item, pol );
						}
					}
					_lock.ExitWriteLock();
					writelock = false;
				}
				return res;
			}
			catch( Exception e ) {
				if( handleexcption ) {
					HandleException( e );
					return null;
				}
				else throw;
			}
			finally {
				if( readlock ) _lock.ExitReadLock();
				else if( writelock ) _lock.ExitWriteLock();
			}
		}

		PostType _LoadEntityByKey( CallContext cntx, Byte _Id ) {
			StackExchangeRepoBase dbe = null;
			PostTypeRepoBase repo = null;
			try {
				dbe = datastore;
				cntx.CurrentDBContext = dbe;
				RepoLoader.SetupRepoDatabase( cntx, dbe );
				repo = dbe.CreatePostTypeRepo( );
				
				repo.RDBContext.OpenRepoConnection(cntx);

				PostType ret = repo.RepoLookupByKey(cntx, _Id);
				return ret;
			}
			catch( Exception e ) {
				HandleException( e );
				return null;
			}
			finally {
				dbe.CloseRepoConnection(cntx);
			}
		}
		/// <summary>
		/// The result depends on which sets are excluded or drilled into, so those arguments are
		/// first flattened into the exclude string that becomes part of the cache key.
		/// </summary>
		public PostType LoadEntityGraphRecurs( CallContext cntx, Byte _Id, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets ) {
			if( cntx.DirectDataAccess ) {
				return _LoadEntityGraphRecurs( cntx, _Id, excludedSets, futherDrillSets );
			}
			// A null excludedSets becomes "::ALL", while an empty array adds nothing, so the two
			// get different keys. Traced: excludedSets {A} plus one drill set B with null
			// RelatedSets gives "::A::futher::B>>ALL"; both arguments null give
			// "::ALL::futher::NONE".
			string exclude = "";
			if(excludedSets != null) {
				foreach(var st in excludedSets) 
					exclude += "::" + st;
			}
			else exclude += "::ALL";
			
			exclude += "::futher";
			if(futherDrillSets != null) {
				foreach(var st in futherDrillSets) {
					exclude += "::" + st.SetType;
					// A drill entry's related sets follow ">>"; for example B with related C and D
					// gives "::B>>::C::D".
					if(st.RelatedSets != null) {
						exclude += ">>";
						foreach(var rs in st.RelatedSets)
							exclude += "::" + rs;
					}
					else exclude += ">>ALL";
				}
			}
			else exclude += "::NONE";
			
			bool readlock = false;
			bool writelock = false;
			bool handleexcption = true;
			string key = Md5Key( "LoadEntityGraphRecurs::" + cntx.CacheKey("PostType") + "_" + _Id + exclude );
			try {
				_lock.EnterReadLock();
				readlock = true;

				PostType res = cache[ key ] as PostType;
				_lock.ExitReadLock();
				readlock = false;
				if( res == null ) {
					_lock.EnterWriteLock();
					writelock = true;
					
					res = cache[ key ] as PostType;
					if( res == null ) {
						handleexcption = false;
						res = _LoadEntityGraphRecurs( cntx, _Id, excludedSets, futherDrillSets );
						handleexcption = true;
						int cachetime = 10;
						if( ! String.IsNullOrEmpty( System.Configuration.ConfigurationManager.AppSettings[ "PostTypeCacheTime" ] ) ) {
							cachetime = Int32.Parse( System.Configuration.ConfigurationManager.AppSettings[ "PostTypeCacheTime" ] );
						}
						if(res != null) {
							System.Runtime.Caching.CacheItem item = new System.Runtime.Caching.CacheItem(key);
							item.Value = res;
							System.Runtime.Caching.CacheItemPolicy pol = new System.Runtime.Caching.CacheItemPolicy();
							pol.AbsoluteExpiration = DateTime.Now.AddSeconds( cachetime );
							pol.Priority = System.Runtime.Caching.CacheItemPriority.Default;
							cache.Add( item, pol );
						}
					}
					_lock.ExitWriteLock();
					writelock = false;
				}
				return res;
			}
			catch( Exception e ) {
				if( handleexcption ) {
					HandleException( e );
					return null;
				}
				else throw;
			}
			finally {
				if( readlock ) _lock.ExitReadLock();
				else if( writelock ) _lock.ExitWriteLock();
			}
		}

		PostType _LoadEntityGraphRecurs( CallContext cntx, Byte _Id, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets ) {
			StackExchangeRepoBase dbe = null;
			PostTypeRepoBase repo = null;
			try {
				dbe = datastore;
				cntx.CurrentDBContext = dbe;
				RepoLoader.SetupRepoDatabase( cntx, dbe );
				repo = dbe.CreatePostTypeRepo( );
				
				repo.RDBContext.OpenRepoConnection(cntx);

				PostType ret = repo.RepoLoadEntityGraphRecurs(cntx, _Id, excludedSets, futherDrillSets);
				return ret;
			}
			catch( Exception e ) {
				HandleException( e );
				return null;
			}
			finally {
				dbe.CloseRepoConnection(cntx);
			}
		}
		
		/// <summary>
		/// A null list is not cached, but an empty list is, so a name with no match is answered
		/// from the cache until the entry expires.
		/// </summary>
		public List<PostType> LoadEntityByNature( CallContext cntx, string _Name ) {
			if( cntx.DirectDataAccess ) {
				return _LoadEntityByNature( cntx, _Name );
			}
			
			bool readlock = false;
			bool writelock = false;
			bool handleexcption = true;
			string key = Md5Key( "LoadEntityByKey::" + cntx.CacheKey("PostType") + "_" + _Name );
			try {
				_lock.EnterReadLock();
				readlock = true;

				List<PostType> res = cache[ key ] as List<PostType>;
				_lock.ExitReadLock();
				readlock = false;
				if( res == null ) {
					_lock.EnterWriteLock();
					writelock = true;
					
					res = cache[ key ] as List<PostType>;
					if( res == null ) {
						handleexcption = false;
						res = _LoadEntityByNature( cntx, _Name );
						handleexcption = true;
						int cachetime = 10;
						if( ! String.IsNullOrEmpty( System.Configuration.ConfigurationManager.AppSettings[ "PostTypeCacheTime" ] ) ) {
							cachetime = Int32.Parse( System.Configuration.ConfigurationManager.AppSettings[ "PostTypeCacheTime" ] );
						}
						if( res != null ) {
							System.Runtime.Caching.CacheItem item = new System.Runtime.Caching.CacheItem(key);
							item.Value = res;
							System.Runtime.Caching.CacheItemPolicy pol = new System.Runtime.Caching.CacheItemPolicy();
							pol.AbsoluteExpiration = DateTime.Now.AddSeconds( cachetime );
							pol.Priority = System.Runtime.Caching.CacheItemPriority.Default;
							cache.Add( item, pol );
						}
					}
					_lock.ExitWriteLock();
					writelock = false;
				}
				return res;
			}
			catch( Exception e ) {
				if( handleexcption ) {
					HandleException( e );
					return null;
				}
				else throw;
			}
			finally {
				if( readlock ) _lock.ExitReadLock();
				else if( writelock ) _lock.ExitWriteLock();
			}
		}
		
		List<PostType> _LoadEntityByNature( CallContext cntx, string _Name ) {
			StackExchangeRepoBase dbe = null;
			PostTypeRepoBase repo = null;
			try {
				dbe = datastore;
				cntx.CurrentDBContext = dbe;
				RepoLoader.SetupRepoDatabase( cntx, dbe );
				repo = dbe.CreatePostTypeRepo( );
				
				repo.RDBContext.OpenRepoConnection(cntx);

				List<PostType> ret = repo.RepoLookupByNature(cntx, _Name);
				return ret;
			}
			catch( Exception e ) {
				HandleException( e );
				return null;
			}
			finally {
				dbe.CloseRepoConnection(cntx);
			}
		}

		/// <summary>
		/// Neither this nor GetNextFilterOps uses the cache or opens a connection.
		/// </summary>
		public TokenOptions GetNextSorterOps( CallContext cntx, List<QToken> sorters ) {
			try {
				// The accept-languages are assigned to LexicContext before the static helper runs,
				// because the helper takes no context argument.
				LexicContext.CurrentAcceptLang = cntx.AcceptLanguages;
				return PostTypeRepoBase.NextSorters(sorters);
			}
			catch( Exception e ) {
				HandleException( e );
				return null;
			}
		}

		public TokenOptions GetNextFilterOps( CallContext cntx, QueryExpresion qexpr, string tkstr ) {
			try {
				LexicContext.CurrentAcceptLang = cntx.AcceptLanguages;
				return PostTypeRepoBase.NextFilters(qexpr,tkstr);
			}
			catch( Exception e ) {
				HandleException( e );
				return null;
			}
		}


		/// <summary>
		/// Collects one caller's pending PostType updates and writes them in batches from a
		/// background task. _lock is always taken before SyncRoot. The task writes while holding
		/// only SyncRoot, which is why AddOrUpdateEntities must not take _lock.
		/// </summary>
		internal class UpdateManager
		{
			private PostTypeServiceImpl svc;
			public UpdateManager( PostTypeServiceImpl svc ) {
				this.svc = svc;
			}
			
			public CallContext CContext { get; set; }

			public bool IsQueueEmpty {
				get {
					lock(SyncRoot) {
						return updates.Count == 0;
					}
				}
			}
			
			private object SyncRoot = new object();
			/// <summary>
			/// Starts unsignaled. EnqueueUpdates resets it and blocks on it until UpdateThread
			/// signals that it has started, or until TryActivateUpdateThread signals that a running
			/// task will pick up the items.
			/// </summary>
			System.Threading.ManualResetEventSlim evt = new System.Threading.ManualResetEventSlim(false);
			List<PostType> _updates;
			/// <summary>
			/// Created on first access. Every use of this list is inside lock(SyncRoot).
			/// </summary>
			private List<PostType> updates {
				get { 
					if(_updates == null) _updates = new List<PostType>();
					return _updates;
				}
			}
			
			/// <summary>
			/// A null or empty array returns at once, without resetting the event or waiting.
			/// </summary>
			public void EnqueueUpdates( PostType[] entities ) {
				lock(SyncRoot) {
					if(entities == null || entities.Length == 0) return;
					evt.Reset();
					
					var added = new List<PostType>(entities);
					// Each queued item is matched against the incoming ones and absorbs at most
					// one. Traced: queue [A1], incoming [A2, B1], with A2 the same entity as A1.
					// MergeChanges(A1, A2) runs, A2 takes A1's slot and leaves added, and B1 is
					// appended, giving [A2, B1]. Incoming items that match each other are not
					// merged and are all appended.
					for(int i=0; i < updates.Count; i++) {
						// j holds the count from before the scan; the break right after RemoveAt
						// stops k from running past the shortened list.
						for(int j=added.Count,k =0; k < j; k++) {
							if(updates[i].IsEntityTheSame(added[k])) {
								PostType.MergeChanges(updates[i], added[k]);
								updates[i] = added[k];
								added.RemoveAt(k);
								break;
							}
						}
					}
					
					foreach(var item in added)
						updates.Add(item);
					
					TryActivateUpdateThread();
					// This wait holds SyncRoot, so it can end only because UpdateThread sets the
					// event before it takes SyncRoot.
					evt.Wait();
				}
			}
			
			bool IsUpdateThreadRunning = false;
			System.Threading.Tasks.Task _updateTask;
			/// <summary>
			/// Starts a new task when none is flagged as running, or when the last task's status is
			/// anything other than Running, for example finished or not yet scheduled. Otherwise it
			/// only wakes the enqueuer, because the running task flushes the new items on its next
			/// pass.
			/// </summary>
			void TryActivateUpdateThread() {
				if(!IsUpdateThreadRunning || (_updateTask != null && _updateTask.Status != System.Threading.Tasks.TaskStatus.Running)) {
					_updateTask = new System.Threading.Tasks.Task(UpdateThread);
					_updateTask.Start();
				}
				else evt.Set(); // queue not empty
			}
			
			/// <summary>
			/// Loops: wait 5 s, write the whole queue, wait 5 s, and stop once the queue is empty
			/// and the manager has left the shared table. Traced: items queued at 0 s are written
			/// at about 5 s; if nothing arrives by about 10 s, the manager is removed, and the
			/// caller's next enqueue creates a new one.
			/// </summary>
			void UpdateThread() {
				IsUpdateThreadRunning = true;
				// This is signalled before anything else so the enqueuer waiting inside SyncRoot
				// is released and this task can take SyncRoot later.
				evt.Set();
				bool doRemove;
				do {
					System.Threading.Thread.Sleep(5000);
					
					lock(SyncRoot) {
						try {
							// The batch is written under SyncRoot, so enqueuers for this caller
							// wait for the write. A fresh PostTypeSet is passed, and the stored
							// CContext supplies the caller and the transaction setting.
							svc.AddOrUpdateEntities(CContext, new PostTypeSet(), updates.ToArray());
						}
						catch {
						}
						finally {
							// Any exception from the write is swallowed and the queue is cleared
							// either way, so entities from a failed batch are not retried.
							updates.Clear();
						}
					}
					
					System.Threading.Thread.Sleep(5000);
					// Items may have been queued during the second sleep; only an empty queue lets
					// the task try to leave.
					lock(SyncRoot)
					{
						doRemove = updates.Count == 0;
					}
					
					if(doRemove)
					{
						// Called after SyncRoot is released, which keeps the _lock-before-SyncRoot
						// order. A false result means new items slipped in, so the loop runs
						// again.
						doRemove = svc.RemoveUpdateManager( CContext.CallerID );
					}
				} while(!doRemove);
				
				// Lets TryActivateUpdateThread start a new task if this manager receives more
				// items.
				IsUpdateThreadRunning = false;
			}
		}
	}
}
