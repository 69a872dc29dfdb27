#if NET || NETFRAMEWORK


namespace CALVATIA.ServiceModel
{
    /// <summary>
    /// Represents an establish of a class DbOrderBy and the member state.
    /// </summary>
    public class OrderBy
    {
        //class constructors
        protected OrderBy() { }

        /// <summary>
        /// Ascending order by the field.
        /// </summary>
        public OrderBy(string fieldName) : this(fieldName, SortOrder.ASC) { }

        public OrderBy(string fieldName, SortOrder sortOrder)
        {
            this.FieldName = fieldName;
            this.SortOrder = sortOrder;
        }

        //public properties
        /// <summary>
        /// Gets Database and sort the target of a column names.
        /// </summary>
        public string FieldName { get; }
        public SortOrder SortOrder { get; }


        //public methods
        /// <summary>
        /// Create SQL expressions for DbOrderBy.
        /// </summary>
        public override string ToString()
        {
            return $"{this.FieldName.SqlEscape()} {this.SortOrder.ToString()}";
        }
    }
}

#endif
