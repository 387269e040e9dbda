/*
 * Models a tree of set references. SetRefTree holds the root nodes and a current node, and each
 * SetRefInfo links to its children strongly and to its parent weakly. GetRefPath climbs the parent
 * links and joins the MemberRef of every level into a single path.
 */
using GarreLix.RDB.Data.StackExchange;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

namespace GarreLix.RDB.Data.StackExchange
{
    #region SetRefInfo and SetRefTree classes

    public class SetRefTree
    {
        #region Fields and Properties

        /// <summary>
        /// Created on first access to RefRoots, so a tree whose roots are never read allocates no
        /// list.
        /// </summary>
        private List<SetRefInfo> _refRoots;

        public SetRefInfo CurrentRef { get; set; }

        public bool UniqueRequired { get; set; }

        public List<SetRefInfo> RefRoots
        {
            get
            {
                if (_refRoots == null)
                {
                    _refRoots = new List<SetRefInfo>();
                }
                return _refRoots;
            }
        }

        #endregion

        /// <summary>
        /// True once any root has been added; the check itself creates the empty list if needed.
        /// </summary>
        public bool IsNonEmpty()
        {
            return RefRoots.Count > 0;
        }
    }

    public class SetRefInfo
    {
        #region props

        public string JointSetPath_ { get; set; }

        public string JointSetName_ { get; set; }

        public string[] JointKeys_ { get; set; }

        public string CurrSetPath_ { get; set; }

        public string CurrSetName_ { get; set; }

        public string[] CurrKeys_ { get; set; }

        // This member are set only by the operator "getItems",
        // And used for "operation of adding new Item to list"
        public string MemberRef { get; set; }

        // specifies the name of members need to be loaded latter automatically
        // Because these members may not be loaded in time
        public Dictionary<string, string> MemberAttribs { get; set; }

        public IJointSet SetRef { get; set; }

        /// <summary>
        /// The parent is held weakly so a child does not keep its parent alive. ParentRef returns
        /// null once the parent is collected, which stops GetRefPath at that point.
        /// </summary>
        private WeakReference _parentRef;
        public SetRefInfo ParentRef
        {
            get { return _parentRef == null ? null : _parentRef.Target as SetRefInfo; }
            set { _parentRef = (value == null ? null : new WeakReference(value)); }
        }

        private List<SetRefInfo> _childRefs;
        public List<SetRefInfo> ChildRefs
        {
            get
            {
                if (_childRefs == null)
                {
                    _childRefs = new List<SetRefInfo>();
                }
                return _childRefs;
            }
        }

        /// <summary>
        /// Example: root MemberRef "Posts", child "Comments" and this node "User" give
        /// "Posts_Comments_User". A null MemberRef on an ancestor joins as an empty string, giving
        /// a doubled separator.
        /// </summary>
        public string GetRefPath(string sep = "_")
        {
            SetRefInfo setRef = this;
            string refPath = "";
            while (setRef != null)
            {
                if (setRef == this)
                {
                    refPath = setRef.MemberRef;
                }
                else
                {
                    refPath = setRef.MemberRef + sep + refPath;
                }
                setRef = setRef.ParentRef;
            }
            return refPath;
        }

        #endregion
    }

    #endregion SetRefInfo & SetRefTree classes
}
