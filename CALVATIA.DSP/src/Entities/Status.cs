/*
 * Keeps per-PACS settings and usage figures, keyed by the PACS string, which GetKey returns and
 * ToKey passes through unchanged. Used capacity and shared count are longs. The add, auto-delete,
 * password and auth settings and the character sets are held as plain strings, and nothing here
 * parses them.
 */
using CALVATIA.ServiceModel;
using System;
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations.Schema;

namespace CALVATIA.DSP.Entities
{
    public class Status : IUniqueEntity<string>
    {
        public Status()
        { }

        [IgnoreDataMember, NotMapped]
        public string KeyFeildName
        {
            get
            {
                return "PACS";
            }
        }

        public string GetKey()
        {
            return this.PACS;
        }

        public string ToKey(string value)
        {
            return value;
        }

        /// <summary>
        /// Marked Addable but not Editable, unlike every other stored field in the class.
        /// </summary>
        [Addable]
        public string PACS { get; set; }
        /// <summary>
        /// 사용중인 용량
        /// </summary>
        [Addable, Editable]
        public long UsedCapacity { get; set; }
        /// <summary>
        /// 공유된 건 수
        /// </summary>
        [Addable, Editable]
        public long SharedCount { get; set; }
        [Addable, Editable]
        public string AddSettings { get; set; }
        /// <summary>
        /// 업데이트 일시
        /// </summary>
        [Addable, Editable]
        public DateTime UpdatedAt { get; set; }
        [Addable, Editable]
        public string DefaultSpecificCharacterSets { get; set; }
        [Addable, Editable]
        public string TimeZone { get; set; }
        [Addable, Editable]
        public string AutoDeleteSettings { get; set; }
        [Addable, Editable]
        public int TrashRetentionPeriod { get; set; }
        [Addable, Editable]
        public string PasswordConfig { get; set; }
        [Addable, Editable]
        public string AuthConfig { get; set; }
        /// <summary>
        /// Marked both IgnoreDataMember and NotMapped, so it is neither serialized nor stored and
        /// exists only on the in-memory object.
        /// </summary>
        [IgnoreDataMember, NotMapped]
        public bool Hold { get; set; }
    }
}
