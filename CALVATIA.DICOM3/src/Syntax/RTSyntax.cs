/*
 * Describes one string value bounded by 1 and 102400 with a fixed (1, 1) multiplicity. Line feeds
 * and trailing spaces are flagged, but a trailing null is not.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
    public class RTSyntax : ValueSyntax
    {
        public RTSyntax() : base(1, 102400, new ValueMultiplicity(1, 1))
        {

        }

        public override bool IsString => true;
        public override bool HasLineFeed => true;
        public override bool HasTrailingSpaces => true;

        public override Type ValueType => _type;
        private static readonly Type _type = typeof(string);
    }
}
