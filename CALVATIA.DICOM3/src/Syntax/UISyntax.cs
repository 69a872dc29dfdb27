/*
 * Describes string values with bounds 1 and 64 and a caller-supplied multiplicity. A trailing null
 * is flagged, while neither leading nor trailing spaces are.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
    public class UISyntax : ValueSyntax
    {
        protected UISyntax() : this(new ValueMultiplicity(1, 1))
        {
        }

        public UISyntax(ValueMultiplicity vm) : base(1, 64, vm)
        {

        }

        public override bool IsString => true;
        public override bool HasTrailingNull => true;

        public override Type ValueType => _type;

        private static readonly Type _type = typeof(string);
    }
}
