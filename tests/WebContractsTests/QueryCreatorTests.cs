using CALVATIA.DSP.Web;
using CALVATIA.ServiceModel;
using Xunit;

namespace WebContractsTests
{
    public class QueryCreatorTests
    {
        // The free-text searches (Studies, Patients, MWM, Teleradiology) send "**%word%".
        [Fact]
        public void FreeTextPrefixMatchesWithLike()
        {
            var query = (FieldQuery)QueryCreator.Create("PatientID", "**%abc%", 1, false);

            Assert.Equal(SqlOperator.Like, query.SqlOperator);
            Assert.Equal("%abc%", query.Value);
            Assert.Contains(" LIKE @PatientID1", query.ToString());
        }

        [Fact]
        public void RangePrefixBecomesBetween()
        {
            Assert.IsType<BetweenQuery>(QueryCreator.Create("SeriesNumber", "=~10~20"));
        }
    }
}
