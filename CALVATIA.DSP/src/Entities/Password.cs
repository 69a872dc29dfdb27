/*
 * Stores a Value under a string Id, which serves as the entity key and is the property name that
 * KeyFeildName reports.
 */
using CALVATIA.ServiceModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace CALVATIA.DSP.Entities
{
    public class Password : IUniqueEntity<string>
    {
        public Password() { }
        public Password(string id) { Id = id; }
        
        [IgnoreDataMember]
        [NotMapped]
        public string KeyFeildName { get { return nameof(Id); } }
        
        /// <summary>
        /// Id has only a getter, so only the constructor that takes an id can set it; after the
        /// parameterless constructor it stays null.
        /// </summary>
        [Addable]
        [Searchable]
        public string Id { get; }
        [Addable]
        [Editable]
        public string Value { get; set; }
        public string GetKey() { return Id; }
        public string ToKey(string value) { return value; }
    }
}
