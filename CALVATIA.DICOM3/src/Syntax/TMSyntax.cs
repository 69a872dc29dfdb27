/*
 * Describes Time values with bounds 1 and 16 and a caller-supplied multiplicity. They are flagged
 * as time and string, with trailing spaces but not leading ones.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
    public class TMSyntax : ValueSyntax
    {
        protected TMSyntax() : this(new ValueMultiplicity(1, 1))
        {
        }

        public TMSyntax(ValueMultiplicity vm) : base(1, 16, vm)
        {

        }

        public override bool IsTime => true;
        public override bool IsString => true;
        public override bool HasTrailingSpaces => true;
        public override Type ValueType => _type;
        private static readonly Type _type = typeof(Time);
    }
}
