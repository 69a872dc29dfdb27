/*
 * Records one patient-information entry keyed by an integer No rather than by PatientID, so
 * PatientID here is an ordinary Addable and Editable field. SpecificCharacterSet is excluded from
 * data-contract serialization but is still marked Addable and Editable.
 */
using CALVATIA.ServiceModel;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace CALVATIA.DSP.Entities
{
    public class PatientInformation : IUniqueEntity<int>
    {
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
        /// int.Parse throws on non-numeric text instead of returning 0.
        /// </summary>
        public int ToKey(string value)
        {
            return int.Parse(value);
        }

        public PatientInformation() : base()
        {
        }

        public PatientInformation(int no)
        {
            this.No = no;
        }

        /// <summary>
        /// No has no setter, so only the int constructor assigns it and the parameterless
        /// constructor leaves it at 0. It is marked Identity rather than Addable.
        /// </summary>
        [Identity]
        public int No { get; }

        [Addable, Editable]
        public string PatientID { get; set; }
        [Addable, Editable]
        public string PatientName { get; set; }
        [Addable, Editable]
        public string PatientComments { get; set; }
        [Addable, Editable]
        public string PatientBirthDate { get; set; }
        [Addable, Editable]
        public string PatientSex { get; set; }
        [Addable,Editable]
        public DateTime UpdatedAt { get; set; }

        [Addable,Editable,IgnoreDataMember]
        public string SpecificCharacterSet { get; set; }
    }
}
