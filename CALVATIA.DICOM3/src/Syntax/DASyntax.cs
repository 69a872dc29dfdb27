/*
 * Describes Date values with fixed bounds 8 and 8 and a caller-supplied multiplicity. Trailing
 * spaces are flagged but leading ones are not.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
    public class DASyntax : ValueSyntax
    {
        protected DASyntax() : this(new ValueMultiplicity(1, 1))
        {
        }

        public DASyntax(ValueMultiplicity vm) : base(8, 8, vm)
        {

        }

        public override bool IsDate => true;
        public override bool HasTrailingSpaces => true;
        public override bool IsString => true;
        public override Type ValueType => _type;
        private static readonly Type _type = typeof(Date);
    }
}
