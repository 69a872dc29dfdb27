/*
 * Describes int values with fixed bounds 4 and 4 and a caller-supplied multiplicity, flagged
 * numeric only.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
    public class SLSyntax : ValueSyntax
    {
        protected SLSyntax() : this(new ValueMultiplicity(1, 1))
        {

        }

        public SLSyntax(ValueMultiplicity vm) : base(4, 4, vm)
        {

        }

        public override bool IsNumeric => true;
        public override Type ValueType => _type;
        private static readonly Type _type = typeof(int);
    }
}
