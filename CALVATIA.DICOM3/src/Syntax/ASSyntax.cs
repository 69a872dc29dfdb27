/*
 * Describes AgeString values with fixed bounds 4 and 4 and a caller-supplied multiplicity.
 * IsAgeString, IsString and HasTrailingSpaces are true.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
    public class ASSyntax : ValueSyntax
    {
        protected ASSyntax() : this(new ValueMultiplicity(1, 1))
        {

        }

        public ASSyntax(ValueMultiplicity vm) : base(4, 4, vm)
        {

        }

        public override bool IsAgeString => true;
        public override bool HasTrailingSpaces => true;
        public override bool IsString => true;
        public override Type ValueType => _type;
        private static readonly Type _type = typeof(AgeString);
    }
}
