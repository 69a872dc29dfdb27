/*
 * Records one failed login by IP address and account, with its time and a Locked flag, keyed by a
 * long No. Locked is the only property that is also marked Editable.
 */
using CALVATIA.ServiceModel;
using System;
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations.Schema;

namespace CALVATIA.DSP.Entities
{
    public class LoginError : IUniqueEntity<long>
    {
        public LoginError()
        { }

        /// <summary>
        /// No has only a getter, so this constructor is the only place in the class that sets it;
        /// the parameterless constructor leaves it at 0.
        /// </summary>
        public LoginError(long no)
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

        public long GetKey()
        {
            return No;
        }

        public long ToKey(string value)
        {
            return long.Parse(value);
        }

        /// <summary>
        /// 일련번호
        /// </summary>
        [Identity]
        public long No { get; }
        [Addable]
        public string IPAddress { get; set; }
        [Addable]
        public string Account { get; set; }
        [Addable, Editable]
        public bool Locked { get; set; }
        [Addable]
        public DateTime CreatedAt { get; set; }
    }
}
