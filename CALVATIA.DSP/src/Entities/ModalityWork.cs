/*
 * Models one worklist entry keyed by its StudyInstanceUID. It holds patient, study and
 * scheduled-step text fields, plus timestamps for creation, update, send, receipt and deletion.
 * The work status is not stored: Status derives it from which timestamps are set and from the
 * Disabled flag. The stored int Disabled and the bool IsDisabled are two views of one value.
 * Serialization sees IsDisabled, and storage sees Disabled.
 */
using CALVATIA.ServiceModel;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace CALVATIA.DSP.Entities
{
    public class ModalityWork : IUniqueEntity<string>
    {
        [IgnoreDataMember, NotMapped]
        public string KeyFeildName
        {
            get
            {
                return "StudyInstanceUID";
            }
        }
        public string GetKey()
        {
            return StudyInstanceUID;
        }
        public string ToKey(string value)
        {
            return value;
        }

        public ModalityWork()
        { }
        public ModalityWork(string uid)
        {
            StudyInstanceUID = uid;
        }
        /// <summary>
        /// The key is marked Addable only, as CreatedAt is, while the other data fields are also
        /// Editable.
        /// </summary>
        [Addable]
        public string StudyInstanceUID { get; set; }
        /// <summary>
        /// SpecificCharacterSet
        /// </summary>
        [Addable, Editable]
        public string SpecificCharacterSet { get; set; }
        [Addable, Editable]
        public string PatientName { get; set; }
        [Addable, Editable]
        public string PatientID { get; set; }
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
        public string Allergies { get; set; }
        [Addable, Editable]
        public string PatientComments { get; set; }
        [Addable, Editable]
        public string StudyDate { get; set; }
        [Addable, Editable]
        public string StudyTime { get; set; }
        /// <summary>
        /// 檢查 번호
        /// </summary>
        [Addable, Editable]
        public string AccessionNumber { get; set; }
        /// <summary>
        /// 모달리티
        /// </summary>
        [Addable, Editable]
        public string Modality { get; set; }
        /// <summary>
        /// 의뢰医生
        /// </summary>
        [Addable, Editable]
        public string ReferringPhysicianName { get; set; }
        [Addable, Editable]
        public string StudyID { get; set; }
        [Addable, Editable]
        public string StudyDescription { get; set; }
        [Addable, Editable]
        public string PerformingPhysicianName { get; set; }
        [Addable, Editable]
        public string ScheduledStationAETitle { get; set; }
        [Addable, Editable]
        public string ScheduledProcedureStepStartDate { get; set; }
        [Addable, Editable]
        public string ScheduledProcedureStepStartTime { get; set; }
        [Addable, Editable]
        public string ScheduledProcedureStepDescription { get; set; }
        [Addable, Editable]
        public string ScheduledProcedureStepID { get; set; }
        [Addable, Editable]
        public string ScheduledStationName { get; set; }
        [NotMapped]
        public bool IsDisabled
        {
            get
            {
                // Any nonzero stored value reads as disabled, so 2 gives true; the setter only
                // ever writes 1 or 0.
                return this.Disabled != 0;
            }
            set { this.Disabled = value ? 1 : 0; }
        }
        /// <summary>
        /// IgnoreDataMember keeps this int out of serialized output, while IsDisabled is NotMapped,
        /// so storage sees only this field.
        /// </summary>
        [Addable, Editable, IgnoreDataMember]
        public int Disabled { get; set; }
        [Addable]
        public DateTime CreatedAt { get; set; }
        [Addable, Editable]
        public DateTime UpdatedAt { get; set; }
        [Addable, Editable]
        public DateTime? ReceivedAt { get; set; }
        /// <summary>
        /// Nullable. When it is set and ReceivedAt and DeletedAt are not, Status reports
        /// InProgress.
        /// </summary>
        [Addable, Editable]
        public DateTime? SendAt { get; set; }
        /// <summary>
        /// 계정
        /// </summary>
        [Addable, Editable]
        public string Account { get; set; }
        [Addable, Editable]
        public string AETitle { get; set; }
        [Addable, Editable]
        public DateTime? DeletedAt { get; set; }
        [Addable, Editable]
        public ReportStatus ReportStatus { get; set; }
        [NotMapped]
        public ModalityWorkStatus Status
        {
            get
            {
                // The checks run in a fixed order, so the later stage wins: deletion, then
                // receipt, then sending, then the disabled flag. For example, SendAt and
                // ReceivedAt both set gives Completed, and a disabled work with SendAt set gives
                // InProgress, not None.
                if (this.DeletedAt.HasValue)
                    return ModalityWorkStatus.Deleted;
                else if (this.ReceivedAt.HasValue)
                    return ModalityWorkStatus.Completed;
                else if (this.SendAt.HasValue)
                    return ModalityWorkStatus.InProgress;
                else if (this.IsDisabled)
                    return ModalityWorkStatus.None;
                else
                    return ModalityWorkStatus.Ready;
            }
        }
    }
}
