/*
 * Describes CodeString values with bounds 1 and 16 and a caller-supplied multiplicity. They are
 * flagged as a code string that may carry leading spaces, trailing spaces and a trailing null.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
    public class CSSyntax : ValueSyntax
    {
        protected CSSyntax() : this(new ValueMultiplicity(1, 1))
        {

        }

        public CSSyntax(ValueMultiplicity vm) : base(1, 16, vm)
        {

        }

        public override bool IsCodeString => true;
        public override bool IsString => true;
        public override bool HasLeadingSpaces => true;
        public override bool HasTrailingSpaces => true;
        public override bool HasTrailingNull => true;
        public override Type ValueType => _type;
        private static readonly Type _type = typeof(CodeString);
    }
}
