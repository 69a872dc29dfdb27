/*
 * Holds one key-image record for a single frame of a DICOM instance. The instance is identified by
 * its study, series and SOP instance UIDs, and the record also carries a document Guid, query
 * text, zoom, top and left values, an order number and a time of last update. The integer No is
 * the key: KeyFeildName names it, GetKey returns it and ToKey parses a string into it.
 */
using CALVATIA.ServiceModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace CALVATIA.DSP.Entities
{
    public class KeyImage : IUniqueEntity<int>
    {
        public KeyImage()
        {

        }

        public KeyImage(int no)
        {
            No = no;
        }

        [IgnoreDataMember]
        [NotMapped]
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
        /// int.Parse throws on null, non-numeric or out-of-range text such as "12a"; it never falls
        /// back to 0.
        /// </summary>
        public int ToKey(string value)
        {
            return int.Parse(value);
        }

        public int No { get; set; }

        [Addable]
        public System.Guid Document { get; set; }
        [Addable]
        public string StudyInstanceUID { get; set; }
        [Addable]
        public string SeriesInstanceUID { get; set; }
        [Addable]
        public string SOPInstanceUID { get; set; }
        [Addable,Editable]
        public string Query { get; set; }
        [Addable, Editable]
        public double Zoom { get; set; }
        [Addable, Editable]
        public int Top { get; set; }
        [Addable, Editable]
        public int Left { get; set; }
        [Addable,Editable]
        public int OrderNo { get; set; }

        [Addable]
        public int FrameNumber { get; set; }
        [Addable,Editable]
        public System.DateTime UpdatedAt { get; set; }
    }
}
