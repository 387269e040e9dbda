/*
 * Declares delegate signatures for value parsing, parse and reset events, option loading, node
 * matching and set/exit callbacks, plus an enum of match states; none of these types contains
 * logic.
 */
using System.Collections.Generic;

namespace GarreLix.RDB.Data.StackExchange {
  public delegate object ValueParser(string strval);
  public delegate void ExpressionParseHandler(int pos);
  public delegate void ExpressionResetHandler(TextToken token);
  public delegate string[] OptionLoadingHandler(object context, IExpressionNode parser);

	public delegate void ExpressionSetCallbackHandler(object value,
    bool isexpr, List<TextToken> hits);
  /// <summary>
  /// Takes the same three parameters as ExpressionSetCallbackHandler, preceded by the
  /// IExpressionNode.
  /// </summary>
  public delegate void ExpressionExitCallbackHandler(IExpressionNode parser,
    object value, bool isexpr, List<TextToken> hits);

  public delegate void ExprNodeMatchEventHandler(IExpressionNode node);
  public enum ExprMatchState
    {
        /// <summary>
        /// Undefined is the first member, so it is value 0 and the default for an unassigned
        /// ExprMatchState.
        /// </summary>
        Undefined,
        Incomplete,
        Matched,
        SuccessMatch,
        NotMatchContinue,
        NotMatchStop,
        Delegated,
        NullOption,
        NotMatch
    }
}
