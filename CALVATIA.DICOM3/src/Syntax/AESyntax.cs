/*
 * Describes ApplicationEntity-typed values for ValueSyntax with bounds 1 and 16 and a
 * caller-supplied multiplicity. IsApplicationEntity, IsString and both space flags are true.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
    public class AESyntax : ValueSyntax
    {
        /// <summary>
        /// Subclasses that pass nothing get a multiplicity of (1, 1).
        /// </summary>
        protected AESyntax() : this(new ValueMultiplicity(1, 1))
        {

        }

        /// <summary>
        /// An entity title has a length from 1 to 16.
        /// </summary>
        public AESyntax(ValueMultiplicity vm) : base(1, 16, vm)
        {

        }

        public override bool IsApplicationEntity => true;

        public override bool IsString => true;
        public override bool HasLeadingSpaces => true;
        public override bool HasTrailingSpaces => true;
        public override Type ValueType => _type;
        private static readonly Type _type = typeof(ApplicationEntity);
    }
}
