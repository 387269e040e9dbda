/*
 * Base for one link of a sort chain. Each node names a sort field with its direction and its null
 * and bool flags, keeps a weak link back to the node before it, and holds candidate follow-up
 * sorts. Reading ThenBys first loads those candidates through loadOptions. It then drops any that
 * repeat a field already sorted on the same set and links the rest back to this node with their
 * levels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace GarreLix.RDB.Data.StackExchange {
    /**
    Class representing a sort node. Response to a .[Field Names](Ascending=true) statement
    derived from the expression parse result tree.
    **/
    public abstract class SortNode {
        protected QueryGenerator _provider;

        public int Level;

        /// <summary>
        /// Back links are weak, so a node does not keep its predecessor alive; Prev and PrevBy read
        /// null once the target is collected or was never set.
        /// </summary>
        private WeakReference _prev;

        private WeakReference _prevBy;


        private SortNode _thenBy;

        protected SortNode[] _thenBys;

        public bool IsNullable;

        private bool _isBool;

        private bool _isWrapped;

        public bool Ascending = true;

        public bool IsTopChain = true;

        public bool IsEntityAccess;

        private bool _isItemNamed;

        private bool Reduced;


        protected SortNode() {
        }

        public QueryGenerator Provider {
            get { return _provider; }
            set { _provider = value; }
        }


        /// <summary>
        /// Set by ReduceThenBys when this node follows an entity-access node at the same level;
        /// PrevBy is set instead when it is a then-by step.
        /// </summary>
        public SortNode Prev {
            get { return _prev != null && _prev.Target != null ? _prev.Target as SortNode : null; }
            set { _prev = new WeakReference(value); }
        }


        public SortNode PrevBy {
            get { return _prevBy != null && _prevBy.Target != null ? _prevBy.Target as SortNode : null; }
            set { _prevBy = new WeakReference(value); }
        }

        public SortNode CurrThenBy {
            get { return _thenBy; }
            set { _thenBy = value; }
        }

        public abstract string Name { get; }

        public abstract string Property { get; }

        /// <summary>
        /// The getter reduces once, on first read. The setter reduces the given array at once,
        /// while setting null empties the list and leaves Reduced as it was.
        /// </summary>
        public SortNode[] ThenBys {
            get {
                if(!Reduced) ReduceThenBys(_thenBys);
                return _thenBys;
            }
            set {
                if(value != null) ReduceThenBys(value);
                else _thenBys = null;
            }
        }

        public bool IsBool {
            get { return _isBool; }
            set { _isBool = value; }
        }

        /// <summary>
        /// Reads false for a non-nullable node, whatever value was stored.
        /// </summary>
        public bool IsNullWrapped {
            get { return IsNullable ? _isWrapped : false; }
            set { _isWrapped = value; }
        }

        public bool IsItemNamed {
            get { return _isItemNamed; }
            set { _isItemNamed = value; }
        }


        public abstract SortNode Next { get; set; }

        public abstract SortNode CreateNode();

        /// <summary>
        /// Copies the provider through its own CreateCopy, plus the flags below. Level, Ascending
        /// and the chain links keep whatever CreateNode gives the new node.
        /// </summary>
        public virtual SortNode CreateCopy() {
            SortNode sn = CreateNode();
            sn.Provider = Provider.CreateCopy();
            sn.IsTopChain = IsTopChain;
            sn.IsNullable = IsNullable;
            sn.IsBool = IsBool;
            sn.IsNullWrapped = IsNullWrapped;
            sn.IsEntityAccess = IsEntityAccess;
            sn.IsItemNamed = IsItemNamed;
            return sn;
        }

        public abstract void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc);

        public abstract void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc);

        public abstract void Append<T>(ref IEnumerable<T> Enum, bool? Ascending, out SortNode next, out bool Suc);

        public abstract void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Ascending,
            out SortNode next, out bool Suc);
        public abstract void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins);


        /// <summary>
        /// Collects the names already sorted on for the same set, from this node and its PrevBy
        /// ancestors, then filters the candidates by them. Entity-access nodes add no name and are
        /// never filtered out. For example, a chain sorted by Name then Age leaves only candidates
        /// other than Name and Age.
        /// </summary>
        private void ReduceThenBys(SortNode[] value) {
            if(value == null) {
                loadOptions();
                value = _thenBys;
            }
            List<string> CurrNames = new List<string>();
            if(!IsEntityAccess) CurrNames.Add(Name);
            var prev = PrevBy;
            string set = Provider.SetTypeID;
            while(prev != null) {
                if(set == prev.Provider.SetTypeID)
                    if(!prev.IsEntityAccess)
                        CurrNames.Add(prev.Name);
                prev = prev.PrevBy;
            }
            _thenBys = value.Where(d => d.IsEntityAccess || !CurrNames.Contains(d.Name)).ToArray();
            // An entity-access parent passes its level on and becomes the child's Prev. Otherwise
            // the child is a then-by of this node: it gets this node as PrevBy and sits one level
            // deeper.
            foreach(var o in _thenBys) {
                o.Level = Level;
                if(IsEntityAccess)
                    o.Prev = this;
                else {
                    o.PrevBy = this;
                    o.Level++;
                }
            }
            Reduced = true;
        }

        protected abstract void loadOptions();
    }
}
