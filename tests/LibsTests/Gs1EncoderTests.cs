using System;
using CALVATIA.GS1DataMatrix;
using Xunit;

namespace LibsTests
{
    public class Gs1EncoderTests
    {
        private const char Fnc1 = '\u001d';

        [Fact]
        public void EncodesGtinBatchAndExpiryWithFnc1AfterVariableFieldsOnly()
        {
            var encoded = Gs1Encoder.Encode("(01)09501101530003 (10)AB-12 (17)251231 (21)S1", Fnc1);

            // The leading FNC1 marks GS1 data. A separator follows only (10), which is
            // variable-length and not last.
            Assert.Equal("\u001d0109501101530003" + "10AB-12\u001d" + "17251231" + "21S1", encoded);
        }

        [Fact]
        public void RejectsDataThatDoesNotMatchTheIdentifier()
        {
            // (01) needs 14 digits; this has 13.
            Assert.Throws<ArgumentException>(() => Gs1Encoder.Encode("(01)0950110153000", Fnc1));
        }
    }
}
