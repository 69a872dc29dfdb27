/*
 * Describes TagNumber values with bounds 4 and 4 and a caller-supplied multiplicity. They are
 * flagged numeric and as an attribute tag, not as a string.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
    public class ATSyntax : ValueSyntax
    {
        protected ATSyntax() : this(new ValueMultiplicity(1, 1))
        {
        }

        public ATSyntax(ValueMultiplicity vm) : base(4, 4, vm)
        {

        }

        public override bool IsNumeric => true;
        public override bool IsAttributeTag => true;
        public override Type ValueType => _type;
        private static readonly Type _type = typeof(TagNumber);
    }
}
