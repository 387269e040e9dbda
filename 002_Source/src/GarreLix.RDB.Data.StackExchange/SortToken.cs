/*
 * Wraps a SortNode as a selectable sort option and links tokens into a chain: each token points
 * back weakly to the one before it and forward to its chosen follower, and every link is mirrored
 * onto the underlying nodes. Follow-up options load lazily on the first read of ThenBys, either by
 * wrapping the node's own follow-up nodes, by copying them from an earlier token, or from a
 * repository keyed by set type id. Selecting a token rewires the chain from it up to the root.
 * SortExprCode then renders the chain as readable text, and ToSql hands it, in order, to the
 * nodes' SQL generation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace GarreLix.RDB.Data.StackExchange
{
    [DataContract]
    public class SortToken
    {
        /// <summary>
        /// Shared sentinel that marks an option list as not yet loaded; it is only compared by
        /// reference.
        /// </summary>
        static SortToken _nullVal = new SortToken();

        protected SortNode _node;
        /// <summary>
        /// Stays -1 until a constructor or Index_ sets it.
        /// </summary>
        int _index = -1;
        /// <summary>
        /// New tokens start ascending; CurrDir compares its text with this same resource string.
        /// </summary>
        string _currDir = Resources.StringResources.Ascending;

        /// <summary>
        /// An array holding only the sentinel means "unloaded"; ThenBys and IsDataExpanded test for
        /// this exact shape before calling LoadThenBys.
        /// </summary>
        SortToken[] _thenBys = new [] { _nullVal };

        string _displayName;
        long _displayWeight;

        /// <summary>
        /// _isEndNode is set by SortExprCode on the last entry of the list it builds.
        /// </summary>
        bool _isEndNode, _isExpaneded, _isNodeSelected;

        /// <summary>
        /// A weak back-reference, so a follower does not keep its predecessor alive.
        /// </summary>
        WeakReference _prevBy;
        SortToken _thenBy;

        [DataMember]
        public string Set_ID { get; set; }

        public SortNode Node { get { return _node; } }
        /// <summary>
        /// Reads and writes through Node, so it needs a token that was built with a node.
        /// </summary>
        public QueryGenerator Provider { get { return Node.Provider; } set { Node.Provider = value; } }

        public SortToken()
        {
        }

        public SortToken(SortNode node)
        { 
            _node = node;
            
        }

        /// <summary>
        /// Registers this token as the provider's sorter and attaches the provider to the node, so
        /// node and token can reach each other through it.
        /// </summary>
        public SortToken(QueryGenerator provider, SortNode node, int index)
        {
            _node = node;
            provider.Sorter = this;
            _index = index;
            _node.Provider = provider;
        }

        /// <summary>
        /// Same wiring as the three-argument constructor, plus the boolean flag, which is stored on
        /// the node; _node must be assigned before IsBool is written.
        /// </summary>
        public SortToken(QueryGenerator provider, SortNode node, int index, bool isbool)
        {
            provider.Sorter = this;
            _node = node;
            _index = index;
            IsBool = isbool;
            _node.Provider = provider;
        }


        /// <summary>
        /// Copies only the node (through CreateCopy) and the index; itm keeps its own direction,
        /// label, links and option list. The copy's provider is re-pointed at itm, so it refers to
        /// the new token.
        /// </summary>
        public void CopyTo(SortToken itm)
        {
            itm._node = _node.CreateCopy();
            itm._node.Provider.Sorter = itm;
            itm.Index_ = Index_;
        }

        [DataMember]
        public string Name
        {
            get { return Node.Name; }
        }

        [DataMember]
        public string DisplayLabel
        {
            get
            {
                // Computed once from the node's property and name, then cached. Assigning any
                // value, even an empty string, skips this lookup, which lets the node-less tokens
                // built in SortExprCode carry labels.
                if (_displayName == null)
                {
                    _displayName = LexicContext.TranslateResource(_node.Property, _node.Name);
                }
                return _displayName;
                
            }
            set { _displayName = value; }
        }

        [DataMember]
        public int Index_
        {
            get { return _index; }
            set { _index = value; }
        }

        [DataMember]
        public long DisplayWeight
        {
            get { return _displayWeight; }
            set { _displayWeight = value; }
        }

        [DataMember]
        public string[] Directions
        {
            get
            {
                // Returns a fresh two-element array on every read, with ascending first.
                return new[] { Resources.StringResources.Ascending, Resources.StringResources.Descending };
            }
        }

        [DataMember]
        public string CurrDir
        {
            get { return _currDir; }
            set
            {
                _currDir = value;
                if (_node == null)
                {
                    return;
                }
                // Any value other than the ascending resource string, including null, makes the
                // node descending.
                _node.Ascending = _currDir == Resources.StringResources.Ascending;

                // An entity-access step pushes the direction down one level to its non-entity
                // follow-up options. Reading ThenBys here can trigger loading.
                if (IsEntityAccess)
                {
                    foreach (var then in ThenBys)
                    {
                        if (!then.IsEntityAccess)
                        {
                            then.CurrDir = value;
                        }
                    }
                }
            }
        }

        public bool Ascending
        {
            // With no node the result is ascending. An entity-access step with a chosen follower
            // defers to that follower, so the lookup walks down the chain until it reaches a
            // non-entity token or one without a follower.
            get { return _node == null ? true : IsEntityAccess && CurrThenBy != null ? CurrThenBy.Ascending : _node.Ascending; }
        }

        public bool IsNullable
        {
            get { return _node == null ? false : _node.IsNullable; }
        }
        public bool IsNullWrapped
        {
            get { return _node == null ? false : _node.IsNullWrapped; }
        }

        public bool IsBool
        {
            get { return Node.IsBool; }
            set { Node.IsBool = value; }
        }
        public bool IsItemNamed
        {
            get { return Node.IsItemNamed; }
            set { Node.IsItemNamed = value; }
        }

        public bool IsEndNode
        {
            get { return _isEndNode; }
            set
            {
                _isEndNode = value;
            }
        }

        public bool IsEntityAccess
        {
            get { return Node.IsEntityAccess; }
            set { Node.IsEntityAccess = value; }
        }

        public bool IsDataExpanded
        {
            get { return _isExpaneded; }
            set
            {
                // Expanding triggers the lazy load; collapsing never does.
                if (value && _thenBys.Length == 1 && _thenBys[0] == _nullVal)
                {
                    LoadThenBys();
                }
                _isExpaneded = value;
            }
        }

        public bool IsNodeSelected
        {
            get { return _isNodeSelected; }
            set
            {
                // Only selecting a non-entity token rewires the chain; deselecting, or selecting
                // an entity-access token, just stores the flag.
                if ( value && !IsEntityAccess)
                {
                    var prv = PrevBy;
                    var curr = this;
                    
                    // First gathers this token and every follower currently chained after it, then
                    // cuts all their forward links; each cut also clears the node's CurrThenBy and
                    // Next.
                    var rm = new List<SortToken>();                    
                    rm.Add(curr);
                    for (var cthen = curr.CurrThenBy;  cthen != null;  cthen = cthen.CurrThenBy)
                    {
                        rm.Add(cthen);
                        if (cthen.CurrThenBy == null) break;
                    }
                    foreach (var it in rm)
                    {
                        it.CurrThenBy = null;
                    }

                    // Then climbs toward the root. Each ancestor that does not already point at
                    // the step below is linked to it and marked selected, and its other selected
                    // options are cleared through the field, so their setters do not run again.
                    // Example: selecting C under A→B leaves A.CurrThenBy = B and B.CurrThenBy = C,
                    // with the other options of A and B deselected.
                    while (prv != null)
                    {
                        if (prv.CurrThenBy != curr)
                        {
                            prv.CurrThenBy = curr;
                            prv._isNodeSelected = true;
                            foreach (var then in prv.ThenBys)
                            {
                                if (then != curr && then.IsNodeSelected)
                                {
                                    then._isNodeSelected = false;
                                }
                            }
                        }
                        curr = prv;
                        prv = curr.PrevBy;
                    }                    
                }
                _isNodeSelected = value;
            }
        }
        [DataMember]
        public SortToken PrevBy
        {
            // Null when never set, when set to null, or once the predecessor has been collected.
            get { return _prevBy == null || _prevBy.Target == null ? null : _prevBy.Target as SortToken; }
            set { _prevBy = new WeakReference(value); }
        }
        [DataMember]
        public SortToken CurrThenBy
        {
            get { return _thenBy; }
            set
            {
                // An entity-access step mirrors the link onto node.Next and any other step onto
                // node.CurrThenBy; only clearing the link resets both.
                _thenBy = value;
                if (_thenBy != null)
                {
                    if (IsEntityAccess)
                    {
                        _node.Next = _thenBy._node;
                    }
                    else
                    {
                        _node.CurrThenBy = _thenBy._node;
                    }
                }
                else
                {
                    _node.CurrThenBy = null;
                    _node.Next = null;
                }
            }
        }

        [DataMember]
        public IEnumerable<SortToken> NamedThenBys
        {
            get
            {
                // Highest DisplayWeight first, keeping only named items; the query is evaluated
                // again each time it is enumerated.
                return ThenBys.OrderByDescending(d => d.DisplayWeight).Where(d => d.IsItemNamed);
            }
        }
        [DataMember]
        public SortToken[] ThenBys
        {
            get
            {
                // Loads on the first read. An empty loaded list is not the sentinel, so it is not
                // reloaded.
                if (_thenBys.Length == 1 && _thenBys[0] == _nullVal)
                {
                    LoadThenBys();
                }

                return _thenBys;
            }
        }

        [DataMember]
        public SortToken[] SorterPath
        {
            get
            {
                // Stack.ToArray yields items in pop order, so the root comes first and this token
                // last: for A→B→C, C.SorterPath is [A, B, C].
                var queue = new Stack<SortToken>();
                queue.Push(this);
                for (var prevnode = PrevBy; prevnode != null; prevnode = prevnode.PrevBy)
                {
                    queue.Push(prevnode);
                }
                return queue.ToArray();
            }
        }
        [DataMember]
        public SortToken[] ForwardPath
        {
            get
            {
                // Starts at this token and follows the chosen followers: for A→B→C, A.ForwardPath
                // is [A, B, C].
                var queue = new List<SortToken>();
                queue.Add(this);
                for (var prevnode = _thenBy; prevnode != null; prevnode = prevnode._thenBy)
                {
                    queue.Add(prevnode);
                }
                return queue.ToArray();
            }
        }

        public string SortExprCode
        {

            get
            {
                // fpath collects one display entry per sort key. subm holds entries started by
                // entity-access steps that have not yet reached a plain column, so they can be
                // dropped if a table step interrupts them.
                var fpath = new List<SortToken>();
                var subm = new List<SortToken>();

                SortToken currmem = null;
                string accentity = "";
                foreach (var prevnode in ForwardPath)
                {
                    // A table step discards pending entity-only entries and opens a blank entry
                    // for the next step to fill in.
                    if (prevnode.Node is CurrTableSortBase)
                    {
                        currmem = new SortToken();
                        currmem.DisplayLabel = "";
                        foreach (var m in subm)
                        {
                            fpath.Remove(m);
                        }
                        subm.Clear();
                        fpath.Add(currmem);
                        accentity = "";
                        continue;
                    }

                    // A plain column not reached through an entity becomes its own entry, prefixed
                    // with the provider's path, and it closes any open entry.
                    if (!prevnode.IsEntityAccess && (prevnode.PrevBy == null || !prevnode.PrevBy.IsEntityAccess))
                    {
                        var ur = new SortToken();
                        ur.DisplayLabel = prevnode.Provider.Path + prevnode.DisplayLabel;
                        ur.CurrDir = prevnode.CurrDir;
                        fpath.Add(ur);
                        currmem = null;
                        subm.Clear();
                        continue;
                    }
                    // Otherwise the step belongs to a dotted member chain. It starts an entry or
                    // extends the current one, except right after a table step, where it replaces
                    // the blank label.
                    if (currmem == null)
                    {
                        currmem = new SortToken();
                        currmem.DisplayLabel = prevnode.DisplayLabel;
                        fpath.Add(currmem);
                        subm.Add(currmem);
                    }
                    else
                    {
                        if (prevnode.Node.PrevBy is CurrTableSortBase)
                        {
                            currmem.DisplayLabel = prevnode.DisplayLabel;
                        }
                        else
                        {
                            currmem.DisplayLabel = currmem.DisplayLabel + "." + prevnode.DisplayLabel;
                        }
                    }
                    // The entry takes the direction of its latest step; a non-entity step
                    // completes the entry, so it is kept.
                    currmem.CurrDir = prevnode.CurrDir;
                    if (!prevnode.IsEntityAccess)
                    {
                        subm.Clear();
                    }
                    else
                    {
                        accentity = accentity + prevnode.DisplayLabel + ".";
                    }
                }

                for (int i = 0; i < fpath.Count; i++)
                {
                    var upr = fpath[i];
                    // Each dotted label is rebuilt from the innermost name outward with
                    // MemberAccessFmt, where {0} takes the outer segment and {1} the result so
                    // far. For "A.B.C" the steps are "C", then Format(fmt, "B", "C"), then
                    // Format(fmt, "A", that result).
                    var upth = upr.DisplayLabel.Split('.');
                    if (upth.Length > 0)
                    {
                        var proerr = upth[upth.Length - 1];
                        for (var j = 0; j < upth.Length - 1; j++)
                        {
                            proerr = string.Format(Resources.StringResources.MemberAccessFmt, upth[upth.Length - 2 - j], proerr);
                        }
                        upr.DisplayLabel = proerr;
                    }
                    // Only the last entry is flagged as the end node.
                    if (i == fpath.Count - 1)
                    {
                        upr.IsEndNode = true;
                    }
                }
                string fc = "";

                // Entries are joined as "label (direction)" with ", " between them; an empty list
                // yields an empty string.
                for (var i = 0; i < fpath.Count; i++)
                {
                    var prv = fpath[i];
                    fc += prv.DisplayLabel + " (" + prv.CurrDir + ")";
                    if (i < fpath.Count - 1)
                    {
                        fc += ", ";
                    }
                }
                return fc;
            }
        }

        private void LoadThenBys()
        {

            // A table step takes its options from elsewhere, keyed by the parent set type id of
            // the first node in the node chain.
            if (_node is CurrTableSortBase)
            {
                var first = _node;
                while (first.PrevBy != null)
                {
                    first = first.PrevBy;
                }

                var srtid = first.Provider.ParentSetTypeID;
                var curr = this;

                // Walks back from this token to the nearest token whose provider has that set type
                // and that is not entity access. If none exists, the repository options for that
                // id are used instead.
                while (curr.Provider.SetTypeID != srtid || curr._node.IsEntityAccess)
                {
                    curr = curr.PrevBy;
                    if (curr == null)
                    {
                        loadTopBys(srtid);

                        return;
                    }

                }
                // The options are copied rather than shared, then reparented so that both the
                // token and node back-links point here.
                _thenBys = CopySet(curr.ThenBys).ToArray();
                foreach (var then in _thenBys)
                {
                    then.PrevBy = this;
                    then._node.PrevBy = _node;
                }

                return;

            }

            // For any other node, each follow-up node is wrapped in a new token with both
            // back-links set. A node that already has a provider has it re-pointed to the wrapper;
            // otherwise it shares this token's provider.
            var sooptions = new List<SortToken>();
            foreach (var sop in _node.ThenBys)
            {
                var vsop = new SortToken(sop);
                vsop.PrevBy = this;
                sop.PrevBy = _node;
                if (sop.Provider != null)
                {
                    sop.Provider.Sorter = vsop;
                }
                else
                {
                    sop.Provider = Provider;
                }

                sooptions.Add(vsop);
            }
            _thenBys = sooptions.ToArray();

        }



        /// <summary>
        /// Fills the options from the repository that matches the set type id, then reparents them
        /// to this token and its node. An unmatched id leaves the sentinel in place, so the next
        /// ThenBys read tries again.
        /// </summary>
        void loadTopBys(string stid)
        {
            Action setup = () =>
            {
                foreach (var then in _thenBys)
                {
                    then.PrevBy = this;
                    then.Node.PrevBy = _node;
                }
            };


            switch (stid)
            {
                case "BadgeSetDS":
                    _thenBys = BadgeRepoBase.GetSortOptions(false).ToArray();
                    setup.Invoke();
                    break;
                case "CommentSetDS":
                    _thenBys = CommentRepoBase.GetSortOptions(false).ToArray();
                    setup.Invoke();
                    break;
                case "PostHistorySetDS":
                    _thenBys = PostHistoryRepoBase.GetSortOptions(false).ToArray();
                    setup.Invoke();
                    break;
                case "PostHistoryTypeSetDS":
                    _thenBys = PostHistoryTypeRepoBase.GetSortOptions(false).ToArray();
                    setup.Invoke();
                    break;
                case "PostSetDS":
                    _thenBys = PostRepoBase.GetSortOptions(false).ToArray();
                    setup.Invoke();
                    break;
                case "PostTagSetDS":
                    _thenBys = PostTagRepoBase.GetSortOptions(false).ToArray();
                    setup.Invoke();
                    break;
                case "PostTypeSetDS":
                    _thenBys = PostTypeRepoBase.GetSortOptions(false).ToArray();
                    setup.Invoke();
                    break;
                case "TagSetDS":
                    _thenBys = TagRepoBase.GetSortOptions(false).ToArray();
                    setup.Invoke();
                    break;
                case "UserSetDS":
                    _thenBys = UserRepoBase.GetSortOptions(false).ToArray();
                    setup.Invoke();
                    break;
                case "VoteSetDS":
                    _thenBys = VoteRepoBase.GetSortOptions(false).ToArray();
                    setup.Invoke();
                    break;
                case "VoteTypeSetDS":
                    _thenBys = VoteTypeRepoBase.GetSortOptions(false).ToArray();
                    setup.Invoke();
                    break;
            }
        }

       
        /// <summary>
        /// Returns new tokens, in input order, each carrying a copied node and the same index.
        /// </summary>
        public IEnumerable<SortToken> CopySet(IEnumerable<SortToken> items)
        {
            var mvitems = new List<SortToken>();
           foreach (var c in items)
            {
                var sn = new SortToken();
                c.CopyTo(sn);
                mvitems.Add(sn); 
           }

            return mvitems;
        }

        public override string ToString()
        {
            // Shows "??" for a token without a node.
            return _node == null ? "??" : _node.Name;
        }

       public void ToSql(CallContext cntx,  IRepoSpecs rspecs,  SqlQueryExpr sqlexpr, SetRefTree joins)
        {

            // Each step, in forward order, adds its part to the query and the joins. Afterwards
            // the expression's current path, its appended flag and the joins' current reference
            // are reset.
            var sorterlist = ForwardPath;
            foreach (var sort in sorterlist)
            {
                sort.Node.ToSql(cntx, rspecs, sqlexpr,joins);
            }

            sqlexpr.CurrentPath = "";
            sqlexpr.PathAppended = false;
            joins.CurrentRef = null;
        }
    }
}
