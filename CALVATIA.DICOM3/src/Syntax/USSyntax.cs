/*
 * Describes the US value representation: a fixed 2-byte unsigned value mapped to ushort, with a
 * single value unless another multiplicity is passed.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
    public class USSyntax : ValueSyntax
    {
        protected USSyntax() : this(new ValueMultiplicity(1, 1))
        {
        }

        public USSyntax(ValueMultiplicity vm) : base(2, 2, vm)
        {
        }

        public override bool IsNumeric => true;
        public override bool IsUnsigned => true;

        public override Type ValueType => _type;

        private static readonly Type _type = typeof(ushort);
    }
}
