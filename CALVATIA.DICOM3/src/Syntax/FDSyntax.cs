/*
 * Describes double values with fixed bounds 8 and 8 and a caller-supplied multiplicity. They are
 * flagged numeric and floating point, with no string or padding flags.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
    public class FDSyntax : ValueSyntax
    {
        protected FDSyntax() : this(new ValueMultiplicity(1, 1))
        {
        }

        public FDSyntax(ValueMultiplicity vm) : base(8, 8, vm)
        {

        }

        public override bool IsFloatingPoint => true;
        public override bool IsNumeric => true;
        public override Type ValueType => _type;
        private static readonly Type _type = typeof(double);
    }
}
