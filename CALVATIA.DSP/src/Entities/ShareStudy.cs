/*
 * Describes one study share, keyed by the integer No. It names the study UID; the account,
 * institution and role it goes to; and its writer, expiry, access key, name and email. CreatedAt
 * and Writer are marked Addable only, and the other data fields are Addable and Editable. No
 * carries no marker at all. The attached Study is NotMapped, so it stays null until code sets it.
 */
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using System;
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations.Schema;

namespace CALVATIA.DSP.Entities
{
    public class ShareStudy : IUniqueEntity<int>
    {
        [IgnoreDataMember, NotMapped]
        public string KeyFeildName
        {
            get
            {
                return "No";
            }
        }

        public int GetKey()
        {
            return No;
        }

        public int ToKey(string value)
        {
            // TryParse does not throw: "7" gives 7, while null, empty or non-numeric text gives 0.
            if (Int32.TryParse(value, out int key))
                return key;
            return 0;
        }

        public ShareStudy()
        { }
        public ShareStudy(int no)
        {
            No = no;
        }

        [Addable, Editable]
        public string StudyInstanceUID { get; set; }
        /// <summary>
        /// 계정
        /// </summary>
        [Addable, Editable]
        public string Account { get; set; }
        [Addable, Editable]
        public int? Institution { get; set; }
        [Addable, Editable]
        public int? Role { get; set; }
        /// <summary>
        /// 일련번호
        /// </summary>
        public int No { get; set; }
        /// <summary>
        /// 업데이트 일시
        /// </summary>
        [Addable, Editable]
        public DateTime UpdatedAt { get; set; }
        /// <summary>
        /// 생성 일시
        /// </summary>
        [Addable]
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// 등록자
        /// </summary>
        [Addable]
        public string Writer { get; set; }
        /// <summary>
        /// 만료 일시
        /// </summary>
        [Addable, Editable]
        public DateTime ExpiresAt { get; set; }
        [Addable, Editable]
        public string AccessKey { get; set; }
        [Addable, Editable]
        public string Name { get; set; }
        [Addable, Editable]
        public string Email { get; set; }
        [NotMapped]
        public Study Study { get; set; }
    }
}
