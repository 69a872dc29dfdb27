/*
 * Describes one string value bounded by 1 and 1024 with a fixed (1, 1) multiplicity, flagging line
 * feeds and trailing spaces.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
    public class STSyntax : ValueSyntax
    {
        public STSyntax() : base(1, 1024, new ValueMultiplicity(1, 1))
        {

        }

        public override bool IsString => true;
        public override bool HasLineFeed => true;
        public override bool HasTrailingSpaces => true;
        public override Type ValueType => _type;
        private static readonly Type _type = typeof(string);
    }
}
