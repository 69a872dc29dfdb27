/*
 * Stores a password value against an access key. AccessKey is both the key that GetKey returns and
 * the property that KeyFeildName names. AccessKey is marked Addable only, while Value is Addable
 * and Editable. ToKey passes text through unchanged.
 */
using CALVATIA.ServiceModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace CALVATIA.DSP.Entities
{
    public class SharePassword : IUniqueEntity<string>
    {
        [IgnoreDataMember, NotMapped]
        public string KeyFeildName
        {
            get
            {
                return "AccessKey";
            }
        }
        public string GetKey()
        {
            return AccessKey;
        }

        public string ToKey(string value)
        {
            return value;
        }

        public SharePassword()
        { }
        public SharePassword(string accessKey)
        {
            AccessKey = accessKey;
        }
        /// <summary>
        /// 액세스키
        /// </summary>
        [Addable]
        public string AccessKey { get; set; }
        /// <summary>
        /// 비밀번호
        /// </summary>
        [Addable, Editable]
        public string Value { get; set; }
    }
}
