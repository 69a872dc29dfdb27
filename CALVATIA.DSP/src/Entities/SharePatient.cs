/*
 * Describes one patient share, keyed by the integer No. It names the patient ID; the account,
 * institution and role it is shared with; and its writer, expiry, access key, name and email.
 * Modalities is the stored text form, and Modality is an unmapped array. Nothing in the class
 * converts one into the other, so the two can differ unless they are set together. No carries no
 * marker, unlike the keys of the other entities.
 */
using CALVATIA.ServiceModel;
using System;
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations.Schema;

namespace CALVATIA.DSP.Entities
{
    public class SharePatient : IUniqueEntity<int>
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

        /// <summary>
        /// Unlike Int32.Parse, TryParse never throws: "12" gives 12, while null, "abc" or
        /// "99999999999" give 0. A result of 0 therefore also stands for unparseable text.
        /// </summary>
        public int ToKey(string value)
        {
            if (Int32.TryParse(value, out int key))
                return key;
            return 0;
        }

        public SharePatient()
        { }
        public SharePatient(int no)
        {
            No = no;
        }

        [Addable, Editable]
        public string PatientID { get; set; }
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
        /// <summary>
        /// 모달리티들
        /// </summary>
        [IgnoreDataMember, Addable, Editable]
        public string Modalities { get; set; }
        /// <summary>
        /// 모달리티들
        /// </summary>
        [NotMapped]
        public string[] Modality { get; set; }
        [Addable, Editable]
        public string AccessKey { get; set; }
        [Addable, Editable]
        public string Name { get; set; }
        [Addable, Editable]
        public string Email { get; set; }
        /// <summary>
        /// Marked NotMapped, so it is not a stored column and stays null until code sets it.
        /// </summary>
        [NotMapped]
        public Patient Patient { get; set; }
    }
}
