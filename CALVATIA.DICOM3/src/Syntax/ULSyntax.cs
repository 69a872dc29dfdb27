/*
 * Describes the UL value representation: a fixed 4-byte unsigned value mapped to uint, with a
 * single value by default.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
    public class ULSyntax : ValueSyntax
    {
        protected ULSyntax() : this(new ValueMultiplicity(1, 1))
        {
        }

        public ULSyntax(ValueMultiplicity vm) : base(4, 4, vm)
        {
        }

        public override bool IsNumeric => true;
        public override bool IsUnsigned => true;

        public override Type ValueType => _type;

        private static readonly Type _type = typeof(uint);
    }
}
