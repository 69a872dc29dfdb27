/*
 * Describes the UN value representation: raw bytes exposed as byte[], flagged as other data with a
 * trailing null, minimum length 1 and maximum passed as -1.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
    public class UNSyntax : ValueSyntax
    {
        public UNSyntax() : base(1, -1, new ValueMultiplicity(1, 1))
        {
        }

        public override bool IsOther => true;
        public override bool HasTrailingNull => true;
        public override Type ValueType => _type;

        private static readonly Type _type = typeof(byte[]);
    }
}
