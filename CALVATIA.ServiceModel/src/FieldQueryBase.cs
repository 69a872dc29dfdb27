#if NET || NETFRAMEWORK
namespace CALVATIA.ServiceModel
{

    /// <summary>
    /// Represents the base of the column criteria.
    /// </summary>
    public abstract class FieldQueryBase : QueryBase
    {
        protected FieldQueryBase() { }
        protected FieldQueryBase(string fieldName) => FieldName = fieldName;
        protected FieldQueryBase(string fieldName, SqlOperator sqlOperator) : base(sqlOperator) => FieldName = fieldName;

        //public properties
        /// <summary>
        /// Gets the name of the target field.
        /// </summary>
        public virtual string FieldName { get; }
    }
}

#endif
