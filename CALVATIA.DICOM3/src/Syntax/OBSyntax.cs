/*
 * Describes byte[] values with bounds 1 and -1 and a fixed (1, 1) multiplicity. They are flagged
 * as Other with a trailing null.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
    public class OBSyntax : ValueSyntax
    {
        public OBSyntax() : base(1, -1, new ValueMultiplicity(1, 1))
        {

        }

        public override bool IsOther => true;
        public override bool HasTrailingNull => true;
        public override Type ValueType => _type;
        private static readonly Type _type = typeof(byte[]);
    }
}
