/*
 * Setting entity that pairs an Account string with a Value and is keyed by the integer No. No and
 * Account have no setters, so only the constructors assign them. The account-only constructor
 * leaves No at 0.
 */
using CALVATIA.ServiceModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace CALVATIA.DSP.Entities
{
    public class Setting : IUniqueEntity<int>
    {
        public Setting() { }

        public Setting(string account)
        {
            this.Account = account;
        }

        public Setting(int no, string account)
        {
            this.No = no;
            this.Account = account;
        }

        [IgnoreDataMember]
        [NotMapped]
        public string KeyFeildName
        {
            get { return nameof(this.No); }
        }

        public int GetKey()
        {
            return this.No;
        }

        /// <summary>
        /// int.Parse throws on null or non-numeric text such as "abc", rather than returning 0.
        /// </summary>
        public int ToKey(string value)
        {
            return int.Parse(value);
        }

        [Searchable]
        public int No { get; }

        [Addable, Searchable]
        public string Account { get; }

        [Addable, Editable]
        public string Value { get; set; }
    }
}
