    /*
     * Builds the filter choices for PostHistory rows and translates a chosen filter into a LINQ
     * expression or into SQL. The constructor fills an option list with one typed predicate per
     * column, three navigation leads ending in "." and, for a top-level filter, grouping and
     * negation entries. Picking a lead makes GetFilter create and cache a child filter for the
     * related entity, built with MemberOpts true. ChainTrans and SqlChainTrans check the three
     * cached children in a fixed order and translate only the first that is set; SqlChainTrans
     * also registers a join node in the shared SetRefTree and restores the tree's current node
     * afterwards.
     */
    using System;
    using System.Linq;
    using System.Data.Linq;
    using System.Linq.Expressions;
    using System.Collections.Generic;
    using GarreLix.RDB.Data.StackExchange;
    using GarreLix.RDB.Data.StackExchange.Resources;
    namespace GarreLix.RDB.Data.StackExchange
    {
        /// <summary>
        /// One instance describes a single level of a filter expression over PostHistory;
        /// navigation into related entities is handled by child filters that this instance owns and
        /// caches.
        /// </summary>
        public class PostHistoryFilter: GarreLix.RDB.Data.StackExchange.FilterExpr
        {
            /// <summary>
            /// The parameterless form gives a top-level filter, so the sub-expression "(" and the
            /// not "!" entries are included.
            /// </summary>
            public PostHistoryFilter(): this(false) { }
            /// <summary>
            /// MemberOpts is true when the filter is reached through a parent's navigation lead. In
            /// that case the "(" and "!" entries are left out of both lists, so _alterOptions stays
            /// empty. The flag is also copied to MemberAccess at the end.
            /// </summary>
            public PostHistoryFilter(bool MemberOpts)
            {
                _options = new List<PredicateMap>();
                EntityType = typeof(PostHistory);
                PredicateMap option;
                // Each numeric predicate gets a parser that turns the typed text into the column's
                // CLR type. Int32.Parse throws on text such as "abc" or on values beyond Int32
                // range.
                var fOp0 = new NumericPredicate("dbo", "PostHistory", typeof(PostHistory), typeof(Int32), "Id", "Id", false, false, v => Int32.Parse(v));
                fOp0.Parent_ = this;
                option = new PredicateMap("dbo", "PostHistory", "Id", "Id", fOp0);
                _options.Add(option);
                // PostHistoryTypeId is a Byte column, so Byte.Parse accepts only 0 to 255. For
                // example, "300" throws OverflowException instead of becoming a value.
                var fOp1 = new NumericPredicate("dbo", "PostHistory", typeof(PostHistory), typeof(Byte), "PostHistoryTypeId", "PostHistoryTypeId", false, false, v => Byte.Parse(v));
                fOp1.Parent_ = this;
                option = new PredicateMap("dbo", "PostHistory", "PostHistoryTypeId", "PostHistoryTypeId", fOp1);
                _options.Add(option);
                var fOp2 = new NumericPredicate("dbo", "PostHistory", typeof(PostHistory), typeof(Int32), "PostId", "PostId", false, false, v => Int32.Parse(v));
                fOp2.Parent_ = this;
                option = new PredicateMap("dbo", "PostHistory", "PostId", "PostId", fOp2);
                _options.Add(option);
                // UserId is nullable, so TryParse is used and it never throws. For example, "42"
                // yields a boxed 42, while "abc" or an empty string yields null.
                var fOp3 = new NumericPredicate("dbo", "PostHistory", typeof(PostHistory), typeof(System.Nullable<Int32>), "UserId", "UserId", true, true, v => { int rv; return int.TryParse(v, out rv) ? (object)rv : (object)null; });
                fOp3.Parent_ = this;
                option = new PredicateMap("dbo", "PostHistory", "UserId", "UserId", fOp3);
                _options.Add(option);
                // CreationDate values are handled with DateTimeKind.Utc.
                var fOp4 = new DateTimePredicate("dbo", "PostHistory", typeof(PostHistory), typeof(DateTime), "CreationDate", "CreationDate", false, false, System.DateTimeKind.Utc);
                fOp4.Parent_ = this;
                option = new PredicateMap("dbo", "PostHistory", "CreationDate", "CreationDate", fOp4);
                _options.Add(option);
                var fOp5 = new StringPredicate("dbo", "PostHistory", typeof(PostHistory), typeof(string), "Comment", "Comment", true, false);
                // xType_ and dbType_ label each string column. RevisionGUID below is held as a
                // string but labelled as a GUID with a nullable UniqueIdentifier database type.
                fOp5.xType_ = "String";
                fOp5.dbType_ = "NVarChar";
                fOp5.Parent_ = this;
                option = new PredicateMap("dbo", "PostHistory", "Comment", "Comment", fOp5);
                _options.Add(option);
                var fOp6 = new StringPredicate("dbo", "PostHistory", typeof(PostHistory), typeof(string), "RevisionGUID", "RevisionGUID", true, false);
                fOp6.xType_ = "GUID";
                fOp6.dbType_ = "UniqueIdentifier NULL";
                fOp6.Parent_ = this;
                option = new PredicateMap("dbo", "PostHistory", "RevisionGUID", "RevisionGUID", fOp6);
                _options.Add(option);
                var fOp7 = new StringPredicate("dbo", "PostHistory", typeof(PostHistory), typeof(string), "Text", "Text", true, false);
                fOp7.xType_ = "String";
                fOp7.dbType_ = "NVarChar";
                fOp7.Parent_ = this;
                option = new PredicateMap("dbo", "PostHistory", "Text", "Text", fOp7);
                _options.Add(option);
                var fOp8 = new StringPredicate("dbo", "PostHistory", typeof(PostHistory), typeof(string), "UserDisplayName", "UserDisplayName", true, false);
                fOp8.xType_ = "String";
                fOp8.dbType_ = "NVarChar";
                fOp8.Parent_ = this;
                option = new PredicateMap("dbo", "PostHistory", "UserDisplayName", "UserDisplayName", fOp8);
                _options.Add(option);
                // Navigation entries carry no predicate. Their display text, such as
                // "PostHistoryTypeRef.", is the exact lead that IsParentAccess and GetFilter
                // match, including the trailing dot.
                option = new PredicateMap("dbo", "PostHistory", "PostHistoryTypeRefDot", "PostHistoryTypeRef.", null);
                _options.Add(option);
                option = new PredicateMap("dbo", "PostHistory", "PostRefDot", "PostRef.", null);
                _options.Add(option);
                option = new PredicateMap("dbo", "PostHistory", "UserRefDot", "UserRef.", null);
                _options.Add(option);
                // UserRef also appears as an object predicate tied to the UserId key. This lets
                // the reference itself be compared, alongside the "UserRef." lead that filters on
                // the user's own fields.
                var fOp9 = new ObjectPredicate("dbo", "PostHistory", typeof(PostHistory), typeof(User), "UserRef", "UserRef", "UserId", "UserId", true, false);
                fOp9.Parent_ = this;
                option = new PredicateMap("dbo", "PostHistory", "UserRef", "UserRef", fOp9);
                _options.Add(option);
                // Grouping and negation are offered only at the top level, never inside a
                // member-access child.
                if (!MemberOpts)
                {
                    option = new PredicateMap("dbo", "PostHistory", "", "(", null);
                    option.Description = "Sub-expression";
                    _options.Add(option);
                }
                if (!MemberOpts)
                {
                    option = new PredicateMap("dbo", "PostHistory", "", "!", null);
                    option.Description = "Not";
                    _options.Add(option);
                }
                // _alterOptions is what Options returns while a unary operator is pending. A
                // top-level filter gets only "(" here, and a member filter gets nothing.
                _alterOptions = new List<PredicateMap>();
                if (!MemberOpts)
                {
                    option = new PredicateMap("dbo", "PostHistory", "", "(", null);
                    option.Description = "Sub-expression";
                    _alterOptions.Add(option);
                }
                // MemberAccess is assigned last, after both option lists are complete.
                MemberAccess = MemberOpts;
            }

            /// <summary>
            /// Thin wrapper over __PostHistoryTypeRef. The field stays null until GetFilter
            /// receives "PostHistoryTypeRef.", and a non-null value is what selects this branch in
            /// both translation methods.
            /// </summary>
            protected PostHistoryTypeFilter _PostHistoryTypeRef
            {
                get
                {
                    return __PostHistoryTypeRef;
                }
                set
                {
                    __PostHistoryTypeRef = value;
                }
            }

            protected PostFilter _PostRef
            {
                get
                {
                    return __PostRef;
                }
                set
                {
                    __PostRef = value;
                }
            }

            protected UserFilter _UserRef
            {
                get
                {
                    return __UserRef;
                }
                set
                {
                    __UserRef = value;
                }
            }

            /// <summary>
            /// The copy carries over only EOF. It is always a top-level filter, because it uses the
            /// parameterless constructor, and no cached child filters are copied.
            /// </summary>
            public override IExpressionNode CreateNew()
            {
                return new PostHistoryFilter() { EOF = this.EOF };
            }

            /// <summary>
            /// Same as the overload above, but also sets IsHost from the argument.
            /// </summary>
            public override FilterExpr CreateNew(bool host)
            {
                return new PostHistoryFilter() { IsHost = host, EOF = this.EOF };
            }

            /// <summary>
            /// The reduced list is returned when childUop is set, or when Uop is set on a node that
            /// is not a group. For example, after a "!" the only choice left is "(" on a top-level
            /// filter. Otherwise the full column and navigation list is returned.
            /// </summary>
            public override List<PredicateMap> Options
            {
                get
                {
                    if (this.childUop != null ||
                        (this.Uop != null && !this.IsGroup))
                        return _alterOptions;
                    else
                        return _options;
                }
            }

            /// <summary>
            /// The match is exact and case-sensitive, so "PostRef" without the dot returns false.
            /// </summary>
            public override bool IsParentAccess(string Lead)
            {
                return Lead == "PostHistoryTypeRef."
                    || Lead == "PostRef."
                    || Lead == "UserRef.";
            }

            /// <summary>
            /// The child filter is created on first request and cached. Later calls with the same
            /// lead therefore return the same instance, and its conditions build up on that one
            /// object. OutterExpr links the child back to this filter. Any lead other than the
            /// three navigation leads returns null.
            /// </summary>
            public override IExpressionNode GetFilter(string Lead)
            {
                switch (Lead)
                {
                    case "PostHistoryTypeRef.":
                        if (_PostHistoryTypeRef == null)
                        {
                            _PostHistoryTypeRef = new PostHistoryTypeFilter(true);
                            _PostHistoryTypeRef.OutterExpr = this;
                        }
                        return _PostHistoryTypeRef;
                    case "PostRef.":
                        if (_PostRef == null)
                        {
                            _PostRef = new PostFilter(true);
                            _PostRef.OutterExpr = this;
                        }
                        return _PostRef;
                    case "UserRef.":
                        if (_UserRef == null)
                        {
                            _UserRef = new UserFilter(true);
                            _UserRef.OutterExpr = this;
                        }
                        return _UserRef;
                    default:
                        break;
                }
                return null;
            }

            /// <summary>
            /// d is the expression for the current PostHistory. p, when not null, is walked along
            /// the same navigation property so that it stays in step with d. The children are
            /// checked in the order PostHistoryTypeRef, PostRef, UserRef, and only the first set
            /// child is translated; the others are ignored.
            /// </summary>
            public override Expression ChainTrans(Expression d, Expression p, bool translatestr, out string strexpr)
            {
                if (_PostHistoryTypeRef != null)
                {
                    // p is advanced before the child runs, so the child sees both expressions
                    // pointing at the related entity.
                    if (p != null) p = Expression.PropertyOrField(p, "PostHistoryTypeRef");
                    string PostHistoryTypeRefExpr;
                    Expression PostHistoryTypeRefChain = _PostHistoryTypeRef.Output(Expression.PropertyOrField(d, "PostHistoryTypeRef"), p, translatestr, out PostHistoryTypeRefExpr);
                    // The readable text is built only when translatestr is true and is otherwise
                    // an empty string. The translated member name is wrapped around the child's
                    // own text by MemberAccessFmt.
                    strexpr = translatestr ? String.Format(StringResources.MemberAccessFmt, LexicContext.TranslateResource("PostHistoryTypeRef"), PostHistoryTypeRefExpr) : "";
                    return PostHistoryTypeRefChain;
                }
                if (_PostRef != null)
                {
                    if (p != null) p = Expression.PropertyOrField(p, "PostRef");
                    string PostRefExpr;
                    Expression PostRefChain = _PostRef.Output(Expression.PropertyOrField(d, "PostRef"), p, translatestr, out PostRefExpr);
                    strexpr = translatestr ? String.Format(StringResources.MemberAccessFmt, LexicContext.TranslateResource("PostRef"), PostRefExpr) : "";
                    return PostRefChain;
                }
                if (_UserRef != null)
                {
                    if (p != null) p = Expression.PropertyOrField(p, "UserRef");
                    string UserRefExpr;
                    // The user reference can be absent because UserId is nullable. AndAlso puts a
                    // not-null test before the child's predicate, so a row with no user evaluates
                    // to false without touching UserRef's members. The other two references hang
                    // off non-nullable key columns and get no such guard.
                    BinaryExpression UserRefChainNotNull = Expression.NotEqual(Expression.PropertyOrField(d, "UserRef"), Expression.Constant(null));
                    Expression UserRefChainPredicate = _UserRef.Output(Expression.PropertyOrField(d, "UserRef"), p, translatestr, out UserRefExpr);
                    BinaryExpression UserRefChain = Expression.AndAlso((Expression)UserRefChainNotNull, UserRefChainPredicate);
                    strexpr = translatestr ? String.Format(StringResources.MemberAccessFmt, LexicContext.TranslateResource("UserRef"), UserRefExpr) : "";
                    return UserRefChain;
                }

                // When no navigation child has been created, translation falls to the base class.
                return base.ChainTrans(d, p, translatestr, out strexpr);
            }

            /// <summary>
            /// Follows the same branch order as ChainTrans. Each branch loads the related entity if
            /// it is needed and finds or creates the join node. It then points CurrentRef and the
            /// SQL path at that node, lets the child write its SQL, and puts CurrentRef back.
            /// </summary>
            public override void SqlChainTrans(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, object entity, bool translatestr, out string expr)
            {
                if (_PostHistoryTypeRef != null)
                {
                    // Every navigation branch clears UniqueRequired on the shared join tree before
                    // adding its join.
                    joins.UniqueRequired = false;
                    // All three branches take their loader from the PostHistory repository, which
                    // holds LoadUpperPostHistoryTypeRef, LoadUpperPostRef and LoadUpperUserRef.
                    // The same object is also stored as the join's SetRef below.
                    var PostHistoryTypeRefRepo = (cntx.CurrentDBContext as StackExchangeRepoBase).CreatePostHistoryRepo();
                    // entity may be null or of another type, in which case FilteredEntity is null
                    // and nothing is loaded. When it is a PostHistory whose reference is not yet
                    // loaded, the related row is fetched so the child's ToSql gets a real object.
                    var FilteredEntity = entity as PostHistory;
                    if (FilteredEntity != null && FilteredEntity.PostHistoryTypeRef == null)
                    {
                        FilteredEntity.PostHistoryTypeRef = PostHistoryTypeRefRepo.LoadUpperPostHistoryTypeRef(cntx, FilteredEntity);
                    }
                    SetRefInfo SetRefSrc;
                    // With no current node, the join hangs at the root of the tree; otherwise it
                    // becomes a child of the current node. In both cases an existing node with the
                    // same MemberRef tag is reused, so repeated filters on one reference share a
                    // single join. SingleOrDefault throws if two nodes at one level carry the same
                    // tag.
                    if (joins.CurrentRef == null)
                    {
                        SetRefSrc = joins.RefRoots.Where(d => d.MemberRef == "_PostHistoryTypeRef_").SingleOrDefault();
                        if (SetRefSrc == null)
                        {
                            SetRefSrc = new SetRefInfo();
                            // The join condition pairs PostHistoryTypes.Id with
                            // PostHistory.PostHistoryTypeId. Both schema names go through
                            // rspecs.mapSchema rather than using "dbo" literally.
                            SetRefSrc.JointSetPath_ = rspecs.mapSchema("dbo");
                            SetRefSrc.JointSetName_ = "PostHistoryTypes";
                            SetRefSrc.JointKeys_ = new string[] { "Id" };
                            SetRefSrc.CurrSetPath_ = rspecs.mapSchema("dbo");
                            SetRefSrc.CurrSetName_ = "PostHistory";
                            SetRefSrc.CurrKeys_ = new string[] { "PostHistoryTypeId" };
                            SetRefSrc.MemberRef = "_PostHistoryTypeRef_";
                            joins.RefRoots.Add(SetRefSrc);
                        }
                    }
                    else
                    {
                        SetRefSrc = joins.CurrentRef.ChildRefs.Where(d => d.MemberRef == "_PostHistoryTypeRef_").SingleOrDefault();
                        if (SetRefSrc == null)
                        {
                            SetRefSrc = new SetRefInfo();
                            SetRefSrc.JointSetPath_ = rspecs.mapSchema("dbo");
                            SetRefSrc.JointSetName_ = "PostHistoryTypes";
                            SetRefSrc.JointKeys_ = new string[] { "Id" };
                            SetRefSrc.CurrSetPath_ = rspecs.mapSchema("dbo");
                            SetRefSrc.CurrSetName_ = "PostHistory";
                            SetRefSrc.CurrKeys_ = new string[] { "PostHistoryTypeId" };
                            SetRefSrc.MemberRef = "_PostHistoryTypeRef_";
                            joins.CurrentRef.ChildRefs.Add(SetRefSrc);
                            // ParentRef is set only for nested nodes; root nodes keep no parent.
                            SetRefSrc.ParentRef = joins.CurrentRef;
                        }
                    }
                    // The previous node is saved so it can be restored after the child runs.
                    // Without the restore, later sibling joins would nest under this one instead
                    // of beside it.
                    var oldjoin = joins.CurrentRef;
                    joins.CurrentRef = SetRefSrc;
                    SetRefSrc.SetRef = PostHistoryTypeRefRepo as IJointSet;
                    // The child's columns are prefixed with this node's path joined by "_" and
                    // followed by ".", which matches how the join is aliased.
                    sqlexpr.CurrentPath = SetRefSrc.GetRefPath("_") + ".";
                    sqlexpr.PathAppended = true;
                    string PostHistoryTypeRefExpr;
                    // The child gets the loaded related entity, or null when there is no
                    // PostHistory instance.
                    _PostHistoryTypeRef.ToSql(cntx, rspecs, sqlexpr, joins, FilteredEntity == null ? null : FilteredEntity.PostHistoryTypeRef, translatestr, out PostHistoryTypeRefExpr);
                    expr = translatestr ? String.Format(StringResources.MemberAccessFmt, LexicContext.TranslateResource("PostHistoryTypeRef"), PostHistoryTypeRefExpr) : "";
                    joins.CurrentRef = oldjoin;
                    return;
                }
                if (_PostRef != null)
                {
                    joins.UniqueRequired = false;
                    // Same steps as the branch above, with Posts.Id joined to PostHistory.PostId
                    // and tagged "_PostRef_".
                    var PostRefRepo = (cntx.CurrentDBContext as StackExchangeRepoBase).CreatePostHistoryRepo();
                    var FilteredEntity = entity as PostHistory;
                    if (FilteredEntity != null && FilteredEntity.PostRef == null)
                    {
                        // A PostRef that is already set is kept and not reloaded.
                        FilteredEntity.PostRef = PostRefRepo.LoadUpperPostRef(cntx, FilteredEntity);
                    }
                    SetRefInfo SetRefSrc;
                    if (joins.CurrentRef == null)
                    {
                        SetRefSrc = joins.RefRoots.Where(d => d.MemberRef == "_PostRef_").SingleOrDefault();
                        if (SetRefSrc == null)
                        {
                            SetRefSrc = new SetRefInfo();
                            SetRefSrc.JointSetPath_ = rspecs.mapSchema("dbo");
                            SetRefSrc.JointSetName_ = "Posts";
                            SetRefSrc.JointKeys_ = new string[] { "Id" };
                            SetRefSrc.CurrSetPath_ = rspecs.mapSchema("dbo");
                            SetRefSrc.CurrSetName_ = "PostHistory";
                            // PostId is the key on the PostHistory side of this join.
                            SetRefSrc.CurrKeys_ = new string[] { "PostId" };
                            SetRefSrc.MemberRef = "_PostRef_";
                            joins.RefRoots.Add(SetRefSrc);
                        }
                    }
                    else
                    {
                        SetRefSrc = joins.CurrentRef.ChildRefs.Where(d => d.MemberRef == "_PostRef_").SingleOrDefault();
                        if (SetRefSrc == null)
                        {
                            SetRefSrc = new SetRefInfo();
                            SetRefSrc.JointSetPath_ = rspecs.mapSchema("dbo");
                            SetRefSrc.JointSetName_ = "Posts";
                            SetRefSrc.JointKeys_ = new string[] { "Id" };
                            SetRefSrc.CurrSetPath_ = rspecs.mapSchema("dbo");
                            SetRefSrc.CurrSetName_ = "PostHistory";
                            SetRefSrc.CurrKeys_ = new string[] { "PostId" };
                            SetRefSrc.MemberRef = "_PostRef_";
                            joins.CurrentRef.ChildRefs.Add(SetRefSrc);
                            SetRefSrc.ParentRef = joins.CurrentRef;
                        }
                    }
                    var oldjoin = joins.CurrentRef;
                    joins.CurrentRef = SetRefSrc;
                    SetRefSrc.SetRef = PostRefRepo as IJointSet;
                    sqlexpr.CurrentPath = SetRefSrc.GetRefPath("_") + ".";
                    sqlexpr.PathAppended = true;
                    string PostRefExpr;
                    _PostRef.ToSql(cntx, rspecs, sqlexpr, joins, FilteredEntity == null ? null : FilteredEntity.PostRef, translatestr, out PostRefExpr);
                    expr = translatestr ? String.Format(StringResources.MemberAccessFmt, LexicContext.TranslateResource("PostRef"), PostRefExpr) : "";
                    // CurrentRef is restored before returning, as in the first branch.
                    joins.CurrentRef = oldjoin;
                    return;
                }
                if (_UserRef != null)
                {
                    joins.UniqueRequired = false;
                    var UserRefRepo = (cntx.CurrentDBContext as StackExchangeRepoBase).CreatePostHistoryRepo();
                    var FilteredEntity = entity as PostHistory;
                    // The user is loaded only when UserId has a value, because a null UserId means
                    // there is no user row. In that case UserRef stays null and the child receives
                    // null.
                    if (FilteredEntity != null)
                    {
                        if (FilteredEntity.UserId != null && FilteredEntity.UserRef == null)
                        {
                            FilteredEntity.UserRef = UserRefRepo.LoadUpperUserRef(cntx, FilteredEntity);
                        }
                    }
                    SetRefInfo SetRefSrc;
                    if (joins.CurrentRef == null)
                    {
                        SetRefSrc = joins.RefRoots.Where(d => d.MemberRef == "_UserRef_").SingleOrDefault();
                        if (SetRefSrc == null)
                        {
                            SetRefSrc = new SetRefInfo();
                            SetRefSrc.JointSetPath_ = rspecs.mapSchema("dbo");
                            SetRefSrc.JointSetName_ = "Users";
                            SetRefSrc.JointKeys_ = new string[] { "Id" };
                            SetRefSrc.CurrSetPath_ = rspecs.mapSchema("dbo");
                            SetRefSrc.CurrSetName_ = "PostHistory";
                            // The join condition pairs Users.Id with PostHistory.UserId.
                            SetRefSrc.CurrKeys_ = new string[] { "UserId" };
                            SetRefSrc.MemberRef = "_UserRef_";
                            joins.RefRoots.Add(SetRefSrc);
                        }
                    }
                    else
                    {
                        SetRefSrc = joins.CurrentRef.ChildRefs.Where(d => d.MemberRef == "_UserRef_").SingleOrDefault();
                        if (SetRefSrc == null)
                        {
                            SetRefSrc = new SetRefInfo();
                            SetRefSrc.JointSetPath_ = rspecs.mapSchema("dbo");
                            SetRefSrc.JointSetName_ = "Users";
                            SetRefSrc.JointKeys_ = new string[] { "Id" };
                            SetRefSrc.CurrSetPath_ = rspecs.mapSchema("dbo");
                            SetRefSrc.CurrSetName_ = "PostHistory";
                            SetRefSrc.CurrKeys_ = new string[] { "UserId" };
                            SetRefSrc.MemberRef = "_UserRef_";
                            joins.CurrentRef.ChildRefs.Add(SetRefSrc);
                            SetRefSrc.ParentRef = joins.CurrentRef;
                        }
                    }
                    var oldjoin = joins.CurrentRef;
                    joins.CurrentRef = SetRefSrc;
                    SetRefSrc.SetRef = UserRefRepo as IJointSet;
                    sqlexpr.CurrentPath = SetRefSrc.GetRefPath("_") + ".";
                    sqlexpr.PathAppended = true;
                    string UserRefExpr;
                    _UserRef.ToSql(cntx, rspecs, sqlexpr, joins, FilteredEntity == null ? null : FilteredEntity.UserRef, translatestr, out UserRefExpr);
                    expr = translatestr ? String.Format(StringResources.MemberAccessFmt, LexicContext.TranslateResource("UserRef"), UserRefExpr) : "";
                    // CurrentRef is restored here too, so later joins attach at the caller's
                    // level.
                    joins.CurrentRef = oldjoin;
                    return;
                }
                // With no navigation child set, SQL generation is left to the base class.
                base.SqlChainTrans(cntx, rspecs, sqlexpr, joins, entity, translatestr, out expr);
            }

            /// <summary>
            /// Cached child filters, one per navigation lead. They are null until GetFilter creates
            /// them, and the first non-null one in declaration order drives translation.
            /// </summary>
            private PostHistoryTypeFilter __PostHistoryTypeRef;
            private PostFilter __PostRef;
            private UserFilter __UserRef;
            /// <summary>
            /// Full option list built once in the constructor and returned by Options unless a
            /// unary operator is pending.
            /// </summary>
            private List<PredicateMap> _options;
            /// <summary>
            /// Set to typeof(PostHistory) by the constructor.
            /// </summary>
            protected System.Type EntityType;
        }
    }
