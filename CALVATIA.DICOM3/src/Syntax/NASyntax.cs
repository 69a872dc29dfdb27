/*
 * Describes object-typed values with both bounds 0 and a fixed (1, 1) multiplicity, and overrides
 * no flags.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
    public class NASyntax : ValueSyntax
    {
        public NASyntax() : base(0, 0, new ValueMultiplicity(1, 1))
        {

        }

        public override Type ValueType => _type;
        private static readonly Type _type = typeof(object);
    }
}
