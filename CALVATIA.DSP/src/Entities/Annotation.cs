/*
 * Annotation entity keyed by the integer No, which only the constructor can set. Its key members
 * report No as the key name and convert string keys with int.Parse. int.Parse throws on null,
 * non-numeric or out-of-range text, so ToKey("abc") fails rather than returning 0. The
 * parameterless constructor leaves No at 0.
 */
using CALVATIA.ServiceModel;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace CALVATIA.DSP.Entities
{
    public class Annotation: IUniqueEntity<int>
    {
        public Annotation() { }

        public Annotation(int no)
        {
            this.No = no;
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

        public int ToKey(string value)
        {
            return int.Parse(value);
        }

        [Searchable]
        public int No { get; }

        /// <summary>
        /// ReferenceNo, Writer and ViewID are Addable but lack Editable, unlike the UID fields and
        /// Data.
        /// </summary>
        [Addable, Searchable]
        public int ReferenceNo { get; set; }

        [Addable, Editable, Searchable]
        public string SOPInstanceUID { get; set; }

        [Addable, Editable, Searchable]
        public string SeriesInstanceUID { get; set; }

        [Addable, Editable, Searchable]
        public string StudyInstanceUID { get; set; }

        [Addable, Editable, Searchable]
        public string PatientID { get; set; }

        [Addable, Searchable]
        public string Writer { get; set; }

        [Addable, Searchable]
        public string ViewID { get; set; }

        [Addable, Editable]
        public string Data { get; set; }

        [Addable, Editable]
        public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// Nullable, and marked only Editable, whereas UpdatedAt is also Addable.
        /// </summary>
        [Editable]
        public DateTime? DeletedAt { get; set; }
    }
}
