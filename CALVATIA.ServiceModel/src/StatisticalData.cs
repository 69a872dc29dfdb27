/*
 * A per-date count row keyed by its Date string; KeyFeildName names that key column and is kept
 * out of serialization and database mapping.
 */
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations.Schema;

namespace CALVATIA.ServiceModel
{
    public class StatisticalData : IUniqueEntity<string>
    {
        public string Date { get; set; }
        public long Count { get; set; }

        [IgnoreDataMember]
        [NotMapped]
        public string KeyFeildName
        {
            get { return nameof(Date); }
        }

        public string GetKey()
        {
            return Date;
        }

        public string ToKey(string value)
        {
            // The key is already a string, so it is returned unchanged.
            return value;
        }
    }
}
