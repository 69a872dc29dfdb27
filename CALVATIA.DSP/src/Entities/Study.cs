/*
 * Holds one study's patient, study and dose summary fields, keyed by StudyInstanceUID, and can be
 * built from an Instance by copying its shared header fields. ReportStatus, Uploader and
 * Institution are virtual, so the teleradiology subclasses override them to hide them from
 * serialization. IsShared and IsFavorite are NotMapped, so neither is a stored column. Dates,
 * times and the CTDIvols list are kept as text, while TotalDLP is a nullable double.
 */
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using System;
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations.Schema;

namespace CALVATIA.DSP.Entities
{
    public class Study : IUniqueEntity<string>
    {
        [IgnoreDataMember, NotMapped]
        public string KeyFeildName
        {
            get
            {
                return "StudyInstanceUID";
            }
        }
        /// <summary>
        /// The key stays StudyInstanceUID in every subclass, even in those that add their own
        /// integer No.
        /// </summary>
        public string GetKey()
        {
            return StudyInstanceUID;
        }
        public string ToKey(string value)
        {
            return value;
        }

        public Study()
        { }
        /// <summary>
        /// Copies eighteen fields from the instance. The modality and body-part lists, the series
        /// and instance counts, report status, file size, uploader, dose values, note, institution
        /// and both flags keep their defaults of null, 0 or false.
        /// </summary>
        public Study(Instance instance)
        {
            this.StudyInstanceUID = instance.StudyInstanceUID;
            this.PatientID = instance.PatientID;
            this.PatientName = instance.PatientName;
            this.PatientComments = instance.PatientComments;
            this.PatientBirthDate = instance.PatientBirthDate;
            this.PatientSex = instance.PatientSex;
            this.PatientAge = instance.PatientAge;
            this.StudyDescription = instance.StudyDescription;
            this.StudyID = instance.StudyID;
            this.StudyDate = instance.StudyDate;
            this.StudyTime = instance.StudyTime;
            this.AccessionNumber = instance.AccessionNumber;
            this.SpecificCharacterSet = instance.SpecificCharacterSet;
            this.InstitutionName = instance.InstitutionName;
            this.ReferringPhysicianName = instance.ReferringPhysicianName;
            this.PerformingPhysicianName = instance.PerformingPhysicianName;
            this.AETitle = instance.AETitle;
            // UpdatedAt is taken from the instance, not from the current time.
            this.UpdatedAt = instance.UpdatedAt;
        }

        /// <summary>
        /// Study Instance UID
        /// </summary>
        [Addable]
        public string StudyInstanceUID { get; set; }
        /// <summary>
        /// SpecificCharacterSet
        /// </summary>
        [Addable, Editable]
        public string SpecificCharacterSet { get; set; }
        [Addable, Editable]
        public string PatientID { get; set; }
        [Addable, Editable]
        public string PatientName { get; set; }
        [Addable, Editable]
        public string PerformingPhysicianName { get; set; }
        /// <summary>
        /// 의뢰医生
        /// </summary>
        [Addable, Editable]
        public string ReferringPhysicianName { get; set; }
        [Addable, Editable]
        public string PatientComments { get; set; }
        /// <summary>
        /// 生年月日
        /// </summary>
        [Addable, Editable]
        public string PatientBirthDate { get; set; }
        /// <summary>
        /// 性別
        /// </summary>
        [Addable, Editable]
        public string PatientSex { get; set; }
        /// <summary>
        /// 年齢
        /// </summary>
        [Addable, Editable]
        public string PatientAge { get; set; }
        [Addable, Editable]
        public string StudyDescription { get; set; }
        [Addable, Editable]
        public string StudyID { get; set; }
        /// <summary>
        /// StudyDate and StudyTime are kept as text rather than DateTime, so no date parsing
        /// happens in this class.
        /// </summary>
        [Addable, Editable]
        public string StudyDate { get; set; }
        [Addable, Editable]
        public string StudyTime { get; set; }
        /// <summary>
        /// 檢查 번호
        /// </summary>
        [Addable, Editable]
        public string AccessionNumber { get; set; }
        [Addable, Editable]
        public string InstitutionName { get; set; }
        /// <summary>
        /// 모달리티
        /// </summary>
        [Addable, Editable]
        public string ModalitiesInStudy { get; set; }
        [Addable, Editable]
        public string BodyPartsInStudy { get; set; }
        /// <summary>
        /// Both related counts stay at 0 when the study is built from an Instance, because the copy
        /// constructor does not set them.
        /// </summary>
        [Addable, Editable]
        public int NumberOfStudyRelatedSeries { get; set; }
        [Addable, Editable]
        public int NumberOfStudyRelatedInstances { get; set; }
        [Addable, Editable]
        public DateTime UpdatedAt { get; set; }
        [Addable, Editable]
        public string AETitle { get; set; }
        /// <summary>
        /// Virtual. TeleradiologyStudy and TeleradiologyOrder override it with IgnoreDataMember,
        /// which keeps it out of their serialized form.
        /// </summary>
        [Addable, Editable]
        public virtual ReportStatus ReportStatus { get; set; }
        [Addable, Editable]
        public long FileSize { get; set; }
        /// <summary>
        /// 업로더 ID
        /// </summary>
        [Addable, Editable]
        public virtual string Uploader { get; set; }
        /// <summary>
        /// CTDIvol
        /// </summary>
        [Addable, Editable]
        public string CTDIvols { get; set; }
        /// <summary>
        /// Total DLP
        /// </summary>
        [Addable, Editable]
        public double? TotalDLP { get; set; }
        [Addable, Editable]
        public string Note { get; set; }
        /// <summary>
        /// Starts false and is never stored, because it is NotMapped; the same holds for IsFavorite
        /// below.
        /// </summary>
        [NotMapped]
        public bool IsShared { get; set; }
        [NotMapped]
        public bool IsFavorite { get; set; }
        /// <summary>
        /// 기관
        /// </summary>
        [Addable, Editable]
        public virtual int? Institution { get; set; }
    }
}
