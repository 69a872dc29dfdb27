/*
 * Describes a named template entry keyed by integer No, holding Findings, Impression and Comments
 * text, a Parent number, an Account and an OrderNo.
 */
using CALVATIA.ServiceModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace CALVATIA.DSP.Entities
{
    public class TemplateItem : IUniqueEntity<int>
    {
        public TemplateItem() { }
        /// <summary>
        /// Sets only No, so every other property keeps its default value.
        /// </summary>
        public TemplateItem(int no) { No = no; }


        [IgnoreDataMember]
        [NotMapped]
        public string KeyFeildName { get { return nameof(No); } }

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
        [Editable]
        [Searchable]
        public string Findings { get; set; }
        [Addable]
        [Editable]
        [Searchable]
        public string Impression { get; set; }
        [Addable]
        [Editable]
        [Searchable]
        public string Comments { get; set; }
        /// <summary>
        /// Account is Addable and Searchable but not Editable, unlike the text fields above it.
        /// </summary>
        [Addable]
        [Searchable]
        public string Account { get; set; }
        [Addable]
        [Editable]
        public int OrderNo { get; set; }

        public int GetKey() { return No; }
        /// <summary>
        /// "7" becomes 7, null throws ArgumentNullException, "x" throws FormatException, and
        /// "99999999999" throws OverflowException.
        /// </summary>
        public int ToKey(string value) { return int.Parse(value); }
    }
}
