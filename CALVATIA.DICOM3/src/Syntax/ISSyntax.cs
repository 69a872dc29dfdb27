/*
 * Describes IntegerString values with bounds 1 and 12 and a caller-supplied multiplicity. They are
 * flagged as a string that may carry leading and trailing spaces.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
    public class ISSyntax : ValueSyntax
    {
        protected ISSyntax() : this(new ValueMultiplicity(1, 1))
        {
        }

        public ISSyntax(ValueMultiplicity vm) : base(1, 12, vm)
        {

        }

        public override bool IsIntegerString => true;
        public override bool IsString => true;
        public override bool HasLeadingSpaces => true;
        public override bool HasTrailingSpaces => true;
        public override Type ValueType => _type;
        private static readonly Type _type = typeof(IntegerString);
    }
}
