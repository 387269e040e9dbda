/*
 * Prepares a repository for one service call: it copies the caller's accepted languages into the
 * lexical context, lets the repository set up its operation context from the call context, and
 * then tries to turn one entity's query tokens into a filter expression. The entity is chosen by
 * checking the call's filter table against a fixed list of entity names in order, and only the
 * first name found is handled. That entity's tokens are joined into text and parsed into a new
 * filter of the entity's type by the provider of its first sort option. The filter is stored only
 * when parsing finishes on it.
 */
using GarreLix.RDB.Data.StackExchange;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Web.Hosting;
using System.ServiceModel.Activation;
using System.Runtime.Serialization.Json;

namespace GarreLix.RDB.Data.StackExchange
{
    /// <summary>
    /// Static helpers that the service classes call to prepare a repository from a call context
    /// before they do any repository work.
    /// </summary>
    public class RepoLoader
    {
        /// <summary>
        /// The assignment goes through the LexicContext type rather than an instance, so the
        /// language set here is held there and not inside the call context.
        /// </summary>
        private static void InitContext(CallContext cntx)
        {
            LexicContext.CurrentAcceptLang = cntx.AcceptLanguages;
        }

        /// <summary>
        /// Must run before any query on db, because it sets up the language and the operation
        /// context first. The filter step changes nothing in three cases: no listed entity name is
        /// a key, that entity has no sort options, or parsing does not finish on the new filter. In
        /// each of these cases FilterExprTable is left as it was.
        /// </summary>
        public static void SetupRepoDatabase(CallContext cntx, StackExchangeRepoBase db)
        {
            InitContext(cntx);

            db.InitOperationContext(cntx);

            // The else-if chain makes order matter. If the table has keys for both Badge and Post,
            // only Badge is tried, and a failed Badge parse does not fall through to Post.
            if (cntx.FilterTable.ContainsKey("Badge"))
            {
                List<QToken> tokens = cntx.FilterTable["Badge"];
                // Only the provider of the first sort option is used as the parser. When there are
                // no sort options, FirstOrDefault yields null and the whole branch is skipped.
                SortToken sortTok = BadgeRepoBase.GetSortOptions(false).FirstOrDefault();
                if (sortTok != null)
                {
                    string text = "";
                    foreach (QToken tok in tokens)
                    {
                        // Joins token names with single spaces, so tokens named a, b and c give "a
                        // b c". A separator is added only once text is non-empty, so a leading
                        // token with an empty name adds nothing.
                        text += (text == "" ? "" : " ") + tok.TkName;
                    }

                    IExpressionNode filter = new BadgeFilter();
                    // ParseBlock receives the new filter and the text and returns a node. The
                    // result is kept only if that node is the same filter instance that was passed
                    // in and the filter reports it is complete, so a partial parse or a different
                    // returned node is discarded.
                    IExpressionNode filterNode = sortTok.Provider.ParseBlock(filter, text);
                    if (filter == filterNode && (filter as BadgeFilter).IsCompleted)
                    {
                        // The key is "Category" for every entity, so later code finds the filter
                        // under the same key whichever entity matched, and any earlier value there
                        // is replaced.
                        cntx.FilterExprTable["Category"] = filter;

                        return;
                    }
                }
            }
            else
            if (cntx.FilterTable.ContainsKey("Comment"))
            {
                // Same steps as the Badge branch, using comment sort options and a CommentFilter;
                // reached only when Badge is not a key.
                List<QToken> tokens = cntx.FilterTable["Comment"];
                SortToken sortTok = CommentRepoBase.GetSortOptions(false).FirstOrDefault();
                if (sortTok != null)
                {
                    string text = "";
                    foreach (QToken tok in tokens)
                    {
                        text += (text == "" ? "" : " ") + tok.TkName;
                    }

                    IExpressionNode filter = new CommentFilter();
                    IExpressionNode filterNode = sortTok.Provider.ParseBlock(filter, text);
                    if (filter == filterNode && (filter as CommentFilter).IsCompleted)
                    {
                        cntx.FilterExprTable["Category"] = filter;

                        return;
                    }
                }
            }
            else
            if (cntx.FilterTable.ContainsKey("PostHistory"))
            {
                // PostHistory branch, tried only when neither Badge nor Comment is a key.
                List<QToken> tokens = cntx.FilterTable["PostHistory"];
                SortToken sortTok = PostHistoryRepoBase.GetSortOptions(false).FirstOrDefault();
                if (sortTok != null)
                {
                    string text = "";
                    foreach (QToken tok in tokens)
                    {
                        text += (text == "" ? "" : " ") + tok.TkName;
                    }

                    IExpressionNode filter = new PostHistoryFilter();
                    IExpressionNode filterNode = sortTok.Provider.ParseBlock(filter, text);
                    if (filter == filterNode && (filter as PostHistoryFilter).IsCompleted)
                    {
                        cntx.FilterExprTable["Category"] = filter;

                        return;
                    }
                }
            }
            else
            if (cntx.FilterTable.ContainsKey("PostHistoryType"))
            {
                // PostHistoryType branch, reached only when none of the three earlier names is a
                // key.
                List<QToken> tokens = cntx.FilterTable["PostHistoryType"];
                SortToken sortTok = PostHistoryTypeRepoBase.GetSortOptions(false).FirstOrDefault();
                if (sortTok != null)
                {
                    string text = "";
                    foreach (QToken tok in tokens)
                    {
                        text += (text == "" ? "" : " ") + tok.TkName;
                    }

                    IExpressionNode filter = new PostHistoryTypeFilter();
                    IExpressionNode filterNode = sortTok.Provider.ParseBlock(filter, text);
                    if (filter == filterNode && (filter as PostHistoryTypeFilter).IsCompleted)
                    {
                        cntx.FilterExprTable["Category"] = filter;

                        return;
                    }
                }
            }
            else
            if (cntx.FilterTable.ContainsKey("Post"))
            {
                // Post branch, tried only after the Badge, Comment, PostHistory and
                // PostHistoryType keys are all absent.
                List<QToken> tokens = cntx.FilterTable["Post"];
                SortToken sortTok = PostRepoBase.GetSortOptions(false).FirstOrDefault();
                if (sortTok != null)
                {
                    string text = "";
                    foreach (QToken tok in tokens)
                    {
                        text += (text == "" ? "" : " ") + tok.TkName;
                    }

                    IExpressionNode filter = new PostFilter();
                    IExpressionNode filterNode = sortTok.Provider.ParseBlock(filter, text);
                    if (filter == filterNode && (filter as PostFilter).IsCompleted)
                    {
                        cntx.FilterExprTable["Category"] = filter;

                        return;
                    }
                }
            }
            else
            if (cntx.FilterTable.ContainsKey("PostTag"))
            {
                // PostTag branch; the same join, parse and completeness check apply, with PostTag
                // sort options.
                List<QToken> tokens = cntx.FilterTable["PostTag"];
                SortToken sortTok = PostTagRepoBase.GetSortOptions(false).FirstOrDefault();
                if (sortTok != null)
                {
                    string text = "";
                    foreach (QToken tok in tokens)
                    {
                        text += (text == "" ? "" : " ") + tok.TkName;
                    }

                    IExpressionNode filter = new PostTagFilter();
                    IExpressionNode filterNode = sortTok.Provider.ParseBlock(filter, text);
                    if (filter == filterNode && (filter as PostTagFilter).IsCompleted)
                    {
                        cntx.FilterExprTable["Category"] = filter;

                        return;
                    }
                }
            }
            else
            if (cntx.FilterTable.ContainsKey("PostType"))
            {
                // PostType branch, reached only when every earlier name in the chain is absent.
                List<QToken> tokens = cntx.FilterTable["PostType"];
                SortToken sortTok = PostTypeRepoBase.GetSortOptions(false).FirstOrDefault();
                if (sortTok != null)
                {
                    string text = "";
                    foreach (QToken tok in tokens)
                    {
                        text += (text == "" ? "" : " ") + tok.TkName;
                    }

                    IExpressionNode filter = new PostTypeFilter();
                    IExpressionNode filterNode = sortTok.Provider.ParseBlock(filter, text);
                    if (filter == filterNode && (filter as PostTypeFilter).IsCompleted)
                    {
                        cntx.FilterExprTable["Category"] = filter;

                        return;
                    }
                }
            }
            else
            if (cntx.FilterTable.ContainsKey("Tag"))
            {
                // Tag branch; a successful parse again lands under the shared "Category" key.
                List<QToken> tokens = cntx.FilterTable["Tag"];
                SortToken sortTok = TagRepoBase.GetSortOptions(false).FirstOrDefault();
                if (sortTok != null)
                {
                    string text = "";
                    foreach (QToken tok in tokens)
                    {
                        text += (text == "" ? "" : " ") + tok.TkName;
                    }

                    IExpressionNode filter = new TagFilter();
                    IExpressionNode filterNode = sortTok.Provider.ParseBlock(filter, text);
                    if (filter == filterNode && (filter as TagFilter).IsCompleted)
                    {
                        cntx.FilterExprTable["Category"] = filter;

                        return;
                    }
                }
            }
            else
            if (cntx.FilterTable.ContainsKey("User"))
            {
                // User branch, built from UserRepoBase sort options and a UserFilter.
                List<QToken> tokens = cntx.FilterTable["User"];
                SortToken sortTok = UserRepoBase.GetSortOptions(false).FirstOrDefault();
                if (sortTok != null)
                {
                    string text = "";
                    foreach (QToken tok in tokens)
                    {
                        text += (text == "" ? "" : " ") + tok.TkName;
                    }

                    IExpressionNode filter = new UserFilter();
                    IExpressionNode filterNode = sortTok.Provider.ParseBlock(filter, text);
                    if (filter == filterNode && (filter as UserFilter).IsCompleted)
                    {
                        cntx.FilterExprTable["Category"] = filter;

                        return;
                    }
                }
            }
            else
            if (cntx.FilterTable.ContainsKey("Vote"))
            {
                // Vote branch, second to last in the chain.
                List<QToken> tokens = cntx.FilterTable["Vote"];
                SortToken sortTok = VoteRepoBase.GetSortOptions(false).FirstOrDefault();
                if (sortTok != null)
                {
                    string text = "";
                    foreach (QToken tok in tokens)
                    {
                        text += (text == "" ? "" : " ") + tok.TkName;
                    }

                    IExpressionNode filter = new VoteFilter();
                    IExpressionNode filterNode = sortTok.Provider.ParseBlock(filter, text);
                    if (filter == filterNode && (filter as VoteFilter).IsCompleted)
                    {
                        cntx.FilterExprTable["Category"] = filter;

                        return;
                    }
                }
            }
            else
            if (cntx.FilterTable.ContainsKey("VoteType"))
            {
                // Last name in the chain. When even this key is absent, the method ends having
                // only set up the language and the operation context.
                List<QToken> tokens = cntx.FilterTable["VoteType"];
                SortToken sortTok = VoteTypeRepoBase.GetSortOptions(false).FirstOrDefault();
                if (sortTok != null)
                {
                    string text = "";
                    foreach (QToken tok in tokens)
                    {
                        text += (text == "" ? "" : " ") + tok.TkName;
                    }

                    IExpressionNode filter = new VoteTypeFilter();
                    IExpressionNode filterNode = sortTok.Provider.ParseBlock(filter, text);
                    // The cast cannot give null here, because filter was just created as a
                    // VoteTypeFilter.
                    if (filter == filterNode && (filter as VoteTypeFilter).IsCompleted)
                    {
                        cntx.FilterExprTable["Category"] = filter;

                        return;
                    }
                }
            }
        }
    }
}
