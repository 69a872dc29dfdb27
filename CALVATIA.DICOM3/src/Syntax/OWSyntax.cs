/*
 * Describes ushort[] values with bounds 1 and -1 and a fixed (1, 1) multiplicity, setting only
 * IsOther.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
    public class OWSyntax : ValueSyntax
    {
        public OWSyntax() : base(1, -1, new ValueMultiplicity(1, 1))
        {

        }

        public override bool IsOther => true;
        public override Type ValueType => _type;
        private static readonly Type _type = typeof(ushort[]);
    }
}
