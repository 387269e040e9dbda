/*
 * Full-text search over comments with Lucene.Net. A one-term parser node captures a raw Lucene
 * query string, and the searcher turns such strings into lists of comment Ids. The searcher opens
 * a reader on the Comments folder under its index directory only when needed and keeps one result
 * list per query, top-N or page key. It reuses both until the directory changes, the index is
 * written or CloseReader runs. Writing uses the same StandardAnalyzer and field names that queries
 * are parsed with, storing only the Id for reading back while the text is indexed but not stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Web;
using System.Web.Hosting;
using GarreLix.Resources.Shared;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using Lucene.Net.Store;
using Lucene.Net.Util;
using System.IO;
using System.Configuration;

namespace GarreLix.RDB.Data.StackExchange
{
    /// <summary>
    /// Parser node holding a single free-text term. It offers no property or operator choices, and
    /// its output is the raw query text rather than a predicate.
    /// </summary>
    public class CommentLuceneQueryParser : LuceneQueryParserBase
    {
        /// <summary>
        /// Starts in the Term stage, so the first token read is taken as the term itself.
        /// </summary>
        public CommentLuceneQueryParser()
        { State = Stage.Term; }


        public override string[] PropertyOpts { get { return new string[0]; } }
        public override string[] OpOpts { get { return new string[0];  } }
       


        protected override bool IsNotEmpty { get { return !string.IsNullOrEmpty(TermExpr); } }

        protected override List<string> SelectedProperties { get { return null; } }


        protected string TermExpr { get; set; }

        public override IExpressionNode CreateNew()
        {
            // Only the trigger and option loader carry over, so the new node's TermExpr is empty
            // and IsNotEmpty is false until it parses.
            return new CommentLuceneQueryParser() { SpaceTrigger = SpaceTrigger, LoadOptionsAsync = LoadOptionsAsync };
        }

        protected override bool MatchKeywordExpr(int pos, string TokenStr, out List<TextToken> Hits, out string Hints)
        {
            // Matching is delegated to a string predicate set to expect a value; its MatchState is
            // copied back so the caller sees the predicate's progress.
            StringPredicate pred = new StringPredicate();
            pred.State = TextToken.Kind.Value;
            bool m= pred.MatchOps(pos, TokenStr, out Hits, out Hints);
            MatchState = pred.MatchState;
            return m;
        }

        protected override bool ParseKeywordExpr(int pos, string InStr, TextToken NextToken, out int offset, out List<TextToken> Tokens, out int failPos)
        {
            StringPredicate pred = new StringPredicate();
            pred.State = TextToken.Kind.Value;
            // ExitState End makes the predicate finish this node after one value.
            pred.ExitState = (int)Stage.End;
            pred.Parent_ = this;

            if (pred.ParseExpr(pos, InStr, NextToken, out  offset, out Tokens, out failPos))
            {
                MatchState = pred.MatchState;
                TermExpr = pred.Value;
                // On success the last returned token is marked with the End stage, closing this
                // node, so a successful parse must yield at least one token.
                base.SetToken(Tokens[Tokens.Count - 1], this, (int)Stage.End, NextToken); //done
                return true;
            }
            else 
            {
                MatchState = pred.MatchState;
                return false; 
            }
        }

        public override Expression Output(Expression d, Expression p, bool translatestr, out string expr)
        {
            expr = TermExpr;

            // The term is emitted as a string constant; the searcher parses it as a Lucene query
            // later.
            return Expression.Constant(TermExpr);
        }

        public override  void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, Object entity, bool translatestr, out string expr)
        {
            expr = TermExpr;
            // The term is appended to the filter text exactly as typed.
            sqlexpr.FilterExpr.Append(expr);
        }

    }

    public class CommentLuceneSearcher : CommentRepoBase.ITextIndexProvider
    {

        /// <summary>
        /// Setting Parser with any other parser type leaves this field null, because of the "as"
        /// cast.
        /// </summary>
        private CommentLuceneQueryParser _parser = new CommentLuceneQueryParser();
        public DataParserBase Parser { get { return this._parser; } set { this._parser = value as CommentLuceneQueryParser; } }

        /// <summary>
        /// Result lists keyed by the raw query for SearchAll, "first-N-query" for SearchFirst and
        /// "block-page-size-query" for SearchBlock; cleared whenever the reader is closed or the
        /// directory changes.
        /// </summary>
        Dictionary<string, List<int>> cache = new Dictionary<string, List<int>>();
        string _currdir;
        IndexReader IReader;
        IndexSearcher searcher;
        QueryParser qparser;
        /// <summary>
        /// True means the reader must be (re)opened before the next search; it starts true so the
        /// first search opens it.
        /// </summary>
        bool indexerclosed = true;
        int? _max_fullindex_items=null;

        public string CurrIndexDir
        {
            get
            {
                if (_currdir == null)
                {
                  
                    char c = Path.DirectorySeparatorChar;
                    // With an application path of C:\site, the default is
                    // C:\site\App_Data\StackExchange\Indices, and comments live in its Comments
                    // subfolder.
                    _currdir = Path.Combine(
                          HostingEnvironment.ApplicationPhysicalPath ?? AppDomain.CurrentDomain.BaseDirectory,
                          "App_Data" + c + "StackExchange" + c + "Indices");                                     
              
                }
                return _currdir;
            }
            set
            {
                if (value != _currdir)
                {
                    _currdir = value;
                    // The reader is disposed at once only when the new location has no Comments
                    // index; otherwise the closed flag below makes SetupIndexer replace it on the
                    // next search.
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

                    //for next operation !!
                    cache.Clear();

                }
            }
        }

        private string subdir { get { return "Comments"; } }
        private int max_fullindex_items
        {
            get {
                // Read once per instance: a setting of "250" gives 250, while a missing or
                // non-numeric value such as "abc" gives 1000.
                if (!_max_fullindex_items.HasValue)
                {
                    if(!string.IsNullOrEmpty(ConfigurationManager.AppSettings["MaxFullindexItems"]))
                    {
                        int result;
                        if (int.TryParse(ConfigurationManager.AppSettings["MaxFullindexItems"], out result))
                            _max_fullindex_items = result;
                        else
                            _max_fullindex_items = 1000;
                    }
                    else
                    {
                        _max_fullindex_items = 1000;
                    }
                }
                return _max_fullindex_items.Value;                
            }
            
        }
       
        public List<int> SearchAll(CallContext cntx, string query)
        {
            List<int> Ids;
            // A cache hit returns the stored list itself, so callers share that instance.
            if (!cache.TryGetValue(query, out Ids))
            {
                Ids = new List<int>();
                // When SetupIndexer returns false, the empty list is still cached, and later calls
                // for this query stay empty until the cache is cleared.
                if (SetupIndexer(cntx))
                {

                    // A query with bad Lucene syntax throws here, and nothing is cached for it.
                    Query mq = qparser.Parse(query);
                    var collector = TopScoreDocCollector.Create(max_fullindex_items, true);
                    searcher.Search(mq, collector);
                    var hits = collector.GetTopDocs().ScoreDocs;

                    for (int i = 0; i < hits.Length; ++i)
                    {
                        var docId = hits[i].Doc;
                        Document d = searcher.Doc(docId);
                        // WriteIndex stores Id as its decimal string, and int.Parse turns it back
                        // into the comment Id.
                        Ids.Add(int.Parse(d.Get("Id")));
                    }

                }
                cache.Add(query, Ids);
            }
            return Ids;

        }

  

        public List<int> SearchFirst(CallContext cntx, string query, int number)
        {
            List<int> Ids;
            // The count is part of the key, so top-5 and top-10 for one query are cached
            // separately.
            string key = "first-" + number + "-" + query;
            if (!cache.TryGetValue(key, out Ids))
            {
                Ids = new List<int>();
                if (SetupIndexer(cntx))
                {
                    Query mq = qparser.Parse(query);
                    var collector = TopScoreDocCollector.Create(number, true);
                    searcher.Search(mq, collector);
                    var hits = collector.GetTopDocs().ScoreDocs;

                    for (int i = 0; i < hits.Length; ++i)
                    {
                        var docId = hits[i].Doc;
                        Document d = searcher.Doc(docId);
                        Ids.Add(int.Parse(d.Get("Id")));
                    }

                }
                cache.Add(key, Ids);
            }
            return Ids;
        }

        public List<int> SearchBlock(CallContext cntx, string query, int ipage, int pagesize)
        {
            // Page 0 is cut from SearchAll's list, which holds at most max_fullindex_items hits.
            if (ipage == 0) return SearchAll(cntx, query).Take(pagesize).ToList();

            List<int> Ids;
            string key = "block-" + ipage + "-" + pagesize + "-" + query;
            if (!cache.TryGetValue(key, out Ids))
            {
                Ids = new List<int>();
                if (SetupIndexer(cntx))
                {

                    Query mq = qparser.Parse(query);
                    // Collects all hits up to the end of the page, then keeps the last page. With
                    // ipage 2 and pagesize 10 it gathers 30 hits and keeps indices 20 to 29; fewer
                    // hits give a short or empty page.
                    var collector = TopScoreDocCollector.Create((ipage + 1) * pagesize, true);
                    searcher.Search(mq, collector);
                    var hits = collector.GetTopDocs().ScoreDocs;

                    for (int i = 0; i < hits.Length; ++i)
                    {
                        if (i >= ipage * pagesize)
                        {
                            var docId = hits[i].Doc;
                            Document d = searcher.Doc(docId);
                            Ids.Add(int.Parse(d.Get("Id")));
                        }
                    }

                }

                cache.Add(key, Ids);
            }
            return Ids;
        }
  

      
        /// <summary>
        /// writes the comments into the index this searcher reads (anew when recreate), with the analyzer it parses with
        /// </summary>
        public void WriteIndex(IEnumerable<Comment> comments, bool recreate)
        {
            // Same analyzer and version as the query parser in SetupIndexer, so indexed text and
            // query words are tokenized alike.
            var config = new IndexWriterConfig(LuceneVersion.LUCENE_48, new StandardAnalyzer(LuceneVersion.LUCENE_48));
            // CREATE discards the existing index; CREATE_OR_APPEND adds to it, or builds it if
            // absent.
            config.OpenMode = recreate ? OpenMode.CREATE : OpenMode.CREATE_OR_APPEND;
            using (var dir = FSDirectory.Open(new DirectoryInfo(Path.Combine(CurrIndexDir, subdir))))
            using (var writer = new IndexWriter(dir, config))
            {
                foreach (var e in comments)
                {
                    var doc = new Document();
                    doc.Add(new StringField("Id", e.Id.ToString(), Field.Store.YES));
                    doc.Add(new TextField("Text", e.Text ?? "", Field.Store.NO));
                    // Id is an untokenized StringField, so this term matches exactly one comment's
                    // documents; UpdateDocument deletes them and adds the new one, and a rewrite
                    // leaves no duplicates.
                    writer.UpdateDocument(new Term("Id", e.Id.ToString()), doc);
                }
            }
            // An open reader sees only the index as it was when opened, so it is dropped along
            // with cached results and the next search reopens it.
            CloseReader();
        }

        // the repository family's EntityUpdated handler: an added or updated comment goes into the index
        public static void OnEntityUpdated(EntitySetType set, int status, IDbEntity entity)
        {
            // Other entity types are ignored; the new searcher uses the default index directory
            // and appends.
            if (entity is Comment) new CommentLuceneSearcher().WriteIndex(new Comment[] { entity as Comment }, false);
        }

        public void ClearCache()
        {
            cache.Clear();
        }


        public void CloseReader()
        {
            cache.Clear();
            // Disposed and nulled so SetupIndexer opens a fresh reader on the next search.
            if (IReader != null) { IReader.Dispose(); IReader = null; }
            indexerclosed = true;
        }
     
        private bool SetupIndexer(CallContext cntx)
        {
            bool ret;


            // An open reader with the closed flag false is reused, and true is returned without
            // touching the disk.
            if (IReader == null || indexerclosed)
            {
                if (System.IO.Directory.Exists(Path.Combine(CurrIndexDir, subdir)))
                {
                    // An existing reader is disposed before it is replaced.
                    if (IReader != null) IReader.Dispose();

                    if (indexerclosed)
                    {
                        try
                        {
                          
                            var dir = FSDirectory.Open(new DirectoryInfo(Path.Combine(CurrIndexDir, subdir)));
                            IReader = DirectoryReader.Open(dir);
                            searcher = new IndexSearcher(IReader);
                            // Bare words search the Text field; a field prefix such as Id:42
                            // targets the stored Id instead.
                            qparser = new QueryParser(LuceneVersion.LUCENE_48, "Text", new StandardAnalyzer(LuceneVersion.LUCENE_48));
                            indexerclosed = false;
                            ret = true;
                        }
                        catch (Exception ee)
                        {
                            // The flag is left false before the failure is rethrown with the
                            // Lucene error as its inner exception.
                            indexerclosed = false;
                           
                            throw new Exception("Failed to load indices ...", ee);
                        }
                    }
                    else return false;

                }
                else
                {
                    // With no index folder, a search that needs a fresh reader throws.
                    if (indexerclosed)
                        throw new Exception("Search indices have not been built!");
                    else
                    {
                        indexerclosed = false;
                        return false;
                    }
                }

                
            }
            else return true;

            return ret;

        }
       
    }
}
