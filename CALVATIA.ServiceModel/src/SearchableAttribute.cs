/*
 * Marks a property as searchable; the attribute carries no data of its own.
 */
using System;

namespace CALVATIA.ServiceModel
{
    [AttributeUsage(AttributeTargets.Property)]
    public class SearchableAttribute : Attribute
    {
    }
}
