/*
 * Describes a named folder keyed by integer No, with a Parent number, an owning Account, an
 * OrderNo, and folder and item counts. String keys become No through int.Parse.
 */
using CALVATIA.ServiceModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace CALVATIA.DSP.Entities
{
    public class TemplateFolder : IUniqueEntity<int>
    {
        public TemplateFolder() { }
        public TemplateFolder(int no) { No = no; }

        [IgnoreDataMember]
        [NotMapped]
        public string KeyFeildName { get { return nameof(No); } }

        /// <summary>
        /// No has no Addable attribute, unlike the other stored fields, and it is the value GetKey
        /// returns.
        /// </summary>
        [Searchable]
        public int No { get; set; }
        [Addable]
        [Editable]
        [Searchable]
        public string Name { get; set; }
        [Addable]
        [Editable]
        [Searchable]
        public int Parent { get; set; }
        [Addable]
        [Searchable]
        public string Account { get; set; }
        [Addable]
        [Editable]
        public int OrderNo { get; set; }
        [Addable]
        [Editable]
        public int FolderCount { get; set; }
        [Addable]
        [Editable]
        public int ItemCount { get; set; }

        public int GetKey() { return No; }
        /// <summary>
        /// int.Parse("42") gives 42, while a null, non-numeric or out-of-range string throws
        /// instead of returning a key.
        /// </summary>
        public int ToKey(string value) { return int.Parse(value); }
    }
}
