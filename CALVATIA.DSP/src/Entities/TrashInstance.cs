/*
 * A persisted copy of an image instance's fields plus removal, deletion and creation audit fields,
 * used as a trash record keyed by the long No. The two conversions use PropertyCopier to move
 * values between Instance and this type, so the same data can go into the trash and come back out.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using CALVATIA.ServiceModel;

namespace CALVATIA.DSP.Entities
{
    public class TrashInstance : IUniqueEntity<long>
    {
        public TrashInstance() { }

        /// <summary>
        /// Values are copied from the given instance into this new object. This is the constructor
        /// that fills a trash entry from a live instance.
        /// </summary>
        public TrashInstance(Instance instance)
        {
            PropertyCopier.CopyTo(instance, this);
        }

        /// <summary>
        /// This is the reverse of the Instance constructor: a fresh Instance is created and this
        /// object's values are copied onto it.
        /// </summary>
        public Instance ToInstance()
        {
            var instance = new Instance();
            PropertyCopier.CopyTo(this, instance);
            return instance;
        }

        /// <summary>
        /// Identity marks No as the key, and GetKey, ToKey and KeyFeildName all refer to it.
        /// </summary>
        [Identity]
        public long No { get; set; }

        /// <summary>
        /// Derived and not mapped: No 42 gives "Instance-42". It changes whenever No changes.
        /// </summary>
        [NotMapped]
        public string Id => $"Instance-{No}";

        /// <summary>
        /// Nullable, so null means no removal time has been recorded.
        /// </summary>
        [Addable]
        [Editable]
        [Searchable]
        public DateTime? RemovedAt { get; set; }

        /// <summary>
        /// Editable but not Addable, so it is meant to be set after the record exists. It stays
        /// null until then.
        /// </summary>
        [Editable]
        [Searchable]
        public DateTime? DeletedAt { get; set; }

        [Addable]
        [Editable]
        [Searchable]
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Addable but not Editable, unlike RemovedBy, which can be changed later.
        /// </summary>
        [Addable]
        [Searchable]
        public string CreatedBy { get; set; }

        [Addable]
        [Editable]
        [Searchable]
        public string RemovedBy { get; set; }

        /// <summary>
        /// This is excluded from serialization and mapping, and it names No as the key property.
        /// </summary>
        [IgnoreDataMember]
        [NotMapped]
        public string KeyFeildName => "No";

        public long GetKey()
        {
            return No;
        }

        /// <summary>
        /// long.Parse throws FormatException, OverflowException or ArgumentNullException on bad,
        /// too large or null text.
        /// </summary>
        public long ToKey(string value)
        {
            return long.Parse(value);
        }

        [Addable]
        [Searchable]
        public string SOPInstanceUID { get; set; }

        [Addable]
        [Searchable]
        public string SeriesInstanceUID { get; set; }

        [Addable]
        [Searchable]
        public string StudyInstanceUID { get; set; }

        [Addable]
        [Searchable]
        public string SOPClassUID { get; set; }

        [Addable]
        [Searchable]
        public string TransferSyntaxUID { get; set; }

        [Addable]
        public string SpecificCharacterSet { get; set; }

        [Addable]
        [Searchable]
        public string PatientID { get; set; }

        [Addable]
        [Searchable]
        public string PatientName { get; set; }

        [Addable]
        [Searchable]
        public string PerformingPhysicianName { get; set; }

        [Addable]
        [Searchable]
        public string ReferringPhysicianName { get; set; }

        [Addable]
        [Searchable]
        public string PatientComments { get; set; }

        [Addable]
        [Searchable]
        public string PatientBirthDate { get; set; }

        [Addable]
        [Searchable]
        public string PatientSex { get; set; }

        [Addable]
        [Searchable]
        public string PatientAge { get; set; }

        [Addable]
        [Searchable]
        public string StudyDescription { get; set; }

        [Addable]
        [Searchable]
        public string StudyID { get; set; }

        [Addable]
        [Searchable]
        public string StudyDate { get; set; }

        [Addable]
        [Searchable]
        public string StudyTime { get; set; }

        [Addable]
        [Searchable]
        public string AccessionNumber { get; set; }

        [Addable]
        [Searchable]
        public string InstitutionName { get; set; }

        /// <summary>
        /// Numeric fields are nullable, so null marks a value absent from the source instance
        /// rather than 0.
        /// </summary>
        [Addable]
        [Searchable]
        public int? SeriesNumber { get; set; }

        [Addable]
        [Searchable]
        public string SeriesDate { get; set; }

        [Addable]
        [Searchable]
        public string SeriesTime { get; set; }

        [Addable]
        [Searchable]
        public string SeriesDescription { get; set; }

        [Addable]
        [Searchable]
        public string Modality { get; set; }

        [Addable]
        [Searchable]
        public string BodyPartExamined { get; set; }

        [Addable]
        [Searchable]
        public int? InstanceNumber { get; set; }

        [Addable]
        public string ImageType { get; set; }

        [Addable]
        public int? NumberOfFrames { get; set; }

        [Addable]
        public string PixelSpacing { get; set; }

        [Addable]
        public string PixelAspectRatio { get; set; }

        [Addable]
        public string SliceThickness { get; set; }

        [Addable]
        public string SpacingBetweenSlices { get; set; }

        [Addable]
        public string SliceLocation { get; set; }

        [Addable]
        public string PatientOrientation { get; set; }

        [Addable]
        public string ImagePositionPatient { get; set; }

        [Addable]
        public string ImageOrientationPatient { get; set; }

        [Addable]
        public string PhotometricInterpretation { get; set; }

        [Addable]
        public int? Width { get; set; }

        [Addable]
        public int? Height { get; set; }

        /// <summary>
        /// RescaleIntercept is a nullable int, while RescaleSlope is a nullable double.
        /// </summary>
        [Addable]
        public int? RescaleIntercept { get; set; }

        [Addable]
        public double? RescaleSlope { get; set; }

        [Addable]
        public string RescaleType { get; set; }

        [Addable]
        public string WindowWidth { get; set; }

        [Addable]
        public string WindowCenter { get; set; }

        [Addable]
        public int? SamplesPerPixel { get; set; }

        [Addable]
        public int? PlanarConfiguration { get; set; }

        [Addable]
        public int? BitsAllocated { get; set; }

        [Addable]
        public int? BitsStored { get; set; }

        [Addable]
        public int? HighBit { get; set; }

        [Addable]
        public int? PixelRepresentation { get; set; }

        /// <summary>
        /// PixelData, VOILUT and AETitle can be added but are kept out of data-contract
        /// serialization.
        /// </summary>
        [Addable]
        [IgnoreDataMember]
        public int? PixelData { get; set; }

        [Addable]
        [IgnoreDataMember]
        public int? VOILUT { get; set; }

        [Addable]
        [IgnoreDataMember]
        public string AETitle { get; set; }

        [Addable]
        public long FileSize { get; set; }

        [Addable]
        public DateTime UpdatedAt { get; set; }

        [Addable]
        public string LossyImageCompression { get; set; }

        /// <summary>
        /// BitFlags marks Method as a set of flag bits packed into one int.
        /// </summary>
        [Addable]
        [BitFlags]
        public int Method { get; set; }

        /// <summary>
        /// Uploader and Institution are Editable yet never serialized, so clients neither see nor
        /// send them.
        /// </summary>
        [Addable]
        [Editable]
        [IgnoreDataMember]
        public string Uploader { get; set; }

        [Addable]
        [IgnoreDataMember]
        [Editable]
        public int? Institution { get; set; }

        [Addable]
        public double? FPS { get; set; }
    }
}
