/*
 * Base for nodes of a visual filter expression, chained left to right through VisualQueryOperator
 * instances. Each setter also writes the back-link on the operator, so an element and its
 * operators stay paired without extra calls.
 */
namespace GarreLix.RDB.Data.StackExchange
{
    public abstract class VisualQueryElement
    {
        VisualQueryOperator _leftQOp, _rightQOp;

        protected VisualQueryElement()
        {
        }

        public abstract string FilterExpression { get; }

        /// <summary>
        /// Assigning an operator here makes this element its right-hand node. Assigning null leaves
        /// the previous operator's link unchanged.
        /// </summary>
        public VisualQueryOperator LeftQOp
        {
            get { return _leftQOp; }
            set
            {
                if (_leftQOp != value)
                {
                    _leftQOp = value;
                    if (_leftQOp != null)
                    {
                        _leftQOp.RightNode_ = this;
                    }
                }
            }
        }

        /// <summary>
        /// Assigning an operator here makes this element its left-hand node, which lets
        /// VisualExpressionGroup walk from this element to the next.
        /// </summary>
        public VisualQueryOperator RightQOp
        {
            get { return _rightQOp; }
            set
            {
                if (_rightQOp != value)
                {
                    _rightQOp = value;
                    if (_rightQOp != null)
                    {
                        _rightQOp.LeftNode_ = this;
                    }
                }
            }
        }
    }
}
