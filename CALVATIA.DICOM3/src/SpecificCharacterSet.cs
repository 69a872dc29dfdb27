/*
 * Names the specific character set terms as string constants and tests whether a string is one of
 * them. The terms come in three spellings: "ISO_IR n", "ISO 2022 IR n", and a variant "ISO IR n"
 * whose constants carry a _2 suffix. GB18030 stands alone as a fourth term.
 * IsSpecificCharacterSetString accepts exactly these 46 values and no others.
 */
namespace CALVATIA.DICOM3
{
    public static class SpecificCharacterSet
    {
        /// <summary>
        /// The first 15 constants put an underscore between ISO and IR.
        /// </summary>
        public const string ISO_IR_100 = "ISO_IR 100";
        public const string ISO_IR_101 = "ISO_IR 101";
        public const string ISO_IR_109 = "ISO_IR 109";
        public const string ISO_IR_110 = "ISO_IR 110";
        public const string ISO_IR_144 = "ISO_IR 144";
        public const string ISO_IR_127 = "ISO_IR 127";
        public const string ISO_IR_126 = "ISO_IR 126";
        public const string ISO_IR_138 = "ISO_IR 138";
        public const string ISO_IR_148 = "ISO_IR 148";
        public const string ISO_IR_13 = "ISO_IR 13";
        public const string ISO_IR_87 = "ISO_IR 87";
        public const string ISO_IR_159 = "ISO_IR 159";
        public const string ISO_IR_166 = "ISO_IR 166";
        public const string ISO_IR_192 = "ISO_IR 192";
        public const string ISO_IR_6 = "ISO_IR 6";
        /// <summary>
        /// The ISO 2022 forms cover 15 numbers: the same set as the first group except 192, plus
        /// 149, which has no other spelling here.
        /// </summary>
        public const string ISO_2022_IR_6 = "ISO 2022 IR 6";
        /// <summary>
        /// The longest term, such as "ISO 2022 IR 100", is 15 characters, within CodeString's
        /// 16-character limit.
        /// </summary>
        public const string ISO_2022_IR_100 = "ISO 2022 IR 100";
        public const string ISO_2022_IR_101 = "ISO 2022 IR 101";
        public const string ISO_2022_IR_109 = "ISO 2022 IR 109";
        public const string ISO_2022_IR_110 = "ISO 2022 IR 110";
        public const string ISO_2022_IR_144 = "ISO 2022 IR 144";
        public const string ISO_2022_IR_127 = "ISO 2022 IR 127";
        public const string ISO_2022_IR_126 = "ISO 2022 IR 126";
        public const string ISO_2022_IR_138 = "ISO 2022 IR 138";
        public const string ISO_2022_IR_148 = "ISO 2022 IR 148";
        public const string ISO_2022_IR_13 = "ISO 2022 IR 13";
        public const string ISO_2022_IR_166 = "ISO 2022 IR 166";
        public const string ISO_2022_IR_87 = "ISO 2022 IR 87";
        public const string ISO_2022_IR_159 = "ISO 2022 IR 159";
        public const string ISO_2022_IR_149 = "ISO 2022 IR 149";
        /// <summary>
        /// GB18030 has one spelling only.
        /// </summary>
        public const string GB18030 = "GB18030";
        /// <summary>
        /// The _2 constants spell the same 15 numbers as the first group with a space instead of
        /// the underscore, so both "ISO IR 100" and "ISO_IR 100" are accepted.
        /// </summary>
        public const string ISO_IR_100_2 = "ISO IR 100";
        public const string ISO_IR_101_2 = "ISO IR 101";
        public const string ISO_IR_109_2 = "ISO IR 109";
        public const string ISO_IR_110_2 = "ISO IR 110";
        public const string ISO_IR_144_2 = "ISO IR 144";
        public const string ISO_IR_127_2 = "ISO IR 127";
        public const string ISO_IR_126_2 = "ISO IR 126";
        public const string ISO_IR_138_2 = "ISO IR 138";
        public const string ISO_IR_148_2 = "ISO IR 148";
        public const string ISO_IR_13_2 = "ISO IR 13";
        public const string ISO_IR_87_2 = "ISO IR 87";
        public const string ISO_IR_159_2 = "ISO IR 159";
        public const string ISO_IR_166_2 = "ISO IR 166";
        public const string ISO_IR_192_2 = "ISO IR 192";
        public const string ISO_IR_6_2 = "ISO IR 6";

        /// <summary>
        /// Uses string ==, which is exact and case-sensitive with no trimming, so padded text such
        /// as "ISO_IR 100 " and lower-case forms return false. Null and empty input return false as
        /// well. The test covers one term at a time, so a backslash-joined list of terms returns
        /// false and must be split first.
        /// </summary>
        public static bool IsSpecificCharacterSetString(string specificCharacterSet)
        {
            // Every constant in the class appears once in this chain; a new constant needs its own
            // comparison here to be accepted.
            return specificCharacterSet == ISO_IR_100 ||
                        specificCharacterSet == ISO_IR_101 ||
                        specificCharacterSet == ISO_IR_109 ||
                        specificCharacterSet == ISO_IR_110 ||
                        specificCharacterSet == ISO_IR_144 ||
                        specificCharacterSet == ISO_IR_127 ||
                        specificCharacterSet == ISO_IR_126 ||
                        specificCharacterSet == ISO_IR_138 ||
                        specificCharacterSet == ISO_IR_148 ||
                        specificCharacterSet == ISO_IR_13 ||
                        specificCharacterSet == ISO_IR_87 ||
                        specificCharacterSet == ISO_IR_159 ||
                        specificCharacterSet == ISO_IR_166 ||
                        specificCharacterSet == ISO_IR_192 ||
                        specificCharacterSet == ISO_IR_6 ||
                        specificCharacterSet == ISO_2022_IR_6 ||
                        specificCharacterSet == ISO_2022_IR_100 ||
                        specificCharacterSet == ISO_2022_IR_101 ||
                        specificCharacterSet == ISO_2022_IR_109 ||
                        specificCharacterSet == ISO_2022_IR_110 ||
                        specificCharacterSet == ISO_2022_IR_144 ||
                        specificCharacterSet == ISO_2022_IR_127 ||
                        specificCharacterSet == ISO_2022_IR_126 ||
                        specificCharacterSet == ISO_2022_IR_138 ||
                        specificCharacterSet == ISO_2022_IR_148 ||
                        specificCharacterSet == ISO_2022_IR_13 ||
                        specificCharacterSet == ISO_2022_IR_166 ||
                        specificCharacterSet == ISO_2022_IR_87 ||
                        specificCharacterSet == ISO_2022_IR_159 ||
                        specificCharacterSet == ISO_2022_IR_149 ||
                        specificCharacterSet == GB18030 ||
                        specificCharacterSet == ISO_IR_100_2 ||
                        specificCharacterSet == ISO_IR_101_2 ||
                        specificCharacterSet == ISO_IR_109_2 ||
                        specificCharacterSet == ISO_IR_110_2 ||
                        specificCharacterSet == ISO_IR_144_2 ||
                        specificCharacterSet == ISO_IR_127_2 ||
                        specificCharacterSet == ISO_IR_126_2 ||
                        specificCharacterSet == ISO_IR_138_2 ||
                        specificCharacterSet == ISO_IR_148_2 ||
                        specificCharacterSet == ISO_IR_13_2 ||
                        specificCharacterSet == ISO_IR_87_2 ||
                        specificCharacterSet == ISO_IR_159_2 ||
                        specificCharacterSet == ISO_IR_166_2 ||
                        specificCharacterSet == ISO_IR_192_2 ||
                        specificCharacterSet == ISO_IR_6_2;
        }
    }
}
