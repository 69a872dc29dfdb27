/*
 * Describes string values with bounds 1 and 16 and a caller-supplied multiplicity. Its flags match
 * LOSyntax, which differs only in its upper bound of 64.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
    public class SHSyntax : ValueSyntax
    {
        protected SHSyntax() : this(new ValueMultiplicity(1, 1))
        {

        }

        public SHSyntax(ValueMultiplicity vm) : base(1, 16, vm)
        {

        }

        public override bool IsString => true;
        public override bool HasLeadingSpaces => true;
        public override bool HasTrailingSpaces => true;
        public override bool HasTrailingNull => true;
        public override Type ValueType => _type;
        private static readonly Type _type = typeof(string);

    }
}
