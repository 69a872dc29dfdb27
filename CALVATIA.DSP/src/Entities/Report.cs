/*
 * Describes one report on a study, keyed by the integer No, with a name, a ReportStatus and a
 * document count. No, StudyInstanceUID, Name and Status carry Searchable; DocumentCount does not.
 */
using CALVATIA.ServiceModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace CALVATIA.DSP.Entities
{
    public class Report : IUniqueEntity<int>
    {
        public Report()
        {
        }

        public Report(int no)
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
        /// int.Parse throws on null or non-numeric text such as "7x" instead of returning a
        /// default.
        /// </summary>
        public int ToKey(string value)
        {
            return int.Parse(value);
        }

        [Searchable]
        public int No { get; set; }

        [Addable, Editable, Searchable]
        public string StudyInstanceUID { get; set; }

        [Addable,Editable,Searchable]
        public string Name { get; set; }

        [Addable, Editable, Searchable]
        public ReportStatus Status { get; set; }

        [Addable,Editable]
        public int DocumentCount { get; set; }
    }
}
