/*
 * Describes short values with fixed bounds 2 and 2 and a caller-supplied multiplicity, flagged
 * numeric only.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
    public class SSSyntax : ValueSyntax
    {
        protected SSSyntax() : this(new ValueMultiplicity(1, 1))
        {
        }

        public SSSyntax(ValueMultiplicity vm) : base(2, 2, vm)
        {

        }

        public override bool IsNumeric => true;
        public override Type ValueType => _type;
        private static readonly Type _type = typeof(short);
    }
}
