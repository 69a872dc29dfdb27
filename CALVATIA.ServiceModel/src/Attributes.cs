/*
 * Marker attributes for properties. They carry no values, so only their presence on a property has
 * meaning, for code that checks for it.
 */
using System;

namespace CALVATIA.ServiceModel
{
    [AttributeUsage(AttributeTargets.Property)]
    public class AddableAttribute : Attribute
    {
        public AddableAttribute() { }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class BitFlagsAttribute : Attribute
    {
        public BitFlagsAttribute() { }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class IdentityAttribute : Attribute
    {
        public IdentityAttribute() { }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class EditableAttribute : Attribute
    {
        public EditableAttribute() { }
    }
}
