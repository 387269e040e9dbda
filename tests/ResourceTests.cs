/*
 * Asks for MemberAccessFmt under a Swiss German accept-language and expects the neutral format
 * text.
 */
using GarreLix.RDB.Data.StackExchange;
using GarreLix.RDB.Data.StackExchange.Resources;
using Xunit;

namespace BackEnd.Tests
{
    public class ResourceTests
    {
        [Fact]
        public void AStringOfACultureTheStoreLacksFallsBackToTheNeutralText()
        {
            LexicContext.CurrentAcceptLang = "de-CH,de;q=0.8";
            Assert.Equal("{1} in {0}", StringResources.MemberAccessFmt);
        }
    }
}
