/*
 * Record of one trash deletion run, keyed by the integer No through IUniqueEntity. GetKey returns
 * the key, KeyFeildName names it, and ToKey parses text into it. The outcome fields are nullable,
 * so each can stay unset. CreatedAt, TimeZone and Settings carry only Addable, while the rest also
 * carry Editable.
 */
using CALVATIA.ServiceModel;
using Newtonsoft.Json;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace CALVATIA.DSP
{
    public class TrashDeleteResult : IUniqueEntity<int>
    {
        public TrashDeleteResult()
        {

        }
        public TrashDeleteResult(int no)
        {
            this.No = no;
        }

        // Table key
        public int No { get; set; }

        /// <summary>
        /// Excluded from data contract serialization and from database mapping, because it only
        /// reports the key's property name.
        /// </summary>
        [IgnoreDataMember]
        [NotMapped]
        public string KeyFeildName { get { return "No"; } }

        public int GetKey()
        {
            return No;
        }
        /// <summary>
        /// int.Parse throws for null, non-numeric or out-of-range text.
        /// </summary>
        public int ToKey(string value)
        {
            return int.Parse(value);
        }

        [Addable]
        public DateTime CreatedAt { get; set; }
        
        [Addable]
        [Editable]
        public DateTime? DeletedAt { get; set; }

        [Addable]
        [Editable]
        public int? ExpiredTrashStudies { get; set; }

        [Addable]
        [Editable]
        public long? DeletedSize { get; set; }

        [Addable]
        [Editable]
        public int? DeletedStudies { get; set; }

        [Addable]
        [Editable]
        public string Error { get; set; }

        [Addable]
        public string TimeZone { get; set; }

        [Addable]
        public string Settings { get; set; }

        [Addable]
        [Editable]
        public DateTime? CanceledAt { get; set; }
    }
}
