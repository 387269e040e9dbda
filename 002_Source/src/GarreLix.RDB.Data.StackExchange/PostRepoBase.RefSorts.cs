/*
 * Reference-navigation sort nodes for posts. The UpperRef, PostTypeRef, User_LastEditorUserId and
 * User_OwnerUserId nodes apply no ordering themselves: each hands a member access to its Next
 * node, which builds the actual key. In LINQ mode, Append creates or reuses a lambda parameter,
 * extends the accessor by one member, stores both in Next.Provider and calls Next.Append. In SQL
 * mode, ToSql finds or adds a SetRefInfo join in the SetRefTree, makes it current and sets
 * sqlexpr.CurrentPath so the following column sort can prefix its column. loadOptions fills
 * _thenBys from the referenced repository, and CurrTableSort sends the chain back to the root
 * entity and table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Data;

namespace GarreLix.RDB.Data.StackExchange
{
    public abstract partial class PostRepoBase : IJointSet
    {
        /// <summary>
        /// Sort the entity with UpperRef then select entity interface Id.
        /// </summary>
        public partial class UpperRefSort : SortNode{
		/// <summary>
		/// Registers the self-join that UpperRef needs and moves the SQL path onto it. A join that
		/// already exists at the current level with MemberRef "UpperRef" is reused, so two sorts
		/// through UpperRef in one query share one join. Otherwise a new SetRefInfo is built,
		/// either as a root or as a child of the current ref, depending on whether an earlier ref
		/// sort has already moved the path.
		/// </summary>
		public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
        {
            SetRefInfo refinfo;
            if(joins.CurrentRef == null) //means its the target interface access
            {
                // SingleOrDefault gives null when no root carries this MemberRef; because the
                // check below adds a root only when none is found, this method never adds a second
                // one.
                refinfo = joins.RefRoots.Where(d => d.MemberRef == "UpperRef").SingleOrDefault();
                //removing means assuming user will not provide same parameter twice but it will save a time.
                if(refinfo == null)
                {
                    // Joins Posts to Posts: a row's ParentId is matched against another row's Id,
                    // so columns reached through this ref belong to the parent post. Both schema
                    // names pass through rspecs.mapSchema, so the specs decide how "dbo" is
                    // written.
                    refinfo = new SetRefInfo();
                    refinfo.JointSetPath_ = rspecs.mapSchema("dbo");
                    refinfo.JointSetName_ = "Posts";
                    refinfo.JointKeys_ = new string[]{"Id"};
                    refinfo.CurrSetPath_ = rspecs.mapSchema("dbo");
                    refinfo.CurrSetName_ = "Posts";
                    refinfo.CurrKeys_ = new string[]{"ParentId"};
                    refinfo.MemberRef = "UpperRef";
                    joins.RefRoots.Add(refinfo);
                }
            }
            else
            {
                // Nested case: an earlier ref sort has set CurrentRef, so the join is looked up,
                // and if absent added, among that ref's ChildRefs rather than among the roots.
                refinfo = joins.CurrentRef.ChildRefs.Where(d => d.MemberRef == "UpperRef").SingleOrDefault();
                if(refinfo == null)
                {
                    refinfo = new SetRefInfo();
                    refinfo.JointSetPath_ = rspecs.mapSchema("dbo");
                    refinfo.JointSetName_ = "Posts";
                    refinfo.JointKeys_ = new string[]{"Id"};
                    refinfo.CurrSetPath_ = rspecs.mapSchema("dbo");
                    refinfo.CurrSetName_ = "Posts";
                    refinfo.CurrKeys_ = new string[]{"ParentId"};
                    refinfo.MemberRef = "UpperRef";
                    joins.CurrentRef.ChildRefs.Add(refinfo);
                    // The back-link places the new node under the ref that was current, so the
                    // tree records the chain from the root down to this join.
                    refinfo.ParentRef = joins.CurrentRef;
                }
            }
            // From here on, CurrentRef names this join, so a further ref sort in the same chain
            // adds its join as a child of this one.
            joins.CurrentRef = refinfo;
            // CurrentPath becomes the ref path joined with "_" plus a trailing dot. PathAppended
            // tells the column sort that follows to write CurrentPath before its column instead of
            // the schema and Posts table.
            sqlexpr.CurrentPath = refinfo.GetRefPath("_") + ".";
            sqlexpr.PathAppended = true;
        }
		/// <summary>
		/// Then-by options after UpperRef are the post sorts again, because the join lands on
		/// Posts. Each node is marked IsTopChain false, so when it loads its own options it knows
		/// it is not at the head of a chain.
		/// </summary>
		protected override void loadOptions(){
            var lst = PostRepoBase.GetSortOptions(true);
            List<SortNode> outOptions = new List<SortNode>();
            foreach (var stk in lst)
            {
                outOptions.Add(stk.Node);
                stk.Node.IsTopChain = false;
            }
            _thenBys = outOptions.ToArray();
        }
		}
        /// <summary>
        /// Sort the entity with PostTypeRef then select entity interface Id.
        /// </summary>
        public class PostTypeRefSort : SortNode{
		/// <summary>
		/// Backing store for Next: the sort node applied to the post type reached through this ref.
		/// While it is null, Append leaves Enum unchanged and reports success.
		/// </summary>
		private SortNode _next;
					protected PostTypeRepoBase set;
		/// <summary>
		/// Constructor used by CreateNode. The node reads an entity member (IsEntityAccess) and
		/// starts with IsTopChain false.
		/// </summary>
		public PostTypeRefSort() { 
	IsEntityAccess=true; 
	IsTopChain = false;
}
		/// <summary>
		/// Form used in the post column sorts' option lists; the flags set nullability, null
		/// wrapping and naming.
		/// </summary>
		public PostTypeRefSort(bool nullable, bool wrapped, bool isnamed) { 
	IsNullable = nullable;
IsNullWrapped = wrapped; 
	IsEntityAccess=true;
	IsItemNamed = isnamed;IsTopChain = false; }
		public override SortNode CreateNode() { return new PostTypeRefSort(); }
		/// <summary>
		/// Copies the set field onto the node that base.CreateCopy returns; the as-cast assumes
		/// that node is a PostTypeRefSort.
		/// </summary>
		public override SortNode CreateCopy() { var node = base.CreateCopy(); (node as PostTypeRefSort).set = this.set; return node; }
		public override string Name { get { return "PostTypeRef"; } }
		
		public override string Property { get { return "PostTypeRef"; } }
		public override SortNode Next { get { return _next; } set { _next = value; } }
		/// <summary>
		/// Runs this step, then any chosen then-by. Append returns, through next, the leaf node
		/// that applied the key. Only if that step succeeded is the leaf's CurrThenBy applied to
		/// the sequence, which is already ordered.
		/// </summary>
		public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
        {
            SortNode next;
            this.Append<T>(ref Enum, out next, out Suc);
            // next stays null when Next is null; in that case nothing was ordered and no then-by
            // runs.
            if (next != null && next.CurrThenBy != null)
            {
                if (Suc)
                {
                    next.CurrThenBy.UpdateQuery(ref Enum, out Suc);
                }
            }
        }
        public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
        {
			// A null Asc lets the leaf node fall back to its own Ascending setting.
			Append(ref Enum, null, out next, out Suc);
        }
		/// <summary>
		/// Top-level entry. When Provider.p and Provider.Accessor are unset, it creates parameter d
		/// of type T and the accessor d.PostTypeRef. If an earlier node left a parameter or
		/// accessor in Provider, those are extended instead.
		/// </summary>
		public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
        {
			Suc = true;
            next = null;
            if (Next != null)
            {
                Expression cac;
				ParameterExpression p;
				if (Provider.p == null)
				{
					p = Expression.Parameter(typeof(T), "d");
				}
				else
				{
					p = Provider.p;
				}
				if (Provider.Accessor == null)
				{
					cac = Expression.PropertyOrField(p as Expression, "PostTypeRef");
				}
				else
				{
					cac = Expression.PropertyOrField(Provider.Accessor, "PostTypeRef");
				}
				
                // Next.Provider receives both expressions so the leaf can build d =>
                // d.PostTypeRef.<member>; the leaf's next and Suc come back to the caller
                // unchanged.
                Next.Provider.p = p;
				Next.Provider.Accessor = cac;
                Next.Append(p, cac, ref Enum, Asc, out next, out Suc);
            }
        }
		/// <summary>
		/// Entry used when this node is itself reached through another ref. It records the incoming
		/// p and cac in its own Provider, then deepens the accessor by one member: for example, cac
		/// d.UpperRef becomes d.UpperRef.PostTypeRef before being handed on.
		/// </summary>
		public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
        {
            Suc = true;
            next = null;
            if (Next != null)
            {
			    //current parameter acceptance
                Provider.p = p;
				Provider.Accessor = cac;
				cac = Expression.PropertyOrField(cac, "PostTypeRef");
				//pass parameter to next
				Next.Provider.p = p;
				Next.Provider.Accessor = cac;
                Next.Append(p, cac, ref Enum, Asc, out next, out Suc);
            }
        }
		/// <summary>
		/// Same join bookkeeping as the other ref sorts, keyed by MemberRef "PostTypeRef". An
		/// existing join at the same level is reused.
		/// </summary>
		public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
        {
            SetRefInfo refinfo;
            if(joins.CurrentRef == null) //means its the target interface access
            {
                refinfo = joins.RefRoots.Where(d => d.MemberRef == "PostTypeRef").SingleOrDefault();
                //removing means assuming user will not provide same parameter twice but it will save a time.
                if(refinfo == null)
                {
                    // The join matches Posts.PostTypeId against PostTypes.Id.
                    refinfo = new SetRefInfo();
                    refinfo.JointSetPath_ = rspecs.mapSchema("dbo");
                    refinfo.JointSetName_ = "PostTypes";
                    refinfo.JointKeys_ = new string[]{"Id"};
                    refinfo.CurrSetPath_ = rspecs.mapSchema("dbo");
                    refinfo.CurrSetName_ = "Posts";
                    refinfo.CurrKeys_ = new string[]{"PostTypeId"};
                    refinfo.MemberRef = "PostTypeRef";
                    joins.RefRoots.Add(refinfo);
                }
            }
            else
            {
                refinfo = joins.CurrentRef.ChildRefs.Where(d => d.MemberRef == "PostTypeRef").SingleOrDefault();
                if(refinfo == null)
                {
                    refinfo = new SetRefInfo();
                    refinfo.JointSetPath_ = rspecs.mapSchema("dbo");
                    refinfo.JointSetName_ = "PostTypes";
                    refinfo.JointKeys_ = new string[]{"Id"};
                    refinfo.CurrSetPath_ = rspecs.mapSchema("dbo");
                    refinfo.CurrSetName_ = "Posts";
                    refinfo.CurrKeys_ = new string[]{"PostTypeId"};
                    refinfo.MemberRef = "PostTypeRef";
                    joins.CurrentRef.ChildRefs.Add(refinfo);
                    refinfo.ParentRef = joins.CurrentRef;
                }
            }
            joins.CurrentRef = refinfo;
            sqlexpr.CurrentPath = refinfo.GetRefPath("_") + ".";
            sqlexpr.PathAppended = true;
        }
		/// <summary>
		/// Offers the post type repository's sort options as the next step, each marked as not the
		/// head of a chain.
		/// </summary>
		protected override void loadOptions(){
            var lst = PostTypeRepoBase.GetSortOptions(true);
            List<SortNode> outOptions = new List<SortNode>();
            foreach (var stk in lst)
            {
                outOptions.Add(stk.Node);
                stk.Node.IsTopChain = false;
            }
            _thenBys = outOptions.ToArray();
        }
		}
        /// <summary>
        /// Sort the entity with User_LastEditorUserId then select entity interface Id.
        /// </summary>
        public class User_LastEditorUserIdSort : SortNode{
		/// <summary>
		/// Sort node on the user reached through the last editor; while it is null, Append applies
		/// no key.
		/// </summary>
		private SortNode _next;
					protected UserRepoBase set;
		public User_LastEditorUserIdSort() { 
	IsEntityAccess=true; 
	IsTopChain = false;
}
		public User_LastEditorUserIdSort(bool nullable, bool wrapped, bool isnamed) { 
	IsNullable = nullable;
IsNullWrapped = wrapped; 
	IsEntityAccess=true;
	IsItemNamed = isnamed;IsTopChain = false; }
		public override SortNode CreateNode() { return new User_LastEditorUserIdSort(); }
		public override SortNode CreateCopy() { var node = base.CreateCopy(); (node as User_LastEditorUserIdSort).set = this.set; return node; }
		public override string Name { get { return "User_LastEditorUserId"; } }
		
		public override string Property { get { return "User_LastEditorUserId"; } }
		public override SortNode Next { get { return _next; } set { _next = value; } }
		public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
        {
            SortNode next;
            this.Append<T>(ref Enum, out next, out Suc);
            if (next != null && next.CurrThenBy != null)
            {
                if (Suc)
                {
                    next.CurrThenBy.UpdateQuery(ref Enum, out Suc);
                }
            }
        }
        public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
        {
			Append(ref Enum, null, out next, out Suc);
        }
		/// <summary>
		/// Builds d.User_LastEditorUserId, or extends Provider.Accessor by that member, and passes
		/// it to the user-side sort in Next, so a user column is read through the post's last
		/// editor.
		/// </summary>
		public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
        {
			Suc = true;
            next = null;
            if (Next != null)
            {
                Expression cac;
				ParameterExpression p;
				// Reusing Provider.p keeps one ParameterExpression across the chain. A lambda
				// whose body refers to a different parameter object than the one it declares fails
				// when compiled, even if both are named d.
				if (Provider.p == null)
				{
					p = Expression.Parameter(typeof(T), "d");
				}
				else
				{
					p = Provider.p;
				}
				if (Provider.Accessor == null)
				{
					cac = Expression.PropertyOrField(p as Expression, "User_LastEditorUserId");
				}
				else
				{
					cac = Expression.PropertyOrField(Provider.Accessor, "User_LastEditorUserId");
				}
				
                Next.Provider.p = p;
				Next.Provider.Accessor = cac;
                Next.Append(p, cac, ref Enum, Asc, out next, out Suc);
            }
        }
		/// <summary>
		/// Accepts p and cac from an enclosing ref and deepens cac with User_LastEditorUserId. When
		/// Next is null, Enum is left as it is and Suc is true.
		/// </summary>
		public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
        {
            Suc = true;
            next = null;
            if (Next != null)
            {
			    //current parameter acceptance
                Provider.p = p;
				Provider.Accessor = cac;
				cac = Expression.PropertyOrField(cac, "User_LastEditorUserId");
				//pass parameter to next
				Next.Provider.p = p;
				Next.Provider.Accessor = cac;
                Next.Append(p, cac, ref Enum, Asc, out next, out Suc);
            }
        }
		public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
        {
            SetRefInfo refinfo;
            if(joins.CurrentRef == null) //means its the target interface access
            {
                refinfo = joins.RefRoots.Where(d => d.MemberRef == "User_LastEditorUserId").SingleOrDefault();
                //removing means assuming user will not provide same parameter twice but it will save a time.
                if(refinfo == null)
                {
                    // Join from Posts.LastEditorUserId to Users.Id. As a root, it is shared by
                    // every sort through the last editor in the same query.
                    refinfo = new SetRefInfo();
                    refinfo.JointSetPath_ = rspecs.mapSchema("dbo");
                    refinfo.JointSetName_ = "Users";
                    refinfo.JointKeys_ = new string[]{"Id"};
                    refinfo.CurrSetPath_ = rspecs.mapSchema("dbo");
                    refinfo.CurrSetName_ = "Posts";
                    refinfo.CurrKeys_ = new string[]{"LastEditorUserId"};
                    refinfo.MemberRef = "User_LastEditorUserId";
                    joins.RefRoots.Add(refinfo);
                }
            }
            else
            {
                refinfo = joins.CurrentRef.ChildRefs.Where(d => d.MemberRef == "User_LastEditorUserId").SingleOrDefault();
                if(refinfo == null)
                {
                    refinfo = new SetRefInfo();
                    refinfo.JointSetPath_ = rspecs.mapSchema("dbo");
                    refinfo.JointSetName_ = "Users";
                    refinfo.JointKeys_ = new string[]{"Id"};
                    refinfo.CurrSetPath_ = rspecs.mapSchema("dbo");
                    refinfo.CurrSetName_ = "Posts";
                    refinfo.CurrKeys_ = new string[]{"LastEditorUserId"};
                    refinfo.MemberRef = "User_LastEditorUserId";
                    joins.CurrentRef.ChildRefs.Add(refinfo);
                    refinfo.ParentRef = joins.CurrentRef;
                }
            }
            joins.CurrentRef = refinfo;
            sqlexpr.CurrentPath = refinfo.GetRefPath("_") + ".";
            sqlexpr.PathAppended = true;
        }
		/// <summary>
		/// Then-by choices come from UserRepoBase, so after this ref the chain continues with the
		/// user sort options.
		/// </summary>
		protected override void loadOptions(){
            var lst = UserRepoBase.GetSortOptions(true);
            List<SortNode> outOptions = new List<SortNode>();
            foreach (var stk in lst)
            {
                outOptions.Add(stk.Node);
                stk.Node.IsTopChain = false;
            }
            _thenBys = outOptions.ToArray();
        }
		}
        /// <summary>
        /// Sort the entity with User_OwnerUserId then select entity interface Id.
        /// </summary>
        public class User_OwnerUserIdSort : SortNode{
		private SortNode _next;
					protected UserRepoBase set;
		public User_OwnerUserIdSort() { 
	IsEntityAccess=true; 
	IsTopChain = false;
}
		public User_OwnerUserIdSort(bool nullable, bool wrapped, bool isnamed) { 
	IsNullable = nullable;
IsNullWrapped = wrapped; 
	IsEntityAccess=true;
	IsItemNamed = isnamed;IsTopChain = false; }
		public override SortNode CreateNode() { return new User_OwnerUserIdSort(); }
		public override SortNode CreateCopy() { var node = base.CreateCopy(); (node as User_OwnerUserIdSort).set = this.set; return node; }
		public override string Name { get { return "User_OwnerUserId"; } }
		
		public override string Property { get { return "User_OwnerUserId"; } }
		public override SortNode Next { get { return _next; } set { _next = value; } }
		/// <summary>
		/// Suc is checked before the then-by runs, so a failed step stops the rest of the chain.
		/// </summary>
		public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
        {
            SortNode next;
            this.Append<T>(ref Enum, out next, out Suc);
            if (next != null && next.CurrThenBy != null)
            {
                if (Suc)
                {
                    next.CurrThenBy.UpdateQuery(ref Enum, out Suc);
                }
            }
        }
        public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
        {
			Append(ref Enum, null, out next, out Suc);
        }
		/// <summary>
		/// Same as the last-editor node but with member User_OwnerUserId, so the accessor built
		/// here points at the owning user.
		/// </summary>
		public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
        {
			Suc = true;
            next = null;
            if (Next != null)
            {
                Expression cac;
				ParameterExpression p;
				if (Provider.p == null)
				{
					p = Expression.Parameter(typeof(T), "d");
				}
				else
				{
					p = Provider.p;
				}
				if (Provider.Accessor == null)
				{
					cac = Expression.PropertyOrField(p as Expression, "User_OwnerUserId");
				}
				else
				{
					cac = Expression.PropertyOrField(Provider.Accessor, "User_OwnerUserId");
				}
				
                Next.Provider.p = p;
				Next.Provider.Accessor = cac;
                Next.Append(p, cac, ref Enum, Asc, out next, out Suc);
            }
        }
		public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
        {
            Suc = true;
            next = null;
            if (Next != null)
            {
			    //current parameter acceptance
                Provider.p = p;
				Provider.Accessor = cac;
				cac = Expression.PropertyOrField(cac, "User_OwnerUserId");
				//pass parameter to next
				Next.Provider.p = p;
				Next.Provider.Accessor = cac;
                Next.Append(p, cac, ref Enum, Asc, out next, out Suc);
            }
        }
		public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
        {
            SetRefInfo refinfo;
            if(joins.CurrentRef == null) //means its the target interface access
            {
                refinfo = joins.RefRoots.Where(d => d.MemberRef == "User_OwnerUserId").SingleOrDefault();
                //removing means assuming user will not provide same parameter twice but it will save a time.
                if(refinfo == null)
                {
                    // Owner join from Posts.OwnerUserId to Users.Id. It is kept under its own
                    // MemberRef, so it stays a separate join from the last-editor join even though
                    // both target Users.
                    refinfo = new SetRefInfo();
                    refinfo.JointSetPath_ = rspecs.mapSchema("dbo");
                    refinfo.JointSetName_ = "Users";
                    refinfo.JointKeys_ = new string[]{"Id"};
                    refinfo.CurrSetPath_ = rspecs.mapSchema("dbo");
                    refinfo.CurrSetName_ = "Posts";
                    refinfo.CurrKeys_ = new string[]{"OwnerUserId"};
                    refinfo.MemberRef = "User_OwnerUserId";
                    joins.RefRoots.Add(refinfo);
                }
            }
            else
            {
                refinfo = joins.CurrentRef.ChildRefs.Where(d => d.MemberRef == "User_OwnerUserId").SingleOrDefault();
                if(refinfo == null)
                {
                    refinfo = new SetRefInfo();
                    refinfo.JointSetPath_ = rspecs.mapSchema("dbo");
                    refinfo.JointSetName_ = "Users";
                    refinfo.JointKeys_ = new string[]{"Id"};
                    refinfo.CurrSetPath_ = rspecs.mapSchema("dbo");
                    refinfo.CurrSetName_ = "Posts";
                    refinfo.CurrKeys_ = new string[]{"OwnerUserId"};
                    refinfo.MemberRef = "User_OwnerUserId";
                    joins.CurrentRef.ChildRefs.Add(refinfo);
                    refinfo.ParentRef = joins.CurrentRef;
                }
            }
            joins.CurrentRef = refinfo;
            sqlexpr.CurrentPath = refinfo.GetRefPath("_") + ".";
            sqlexpr.PathAppended = true;
        }
		protected override void loadOptions(){
            var lst = UserRepoBase.GetSortOptions(true);
            List<SortNode> outOptions = new List<SortNode>();
            foreach (var stk in lst)
            {
                outOptions.Add(stk.Node);
                stk.Node.IsTopChain = false;
            }
            _thenBys = outOptions.ToArray();
        }
		}
        /// <summary>
        /// Sort the entity with CurrentTable then select entity interface Id.
        /// </summary>
        public class CurrTableSort : CurrTableSortBase{
		private SortNode _next;
		public override string SetTypeID { get { return "PostSetDS"; } }
		/// <summary>
		/// Unlike the ref sorts, this constructor leaves IsTopChain as the base sets it.
		/// </summary>
		public CurrTableSort() { 
	IsEntityAccess=true; 
}
		public override string Name { get { return "CurrentTable"; } }
		
		public override string Property { get { return "CurrentTable"; } }
		public override SortNode Next { get { return _next; } set { _next = value; } }
		public override SortNode CreateNode() { return new CurrTableSort(); }
		public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
        {
            SortNode next;this.Append(ref Enum, out next, out Suc);if (next != null && next.CurrThenBy != null)
            {
                if (Suc)
                {
                    next.CurrThenBy.UpdateQuery(ref Enum, out Suc);
                }
            }
        }
        public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
        {
			Append(ref Enum, null, out next, out Suc);
        }
		/// <summary>
		/// Returns the chain to the root entity. Next gets the existing parameter but a null
		/// accessor, and is called through the overload without expressions, so its key is read
		/// directly off d rather than off any ref reached so far.
		/// </summary>
		public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
        {
			Suc = true;
            next = null;
            if (Next != null)
            {
                Next.Provider.p = Provider.p;
				Next.Provider.Accessor = null;
                Next.Append(ref Enum, Asc, out next, out Suc);
            }
        }
		/// <summary>
		/// The incoming cac is dropped for the same reason; only p is kept, so the next lambda
		/// still binds to the sequence's element.
		/// </summary>
		public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
        {
            Suc = true;
            next = null;
            if (Next != null)
            {
                Next.Provider.p = p;
				Next.Provider.Accessor = null;
                Next.Append(ref Enum, Asc, out next, out Suc);
            }
		}
		/// <summary>
		/// SQL counterpart of the reset. Clearing CurrentRef makes a following ref sort add a root
		/// join, and the empty CurrentPath with PathAppended false makes the following column sort
		/// write the Posts table name again.
		/// </summary>
		public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
        {
            joins.CurrentRef = null;
            sqlexpr.CurrentPath = "";
            sqlexpr.PathAppended = false;
        }
		/// <summary>
		/// Adds no then-by options here, leaving _thenBys unchanged.
		/// </summary>
		protected override void loadOptions(){
        }
		}

        #region Search Provider
        /// <summary>
        /// Text search contract. Each query string yields a list of ints: all results, the first
        /// number of them, or one page chosen by ipage and pagesize.
        /// </summary>
        public interface ITextIndexProvider
        {
            List<int> SearchAll(CallContext cntx, string query);
            List<int> SearchFirst(CallContext cntx, string query, int number);
            List<int> SearchBlock(CallContext cntx, string query, int ipage, int pagesize);

            void ClearCache();

            DataParserBase Parser { get; set; }
        }
        #endregion
    }
}
