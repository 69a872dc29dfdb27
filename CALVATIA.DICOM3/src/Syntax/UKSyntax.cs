/*
 * Describes one string value bounded by 1 and 102400 with a fixed (1, 1) multiplicity, flagging
 * only trailing-space padding.
 */
namespace CALVATIA.DICOM3.Syntax
{
    using System;

    public class UKSyntax : ValueSyntax
    {
        public UKSyntax() : base(1, 102400, new ValueMultiplicity(1, 1))
        {
        }

        public override bool IsString => true;

        public override bool HasTrailingSpaces => true;

        public override Type ValueType => _type;

        private static readonly Type _type = typeof(string);
    }
}
