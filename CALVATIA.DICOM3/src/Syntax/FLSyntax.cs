/*
 * Describes float values the way FDSyntax describes doubles, but with bounds 4 and 4. The numeric
 * and floating-point flags are both set.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
    public class FLSyntax : ValueSyntax
    {
        protected FLSyntax() : this(new ValueMultiplicity(1, 1))
        {
        }

        public FLSyntax(ValueMultiplicity vm) : base(4, 4, vm)
        {

        }

        public override bool IsFloatingPoint => true;
        public override bool IsNumeric => true;
        public override Type ValueType => _type;
        private static readonly Type _type = typeof(float);
    }
}
