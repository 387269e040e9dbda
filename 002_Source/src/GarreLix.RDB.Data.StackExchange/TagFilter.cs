/*
 * Defines a filter over Tag entities that offers predicates on Id and TagName, a "PostTag." path
 * into a nested PostTagFilter, and, for top-level filters, grouping and negation options.
 * GetFilter creates the nested filter lazily, and both translators then use it. When it exists,
 * ChainTrans builds an Any call over the PostTagEnum member. SqlChainTrans instead registers a
 * Tags.Id to PostTags.TagId join in the join tree and lets the nested filter emit its SQL under
 * that join. Without a nested filter, both translations defer to the base class.
 */
#pragma warning disable 1591

namespace GarreLix.RDB.Data.StackExchange
{
	using System;
	using System.Linq;
	using System.Reflection;
	using System.Collections;
	using System.Web.Configuration;
	using System.Collections.Generic;
	using System.Linq.Expressions;
	using GarreLix;
	using GarreLix.RDB.Data.StackExchange;


public class TagFilter : FilterExpr
{
	/// <summary>
	/// TagFilter constructor
	/// </summary>
	public TagFilter() : this(false)
	{
	}

	/// <summary>
	/// TagFilter constructor
	/// </summary>
	public TagFilter(bool MemberOpts) : base()
	{
		_options = new List<PredicateMap>();
		EntityType = typeof(Tag);

		// Id
		PredicateMap _i; _options.Add(_i = new PredicateMap("dbo", "Tags", "Id", "Id",
new NumericPredicate("dbo", "Tags", typeof(Tag), typeof(int), "Id", "Id", false, false, v => int.Parse(v)) { Parent_ = this })
		);

		// TagName
		PredicateMap _tn; _options.Add(_tn = new PredicateMap("dbo", "Tags", "TagName", "TagName",
new StringPredicate("dbo", "Tags", typeof(Tag), typeof(string), "TagName", "TagName", false, false) { xType_ = "String", dbType_ = "NVarChar", Parent_ = this })
		);

		// PostTag
		PredicateMap _pt; _options.Add(_pt = new PredicateMap("dbo", "Tags", "PostTagDot", "PostTag.")
		);
		// When MemberOpts is true, as for filters reached through a member path, the "("
		// sub-expression and "!" not entries are left out, so only the field predicates and the
		// PostTag. path are offered.
		if (!MemberOpts) _options.Add(_pt = new PredicateMap("dbo", "Tags", "", "(") { Description = "Sub-expression" });

		if (!MemberOpts) _options.Add(_pt = new PredicateMap("dbo", "Tags", "", "!") { Description = "Not" });

		// The alternative list holds just the sub-expression entry; Options returns it instead of
		// _options while a unary operator applies.
		_alterOptions = new List<PredicateMap>();
		if (!MemberOpts) _alterOptions.Add(_pt = new PredicateMap("dbo", "Tags", "", "(") { Description = "Sub-expression" });

		MemberAccess = MemberOpts;
	}

	protected PostTagFilter _PostTag { get { return __PostTag; } set { __PostTag = value; } }


	/// <summary>
	/// Method to override in inherited classes to support specific functional expected of cloning.
	/// </summary>

	public override IExpressionNode CreateNew() { return new TagFilter() { EOF = this.EOF }; }
	/// <summary>
	/// Clones copy only EOF, plus IsHost in this overload; options are rebuilt with MemberOpts
	/// false, and no nested PostTag filter is carried over.
	/// </summary>
	public override FilterExpr CreateNew(bool host) { return new TagFilter() { IsHost = host, EOF = this.EOF }; }

	/// <summary>
	/// Member and option access
	/// </summary>

	public override List<PredicateMap> Options
	{
		get
		{
			// For example, with Uop set and IsGroup false the alternative list is returned; with
			// neither childUop nor Uop set, the full option list is returned.
			return childUop != null || (Uop != null && !IsGroup) ? _alterOptions : _options;
		}
	}

	public override bool IsParentAccess(string Lead)
	{
		// "PostTag." is the one lead treated as parent access, matching the single path GetFilter
		// resolves.
		return Lead == "PostTag.";
	}

	/// <summary>
	/// Access the filter corresponding to the requested path
	/// </summary>

	public override IExpressionNode GetFilter(string Lead)
	{
		switch (Lead)
		{
		case "PostTag.":
			{
				// Created on first request with MemberOpts true and linked back through
				// OutterExpr; later calls return the same instance, so the predicates added to it
				// are the ones both translators later read.
				if (_PostTag == null) { _PostTag = new PostTagFilter(true); _PostTag.OutterExpr = this; }

				return _PostTag;
			}
		}
		// Any other lead yields null.
		return null;
	}


	// Lambda translation for this type of Filter
	public override Expression ChainTrans(Expression d, Expression p, bool translatestr, out string strexpr)
	{
		if (_PostTag != null)
		{
			// Construct the lambda

			if (p != null) p = Expression.PropertyOrField(p, "PostTagEnum");

			MemberExpression _xp = Expression.PropertyOrField(d, "PostTagEnum");
			// The interface check picks the Any overload: Queryable.Any takes an expression tree,
			// Enumerable.Any a plain delegate.
			bool _q = _xp.Type.GetInterfaces().Where(t => t.Name == "IQueryable").Any();

			string _expr; ParameterExpression _px = Expression.Parameter(typeof(PostTag), "x");
			// The nested filter builds the predicate body over parameter x and returns its own
			// translation text in _expr, which is later wrapped with MemberAccessFmt.
			Expression _lx = _PostTag.Output(_px, null, translatestr, out _expr);
			LambdaExpression _lmx = Expression.Lambda<Func<PostTag, bool>>(_lx, _px);

			// When p is supplied, Any is applied to p's PostTagEnum; the overload choice is still
			// made from d's member type.
			Expression _x = p == null ? _xp : p;
			MethodInfo[] _ms; MethodInfo _rm;
			if (!_q)
			{
				_ms = typeof(Enumerable).GetMethods(); _rm =
					_ms.Where(m => m.Name == "Any" && m.GetParameters().Length == 2 && m.IsGenericMethod && m.GetParameters()[0].ParameterType.IsGenericType && m.GetParameters()[1].ParameterType.IsGenericType && m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(IEnumerable<>) && m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Func<,>)).Single();
				_rm = _rm.MakeGenericMethod(typeof(PostTag));
			}
			else
			{
				_ms = typeof(Queryable).GetMethods(); _rm =
					_ms.Where(m => m.Name == "Any" && m.GetParameters().Length == 2 && m.IsGenericMethod && m.GetParameters()[0].ParameterType.IsGenericType && m.GetParameters()[1].ParameterType.IsGenericType && m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(IQueryable<>) && m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Expression<>)).Single();
				_rm = _rm.MakeGenericMethod(typeof(PostTag), typeof(Func<PostTag, bool>));
			}
			MethodCallExpression _c = Expression.Call(null, _rm, _x, _lmx);

			// Compose the translation text

			strexpr = translatestr ? string.Format(Resources.StringResources.MemberAccessFmt, LexicContext.TranslateResource("PostTag", null), _expr) : "";

			return _c;
		}

		// Without a nested PostTag filter, translation is left entirely to the base class.
		return base.ChainTrans(d, p, translatestr, out strexpr);
	}

	/// <summary>
	/// Default SQL translation methods
	/// 
	/// These methods are used when an expression is not translated using the SqlChainTrans method
	/// </summary>

	// SqlChainExpr translation for this type of Filter
	public override void SqlChainTrans(CallContext cntx, IRepoSpecs rspecs,
		SqlQueryExpr sqlexpr, SetRefTree joins, object entity, bool translatestr, out string expr)
	{
		if (_PostTag != null)
		{
			// Marks the join tree as needing unique rows, since one Tag can match several PostTags
			// rows through this join.
			joins.UniqueRequired = true;
			TagRepoBase _repo = (cntx.CurrentDBContext as StackExchangeRepoBase).CreateTagRepo();
			Tag _ent = entity as Tag;
			// A null or non-Tag entity is ignored here.
			if (_ent != null) _ent.PostTags = null;

			// Create join info entry if not created already
			SetRefInfo _ref;
			// At top level the join goes into the root list, otherwise under the current ref;
			// looking it up by "_PostTag_" first lets repeated translations reuse one entry
			// instead of adding another.
			if (joins.CurrentRef == null)
			{
				if ((_ref = joins.RefRoots.Where(d => d.MemberRef == "_PostTag_").SingleOrDefault()) == null)
					joins.RefRoots.Add(_ref = new SetRefInfo()
					{
						JointSetPath_ = rspecs.mapSchema("dbo"), JointSetName_ = "PostTags"
					, JointKeys_ = new[] { "TagId" }, CurrSetPath_ = rspecs.mapSchema("dbo"), CurrSetName_ = "Tags", CurrKeys_ = new[] { "Id" }
					, MemberRef = "_PostTag_"
					});
			}
			else
			{
				if ((_ref = joins.CurrentRef.ChildRefs.Where(d => d.MemberRef == "_PostTag_").SingleOrDefault()) == null)
					joins.CurrentRef.ChildRefs.Add(_ref = new SetRefInfo()
					{
						JointSetPath_ = rspecs.mapSchema("dbo"), JointSetName_ = "PostTags"
					, JointKeys_ = new[] { "TagId" }, CurrSetPath_ = rspecs.mapSchema("dbo"), CurrSetName_ = "Tags", CurrKeys_ = new[] { "Id" }
					, MemberRef = "_PostTag_", ParentRef = joins.CurrentRef
					});
			}
			// Save current ref node in join tree
			SetRefInfo _ji = joins.CurrentRef;
			// Set the referenced set, to get the entity type and key properties
			joins.CurrentRef = _ref;
			_ref.SetRef = _repo;

			// Column references emitted by the nested filter are prefixed with this join's path,
			// its parts joined by "_", followed by a dot.
			sqlexpr.CurrentPath = _ref.GetRefPath("_") + ".";
			sqlexpr.PathAppended = true;

			string _expr;
			// The nested filter runs while CurrentRef points at this join, so any deeper member
			// joins nest beneath it; CurrentRef is restored afterwards so later sibling predicates
			// resolve against the previous node.
			_PostTag.ToSql(cntx, rspecs, sqlexpr, joins, null, translatestr, out _expr);

			// Compose the translation raw text

			expr = translatestr ? string.Format(Resources.StringResources.MemberAccessFmt, LexicContext.TranslateResource("PostTag", null), _expr) : "";

			// Restore current ref node
			joins.CurrentRef = _ji;

			return;
		}

		base.SqlChainTrans(cntx, rspecs, sqlexpr, joins, entity, translatestr, out expr);
	}

	/// <summary>
	/// Fields
	/// </summary>

	PostTagFilter __PostTag;
	List<PredicateMap> _options;

	/// <summary>
	/// Set to typeof(Tag) by the constructor.
	/// </summary>
	protected Type EntityType;
}
}

#pragma warning restore 1591
