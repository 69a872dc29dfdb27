/*
 * Describes Element[] values with bounds 1 and -1 and a fixed (1, 1) multiplicity, flagged with
 * IsElement.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
    public class SQSyntax : ValueSyntax
    {
        public SQSyntax() : base(1, -1, new ValueMultiplicity(1, 1))
        {

        }

        public override bool IsElement => true;
        public override Type ValueType => _type;
        private static readonly Type _type = typeof(Element[]);
    }
}
