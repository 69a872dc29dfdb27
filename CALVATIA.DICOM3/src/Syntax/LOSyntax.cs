/*
 * Describes plain string values with bounds 1 and 64 and a caller-supplied multiplicity. Leading
 * spaces, trailing spaces and a trailing null are all flagged.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
    public class LOSyntax : ValueSyntax
    {
        protected LOSyntax() : this(new ValueMultiplicity(1, 1))
        {

        }

        public LOSyntax(ValueMultiplicity vm) : base(1, 64, vm)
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
