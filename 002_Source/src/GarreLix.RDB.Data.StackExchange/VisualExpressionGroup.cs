/*
 * Groups a chain of query elements into one parenthesised expression that can be negated. Starting
 * at LeftExprNode, FilterExpression follows each element's RightQOp to that operator's RightNode_,
 * joining the elements' expressions with the operator's OP text.
 */
using System.Runtime.Serialization;

namespace GarreLix.RDB.Data.StackExchange
{
    [DataContract]
    public class VisualExpressionGroup : VisualQueryElement
    {
        bool _isNegativeOpOn;

        public VisualQueryElement LeftExprNode { get; set; }

        public bool IsNegativeOpOn
        {
            get { return _isNegativeOpOn; }

            set {
                if (_isNegativeOpOn != value)
                {
                    _isNegativeOpOn = value;
                }
            }
        }

        public override string FilterExpression
        {
            get
            {
                // Without a left node the result is an empty string, not null.
                if (LeftExprNode == null) return "";
                var curr = LeftExprNode;
                var op = curr.RightQOp;
                var val = LeftExprNode.FilterExpression;
                // The walk stops at the first missing operator or one with no CurrentOp. For
                // example, nodes A and B joined by an operator whose OP is X give "( A X B )", or
                // "!( A X B )" when IsNegativeOpOn is set. A child returning null adds no text,
                // but its operator is still written.
                while (op != null && op.CurrentOp != null)
                {
                    val = val + " " + op.CurrentOp.OP + " ";
                    curr = op.RightNode_;
                    val += curr.FilterExpression;
                    op = curr.RightQOp;
                }

                return (IsNegativeOpOn ? "!" : "") + "( " + val + " )";
            }
        }
    }
}
