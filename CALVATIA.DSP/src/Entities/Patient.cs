/*
 * Stores one patient row keyed by PatientID, built from the patient-level fields of an Instance or
 * a Study. The two copying constructors set only the ID, the demographics, the character set and
 * UpdatedAt. The related-series, related-instance and related-study counts and FileSize stay at
 * zero.
 */
using CALVATIA.ServiceModel;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace CALVATIA.DSP.Entities
{
    public class Patient:IUniqueEntity<string>
    {
        /// <summary>
        /// KeyFeildName, GetKey and ToKey all refer to PatientID; because the key is a string,
        /// ToKey returns its input unchanged.
        /// </summary>
        [IgnoreDataMember]
        [NotMapped]
        public string KeyFeildName
        {
            get
            {
                return "PatientID";
            }
        }

        public string GetKey()
        {
            return this.PatientID;
        }

        public string ToKey(string value)
        {
            return value;
        }

        public Patient() : base()
        {
        }

        /// <summary>
        /// instance must be non-null. UpdatedAt comes from the instance rather than from the
        /// current time.
        /// </summary>
        public Patient(Instance instance) : base()
        {
            this.PatientID = instance.PatientID;
            this.PatientName = instance.PatientName;
            this.PatientComments = instance.PatientComments;
            this.PatientBirthDate = instance.PatientBirthDate;
            this.PatientSex = instance.PatientSex;
            this.UpdatedAt = instance.UpdatedAt;
            this.SpecificCharacterSet = instance.SpecificCharacterSet;
        }

        public Patient(Study study) : base()
        {
            this.PatientID = study.PatientID;
            this.PatientName = study.PatientName;
            this.PatientComments = study.PatientComments;
            this.PatientBirthDate = study.PatientBirthDate;
            this.PatientSex = study.PatientSex;
            this.UpdatedAt = study.UpdatedAt;
            this.SpecificCharacterSet = study.SpecificCharacterSet;
        }

        /// <summary>
        /// The DICOM Specific Character Set is copied together with the names, so the encoding of
        /// those names stays with them.
        /// </summary>
        [Addable,Editable]
        public string SpecificCharacterSet { get; set; }

        /// <summary>
        /// PatientID carries Addable but not Editable, unlike the other data fields.
        /// </summary>
        [Addable]
        public string PatientID { get; set; }
        [Addable, Editable]
        public string PatientName { get; set; }
        [Addable, Editable]
        public string PatientComments { get; set; }
        [Addable, Editable]
        public string PatientBirthDate { get; set; }
        [Addable, Editable]
        public string PatientSex { get; set; }
        [Addable, Editable]
        public int NumberOfPatientRelatedSeries { get; set; }
        [Addable, Editable]
        public int NumberOfPatientRelatedInstances { get; set; }
        [Addable, Editable]
        public int NumberOfPatientRelatedStudies { get; set; }
        [Addable,Editable]
        public DateTime UpdatedAt { get; set; }

        [Addable, Editable]
        public long FileSize { get; set; }
    }
}
