using CALVATIA.DSP.Web;
using CALVATIA.ServiceModel;
using Xunit;

namespace WebContractsTests
{
    public class QueryCreatorTests
    {
        [Fact]
        public void RangePrefixBecomesBetween()
        {
            // "=~" followed by "10~20" is read as the inclusive range 10 to 20.
            Assert.IsType<BetweenQuery>(QueryCreator.Create("SeriesNumber", "=~10~20"));
        }
    }
}
