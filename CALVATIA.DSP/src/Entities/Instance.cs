using Dicom.Imaging;
using CALVATIA.ServiceModel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Runtime.Serialization;

namespace CALVATIA.DSP.Entities
{
    //17_04_19
    //DBTable : Instance
    public class Instance : IUniqueEntity<string>
    {

        [IgnoreDataMember]
        [NotMapped]
        public string KeyFeildName { get { return nameof(SOPInstanceUID); } }


        //0008 0000 ~ 0008 FFFF
        [Addable]
        [Searchable]
        public string SOPInstanceUID { get; set; }                              // 0008 0018	UI	Yes	No		SOP Instance UID
        [Addable]
        [Editable]
        [Searchable]
        public string SeriesInstanceUID { get; set; }                           // 0020 000E	UI	Yes	No		Series Instance UID
        [Addable]
        [Editable]
        [Searchable]
        public string StudyInstanceUID { get; set; }                            // 0020 000D	UI	Yes	No		Study Istance UID
        [Addable]
        [Editable]
        [Searchable]
        public string SOPClassUID { get; set; }                                 // 0008 0016	UI	Yes	No		SOP Class UID
        [Addable]
        [Editable]
        [Searchable]
        public string TransferSyntaxUID { get; set; }                           // 0002 0010	UI	Yes	Yes(P)	Transfer Syntax UID
        [Addable]
        [Editable]
        public string SpecificCharacterSet { get; set; }                        // 0008 0005	CS	Yes	No		Character Set

        [Addable]
        [Editable]
        [Searchable]
        public string PatientID { get; set; }                                   // 0010 0020	LO	Yes	No		Patient ID
        [Addable]
        [Editable]
        [Searchable]
        public string PatientName { get; set; }                                 // 0010 0010    PN	Yes	Yes(P)	Patient Name
                                                                                // + (SUID, SID, OID) + Current Item
        [Addable]
        [Editable]
        [Searchable]
        public string PerformingPhysicianName { get; set; }                     // 0008 1050	PN	No	No		Performing Physican's Name
        [Addable]
        [Editable]
        [Searchable]
        public string ReferringPhysicianName { get; set; }                      // 0008 0090	PN	No	No		Referring Physican's Name
        [Addable]
        [Editable]
        [Searchable]
        public string PatientComments { get; set; }                             // 0010 4000	LT	Yes	No		Patient Comment


        [Addable]
        [Editable]
        [Searchable]
        public string PatientBirthDate { get; set; }                            // 0010 0030	DA	Yes	Yes(P)	Patient Birth Date
        [Addable]
        [Editable]
        [Searchable]
        public string PatientSex { get; set; }                                  // 0010 0040	CS	Yes	Yes(P)	Patient's Sex 
        [Addable]
        [Editable]
        [Searchable]
        public string PatientAge { get; set; }                                  // 0010 1010	AS	Yes	Yes(P) 	Patient's Age

        // --------------------- Study  ---------------------
        [Addable]
        [Editable]
        [Searchable]
        public string StudyDescription { get; set; }                            // 0008 1030    LO Yes No Study Description 
        [Addable]
        [Editable]
        [Searchable]
        public string StudyID { get; set; }                                     // 0020 0010	SH	Yes	Yes(P)	Study ID                                                                                       
        [Addable]
        [Editable]
        [Searchable]
        public string StudyDate { get; set; }                                   // 0008 0020	DA	Yes	Yes(P)	Study Date
        [Addable]
        [Editable]
        [Searchable]
        public string StudyTime { get; set; }                                   // 0008 0030	TM	Yes	Yes(P)	Study Time
        [Addable]
        [Editable]
        [Searchable]
        public string AccessionNumber { get; set; }                             // 0008 0050    SH Yes No 

        // --------------------- Series ---------------------
        [Addable]
        [Editable]
        [Searchable]
        public string InstitutionName { get; set; }                             // 0008 0080    LO Yes No Institute Name
        [Addable]
        [Editable]
        [Searchable]
        public int? SeriesNumber { get; set; }                                  // 0020 0011	IS	Yes	Yes(P)	Senries Number
        [Addable]
        [Editable]
        [Searchable]
        public string SeriesDate { get; set; }                                  // 0008 0021	DA	Yes	Yes(P)	Series Date
        [Addable]
        [Editable]
        [Searchable]
        public string SeriesTime { get; set; }                                  // 0008 0031	TM	Yes	Yes(P)	Series Time
        [Addable]
        [Editable]
        [Searchable]
        public string SeriesDescription { get; set; }                           // 0008 103E	LO	Yes	Yes(P)	Series Description
        [Addable]
        [Editable]
        [Searchable]
        public string Modality { get; set; }                                    // 0008 0060	CS	Yes	Yes(P)	Modality
        [Addable]
        [Editable]
        [Searchable]
        public string BodyPartExamined { get; set; }                            // 0018 0015	CS	Yes	Yes(P)	Body Part Examined

        // --------------------- Instance ---------------------
        [Addable]
        [Editable]
        [Searchable]
        public int? InstanceNumber { get; set; }                               // 0020 0013	IS	Yes	No		Instance Number
        [Addable]
        [Editable]
        public string ImageType { get; set; }                                   // 0008 0008	CS	Yes	Yes(P)	Image Type
        [Addable]
        [Editable]
        public int? NumberOfFrames { get; set; }                               // 0028 0008	IS	Yes	Yes(P)	Number of Frames
        [Addable]
        [Editable]
        public string PixelSpacing { get; set; }                                // 0028 0030	DS	Yes	Yes(P)	Pixel Spacing
        [Addable]
        [Editable]
        public string PixelAspectRatio { get; set; }                            // 0028 0034	IS	Yes	Yes(P)	Pixel Aspect Ratio
        [Addable]
        [Editable]
        public string SliceThickness { get; set; }			                    // 0018 0050	DS   Yes   Yes(U) 	Slice Thickness
        [Addable]
        [Editable]
        public string SpacingBetweenSlices { get; set; }		                // 0018 0088	DS   Yes   Yes(U) 	Spacing Between Slices
        [Addable]
        [Editable]
        public string SliceLocation { get; set; }							    // 0020 1041	DS	Yes	Yes(P)	Slice Location
        [Addable]
        [Editable]
        public string PatientOrientation { get; set; }						    // 0020 0020	CS	Yes	Yes(P)	Patient Orientation
        [Addable]
        [Editable]
        public string ImagePositionPatient { get; set; }						// 0020 0032	DS	Yes	Yes(P)	Image Position (Patient)
        [Addable]
        [Editable]
        public string ImageOrientationPatient { get; set; }					    // 0020 0037    DS	Yes	Yes(P)	Image Orientation (Patient)

        [Addable]
        [Editable]
        public string PhotometricInterpretation { get; set; }	                // 0028 0004    CS  Yes Yes(P)  Photometric Interpretation
        [Addable]
        [Editable]
        public int? Width { get; set; }                                        // 0028 0011	US	Yes	Yes(P)	Width, Columns
        [Addable]
        [Editable]
        public int? Height { get; set; }                                       // 0028 0010	US	Yes	Yes(P)	Height, Rows

        [Addable]
        [Editable]
        public int? RescaleIntercept { get; set; }                             // 0028 1052	DS	Yes	Yes(U)	Rescale Intercept                                                                                               
        [Addable]
        [Editable]
        public double? RescaleSlope { get; set; }                                // 0028 1053	DS	Yes	Yes(U)	Rescale Slope                                                                                                           
        [Addable]
        [Editable]
        public string RescaleType { get; set; }		                            // 0028 1054	LO   Yes   Yes(U) 	Rescale Type                         

        [Addable]
        [Editable]
        public string WindowWidth { get; set; }                                 // 0028 1051	DS	Yes	Yes(U)	Window Width
        [Addable]
        [Editable]
        public string WindowCenter { get; set; }                                // 0028 1050	DS	Yes	Yes(U)	Window Center

        [Addable]
        [Editable]
        public int? SamplesPerPixel { get; set; }                              // 0028 0002	US	Yes	Yes(P)	Samples Per Pixel
        [Addable]
        [Editable]
        public int? PlanarConfiguration { get; set; }                          //CT	missing
        [Addable]
        [Editable]
        public int? BitsAllocated { get; set; }                                // 0028 0100	US	Yes	No		Bits Allocated
        [Addable]
        [Editable]
        public int? BitsStored { get; set; }                                   // 0028 0101	US	Yes	No		Bits Stored
        [Addable]
        [Editable]
        public int? HighBit { get; set; }                                      // 0028 0102	US	Yes	No		High Bit
        [Addable]
        [Editable]
        public int? PixelRepresentation { get; set; }                          // 0028 0103	US	No	No		Pixel Representation

        [IgnoreDataMember]
        [Addable]
        [Editable]
        public int? PixelData { get; set; }                                    // 7FE0 0010	OW/OB	Yes	?		Pixel Data

        // CnpMeta
        [IgnoreDataMember]
        [Addable]
        [Editable]
        public string AETitle { get; set; }                                     // Association AE Title
        [Addable]
        [Editable]
        public long FileSize { get; set; }                               // File size
        [Addable]
        [Editable]
        public DateTime UpdatedAt { get; set; }                                 // Update Timestamp
     
        //deprecated
        [Addable]
        [Editable]
        public string LossyImageCompression { get; set; }
        [Addable]
        [Editable]
        public int? VOILUT { get; set; }                                        // VOI LUT

        [Addable]
        [Editable]
        [BitFlags]
        public int Method { get; set; }
        [IgnoreDataMember]
        [Addable]
        [Editable]
        public string Uploader { get; set; }
        [NotMapped]
        public string ReferencedSOPInstanceUID { get; set; }

        [IgnoreDataMember]
        [Addable]
        [Editable]
        /// <summary>
        ///     key of join with 'Data' which has the same foreign key name
        /// </summary>
        public virtual int? Institution { get; set; }

        [IgnoreDataMember]
        [NotMapped]
        public virtual Frame[] Frames { get; set; }

        [Addable]
        [Editable]
        public double? FPS { get; set; }

        /// <summary>
        /// The SOP Instance UID is the key. ToKey passes the string through unchanged.
        /// </summary>
        public string GetKey() { return SOPInstanceUID; }

        public string ToKey(string value) { return value; }

        [IgnoreDataMember]
        [NotMapped]
        public Dictionary<uint, string> MetaData { get; set; }
    }

    /// <summary>
    /// Holds one instance's frame metadata as a single string, keyed by the same SOP Instance UID
    /// as the Instance.
    /// </summary>
    public class FrameMetaData : IUniqueEntity<string>
    {
        [IgnoreDataMember]
        [NotMapped]
        public string KeyFeildName { get { return nameof(SOPInstanceUID); } }

        [Addable]
        [Searchable]
        public string SOPInstanceUID { get; set; }
        [Addable]
        [Editable]
        public string MetaData { get; set; }
        public string GetKey() { return SOPInstanceUID; }
        public string ToKey(string value) { return value; }
    }

    /// <summary>
    /// Name constants for trash handling. CONFLICT ends with a space and the others do not, so
    /// exact comparisons and concatenations must keep that space.
    /// </summary>
    public class Trash
    {
        public Trash() { }
        public const string CONFLICT = "CONFLICT ";
        public const string AUTO = "AUTO";
        public const string TRASHBOX = "TRASHBOX";
    }

    public static class PropertyCopier
    {
        /// <summary>
        /// The cache key is the type's full name. The plain Dictionary is only read and written
        /// while locked on itself.
        /// </summary>
        private static readonly Dictionary<String, Dictionary<String, System.Reflection.PropertyInfo>> Properties = new Dictionary<string, Dictionary<string, System.Reflection.PropertyInfo>>();

        /// <summary>
        /// Copies every readable and writable property of dest that has a property of the same name
        /// on src. Types come from the runtime objects, not from T. Does nothing if either side is
        /// null.
        /// </summary>
        public static void CopyTo<T>(this object src, T dest)
        {
            if(src == null || dest == null) { return; }

            Type srcType = src.GetType();
            Type destType = dest.GetType();
            Dictionary<String, System.Reflection.PropertyInfo> srcProperties, destProperties;
            lock (Properties)
            {
                if (!Properties.ContainsKey(srcType.FullName))
                    Properties.Add(srcType.FullName, srcType.GetProperties().Where(p => p.CanRead && p.CanWrite).ToDictionary(p => p.Name));
                srcProperties = Properties[srcType.FullName];

                if (!Properties.ContainsKey(destType.FullName))
                    Properties.Add(destType.FullName, destType.GetProperties().Where(p => p.CanRead && p.CanWrite).ToDictionary(p => p.Name));
                destProperties = Properties[destType.FullName];
            }

            foreach (var destProperty in destProperties)
            {
                if (srcProperties.ContainsKey(destProperty.Key))
                {
                    // There is no type check. A same-named property of a different type throws
                    // ArgumentException from SetValue. A null copied into a non-nullable value
                    // type, such as int? into int, sets the default value, which is 0.
                    destProperty.Value.SetValue(dest, srcProperties[destProperty.Key].GetValue(src));
                }
            }
        }

        /// <summary>
        /// Compares by the static type T, not the runtime type, so properties added by a subclass
        /// are ignored when T is a base type. Read-only properties are skipped.
        /// </summary>
        public static bool PropertiesEqual<T>(this T self, T to)
        {
            // If both are null, return true.
            if (self == null && to == null) { return true; }
            if (self == null || to == null) { return false; }

            // This list is rebuilt on every call and is not cached like the list in CopyTo.
            foreach (var pi in typeof(T).GetProperties().Where(p => p.CanRead && p.CanWrite))
            {
                object selfValue = pi.GetValue(self, null);
                object toValue = pi.GetValue(to, null);

                // Object.Equals compares references for arrays and other reference types without
                // an Equals override. Two separate but equal Frame arrays therefore compare as
                // different.
                if (!Object.Equals(selfValue, toValue)) { return false; }
            }            
            return true;
        }
    }
}
