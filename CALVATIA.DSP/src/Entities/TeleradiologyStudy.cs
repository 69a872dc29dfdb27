/*
 * Defines three Study subclasses for teleradiology: one for studies, one for orders and one for
 * assigned jobs. Each adds an integer No, a priority that starts at Normal, a reading status,
 * patient and study information text, and a space-separated body-part list. Each still returns the
 * inherited StudyInstanceUID as its key, not No. TeleradiologyOrder and TeleradiologyJob add a
 * read time and assignment details. The first two hide ReportStatus from serialization, and the
 * job hides Institution and Uploader instead.
 */
using CALVATIA.ServiceModel;
using System;
using System.Runtime.Serialization;

namespace CALVATIA.DSP.Entities
{
    public class TeleradiologyStudy : Study
    {
        public TeleradiologyPriority Priority { get; set; } = TeleradiologyPriority.Normal;

        public TeleradiologyStudy()
        { }

        /// <summary>
        /// An overriding auto-property gets its own backing field, so reads and writes land here
        /// even through a Study reference, and serialization skips it.
        /// </summary>
        [IgnoreDataMember]
        public override ReportStatus ReportStatus { get; set; }
        public int No { get; set; }
        public TeleradiologyStatus ReadingStatus { get; set; }
        public string PatientInformation { get; set; }
        public string StudyInformation { get; set; }
        public string[] BodyPartsInOrder
        {
            get
            {
                // Null or empty text gives an empty array. Otherwise the text splits on single
                // spaces and keeps empty entries: "CHEST ABDOMEN" gives two parts, while "CHEST
                // ABDOMEN" with two spaces gives three, with an empty middle one. Each read builds
                // a new array.
                if (string.IsNullOrEmpty(this.BodyParts) == true)
                    return new string[] { };
                return this.BodyParts.Split(new[] { ' ' });
            }
        }
        /// <summary>
        /// Kept out of serialization, so callers see the split BodyPartsInOrder array instead.
        /// </summary>
        [IgnoreDataMember]
        public string BodyParts { get; set; }
        public string OrderedBy { get; set; }
        /// <summary>
        /// Nullable here, while TeleradiologyOrder and TeleradiologyJob use a non-nullable
        /// OrderedAt that defaults to DateTime.MinValue.
        /// </summary>
        public DateTime? OrderedAt { get; set; }
        public DateTime? DeletedAt { get; set; }
    }

    public class TeleradiologyOrder : Study
    {
        public TeleradiologyPriority Priority { get; set; } = TeleradiologyPriority.Normal;

        public TeleradiologyOrder()
        { }

        [IgnoreDataMember]
        public override ReportStatus ReportStatus { get; set; }
        public int No { get; set; }
        public TeleradiologyStatus ReadingStatus { get; set; }
        public string PatientInformation { get; set; }
        public string StudyInformation { get; set; }
        public string[] BodyPartsInOrder
        {
            get
            {
                // Same split as in TeleradiologyStudy: null or empty gives an empty array, and
                // single spaces separate the parts.
                if (string.IsNullOrEmpty(this.BodyParts) == true)
                    return new string[] { };
                return this.BodyParts.Split(new[] { ' ' });
            }
        }
        [IgnoreDataMember]
        public string BodyParts { get; set; }
        public string OrderedBy { get; set; }
        public DateTime OrderedAt { get; set; }
        public DateTime? DeletedAt { get; set; }
        public DateTime? ReadAt { get; set; }

        /// <summary>
        /// 배정 일련번호
        /// </summary>
        public int AssignmentNo { get; set; }
        /// <summary>
        /// 담당자
        /// </summary>
        public string AssignedTo { get; set; }
        /// <summary>
        /// 배정자
        /// </summary>
        public string AssignedBy { get; set; }
        /// <summary>
        /// 만료 일시
        /// </summary>
        public DateTime? ExpiresAt { get; set; }
        /// <summary>
        /// 배정 일시
        /// </summary>
        public DateTime? AssignedAt { get; set; }
        /// <summary>
        /// 배정 설명
        /// </summary>
        public string AssignmentComments { get; set; }
    }

    public class TeleradiologyJob : Study
    {
        public TeleradiologyPriority Priority { get; set; } = TeleradiologyPriority.Normal;

        public TeleradiologyJob()
        { }

        public int No { get; set; }
        /// <summary>
        /// Unlike the other two classes, this one keeps ReportStatus serialized and hides
        /// Institution and Uploader instead.
        /// </summary>
        [IgnoreDataMember]
        public override int? Institution { get; set; }
        [IgnoreDataMember]
        public override string Uploader { get; set; }
        public TeleradiologyStatus ReadingStatus { get; set; }
        public string PatientInformation { get; set; }
        public string StudyInformation { get; set; }

        public string[] BodyPartsInOrder
        {
            get
            {
                if (string.IsNullOrEmpty(this.BodyParts) == true)
                    return new string[] { };
                return this.BodyParts.Split(new[] { ' ' });
            }
        }

        [IgnoreDataMember]
        public string BodyParts { get; set; }
        public DateTime OrderedAt { get; set; }
        public DateTime? DeletedAt { get; set; }
        public DateTime? ReadAt { get; set; }

        /// <summary>
        /// 배정 일련번호
        /// </summary>
        public int AssignmentNo { get; set; }
        /// <summary>
        /// 담당자
        /// </summary>
        public string AssignedTo { get; set; }
        /// <summary>
        /// 배정자
        /// </summary>
        public string AssignedBy { get; set; }
        /// <summary>
        /// 만료 일시
        /// </summary>
        public DateTime? ExpiresAt { get; set; }
        /// <summary>
        /// 배정 일시
        /// </summary>
        public DateTime? AssignedAt { get; set; }
        /// <summary>
        /// 배정 설명
        /// </summary>
        public string AssignmentComments { get; set; }
    }
}
