/*
 * Describes DecimalString values with bounds 1 and 16 and a caller-supplied multiplicity. They are
 * flagged as a string that may be padded by leading or trailing spaces.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
    public class DSSyntax : ValueSyntax
    {
        protected DSSyntax() : this(new ValueMultiplicity(1, 1))
        {
        }

        public DSSyntax(ValueMultiplicity vm) : base(1, 16, vm)
        {

        }

        public override bool IsDecimalString => true;
        public override bool IsString => true;
        public override bool HasLeadingSpaces => true;
        public override bool HasTrailingSpaces => true;
        public override Type ValueType => _type;
        private static readonly Type _type = typeof(DecimalString);
    }
}
