/*
 * Describes string values with bounds 1 and -1 and a caller-supplied multiplicity. They are
 * flagged as a person name that may carry leading spaces, trailing spaces and a trailing null.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
    public class PNSyntax : ValueSyntax
    {
        protected PNSyntax() : this(new ValueMultiplicity(1, 1))
        {
        }

        public PNSyntax(ValueMultiplicity vm) : base(1, -1, vm)
        {

        }

        public override bool IsPersonName => true;
        public override bool IsString => true;
        public override bool HasLeadingSpaces => true;
        public override bool HasTrailingNull => true;
        public override bool HasTrailingSpaces => true;
        public override Type ValueType => _type;
        private static readonly Type _type = typeof(string);
    }
}
