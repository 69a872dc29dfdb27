/*
 * Links an account to a study UID with a creation time, keyed by the integer No. Its data
 * properties are marked Addable, but none is marked Editable.
 */
using CALVATIA.ServiceModel;
using System;
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations.Schema;

namespace CALVATIA.DSP.Entities
{
    public class Favorite : IUniqueEntity<int>
    {
        public Favorite()
        { }

        public Favorite(int no)
        {
            No = no;
        }
        [IgnoreDataMember, NotMapped]
        public string KeyFeildName
        {
            get
            {
                return "No";
            }
        }

        /// <summary>
        /// 일련번호
        /// </summary>
        [Searchable, Identity]
        public int No { get; set; }

        public int GetKey()
        {
            return No;
        }

        /// <summary>
        /// Int32.Parse throws on null or non-numeric text, so callers must pass a valid integer
        /// string.
        /// </summary>
        public int ToKey(string value)
        {
            return Int32.Parse(value);
        }

        [Addable]
        public string StudyInstanceUID { get; set; }
        [Addable]
        public string Account { get; set; }
        /// <summary>
        /// 생성 일시
        /// </summary>
        [Addable]
        public DateTime CreatedAt { get; set; }
    }
}
