/*
 * Describes one string value bounded by 1 and 10240, with the multiplicity fixed at (1, 1). Line
 * feeds, trailing spaces and a trailing null are flagged.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
    public class LTSyntax : ValueSyntax
    {
        public LTSyntax() : base(1, 10240, new ValueMultiplicity(1, 1))
        {

        }

        public override bool IsString => true;
        public override bool HasTrailingSpaces => true;
        public override bool HasLineFeed => true;
        public override bool HasTrailingNull => true;
        public override Type ValueType => _type;

        private static readonly Type _type = typeof(string);
    }
}
