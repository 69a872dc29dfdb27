/*
 * Base for value representation descriptors. Each subclass fixes a byte length range and a
 * ValueMultiplicity through the protected constructor, overrides the flags that hold for it, and
 * names the CLR type of one value.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
    public abstract class ValueSyntax
    {
        /// <summary>
        /// Private, so it can be chained only from inside ValueSyntax; subclasses must call the
        /// protected constructor.
        /// </summary>
        private ValueSyntax() : this(0, 0, new ValueMultiplicity(1, 1))
        {
        }

        protected ValueSyntax(int minLength, int maxLength, ValueMultiplicity vm)
        {
            this.MaxLength = maxLength;
            this.MinLength = minLength;
            this.ValueMultiplicity = vm;
        }

        #region basic types
        /// <summary>
        /// Every flag defaults to false, and a subclass overrides only those that hold, e.g.
        /// USSyntax sets IsNumeric and IsUnsigned.
        /// </summary>
        public virtual bool IsString => false;
        public virtual bool IsApplicationEntity => false;
        public virtual bool IsAgeString => false;
        public virtual bool IsElement => false;
        public virtual bool IsIntegerString => false;
        public virtual bool IsFloatingPoint => false;
        public virtual bool IsOther => false;
        public virtual bool IsDate => false;
        public virtual bool IsTime => false;
        public virtual bool IsAttributeTag => false;
        public virtual bool HasLineFeed => false;
        public virtual bool HasLeadingSpaces => false;
        public virtual bool HasTrailingSpaces => false;
        public virtual bool HasTrailingNull => false;
        #endregion

        #region compound types
        public virtual bool IsDateTime => false;
        public virtual bool IsNumeric => false;
        public virtual bool IsPersonName => false;
        public virtual bool IsUnsigned => false;
        public virtual bool IsDecimalString => false;
        public virtual bool IsCodeString => false;
        #endregion

        public abstract Type ValueType { get; }

        public virtual int MaxLength { get; }
        public virtual int MinLength { get; }
        public virtual ValueMultiplicity ValueMultiplicity { get; }

        /// <summary>
        /// Returns the array type when more than one value may occur: a USSyntax whose multiplicity
        /// Max is 3 gives ushort[], while Max 1 gives ushort.
        /// </summary>
        public virtual Type GetValueType()
        {
            if (this.ValueMultiplicity.Max > 1)
            {
                return this.ValueType.MakeArrayType();
            }
            return this.ValueType;
        }
    }
}
