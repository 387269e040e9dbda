/*
 * Runs full-text searches over posts against a Lucene index on disk and returns matching post Ids
 * in score order. SetupIndexer lazily opens the reader, the searcher and a multi-field query
 * parser, then reuses them until they are marked closed. Results from each search method are kept
 * in one dictionary under a per-method key. WriteIndex adds or replaces posts by Id, then closes
 * the reader and clears the cache so the next search reopens the index and sees the new documents.
 * Changing CurrIndexDir likewise forces a reopen and empties the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Web;
using System.Web.Hosting;
using System.IO;
using System.Configuration;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Documents;
using Lucene.Net.Store;
using System.Runtime.Caching;

namespace GarreLix.RDB.Data.StackExchange
{
    public class PostLuceneSearcher : PostRepoBase.ITextIndexProvider
    {
        private PostLuceneQueryParser _parser = new PostLuceneQueryParser();
        /// <summary>
        /// Filled on first use from the MaxFullindexItems app setting.
        /// </summary>
        private int? _max_fullindex_items = null;
        /// <summary>
        /// True means the next SetupIndexer call must open the reader again.
        /// </summary>
        private bool indexerclosed = true;
        /// <summary>
        /// Keys are the raw query for SearchAll, "first-n-query" and "block-page-size-query".
        /// Entries stay until ClearCache, CloseReader or a directory change, and the stored list
        /// itself is handed to callers.
        /// </summary>
        private Dictionary<string, List<int>> cache = new Dictionary<string, List<int>>(); // a transparent memory cache

        // -------- Properties ---------- //
        public DataParserBase Parser { get { return _parser; } set { _parser = value as PostLuceneQueryParser; } }
        private string _currdir;
        // readers and indices
        private IndexReader IReader;
        private IndexSearcher searcher;
        private MultiFieldQueryParser qparser;
        /// <summary>
        /// By default this is the Indices folder under App_Data/StackExchange in the application
        /// root; the index itself lives in its Posts subfolder.
        /// </summary>
        public string CurrIndexDir
        {
            get
            {
                // HostingEnvironment.ApplicationPhysicalPath is null outside ASP.NET hosting, so
                // the AppDomain base directory is used instead.
                if (_currdir == null)
                    _currdir = Path.Combine(HostingEnvironment.ApplicationPhysicalPath ?? AppDomain.CurrentDomain.BaseDirectory, "App_Data" + Path.DirectorySeparatorChar + "StackExchange" + Path.DirectorySeparatorChar + "Indices");
                return _currdir;
            }
            set
            {
                if (value != _currdir)
                {
                    _currdir = value;
                    // The reader is disposed only when the new location lacks a Posts folder;
                    // otherwise it stays open, but the closed flag still makes SetupIndexer
                    // replace it.
                    if (value == null || !System.IO.Directory.Exists(Path.Combine(_currdir, subdir)))
                    {
                        if (IReader != null)
                        {
                            IReader.Dispose();
                            IReader = null;
                            indexerclosed = true;
                        }
                    }
                    indexerclosed = true;
                    // Cached Ids belonged to the old index.
                    cache.Clear();
                }
            }
        }
        private string subdir => "Posts";
        private int max_fullindex_items
        {
            get
            {
                // Computed once: "500" gives 500, while a missing or non-numeric setting gives
                // 1000.
                if (!_max_fullindex_items.HasValue)
                {
                    if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings.Get("MaxFullindexItems")))
                    {
                        int n;
                        if (int.TryParse(ConfigurationManager.AppSettings.Get("MaxFullindexItems"), out n))
                        {
                            _max_fullindex_items = n;
                        }
                        else
                        {
                            _max_fullindex_items = 1000;
                        }
                    }
                    else
                    {
                        _max_fullindex_items = 1000;
                    }
                }
                return _max_fullindex_items.Value;
            }
        }

        // ------------ Methods ------------- //
        public List<int> SearchAll(CallContext cntx, string query)
        {
            List<int> ret;
            if (!cache.TryGetValue(query, out ret))
            {
                ret = new List<int>();
                // If the indexer can't be set up, an empty list is cached and returned until the
                // cache is cleared.
                if (SetupIndexer(cntx))
                {
                    var Q = qparser.Parse(query);
                    // SearchAll is capped at max_fullindex_items hits, 1000 by default.
                    var collector = TopScoreDocCollector.Create(max_fullindex_items, true);
                    searcher.Search(Q, collector);
                    var docs = collector.GetTopDocs().ScoreDocs;
                    for (int i = 0; i < docs.Length; i++)
                    {
                        Document doc = searcher.Doc(docs[i].Doc);
                        // Id is the only stored field, saved as a string by WriteIndex.
                        ret.Add(int.Parse(doc.Get("Id")));
                    }
                }
                cache.Add(query, ret);
            }
            return ret;
        }

        /// <summary>
        /// for each individual query, just fetch the first number of Post Ids from Lucene
        /// </summary>
        /// <param name="query"></param>
        /// <param name="number">the number keeps increasing as requested in scrolling from beginning to the end</param>
        /// <returns></returns>
        public List<int> SearchFirst(CallContext cntx, string query, int number)
        {
            List<int> ret;
            // Each requested count is a separate cache entry, so growing counts re-run the search.
            var key = "first-" + number + "-" + query;
            if (!cache.TryGetValue(key, out ret))
            {
                ret = new List<int>();
                if (SetupIndexer(cntx))
                {
                    var Q = qparser.Parse(query);
                    var collector = TopScoreDocCollector.Create(number, true);
                    searcher.Search(Q, collector);
                    var docs = collector.GetTopDocs().ScoreDocs;
                    for (int i = 0; i < docs.Length; i++)
                    {
                        Document doc = searcher.Doc(docs[i].Doc);
                        ret.Add(int.Parse(doc.Get("Id")));
                    }
                }
                cache.Add(key, ret);
            }
            return ret;
        }

        /// <summary>
        /// for each individual query, just fetch pagesize: at ipage
        /// </summary>
        /// <param name="query"></param>
        /// <param name="ipage">0-based: 0, 1, 2, ... in total number_of_pages</param>
        /// <param name="pagesize"></param>
        /// <returns></returns>
        public List<int> SearchBlock(CallContext cntx, string query, int ipage, int pagesize)
        {
            // Page 0 is a prefix of the SearchAll result, so it too is limited by
            // max_fullindex_items.
            if (ipage == 0)
            {
                return SearchAll(cntx, query).Take(pagesize).ToList();
            }
            else
            {
                List<int> ret;
                var key = "block-" + ipage + "-" + pagesize + "-" + query;
                if (!cache.TryGetValue(key, out ret))
                {
                    ret = new List<int>();
                    if (SetupIndexer(cntx))
                    {
                        var Q = qparser.Parse(query);
                        // Lucene.NET can only support to collect the max of docs specified initially!!!!
                        var collector = TopScoreDocCollector.Create((ipage + 1) * pagesize, true);
                        searcher.Search(Q, collector);
                        var docs = collector.GetTopDocs().ScoreDocs;
                        for (int i = 0; i < docs.Length; i++)
                        {
                            if (i >= (ipage * pagesize))
                            {
                                Document doc = searcher.Doc(docs[i].Doc);
                                ret.Add(int.Parse(doc.Get("Id")));
                            }
                        }
                    }
                    cache.Add(key, ret);
                }
                return ret;
            }
        }

        /// <summary>
        /// writes the posts into the index this searcher reads (anew when recreate), with the analyzer it parses with
        /// </summary>
        public void WriteIndex(IEnumerable<Post> posts, bool recreate)
        {
            // Uses the same version and StandardAnalyzer that SetupIndexer gives the query parser,
            // so indexed and queried text are tokenized alike.
            var config = new IndexWriterConfig(Lucene.Net.Util.LuceneVersion.LUCENE_48, new StandardAnalyzer(Lucene.Net.Util.LuceneVersion.LUCENE_48));
            // CREATE discards the existing index; CREATE_OR_APPEND keeps it and adds to it.
            config.OpenMode = recreate ? OpenMode.CREATE : OpenMode.CREATE_OR_APPEND;
            using (var dir = FSDirectory.Open(new DirectoryInfo(Path.Combine(CurrIndexDir, subdir))))
            using (var writer = new IndexWriter(dir, config))
            {
                foreach (var e in posts)
                {
                    var doc = new Document();
                    // StringField is not analyzed, so the Id term matches exactly in
                    // UpdateDocument. It is stored so searches can read it back, while the text
                    // fields are searchable only.
                    doc.Add(new StringField("Id", e.Id.ToString(), Field.Store.YES));
                    doc.Add(new TextField("Title", e.Title ?? "", Field.Store.NO));
                    doc.Add(new TextField("Body", e.Body ?? "", Field.Store.NO));
                    doc.Add(new TextField("Tags", e.Tags ?? "", Field.Store.NO));
                    // UpdateDocument deletes any document with this Id before adding, so
                    // reindexing a post replaces it.
                    writer.UpdateDocument(new Term("Id", e.Id.ToString()), doc);
                }
            }
            // An open reader sees the index as it was when opened, so it is closed here to make
            // later searches reopen it.
            CloseReader();
        }

        // the repository family's EntityUpdated handler: an added or updated post goes into the index
        public static void OnEntityUpdated(EntitySetType set, int status, IDbEntity entity)
        {
            // A fresh instance writes under the default CurrIndexDir, and its CloseReader leaves
            // other instances' readers and caches untouched.
            if (entity is Post) new PostLuceneSearcher().WriteIndex(new Post[] { entity as Post }, false);
        }

        public void ClearCache()
        {
            cache.Clear();
        }

        public void CloseReader()
        {
            cache.Clear();
            // Unlike ClearCache, this also releases the index files and forces a reopen.
            if (IReader != null) { IReader.Dispose(); IReader = null; }
            indexerclosed = true;
        }

        /// <summary>
        /// Returns true when a searcher is ready and false when searches should return no hits. It
        /// throws when the Posts folder is missing while closed, or when opening fails.
        /// </summary>
        private bool SetupIndexer(CallContext cntx)
        {
            if (IReader == null || indexerclosed)
            {
                if (System.IO.Directory.Exists(Path.Combine(CurrIndexDir, subdir)))
                {
                    // This disposes the old reader before a new one replaces it.
                    if (IReader != null) { IReader.Dispose(); }
                    if (indexerclosed)
                    {
                        try
                        {
                            var dir = FSDirectory.Open(new DirectoryInfo(Path.Combine(CurrIndexDir, subdir)));
                            IReader = DirectoryReader.Open(dir);
                            searcher = new IndexSearcher(IReader);
                            // Unqualified query terms are searched in Title, Body and Tags.
                            qparser = new MultiFieldQueryParser(Lucene.Net.Util.LuceneVersion.LUCENE_48, new string[] { "Title", "Body", "Tags" }, new StandardAnalyzer(Lucene.Net.Util.LuceneVersion.LUCENE_48));
                            indexerclosed = false;
                            return true;
                        }
                        catch (Exception e)
                        {
                            // After a failed open, calls do not retry while IReader is null: they
                            // return false until CloseReader or a directory change sets the closed
                            // flag.
                            indexerclosed = false;
                            throw new Exception("Failed to load indices ...", e);
                        }
                    }
                    else { return false; }
                }
                else
                {
                    if (indexerclosed)
                    {
                        // A missing Posts folder means WriteIndex has not yet created the index
                        // there.
                        throw new Exception("Search indices have not been built!");
                    }
                    else
                    {
                        indexerclosed = false;
                        // This is reached only with IReader null and the flag cleared, e.g. after
                        // a failed open, so searches yield no hits instead of throwing.
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
