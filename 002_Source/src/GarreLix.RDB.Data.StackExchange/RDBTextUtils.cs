/*
 * Looks up localized text by id and culture in a resource store file in the application's
 * Services/DataService folder. It returns a caller-supplied default when the file is absent or
 * nothing matches. The store reader is loaded once per path and kept in a memory cache with a
 * 20-minute sliding expiry, and it is shut down when evicted. Each lookup result, including a
 * miss, is cached per id and LCID for one minute under a reader-writer lock. A miss on the current
 * culture walks up the culture's parent chain before trying locale 0.
 */
using GarreLix.Resources.Shared;
using GarreLix.Resources.Storage;
using System;
using System.Globalization;
using System.IO;
using System.Web;
using System.Web.Hosting;
using System.Runtime.Caching;
using System.Threading;

namespace GarreLix.RDB.Data.StackExchange
{
    public class RDBTextUtils
    {
        #region System Runtime cache
        /// <summary>
        /// Keyed by the full store path, so there is one reader per path.
        /// </summary>
        private static MemoryCache cache = new MemoryCache("uni-res-reader", null);
        private static object reader_init_lock = new object();
        public static UniResStoreLiteReader Get_URL_Reader()
        {
            string path = Path.Combine(
                HostingEnvironment.ApplicationPhysicalPath ?? AppDomain.CurrentDomain.BaseDirectory,
                "Services" + Path.DirectorySeparatorChar + "DataService");

            path = Path.Combine(path, "StringResources.didxl");
            if (!File.Exists(path)) return null; // no store: GetString answers the default texts

            UniResStoreLiteReader root = cache[path] as UniResStoreLiteReader;

            if (root == null)
            {
                lock (reader_init_lock)
                {
                    // Checked again inside the lock because another thread may have loaded the
                    // reader after our first miss, which would otherwise load the file twice.
                    root = cache[path] as UniResStoreLiteReader;
                    if (root == null)
                    {
                        root = UniResStoreLiteReader.Load(path,
                                    CultureInfo.GetCultures(CultureTypes.NeutralCultures), true);

                        CacheItem cachedroot = new CacheItem(path);
                        cachedroot.Value = root;

                        CacheItemPolicy policy = new CacheItemPolicy();
                        policy.SlidingExpiration = TimeSpan.FromMinutes(20);
                        policy.Priority = CacheItemPriority.Default;
                        // Eviction calls ShutDown on the reader, releasing what Load opened.
                        policy.RemovedCallback = ReaderRemovedCallback;

                        cache.Add(cachedroot, policy);
                    }
                }
            }

            return root;
        }

        static void ReaderRemovedCallback(CacheEntryRemovedArguments args)
        {
            var reader = args.CacheItem.Value as UniResStoreLiteReader;
            reader.ShutDown();
        }

        static MemoryCache strcache = new MemoryCache("uni-res-strings", null);
        static ReaderWriterLockSlim _lock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);

        /// <summary>
        /// Wrapping the item lets a miss (null itm) be cached too, since MemoryCache rejects null
        /// values; a missing id then avoids the store for a minute.
        /// </summary>
        public class ResItemHolder
        {
            public ResStrItem itm { get; set; }
        }

        public static string GetString(string cacheId, string defaultStr)
        {
            DateTime lastm;
            IUniResStore reader = Get_URL_Reader();
            return GetString(reader, cacheId, defaultStr, out lastm);
        }

        public static string GetString(IUniResStore reader, string cacheId, string defaultStr, out DateTime LastModified)
        {
            LastModified = DateTime.MinValue;
            if (reader == null) return defaultStr;

            int lcid = LexicContext.GetEffective().LCID;
            // For example id "Title" under LCID 1031 gives the key "Title:1031".
            string _cacheid = cacheId + ":" + lcid;

            // The read lock is released before any write lock is taken, because the NoRecursion
            // policy forbids taking a write lock while holding a read lock.
            _lock.EnterReadLock();
            ResItemHolder holder = strcache[_cacheid] as ResItemHolder;
            _lock.ExitReadLock();

            bool write = false;
            try
            {

                if (holder == null)
                {
                    _lock.EnterWriteLock();
                    write = true;

                    // Checked again under the write lock because another writer may have filled
                    // the entry in between.
                    holder = strcache[_cacheid] as ResItemHolder;                    
                    if (holder == null)
                    {
                        holder = new ResItemHolder();
                        holder.itm = _getString(reader, cacheId, lcid);

                        CacheItem cached = new CacheItem(_cacheid);
                        cached.Value = holder;

                        CacheItemPolicy policy = new CacheItemPolicy();
                        policy.SlidingExpiration = TimeSpan.FromMinutes(1);
                        policy.Priority = CacheItemPriority.Default;

                        strcache.Add(cached, policy);
                    }

                }

                if (holder.itm == null)
                    return defaultStr;

                LastModified = holder.itm.LastModified;
                return holder.itm.Text;
            }
            finally
            {
                // The flag releases the write lock only when this call took it, including when
                // _getString throws.
                if (write) _lock.ExitWriteLock();
            }

        }
      
        #endregion

        /// <summary>
        /// For example, 1031 (de-DE) tries 1031, then its parent 7 (de), then 127 (invariant),
        /// whose parent is itself and ends the loop, then locale 0. An LCID of -1 tries only locale
        /// 0.
        /// </summary>
        private static ResStrItem _getString(IUniResStore reader, string cacheId, int lcid)
        {
            ResStrItem rsi = null;
            ResStrItem test = new ResStrItem();
            test.ID = cacheId;
            do
            {
                if (lcid != -1)
                {
                    test.LocID = lcid;
                    rsi = reader.GetText(test);
                }
                else
                {
                    test.LocID = 0;
                    rsi = reader.GetText(test);
                    // With no chain to walk, a miss on locale 0 is final.
                    if (rsi == null) return null;
                }
                if (rsi != null) return rsi;
                lcid = GetParentLCID(lcid);
            } while (lcid != -1);

            test.LocID = 0;
            rsi = reader.GetText(test);

            return rsi;
        }

        public static int GetParentLCID(int lcid)
        {
            try
            {
                CultureInfo ci = new CultureInfo(lcid);
                // Gives -1 when no distinct parent exists, for example the invariant culture,
                // which is its own parent; an LCID the CultureInfo constructor rejects also yields
                // -1 through the catch.
                return (ci.Parent == null || ci.Parent.LCID == ci.LCID) ? -1 : ci.Parent.LCID;
            }
            catch
            {
                return -1;
            }
        }

    }
}
