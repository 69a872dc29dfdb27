/*
 * Stores one series row keyed by SeriesInstanceUID and tied to its study and patient through
 * StudyInstanceUID and PatientID. The Instance constructor copies series-level fields from an
 * instance, and the instance count and FileSize stay at zero. CTDIvol, DLP and
 * ReferencedSeriesInstanceUID are NotMapped, but since they lack IgnoreDataMember they are still
 * serialized.
 */
using CALVATIA.ServiceModel;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace CALVATIA.DSP.Entities
{
    public class Series : IUniqueEntity<string>
    {
        /// <summary>
        /// KeyFeildName, GetKey and ToKey all refer to SeriesInstanceUID, a string key that passes
        /// through unchanged.
        /// </summary>
        [IgnoreDataMember]
        [NotMapped]
        public string KeyFeildName
        {
            get
            {
                return "SeriesInstanceUID";
            }
        }

        public string GetKey()
        {
            return this.SeriesInstanceUID;
        }

        public string ToKey(string value)
        {
            return value;
        }

        public Series() : base()
        {
        }

        /// <summary>
        /// instance must be non-null. UpdatedAt is taken from the instance, not from the current
        /// time.
        /// </summary>
        public Series(Instance instance) : base()
        {
            this.PatientID = instance.PatientID;
            this.StudyInstanceUID = instance.StudyInstanceUID;
            this.SeriesInstanceUID = instance.SeriesInstanceUID;
            this.SeriesNumber = instance.SeriesNumber;
            this.SeriesDate = instance.SeriesDate;
            this.SeriesTime = instance.SeriesTime;
            this.SeriesDescription = instance.SeriesDescription;
            this.Modality = instance.Modality;
            this.BodyPartExamined = instance.BodyPartExamined;
            this.SpecificCharacterSet = instance.SpecificCharacterSet;
            this.UpdatedAt = instance.UpdatedAt;
        }

        [Addable]
        public string SeriesInstanceUID { get; set; }

        [Addable, Editable]
        public string PatientID { get; set; }

        [Addable, Editable]
        public string StudyInstanceUID { get; set; }

        [Addable, Editable]
        public string SpecificCharacterSet { get; set; }

        /// <summary>
        /// SeriesNumber is nullable, so a series without a number stays null instead of becoming 0.
        /// </summary>
        [Addable,Editable]
        public int? SeriesNumber { get; set; }

        [Addable,Editable]
        public string SeriesDate { get; set; }

        [Addable, Editable]
        public string SeriesTime { get; set; }

        [Addable, Editable]
        public string SeriesDescription { get; set; }

        [Addable, Editable]
        public string Modality { get; set; }

        [Addable, Editable]
        public string BodyPartExamined { get; set; }

        [Addable, Editable]
        public int NumberOfSeriesRelatedInstances { get; set; }

        [Addable,Editable]
        public DateTime UpdatedAt { get; set; }

        [Addable,Editable]
        public long FileSize { get; set; }

        /// <summary>
        /// The CT dose values CTDIvol and DLP are nullable, so an absent value stays null rather
        /// than 0.
        /// </summary>
        [NotMapped]
        public double? CTDIvol { get; set; }

        [NotMapped]
        public double? DLP { get; set; }

        [NotMapped]
        public string ReferencedSeriesInstanceUID { get; set; }
    }
}
