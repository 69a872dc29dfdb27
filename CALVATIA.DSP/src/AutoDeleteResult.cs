/*
 * Record of one automatic deletion run, stored as a row keyed by the integer No through the
 * IUniqueEntity contract. GetKey returns the key, KeyFeildName names it, and ToKey parses text
 * back into it. The outcome fields are nullable, so each can stay unset. CreatedAt, TimeZone and
 * Settings carry only Addable, while the rest also carry Editable.
 */
using CALVATIA.ServiceModel;
using Newtonsoft.Json;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace CALVATIA.DSP
{
    public class AutoDeleteResult : IUniqueEntity<int>
    {
        public AutoDeleteResult()
        {

        }
        public AutoDeleteResult(int no)
        {
            this.No = no;
        }

        // Table key
        public int No { get; set; }

        /// <summary>
        /// This attribute keeps the key's property name out of data contract serialization, and
        /// NotMapped keeps it out of database mapping.
        /// </summary>
        [IgnoreDataMember]
        [NotMapped]
        public string KeyFeildName { get { return "No"; } }

        public int GetKey()
        {
            return No;
        }
        /// <summary>
        /// int.Parse throws on null, non-numeric or out-of-range text, so "12" gives 12 while "12a"
        /// throws.
        /// </summary>
        public int ToKey(string value)
        {
            return int.Parse(value);
        }

        [Addable]
        public DateTime CreatedAt { get; set; }

        [Addable]
        [Editable]
        public DateTime? RemovedAt { get; set; }

        [Addable]
        [Editable]
        public DateTime? DeletedAt { get; set; }

        [Addable]
        [Editable]
        public int? OverLifetime { get; set; }

        [Addable]
        [Editable]
        public int? OverNumberOfStudies { get; set; }
        
        [Addable]
        [Editable]
        public int? OverCapacity { get; set; }

        [Addable]
        [Editable]
        public long? DeletedSize { get; set; }

        [Addable]
        [Editable]
        public long? RemovedSize { get; set; }

        [Addable]
        [Editable]
        public int? DeletedStudies { get; set; }

        [Addable]
        [Editable]
        public int? RemovedStudies { get; set; }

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
