/*
 * Declares the contract for one node in a tree of parsed expression pieces. Each node links to its
 * parent, its children and a current child, and holds token lists and parser state. It can be
 * turned into a LINQ Expression through Output or into SQL text through ToSql. The two parse
 * methods share one signature, which ExprParseHandler reproduces.
 */
using System.Collections.Generic;
using System.Linq.Expressions;

namespace GarreLix.RDB.Data.StackExchange {
  /// <summary>
  /// Its parameter list and bool return match ParseExpr and ReParseExpr exactly, so either method
  /// group can be assigned to it.
  /// </summary>
  public delegate bool ExprParseHandler(int pos, string InStr, TextToken NextToken, out int offset, out List<TextToken> Tokens, out int failPos);
	public delegate void ExpressionChangedHandler(IExpressionNode exprNode);

  public interface IExpressionNode
	{
		IExpressionNode Parent_ { get; set; }
		List<IExpressionNode> Children { get; set; }
		IExpressionNode CurrentChild { get; set; }
		object ParserContext { get; set; }

		List<TextToken> Entries { get; }
		List<TextToken> Members { get; }

		int ContextID { get; set; }
		int StateID { get; set; }
		bool ValueNode { get; }
		bool CanSubParse { get; }
		bool IsCompleted { get; set; }
		ExprMatchState MatchState { get; set; }
		string Error { get; }
		bool LoadOptionsAsync { get; set; }
		bool SpaceTrigger { get; set; }
		bool BlockMode { get; set; }
		EOFTextToken EOF { get; set; }
    IExpressionNode CreateNew();
		void SetToken(TextToken token, IExpressionNode parser, int toStateId, TextToken next);
		void SetState(TextToken token);
		void UpdateState(TextToken token);
		void ResetState();
    ExpressionSetCallbackHandler ExprEnterCallback { get; set; }
		ExpressionSetCallbackHandler ExprSetCallback { get; set; }
		
		ExpressionResetHandler Resetter { get; set; }
    void RemoveMember(TextToken tk);

		bool IsExitOf(IExpressionNode InNode);
		bool MatchOps(int pos, string TokenStr, out List<TextToken> Hits, out string Hints);
		bool ParseExpr(int pos, string InStr, TextToken NextToken, out int offset, out List<TextToken> Tokens, out int failPos);
    bool ReParseExpr(int pos, string InStr, TextToken NextToken, out int offset, out List<TextToken> Tokens, out int failPos);
    /// <summary>
    /// There are four overloads: the base form, one that adds translatestr, one that adds a second
    /// Expression p, and one with both. Each also returns a string through expr.
    /// </summary>
    Expression Output(Expression d, out string expr);
    Expression Output(Expression d, bool translatestr, out string expr);
    Expression Output(Expression d, Expression p, out string expr);
    Expression Output(Expression d, Expression p, bool translatestr, out string expr);
    /// <summary>
    /// These overloads follow the same pattern, with entity and translatestr as the optional
    /// extras. Their results come back only through the out string.
    /// </summary>
    void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, out string expr);
    void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, bool translatestr, out string expr);
    void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, object entity, out string expr);
    void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, object entity, bool translatestr, out string expr);
    void RaisePropertyChanged(IExpressionNode node);
  }
}
