/*
 * Joins two query elements with an and/or choice held in CurrentOp. The element links are
 * WeakReferences, so the operator does not keep its elements alive, and each getter returns null
 * when unset or when the target has been collected.
 */
using System;
using System.Runtime.Serialization;

namespace GarreLix.RDB.Data.StackExchange
{
    [DataContract]
    public class VisualQueryOperator
    {
        WeakReference _leftNode, _righttNode;

        /// <summary>
        /// Builds a new array of one AndOp and one OrOp on every read.
        /// </summary>
        public OperatorBase[] _Ops { get { return new OperatorBase[] { new AndOp(), new OrOp() }; } }

        public OperatorBase CurrentOp { get; set; }

        public VisualQueryElement LeftNode_ { get { return _leftNode != null ? _leftNode.Target as VisualQueryElement : null; } set { _leftNode =  value == null? null : new WeakReference(value); } }
        public VisualQueryElement RightNode_ { get { return _righttNode != null ? _righttNode.Target as VisualQueryElement : null; } set { _righttNode = value == null ? null : new WeakReference(value); } }
    }
}
