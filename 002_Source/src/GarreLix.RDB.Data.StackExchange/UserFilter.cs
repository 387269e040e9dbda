/*
 * Builds the filter node for User rows in a query-expression tree and turns it into either a LINQ
 * predicate or SQL joins. The constructor registers one predicate per scalar User column, plus six
 * "Dot" leads that step into related Badge, Comment, PostHistory, Post (as owner and as last
 * editor) and Vote rows. GetFilter creates the child filter for such a lead on first use and links
 * it back through OutterExpr. ChainTrans and SqlChainTrans check those child filters in a fixed
 * order, translate only the first one that is set, and fall back to the base class when none is.
 * The Options list offered to a caller switches to a reduced list while childUop, or Uop outside a
 * group, is set.
 */
using GarreLix.RDB.Data.StackExchange.Resources;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.ServiceModel;
using System.Linq;
using System.Reflection;
using System.Collections;
namespace GarreLix.RDB.Data.StackExchange
{
		/// <summary>
		/// Filter node whose predicates and navigations target the Users table in the dbo schema.
		/// Scalar tests come from the registered predicates, while tests on related rows go through
		/// the six cached child filters held below.
		/// </summary>
		public class UserFilter : FilterExpr
		{
				/// <summary>
				/// The default constructor builds the top-level form, which offers the "(" and "!"
				/// options.
				/// </summary>
				public UserFilter() : this(false) {}
				/// <summary>
				/// Passing true for MemberOpts builds the reduced form used as a child behind a Dot
				/// lead. That form has no "(" or "!" entries and an empty alternate list, and the
				/// value is also kept in MemberAccess.
				/// </summary>
				public UserFilter(bool MemberOpts)
				{
						// The order of additions is the order of the options list: scalar columns
						// first, then the six navigation leads, then the sub-expression and Not
						// entries.
						_options = new List<PredicateMap>();
						EntityType = typeof(User);

						PredicateMap pmap;

						// Id is a non-nullable Int32, so its parser uses Int32.Parse. "42" gives
						// 42, while "abc" throws FormatException and "3000000000" throws
						// OverflowException; neither yields null.
						NumericPredicate __Id = new NumericPredicate("dbo",
								"Users",
								typeof(User),
								typeof(Int32),
								"Id",
								"Id",
								false,
								false,
								(string v) => { return Int32.Parse(v); }
						);
						// Each predicate is pointed back at this node through Parent_ before it is
						// wrapped in its map.
						__Id.Parent_ = this;
						// The PredicateMap pairs schema "dbo", table "Users", the option key and
						// the lead text with the predicate. For scalar columns the key and the
						// lead are both the column name.
						pmap = new PredicateMap("dbo",
								"Users",
								"Id",
								"Id",
								__Id);
						// Maps are appended to a plain List, so nothing here rejects a duplicate
						// key.
						_options.Add(pmap);

						// CreationDate is a non-nullable DateTime built with DateTimeKind.Utc, as
						// is LastAccessDate below.
						DateTimePredicate __CreationDate = new DateTimePredicate("dbo",
								"Users",
								typeof(User),
								typeof(DateTime),
								"CreationDate",
								"CreationDate",
								false,
								false,
								DateTimeKind.Utc
						);
						__CreationDate.Parent_ = this;
						pmap = new PredicateMap("dbo",
								"Users",
								"CreationDate",
								"CreationDate",
								__CreationDate);
						_options.Add(pmap);

						// StringPredicate takes no parser. Instead, string columns get xType_ and
						// dbType_ set after construction, and only the four string predicates in
						// this constructor receive them.
						StringPredicate __DisplayName = new StringPredicate("dbo",
								"Users",
								typeof(User),
								typeof(String),
								"DisplayName",
								"DisplayName",
								false,
								false
								);

						 __DisplayName.xType_ = "String";
						 __DisplayName.dbType_ = "NVarChar";
						__DisplayName.Parent_ = this;
						pmap = new PredicateMap("dbo",
								"Users",
								"DisplayName",
								"DisplayName",
								__DisplayName);
						_options.Add(pmap);

						NumericPredicate __DownVotes = new NumericPredicate("dbo",
								"Users",
								typeof(User),
								typeof(Int32),
								"DownVotes",
								"DownVotes",
								false,
								false,
								(string v) => { return Int32.Parse(v); }
						);
						__DownVotes.Parent_ = this;
						pmap = new PredicateMap("dbo",
								"Users",
								"DownVotes",
								"DownVotes",
								__DownVotes);
						_options.Add(pmap);

						NumericPredicate __UpVotes = new NumericPredicate("dbo",
								"Users",
								typeof(User),
								typeof(Int32),
								"UpVotes",
								"UpVotes",
								false,
								false,
								(string v) => { return Int32.Parse(v); }
						);
						__UpVotes.Parent_ = this;
						pmap = new PredicateMap("dbo",
								"Users",
								"UpVotes",
								"UpVotes",
								__UpVotes);
						_options.Add(pmap);

						// AboutMe, Location and WebsiteUrl pass true for the first flag, where
						// DisplayName passes false. The second flag is false for all four string
						// columns.
						StringPredicate __AboutMe = new StringPredicate("dbo",
								"Users",
								typeof(User),
								typeof(String),
								"AboutMe",
								"AboutMe",
								true,
								false
								);

						 __AboutMe.xType_ = "String";
						 __AboutMe.dbType_ = "NVarChar";
						__AboutMe.Parent_ = this;
						pmap = new PredicateMap("dbo",
								"Users",
								"AboutMe",
								"AboutMe",
								__AboutMe);
						_options.Add(pmap);

						// Age, Reputation and Views are Nullable<Int32> and parse with TryParse,
						// so unreadable text maps to null instead of throwing. "17" gives 17,
						// while "x" or an out-of-range "99999999999" gives null.
						NumericPredicate __Age = new NumericPredicate("dbo",
								"Users",
								typeof(User),
								typeof(Nullable<Int32>),
								"Age",
								"Age",
								true,
								true,
								(string v) =>
								{
										Int32 outv;
										if (Int32.TryParse(v, out outv))
												return outv;
										return null;

								}
						);
						__Age.Parent_ = this;
						pmap = new PredicateMap("dbo",
								"Users",
								"Age",
								"Age",
								__Age);
						_options.Add(pmap);

						// LastAccessDate is the nullable DateTime counterpart of CreationDate and
						// passes true for both flags, the same pattern as the nullable numeric
						// columns.
						DateTimePredicate __LastAccessDate = new DateTimePredicate("dbo",
								"Users",
								typeof(User),
								typeof(Nullable<DateTime>),
								"LastAccessDate",
								"LastAccessDate",
								true,
								true,
								DateTimeKind.Utc
						);
						__LastAccessDate.Parent_ = this;
						pmap = new PredicateMap("dbo",
								"Users",
								"LastAccessDate",
								"LastAccessDate",
								__LastAccessDate);
						_options.Add(pmap);

						StringPredicate __Location = new StringPredicate("dbo",
								"Users",
								typeof(User),
								typeof(String),
								"Location",
								"Location",
								true,
								false
								);

						 __Location.xType_ = "String";
						 __Location.dbType_ = "NVarChar";
						__Location.Parent_ = this;
						pmap = new PredicateMap("dbo",
								"Users",
								"Location",
								"Location",
								__Location);
						_options.Add(pmap);

						// Reputation uses the same TryParse-to-null parser as Age.
						NumericPredicate __Reputation = new NumericPredicate("dbo",
								"Users",
								typeof(User),
								typeof(Nullable<Int32>),
								"Reputation",
								"Reputation",
								true,
								true,
								(string v) =>
								{
										Int32 outv;
										if (Int32.TryParse(v, out outv))
												return outv;
										return null;

								}
						);
						__Reputation.Parent_ = this;
						pmap = new PredicateMap("dbo",
								"Users",
								"Reputation",
								"Reputation",
								__Reputation);
						_options.Add(pmap);

						NumericPredicate __Views = new NumericPredicate("dbo",
								"Users",
								typeof(User),
								typeof(Nullable<Int32>),
								"Views",
								"Views",
								true,
								true,
								(string v) =>
								{
										Int32 outv;
										if (Int32.TryParse(v, out outv))
												return outv;
										return null;

								}
						);
						__Views.Parent_ = this;
						pmap = new PredicateMap("dbo",
								"Users",
								"Views",
								"Views",
								__Views);
						_options.Add(pmap);

						StringPredicate __WebsiteUrl = new StringPredicate("dbo",
								"Users",
								typeof(User),
								typeof(String),
								"WebsiteUrl",
								"WebsiteUrl",
								true,
								false
								);

						 __WebsiteUrl.xType_ = "String";
						 __WebsiteUrl.dbType_ = "NVarChar";
						__WebsiteUrl.Parent_ = this;
						pmap = new PredicateMap("dbo",
								"Users",
								"WebsiteUrl",
								"WebsiteUrl",
								__WebsiteUrl);
						_options.Add(pmap);

						// Navigation leads carry no predicate. Their lead text ends in "." and is
						// what IsParentAccess and GetFilter match; the option key is the lead
						// without the dot, followed by "Dot".
						pmap = new PredicateMap("dbo",
								"Users",
								"BadgeDot",
								"Badge.",
								null);
						_options.Add(pmap);

						pmap = new PredicateMap("dbo",
								"Users",
								"CommentDot",
								"Comment.",
								null);
						_options.Add(pmap);

						pmap = new PredicateMap("dbo",
								"Users",
								"PostHistoryDot",
								"PostHistory.",
								null);
						_options.Add(pmap);

						// Two leads target Posts: Post_OwnerUserId and Post_LastEditorUserId.
						// SqlChainTrans joins them on OwnerUserId and on LastEditorUserId
						// respectively.
						pmap = new PredicateMap("dbo",
								"Users",
								"Post_OwnerUserIdDot",
								"Post_OwnerUserId.",
								null);
						_options.Add(pmap);

						pmap = new PredicateMap("dbo",
								"Users",
								"Post_LastEditorUserIdDot",
								"Post_LastEditorUserId.",
								null);
						_options.Add(pmap);

						pmap = new PredicateMap("dbo",
								"Users",
								"VoteDot",
								"Vote.",
								null);
						_options.Add(pmap);

						// Only the top-level form offers "(" for a sub-expression and "!" for Not.
						// Child filters created by GetFilter pass true and so omit both.
						if (!MemberOpts)
						{
								pmap = new PredicateMap("dbo",
									"Users",
									"",
									"(",
									null);
								pmap.Description = "Sub-expression";
								_options.Add(pmap);
						}
						if (!MemberOpts)
						{
								pmap = new PredicateMap("dbo",
									"Users",
									"",
									"!",
									null);
								pmap.Description = "Not";
								_options.Add(pmap);
						}

						// alter options
						_alterOptions = new List<PredicateMap>();
						// The alternate list holds only the sub-expression entry, and it stays
						// empty for the child form. Options returns it in place of the full list
						// under the conditions checked there.
						if (!MemberOpts)
						{
								pmap = new PredicateMap("dbo",
									"Users",
									"",
									"(",
									null);
								pmap.Description = "Sub-expression";
								_alterOptions.Add(pmap);
						}

						// MemberAccess is set last and mirrors the constructor argument.
						MemberAccess = MemberOpts;
				}

				/// <summary>
				/// Wrapper over the __Badge backing field. It stays null until GetFilter("Badge.")
				/// creates it, and ChainTrans and SqlChainTrans test it before the other five
				/// navigations.
				/// </summary>
				protected BadgeFilter _Badge
				{
						get
						{
								return __Badge;
						}
						set
						{
								__Badge = value;
						}
				}
				protected CommentFilter _Comment
				{
						get
						{
								return __Comment;
						}
						set
						{
								__Comment = value;
						}
				}
				protected PostHistoryFilter _PostHistory
				{
						get
						{
								return __PostHistory;
						}
						set
						{
								__PostHistory = value;
						}
				}
				/// <summary>
				/// The two Post properties are separate slots, so owner and last-editor conditions
				/// keep separate child filters and separate joins.
				/// </summary>
				protected PostFilter _Post_OwnerUserId
				{
						get
						{
								return __Post_OwnerUserId;
						}
						set
						{
								__Post_OwnerUserId = value;
						}
				}
				protected PostFilter _Post_LastEditorUserId
				{
						get
						{
								return __Post_LastEditorUserId;
						}
						set
						{
								__Post_LastEditorUserId = value;
						}
				}
				protected VoteFilter _Vote
				{
						get
						{
								return __Vote;
						}
						set
						{
								__Vote = value;
						}
				}

				/// <summary>
				/// Copies only EOF onto a fresh default (top-level) instance. No predicates, child
				/// filters or MemberAccess setting carry over.
				/// </summary>
				public override IExpressionNode CreateNew()
				{
						return new UserFilter { EOF = this.EOF };
				}
				/// <summary>
				/// Same as CreateNew(), but it also sets IsHost from the argument.
				/// </summary>
				public override FilterExpr CreateNew(bool host)
				{
						return new UserFilter { IsHost = host, EOF = this.EOF };

				}

				/// <summary>
				/// Chooses which option list a caller may pick from next.
				/// </summary>
				public override List<PredicateMap> Options
				{
						get
						{
								// When childUop is set, or Uop is set on a node that is not a
								// group, only the alternate list is offered; otherwise the full
								// list is. For example, a top-level node with Uop set and IsGroup
								// false yields just the "(" entry, and a child-form node in the
								// same state yields none.
								if (this.childUop != null || (Uop != null && !IsGroup))
										return _alterOptions;
								return _options;
						}
				}

				/// <summary>
				/// Exact, case-sensitive match against the six lead texts, including the trailing
				/// dot. "Badge" without the dot, or "badge.", returns false.
				/// </summary>
				public override bool IsParentAccess(string Lead)
				{
						return Lead == "Badge." || Lead == "Comment." || Lead == "PostHistory." || Lead == "Post_OwnerUserId." || Lead == "Post_LastEditorUserId." || Lead == "Vote.";
				}

				/// <summary>
				/// Returns the child filter for a navigation lead, creating it once and reusing it
				/// on later calls. Any other text, including scalar column names, returns null.
				/// </summary>
				public override IExpressionNode GetFilter(string Lead)
				{
						switch (Lead)
						{
								case "Badge.":
										// Lazy creation keeps one child per lead. Repeated calls
										// with "Badge." keep building on the same BadgeFilter
										// instead of replacing earlier conditions.
										if (_Badge == null)
										{
												// The child uses the member form (true), so its
												// options exclude "(" and "!".
												_Badge = new BadgeFilter(true);

												// OutterExpr links the child back to this User node.
												_Badge.OutterExpr = this;

										}
										return _Badge;

								case "Comment.":
										if (_Comment == null)
										{
												_Comment = new CommentFilter(true);

												_Comment.OutterExpr = this;

										}
										return _Comment;

								case "PostHistory.":
										if (_PostHistory == null)
										{
												_PostHistory = new PostHistoryFilter(true);

												_PostHistory.OutterExpr = this;

										}
										return _PostHistory;

								// The owner and last-editor leads both build PostFilter instances
								// but store them in separate fields.
								case "Post_OwnerUserId.":
										if (_Post_OwnerUserId == null)
										{
												_Post_OwnerUserId = new PostFilter(true);

												_Post_OwnerUserId.OutterExpr = this;

										}
										return _Post_OwnerUserId;

								case "Post_LastEditorUserId.":
										if (_Post_LastEditorUserId == null)
										{
												_Post_LastEditorUserId = new PostFilter(true);

												_Post_LastEditorUserId.OutterExpr = this;

										}
										return _Post_LastEditorUserId;

								case "Vote.":
										if (_Vote == null)
										{
												_Vote = new VoteFilter(true);

												_Vote.OutterExpr = this;

										}
										return _Vote;

						}
						// Unknown leads fall through the switch to null.
						return null;
				}


				/// <summary>
				/// Builds the LINQ expression for the first child filter that is set, in the order
				/// Badge, Comment, PostHistory, Post_OwnerUserId, Post_LastEditorUserId, Vote; any
				/// later ones are ignored on this call. d is the User expression whose collection
				/// members are read. For a Badge child the result has the shape d.BadgeEnum.Any(x
				/// =&gt; child predicate), or p.BadgeEnum.Any(...) when p is given.
				/// </summary>
				public override Expression ChainTrans(Expression d, Expression p, Boolean translatestr, out String strexpr)
				{

						if (_Badge != null)
						{
                                // When p is supplied, its BadgeEnum member becomes the argument to
                                // Any. d's member is still read below to decide between Enumerable
                                // and Queryable.
                                if (p != null)
                                    p = Expression.PropertyOrField(p, "BadgeEnum");

                                // lmter supplies the type test, and serves as the source
                                // collection only when p is null.
                                var lmter = Expression.PropertyOrField(d, "BadgeEnum");
                                // Matches the interface whose Name is exactly "IQueryable".
                                // Generic IQueryable<T> has a different Name, but any type
                                // implementing it also implements the non-generic interface, so
                                // both cases are detected.
                                var acc_iqry = lmter.Type.GetInterfaces().Where(t => t.Name == "IQueryable").Any();
                                // Lambda parameter typed as Badge; the child filter builds its
                                // predicate against this parameter.
                                var _x = Expression.Parameter(typeof(Badge), "x");

                                // The child receives null for its own p and writes its text form
                                // into strexpr, which is rewrapped further down.
                                Expression _expr__Badge = _Badge.Output(_x, null, translatestr, out strexpr);

                                // Expression.Lambda throws if the child's expression is not of
                                // type Boolean.
                                var exprLmdBadge = Expression.Lambda<Func<Badge, Boolean>>(_expr__Badge, _x);

                                var obj = p != null? p: lmter;
                                MethodInfo method;
                                // For in-memory collections this picks
                                // Enumerable.Any<T>(IEnumerable<T>, Func<T,bool>). Among the
                                // two-parameter generic Any overloads, exactly one takes
                                // IEnumerable<> then Func<,>, and Single throws if that ever stops
                                // being exactly one.
                                if (!acc_iqry)
                                {
                                    var methods = typeof(Enumerable).GetMethods();

                                    method = methods.Where(m => m.Name == "Any" && m.GetParameters().Length == 2 && m.IsGenericMethod)
                                    .Where(m => (m.GetParameters()[0].ParameterType.IsGenericType && m.GetParameters()[1].ParameterType.IsGenericType) &&
                                        m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(IEnumerable<>) &&
                                        m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Func<,>)
                                    )
                                    .Single();

                                    // Closing the method over Badge gives Any<Badge>, whose
                                    // parameters match obj and the Func<Badge,bool> lambda.
                                    method = method.MakeGenericMethod(new Type[] { typeof(Badge) });
                                }
                                else
                                {
                                    // For queryable members, the Queryable overload whose
                                    // parameters are IQueryable<> and Expression<> is selected
                                    // with the same filtering.
                                    var methods = typeof(Queryable).GetMethods();

                                    method = methods.Where(m => m.Name == "Any" && m.GetParameters().Length == 2 && m.IsGenericMethod)
                                    .Where(m => (m.GetParameters()[0].ParameterType.IsGenericType && m.GetParameters()[1].ParameterType.IsGenericType) &&
                                        m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(IQueryable<>) &&
                                        m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Expression<>)
                                    )
                                    .Single();

                                    method = method.MakeGenericMethod(new Type[] { typeof(Badge), typeof(Func<Badge, bool>) });
                                }
                                // The call is static, so its instance argument is null; the
                                // arguments are the collection expression and the lambda.
                                var expr = Expression.Call(null, method, obj, exprLmdBadge);



                                // With translatestr set, the child's text is placed into
                                // MemberAccessFmt together with the translated "Badge" label;
                                // otherwise strexpr is cleared.
                                strexpr = translatestr ? String.Format(StringResources.MemberAccessFmt, LexicContext.TranslateResource("Badge"), strexpr):"";

                                // Returning here is what limits each call to translating a single
                                // navigation.
                                return expr;
						}
						// Same construction over CommentEnum, with element type Comment and label
						// "Comment".
						if (_Comment != null)
						{
                                if (p != null)
                                    p = Expression.PropertyOrField(p, "CommentEnum");

                                var lmter = Expression.PropertyOrField(d, "CommentEnum");
                                var acc_iqry = lmter.Type.GetInterfaces().Where(t => t.Name == "IQueryable").Any();
                                var _x = Expression.Parameter(typeof(Comment), "x");

                                Expression _expr__Comment = _Comment.Output(_x, null, translatestr, out strexpr);

                                var exprLmdComment = Expression.Lambda<Func<Comment, Boolean>>(_expr__Comment, _x);

                                var obj = p != null? p: lmter;
                                MethodInfo method;
                                if (!acc_iqry)
                                {
                                    var methods = typeof(Enumerable).GetMethods();

                                    method = methods.Where(m => m.Name == "Any" && m.GetParameters().Length == 2 && m.IsGenericMethod)
                                    .Where(m => (m.GetParameters()[0].ParameterType.IsGenericType && m.GetParameters()[1].ParameterType.IsGenericType) &&
                                        m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(IEnumerable<>) &&
                                        m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Func<,>)
                                    )
                                    .Single();

                                    method = method.MakeGenericMethod(new Type[] { typeof(Comment) });
                                }
                                else
                                {
                                    var methods = typeof(Queryable).GetMethods();

                                    method = methods.Where(m => m.Name == "Any" && m.GetParameters().Length == 2 && m.IsGenericMethod)
                                    .Where(m => (m.GetParameters()[0].ParameterType.IsGenericType && m.GetParameters()[1].ParameterType.IsGenericType) &&
                                        m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(IQueryable<>) &&
                                        m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Expression<>)
                                    )
                                    .Single();

                                    method = method.MakeGenericMethod(new Type[] { typeof(Comment), typeof(Func<Comment, bool>) });
                                }
                                var expr = Expression.Call(null, method, obj, exprLmdComment);



                                strexpr = translatestr ? String.Format(StringResources.MemberAccessFmt, LexicContext.TranslateResource("Comment"), strexpr):"";

                                return expr;
						}
						// Same construction over PostHistoryEnum, with element type PostHistory.
						if (_PostHistory != null)
						{
                                if (p != null)
                                    p = Expression.PropertyOrField(p, "PostHistoryEnum");

                                var lmter = Expression.PropertyOrField(d, "PostHistoryEnum");
                                var acc_iqry = lmter.Type.GetInterfaces().Where(t => t.Name == "IQueryable").Any();
                                var _x = Expression.Parameter(typeof(PostHistory), "x");

                                Expression _expr__PostHistory = _PostHistory.Output(_x, null, translatestr, out strexpr);

                                var exprLmdPostHistory = Expression.Lambda<Func<PostHistory, Boolean>>(_expr__PostHistory, _x);

                                var obj = p != null? p: lmter;
                                MethodInfo method;
                                if (!acc_iqry)
                                {
                                    var methods = typeof(Enumerable).GetMethods();

                                    method = methods.Where(m => m.Name == "Any" && m.GetParameters().Length == 2 && m.IsGenericMethod)
                                    .Where(m => (m.GetParameters()[0].ParameterType.IsGenericType && m.GetParameters()[1].ParameterType.IsGenericType) &&
                                        m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(IEnumerable<>) &&
                                        m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Func<,>)
                                    )
                                    .Single();

                                    method = method.MakeGenericMethod(new Type[] { typeof(PostHistory) });
                                }
                                else
                                {
                                    var methods = typeof(Queryable).GetMethods();

                                    method = methods.Where(m => m.Name == "Any" && m.GetParameters().Length == 2 && m.IsGenericMethod)
                                    .Where(m => (m.GetParameters()[0].ParameterType.IsGenericType && m.GetParameters()[1].ParameterType.IsGenericType) &&
                                        m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(IQueryable<>) &&
                                        m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Expression<>)
                                    )
                                    .Single();

                                    method = method.MakeGenericMethod(new Type[] { typeof(PostHistory), typeof(Func<PostHistory, bool>) });
                                }
                                var expr = Expression.Call(null, method, obj, exprLmdPostHistory);



                                strexpr = translatestr ? String.Format(StringResources.MemberAccessFmt, LexicContext.TranslateResource("PostHistory"), strexpr):"";

                                return expr;
						}
						// Owner branch reads Post_OwnerUserIdEnum with element type Post.
						if (_Post_OwnerUserId != null)
						{
                                if (p != null)
                                    p = Expression.PropertyOrField(p, "Post_OwnerUserIdEnum");

                                var lmter = Expression.PropertyOrField(d, "Post_OwnerUserIdEnum");
                                var acc_iqry = lmter.Type.GetInterfaces().Where(t => t.Name == "IQueryable").Any();
                                var _x = Expression.Parameter(typeof(Post), "x");

                                Expression _expr__Post_OwnerUserId = _Post_OwnerUserId.Output(_x, null, translatestr, out strexpr);

                                var exprLmdPost_OwnerUserId = Expression.Lambda<Func<Post, Boolean>>(_expr__Post_OwnerUserId, _x);

                                var obj = p != null? p: lmter;
                                MethodInfo method;
                                if (!acc_iqry)
                                {
                                    var methods = typeof(Enumerable).GetMethods();

                                    method = methods.Where(m => m.Name == "Any" && m.GetParameters().Length == 2 && m.IsGenericMethod)
                                    .Where(m => (m.GetParameters()[0].ParameterType.IsGenericType && m.GetParameters()[1].ParameterType.IsGenericType) &&
                                        m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(IEnumerable<>) &&
                                        m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Func<,>)
                                    )
                                    .Single();

                                    method = method.MakeGenericMethod(new Type[] { typeof(Post) });
                                }
                                else
                                {
                                    var methods = typeof(Queryable).GetMethods();

                                    method = methods.Where(m => m.Name == "Any" && m.GetParameters().Length == 2 && m.IsGenericMethod)
                                    .Where(m => (m.GetParameters()[0].ParameterType.IsGenericType && m.GetParameters()[1].ParameterType.IsGenericType) &&
                                        m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(IQueryable<>) &&
                                        m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Expression<>)
                                    )
                                    .Single();

                                    method = method.MakeGenericMethod(new Type[] { typeof(Post), typeof(Func<Post, bool>) });
                                }
                                var expr = Expression.Call(null, method, obj, exprLmdPost_OwnerUserId);



                                strexpr = translatestr ? String.Format(StringResources.MemberAccessFmt, LexicContext.TranslateResource("Post_OwnerUserId"), strexpr):"";

                                return expr;
						}
						// The last-editor branch differs from the owner branch only in member name
						// (Post_LastEditorUserIdEnum) and label.
						if (_Post_LastEditorUserId != null)
						{
                                if (p != null)
                                    p = Expression.PropertyOrField(p, "Post_LastEditorUserIdEnum");

                                var lmter = Expression.PropertyOrField(d, "Post_LastEditorUserIdEnum");
                                var acc_iqry = lmter.Type.GetInterfaces().Where(t => t.Name == "IQueryable").Any();
                                var _x = Expression.Parameter(typeof(Post), "x");

                                Expression _expr__Post_LastEditorUserId = _Post_LastEditorUserId.Output(_x, null, translatestr, out strexpr);

                                var exprLmdPost_LastEditorUserId = Expression.Lambda<Func<Post, Boolean>>(_expr__Post_LastEditorUserId, _x);

                                var obj = p != null? p: lmter;
                                MethodInfo method;
                                if (!acc_iqry)
                                {
                                    var methods = typeof(Enumerable).GetMethods();

                                    method = methods.Where(m => m.Name == "Any" && m.GetParameters().Length == 2 && m.IsGenericMethod)
                                    .Where(m => (m.GetParameters()[0].ParameterType.IsGenericType && m.GetParameters()[1].ParameterType.IsGenericType) &&
                                        m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(IEnumerable<>) &&
                                        m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Func<,>)
                                    )
                                    .Single();

                                    method = method.MakeGenericMethod(new Type[] { typeof(Post) });
                                }
                                else
                                {
                                    var methods = typeof(Queryable).GetMethods();

                                    method = methods.Where(m => m.Name == "Any" && m.GetParameters().Length == 2 && m.IsGenericMethod)
                                    .Where(m => (m.GetParameters()[0].ParameterType.IsGenericType && m.GetParameters()[1].ParameterType.IsGenericType) &&
                                        m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(IQueryable<>) &&
                                        m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Expression<>)
                                    )
                                    .Single();

                                    method = method.MakeGenericMethod(new Type[] { typeof(Post), typeof(Func<Post, bool>) });
                                }
                                var expr = Expression.Call(null, method, obj, exprLmdPost_LastEditorUserId);



                                strexpr = translatestr ? String.Format(StringResources.MemberAccessFmt, LexicContext.TranslateResource("Post_LastEditorUserId"), strexpr):"";

                                return expr;
						}
						// Vote is checked last, so it is translated only when none of the other
						// five child filters is set.
						if (_Vote != null)
						{
                                if (p != null)
                                    p = Expression.PropertyOrField(p, "VoteEnum");

                                var lmter = Expression.PropertyOrField(d, "VoteEnum");
                                var acc_iqry = lmter.Type.GetInterfaces().Where(t => t.Name == "IQueryable").Any();
                                var _x = Expression.Parameter(typeof(Vote), "x");

                                Expression _expr__Vote = _Vote.Output(_x, null, translatestr, out strexpr);

                                var exprLmdVote = Expression.Lambda<Func<Vote, Boolean>>(_expr__Vote, _x);

                                var obj = p != null? p: lmter;
                                MethodInfo method;
                                if (!acc_iqry)
                                {
                                    var methods = typeof(Enumerable).GetMethods();

                                    method = methods.Where(m => m.Name == "Any" && m.GetParameters().Length == 2 && m.IsGenericMethod)
                                    .Where(m => (m.GetParameters()[0].ParameterType.IsGenericType && m.GetParameters()[1].ParameterType.IsGenericType) &&
                                        m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(IEnumerable<>) &&
                                        m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Func<,>)
                                    )
                                    .Single();

                                    method = method.MakeGenericMethod(new Type[] { typeof(Vote) });
                                }
                                else
                                {
                                    var methods = typeof(Queryable).GetMethods();

                                    method = methods.Where(m => m.Name == "Any" && m.GetParameters().Length == 2 && m.IsGenericMethod)
                                    .Where(m => (m.GetParameters()[0].ParameterType.IsGenericType && m.GetParameters()[1].ParameterType.IsGenericType) &&
                                        m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(IQueryable<>) &&
                                        m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Expression<>)
                                    )
                                    .Single();

                                    method = method.MakeGenericMethod(new Type[] { typeof(Vote), typeof(Func<Vote, bool>) });
                                }
                                var expr = Expression.Call(null, method, obj, exprLmdVote);



                                strexpr = translatestr ? String.Format(StringResources.MemberAccessFmt, LexicContext.TranslateResource("Vote"), strexpr):"";

                                return expr;
						}


						// When no child filter is set, translation of this node's own predicates
						// is left to the base class.
						return base.ChainTrans(d, p, translatestr, out strexpr);
				}

				/// <summary>
				/// SQL counterpart of ChainTrans. For the first child filter that is set, in the
				/// same order, it finds or creates a join node in joins that links the related
				/// table to Users.Id. It then makes that node current while the child writes its
				/// SQL into sqlexpr, and restores the previous current node afterwards. Join nodes
				/// form a tree: they are roots when no node is current and children of the current
				/// node otherwise, so joins added while this node is current land beneath it.
				/// </summary>
				public override void SqlChainTrans(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, object entity,Boolean translatestr,out string expr)
				{
						if (_Badge != null)
						{

								// UniqueRequired is switched on in every navigation branch, before
								// the join is looked up.
								joins.UniqueRequired = true;

								// The repository comes from CreateUserRepo on the current context,
								// cast with as to StackExchangeRepoBase, and is stored on the join
								// node as SetRef.
								var repo = (cntx.CurrentDBContext as StackExchangeRepoBase).CreateUserRepo();
								// When the entity passed in is a User, its Badges collection is
								// cleared; null and other entity types are left alone.
								var set = entity as User;
								if (set != null)
										set.Badges = null;
								SetRefInfo refinfo;
								// With no current join node, this navigation starts at the top
								// level, so it is looked up among RefRoots.
								if(joins.CurrentRef==null)
								{
										// SingleOrDefault returns null if the node does not exist
										// yet. The find-or-create step keeps at most one "_Badge_"
										// node per level, so repeated translations reuse the same
										// join.
										refinfo = joins.RefRoots.Where(d => d.MemberRef == "_Badge_").SingleOrDefault();
										if (refinfo == null)
										{
												// Join definition: Badges.UserId matched to
												// Users.Id. Both schemas go through
												// rspecs.mapSchema("dbo"), so the physical schema
												// can be mapped away from dbo.
												refinfo = new SetRefInfo { JointSetPath_ = rspecs.mapSchema("dbo"), JointSetName_ = "Badges", JointKeys_ = new string[] { "UserId" }, CurrSetPath_ = rspecs.mapSchema("dbo"), CurrSetName_ = "Users", CurrKeys_ = new string[] { "Id" }, MemberRef = "_Badge_" };
												joins.RefRoots.Add(refinfo);
										}

								}
								else
								{
										// Inside an enclosing navigation, the lookup is scoped to
										// the current node's ChildRefs, so the same member under
										// different parents gets separate joins.
										refinfo = joins.CurrentRef.ChildRefs.Where(d => d.MemberRef == "_Badge_").SingleOrDefault();

										if (refinfo == null)
										{
												refinfo = new SetRefInfo { JointSetPath_ = rspecs.mapSchema("dbo"), JointSetName_ = "Badges", JointKeys_ = new string[] { "UserId" }, CurrSetPath_ = rspecs.mapSchema("dbo"), CurrSetName_ = "Users", CurrKeys_ = new string[] { "Id" }, MemberRef = "_Badge_" };

												// A nested node records its parent through
												// ParentRef; root nodes created above get no
												// ParentRef assigned here.
												joins.CurrentRef.ChildRefs.Add(refinfo);
												refinfo.ParentRef = joins.CurrentRef;
										}


								}


								// Saved so that the current node can be restored after the child
								// has written its SQL.
								var savedref = joins.CurrentRef;

								// Making refinfo current is what places any join created during
								// the child's ToSql under this node.
								joins.CurrentRef = refinfo;

								refinfo.SetRef = repo;

								// Column references written by the child are prefixed with this
								// node's path, built with "_" as separator and followed by a dot.
								// PathAppended flags that the prefix is in place.
								sqlexpr.CurrentPath = refinfo.GetRefPath("_") + ".";
								sqlexpr.PathAppended = true;
								string cpath;

								// The child is given null as its entity.
								_Badge.ToSql(cntx, rspecs, sqlexpr, joins, null, translatestr, out cpath);

								// The text form is built as in ChainTrans: the translated "Badge"
								// label wrapped around the child's text when translatestr is set,
								// otherwise cleared.
								expr = translatestr ? String.Format(StringResources.MemberAccessFmt, LexicContext.TranslateResource("Badge"), cpath):"";

								// The previous node is restored before returning, so joins created
								// after this call attach to the same parent as before.
								joins.CurrentRef = savedref;


								return;
						}
						// Comment branch: joins Comments.UserId to Users.Id under MemberRef
						// "_Comment_" and clears User.Comments.
						if (_Comment != null)
						{

								joins.UniqueRequired = true;

								var repo = (cntx.CurrentDBContext as StackExchangeRepoBase).CreateUserRepo();
								var set = entity as User;
								if (set != null)
										set.Comments = null;
								SetRefInfo refinfo;
								if(joins.CurrentRef==null)
								{
										refinfo = joins.RefRoots.Where(d => d.MemberRef == "_Comment_").SingleOrDefault();
										if (refinfo == null)
										{
												refinfo = new SetRefInfo { JointSetPath_ = rspecs.mapSchema("dbo"), JointSetName_ = "Comments", JointKeys_ = new string[] { "UserId" }, CurrSetPath_ = rspecs.mapSchema("dbo"), CurrSetName_ = "Users", CurrKeys_ = new string[] { "Id" }, MemberRef = "_Comment_" };
												joins.RefRoots.Add(refinfo);
										}

								}
								else
								{
										refinfo = joins.CurrentRef.ChildRefs.Where(d => d.MemberRef == "_Comment_").SingleOrDefault();

										if (refinfo == null)
										{
												refinfo = new SetRefInfo { JointSetPath_ = rspecs.mapSchema("dbo"), JointSetName_ = "Comments", JointKeys_ = new string[] { "UserId" }, CurrSetPath_ = rspecs.mapSchema("dbo"), CurrSetName_ = "Users", CurrKeys_ = new string[] { "Id" }, MemberRef = "_Comment_" };

												joins.CurrentRef.ChildRefs.Add(refinfo);
												refinfo.ParentRef = joins.CurrentRef;
										}


								}


								var savedref = joins.CurrentRef;

								joins.CurrentRef = refinfo;

								refinfo.SetRef = repo;

								sqlexpr.CurrentPath = refinfo.GetRefPath("_") + ".";
								sqlexpr.PathAppended = true;
								string cpath;

								_Comment.ToSql(cntx, rspecs, sqlexpr, joins, null, translatestr, out cpath);

								expr = translatestr ? String.Format(StringResources.MemberAccessFmt, LexicContext.TranslateResource("Comment"), cpath):"";

								joins.CurrentRef = savedref;


								return;
						}
						// PostHistory branch: the joined table is named "PostHistory" (singular),
						// matched on UserId, and the User's PostHistorys collection is cleared.
						if (_PostHistory != null)
						{

								joins.UniqueRequired = true;

								var repo = (cntx.CurrentDBContext as StackExchangeRepoBase).CreateUserRepo();
								var set = entity as User;
								if (set != null)
										set.PostHistorys = null;
								SetRefInfo refinfo;
								if(joins.CurrentRef==null)
								{
										refinfo = joins.RefRoots.Where(d => d.MemberRef == "_PostHistory_").SingleOrDefault();
										if (refinfo == null)
										{
												refinfo = new SetRefInfo { JointSetPath_ = rspecs.mapSchema("dbo"), JointSetName_ = "PostHistory", JointKeys_ = new string[] { "UserId" }, CurrSetPath_ = rspecs.mapSchema("dbo"), CurrSetName_ = "Users", CurrKeys_ = new string[] { "Id" }, MemberRef = "_PostHistory_" };
												joins.RefRoots.Add(refinfo);
										}

								}
								else
								{
										refinfo = joins.CurrentRef.ChildRefs.Where(d => d.MemberRef == "_PostHistory_").SingleOrDefault();

										if (refinfo == null)
										{
												refinfo = new SetRefInfo { JointSetPath_ = rspecs.mapSchema("dbo"), JointSetName_ = "PostHistory", JointKeys_ = new string[] { "UserId" }, CurrSetPath_ = rspecs.mapSchema("dbo"), CurrSetName_ = "Users", CurrKeys_ = new string[] { "Id" }, MemberRef = "_PostHistory_" };

												joins.CurrentRef.ChildRefs.Add(refinfo);
												refinfo.ParentRef = joins.CurrentRef;
										}


								}


								var savedref = joins.CurrentRef;

								joins.CurrentRef = refinfo;

								refinfo.SetRef = repo;

								sqlexpr.CurrentPath = refinfo.GetRefPath("_") + ".";
								sqlexpr.PathAppended = true;
								string cpath;

								_PostHistory.ToSql(cntx, rspecs, sqlexpr, joins, null, translatestr, out cpath);

								expr = translatestr ? String.Format(StringResources.MemberAccessFmt, LexicContext.TranslateResource("PostHistory"), cpath):"";

								joins.CurrentRef = savedref;


								return;
						}
						// Owner branch: joins Posts.OwnerUserId to Users.Id under MemberRef
						// "_Post_OwnerUserId_" and clears Post_OwnerUserIds.
						if (_Post_OwnerUserId != null)
						{

								joins.UniqueRequired = true;

								var repo = (cntx.CurrentDBContext as StackExchangeRepoBase).CreateUserRepo();
								var set = entity as User;
								if (set != null)
										set.Post_OwnerUserIds = null;
								SetRefInfo refinfo;
								if(joins.CurrentRef==null)
								{
										refinfo = joins.RefRoots.Where(d => d.MemberRef == "_Post_OwnerUserId_").SingleOrDefault();
										if (refinfo == null)
										{
												refinfo = new SetRefInfo { JointSetPath_ = rspecs.mapSchema("dbo"), JointSetName_ = "Posts", JointKeys_ = new string[] { "OwnerUserId" }, CurrSetPath_ = rspecs.mapSchema("dbo"), CurrSetName_ = "Users", CurrKeys_ = new string[] { "Id" }, MemberRef = "_Post_OwnerUserId_" };
												joins.RefRoots.Add(refinfo);
										}

								}
								else
								{
										refinfo = joins.CurrentRef.ChildRefs.Where(d => d.MemberRef == "_Post_OwnerUserId_").SingleOrDefault();

										if (refinfo == null)
										{
												refinfo = new SetRefInfo { JointSetPath_ = rspecs.mapSchema("dbo"), JointSetName_ = "Posts", JointKeys_ = new string[] { "OwnerUserId" }, CurrSetPath_ = rspecs.mapSchema("dbo"), CurrSetName_ = "Users", CurrKeys_ = new string[] { "Id" }, MemberRef = "_Post_OwnerUserId_" };

												joins.CurrentRef.ChildRefs.Add(refinfo);
												refinfo.ParentRef = joins.CurrentRef;
										}


								}


								var savedref = joins.CurrentRef;

								joins.CurrentRef = refinfo;

								refinfo.SetRef = repo;

								sqlexpr.CurrentPath = refinfo.GetRefPath("_") + ".";
								sqlexpr.PathAppended = true;
								string cpath;

								_Post_OwnerUserId.ToSql(cntx, rspecs, sqlexpr, joins, null, translatestr, out cpath);

								expr = translatestr ? String.Format(StringResources.MemberAccessFmt, LexicContext.TranslateResource("Post_OwnerUserId"), cpath):"";

								joins.CurrentRef = savedref;


								return;
						}
						// Last-editor branch: joins the same Posts table on LastEditorUserId. Its
						// distinct MemberRef keeps it a separate join from the owner branch, even
						// at the same level.
						if (_Post_LastEditorUserId != null)
						{

								joins.UniqueRequired = true;

								var repo = (cntx.CurrentDBContext as StackExchangeRepoBase).CreateUserRepo();
								var set = entity as User;
								if (set != null)
										set.Post_LastEditorUserIds = null;
								SetRefInfo refinfo;
								if(joins.CurrentRef==null)
								{
										refinfo = joins.RefRoots.Where(d => d.MemberRef == "_Post_LastEditorUserId_").SingleOrDefault();
										if (refinfo == null)
										{
												refinfo = new SetRefInfo { JointSetPath_ = rspecs.mapSchema("dbo"), JointSetName_ = "Posts", JointKeys_ = new string[] { "LastEditorUserId" }, CurrSetPath_ = rspecs.mapSchema("dbo"), CurrSetName_ = "Users", CurrKeys_ = new string[] { "Id" }, MemberRef = "_Post_LastEditorUserId_" };
												joins.RefRoots.Add(refinfo);
										}

								}
								else
								{
										refinfo = joins.CurrentRef.ChildRefs.Where(d => d.MemberRef == "_Post_LastEditorUserId_").SingleOrDefault();

										if (refinfo == null)
										{
												refinfo = new SetRefInfo { JointSetPath_ = rspecs.mapSchema("dbo"), JointSetName_ = "Posts", JointKeys_ = new string[] { "LastEditorUserId" }, CurrSetPath_ = rspecs.mapSchema("dbo"), CurrSetName_ = "Users", CurrKeys_ = new string[] { "Id" }, MemberRef = "_Post_LastEditorUserId_" };

												joins.CurrentRef.ChildRefs.Add(refinfo);
												refinfo.ParentRef = joins.CurrentRef;
										}


								}


								var savedref = joins.CurrentRef;

								joins.CurrentRef = refinfo;

								refinfo.SetRef = repo;

								sqlexpr.CurrentPath = refinfo.GetRefPath("_") + ".";
								sqlexpr.PathAppended = true;
								string cpath;

								_Post_LastEditorUserId.ToSql(cntx, rspecs, sqlexpr, joins, null, translatestr, out cpath);

								expr = translatestr ? String.Format(StringResources.MemberAccessFmt, LexicContext.TranslateResource("Post_LastEditorUserId"), cpath):"";

								joins.CurrentRef = savedref;


								return;
						}
						// Vote branch: joins Votes.UserId to Users.Id under MemberRef "_Vote_" and
						// clears User.Votes.
						if (_Vote != null)
						{

								joins.UniqueRequired = true;

								var repo = (cntx.CurrentDBContext as StackExchangeRepoBase).CreateUserRepo();
								var set = entity as User;
								if (set != null)
										set.Votes = null;
								SetRefInfo refinfo;
								if(joins.CurrentRef==null)
								{
										refinfo = joins.RefRoots.Where(d => d.MemberRef == "_Vote_").SingleOrDefault();
										if (refinfo == null)
										{
												refinfo = new SetRefInfo { JointSetPath_ = rspecs.mapSchema("dbo"), JointSetName_ = "Votes", JointKeys_ = new string[] { "UserId" }, CurrSetPath_ = rspecs.mapSchema("dbo"), CurrSetName_ = "Users", CurrKeys_ = new string[] { "Id" }, MemberRef = "_Vote_" };
												joins.RefRoots.Add(refinfo);
										}

								}
								else
								{
										refinfo = joins.CurrentRef.ChildRefs.Where(d => d.MemberRef == "_Vote_").SingleOrDefault();

										if (refinfo == null)
										{
												refinfo = new SetRefInfo { JointSetPath_ = rspecs.mapSchema("dbo"), JointSetName_ = "Votes", JointKeys_ = new string[] { "UserId" }, CurrSetPath_ = rspecs.mapSchema("dbo"), CurrSetName_ = "Users", CurrKeys_ = new string[] { "Id" }, MemberRef = "_Vote_" };

												joins.CurrentRef.ChildRefs.Add(refinfo);
												refinfo.ParentRef = joins.CurrentRef;
										}


								}


								var savedref = joins.CurrentRef;

								joins.CurrentRef = refinfo;

								refinfo.SetRef = repo;

								sqlexpr.CurrentPath = refinfo.GetRefPath("_") + ".";
								sqlexpr.PathAppended = true;
								string cpath;

								_Vote.ToSql(cntx, rspecs, sqlexpr, joins, null, translatestr, out cpath);

								expr = translatestr ? String.Format(StringResources.MemberAccessFmt, LexicContext.TranslateResource("Vote"), cpath):"";

								joins.CurrentRef = savedref;


								return;
						}

						// The base class handles this node's own predicates when no child filter
						// is set.
						base.SqlChainTrans(cntx, rspecs, sqlexpr, joins, entity, translatestr, out expr);
				}

				/// <summary>
				/// Backing fields for the six child filters. Only GetFilter creates them, going
				/// through the protected properties.
				/// </summary>
				private BadgeFilter __Badge;
				private CommentFilter __Comment;
				private PostHistoryFilter __PostHistory;
				private PostFilter __Post_OwnerUserId;
				private PostFilter __Post_LastEditorUserId;
				private VoteFilter __Vote;
				/// <summary>
				/// The full option list is built once in the constructor; Options returns it unless
				/// the alternate list applies.
				/// </summary>
				private List<PredicateMap> _options;
				/// <summary>
				/// Set to typeof(User) by the constructor.
				/// </summary>
				protected Type EntityType;

		}
}
