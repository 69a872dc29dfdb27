/*
 * Describes DateTime-typed values with bounds 1 and 26 and a caller-supplied multiplicity. The
 * string and trailing-space flags are set, but not the leading-space flag.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
    public class DTSyntax : ValueSyntax
    {
        protected DTSyntax() : this(new ValueMultiplicity(1, 1))
        {

        }

        public DTSyntax(ValueMultiplicity vm) : base(1, 26, vm)
        {

        }


        public override bool IsDateTime => true;
        public override bool IsString => true;
        public override bool HasTrailingSpaces => true;
        public override Type ValueType => _type;
        private static readonly Type _type = typeof(DateTime);
    }
}
