/*
 * Account entity keyed by a string Id, plus two small carriers for an account's settings text and
 * for an id and name pair. The key members report Id as the key name and return it as the key.
 * ToKey returns its input unchanged because the key is already a string.
 */
using CALVATIA.ServiceModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace CALVATIA.DSP.Entities
{
    public class Account : IUniqueEntity<string>
    {
        /// <summary>
        /// Leaves Id null, because Id has no setter and only the other constructor can assign it.
        /// </summary>
        public Account() { }

        public Account(string id)
        {
            this.Id = id;
        }

        [IgnoreDataMember]
        [NotMapped]
        public string KeyFeildName
        {
            get { return nameof(this.Id); }
        }

        public string GetKey()
        {
            return this.Id;
        }

        public string ToKey(string value)
        {
            return value;
        }

        [Addable, Searchable]
        public string Id { get; }

        [Addable, Editable, Searchable]
        public string Name { get; set; }

        [Addable, Editable, Searchable]
        public int Authority { get; set; }

        /// <summary>
        /// Unlike the other properties, Settings is marked NotMapped and has no Addable, Editable
        /// or Searchable marker.
        /// </summary>
        [NotMapped]
        public string Settings { get; set; }

        [Addable, Editable, Searchable]
        public string ReferringPhysicianName { get; set; }

        [Addable, Editable, Searchable]
        public string Title { get; set; }
    }
    public class AccountSettings
    {
        public AccountSettings() { }

        public AccountSettings(string settings)
        {
            this.Settings = settings;
        }

        public string Settings { get; set; }
    }
    public class AccountName
    {
        public AccountName() { }

        public AccountName(string id, string name)
        {
            this.Id = id;
            this.Name = name;
        }

        public string Id { get; set; }

        public string Name { get; set; }
    }
}
