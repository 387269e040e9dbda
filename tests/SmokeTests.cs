using GarreLix.RDB.Data.StackExchange;
using Xunit;

namespace BackEnd.Tests
{
    public class CallContextTests
    {
        [Fact]
        public void ContextFilterExprIsTheParsedFilterOfTheFilteredSetOnly()
        {
            var cntx = new CallContext();
            cntx.FilterTable["Tag"] = new System.Collections.Generic.List<QToken> { new QToken { TkName = "Id" } };
            var expr = new object();
            cntx.FilterExprTable["Category"] = expr;
            Assert.Same(expr, cntx.ContextFilterExpr("Tag"));
            Assert.Null(cntx.ContextFilterExpr("Badge"));
        }
    }
}
