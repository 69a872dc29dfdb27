/*
 * Describes a connector record keyed by the integer No, which GetKey returns and KeyFeildName
 * names, plus a small ConnectorInfo holder with a URL, an uploader key and a connector ID. ToKey
 * turns key text back into an int. PACS and UploaderKey are kept out of serialization by
 * IgnoreDataMember. ActivationKey is NotMapped, so it is not a stored column.
 */
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using System;
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations.Schema;

namespace CALVATIA.DSP.Entities
{
    public class Connector : IUniqueEntity<int>
    {
        public Connector()
        { }

        /// <summary>
        /// No has only a getter, so this constructor is the only place in the class that sets it;
        /// the parameterless constructor leaves it at 0.
        /// </summary>
        public Connector(int no)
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

        public int GetKey()
        {
            return No;
        }

        /// <summary>
        /// Int32.Parse throws on null, non-numeric or out-of-range text instead of returning a
        /// default key.
        /// </summary>
        public int ToKey(string value)
        {
            return Int32.Parse(value);
        }

        /// <summary>
        /// 일련번호
        /// </summary>
        [Identity]
        public int No { get; }
        [Addable, Editable]
        public string Id { get; set; }
        /// <summary>
        /// PACS
        /// </summary>
        [Addable, IgnoreDataMember]
        public string PACS { get; set; }
        [Addable, Editable]
        public string Name { get; set; }
        [Editable]
        public ConnectorStatus Status { get; set; }
        /// <summary>
        /// 업데이트 일시
        /// </summary>
        [Addable, Editable]
        public DateTime UpdatedAt { get; set; }
        /// <summary>
        /// 업로더 키
        /// </summary>
        [Addable, IgnoreDataMember, Editable]
        public string UploaderKey { get; set; }
        /// <summary>
        /// 활성화 키
        /// </summary>
        [NotMapped]
        public string ActivationKey { get; set; }
        /// <summary>
        /// 기관
        /// </summary>
        [Addable, Editable]
        public int Institution { get; set; }
    }

    public class ConnectorInfo
    {
        public string URL { get; set; }
        public string UploaderKey { get; set; }
        public string ConnectorID { get; set; }
    }
}
