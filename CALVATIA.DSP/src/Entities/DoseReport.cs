/*
 * Records the dose figures DLP and CTDIvol for one series, tied to study and series UIDs and keyed
 * by the integer No, which GetKey returns and KeyFeildName names. SeriesNumber is nullable, so a
 * report can exist without one.
 */
using CALVATIA.ServiceModel;
using System;
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations.Schema;

namespace CALVATIA.DSP.Entities
{
    public class DoseReport : IUniqueEntity<int>
    {
        public DoseReport()
        { }

        public DoseReport(int no)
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
        /// Int32.Parse throws on text that is null, non-numeric or outside the int range; it never
        /// returns a default key.
        /// </summary>
        public int ToKey(string value)
        {
            return Int32.Parse(value);
        }

        [Addable, Editable]
        public string StudyInstanceUID { get; set; }
        [Addable, Editable]
        public string SeriesInstanceUID { get; set; }
        [Addable, Editable]
        public int? SeriesNumber { get; set; }
        /// <summary>
        /// DLP
        /// </summary>
        [Addable, Editable]
        public double DLP { get; set; }
        /// <summary>
        /// CTDIvol
        /// </summary>
        [Addable, Editable]
        public double CTDIvol { get; set; }
    }
}
