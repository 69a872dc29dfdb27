/*
 * Describes the UT value representation: text mapped to string that may hold line feeds and
 * trailing spaces, always with a single value.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
    public class UTSyntax : ValueSyntax
    {
        public UTSyntax() : base(1, -1, new ValueMultiplicity(1, 1))
        {
        }

        public override bool IsString => true;
        public override bool HasLineFeed => true;
        public override bool HasTrailingSpaces => true;
        public override Type ValueType => _type;

        private static readonly Type _type = typeof(string);
    }
}
