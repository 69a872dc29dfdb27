using CALVATIA.ServiceModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace CALVATIA.DSP.Entities
{
    /// <summary>
    /// One frame of a multi-frame instance, keyed by FrameUID. SOPInstanceUID links the frame back
    /// to its Instance.
    /// </summary>
    public class Frame : IUniqueEntity<string>
    {
        [IgnoreDataMember]
        [NotMapped]
        public string KeyFeildName { get { return nameof(FrameUID); } }

        [Addable]
        [Editable]
        [Searchable]
        public string FrameUID { get; set; }
        [Addable]
        [Editable]
        [Searchable]
        public string SOPInstanceUID { get; set; }                              // 0008 0018	UI	Yes	No		SOP Instance UID
        [Addable]
        [Editable]
        public string WindowWidth { get; set; }                                 // 0028 1051	DS	Yes	Yes(U)	Window Width
        [Addable]
        [Editable]
        public string WindowCenter { get; set; }                                // 0028 1050	DS	Yes	Yes(U)	Window Center

        /// <summary>
        /// Stored as a plain int, so a missing number is saved as 0 rather than null.
        /// </summary>
        [Addable]
        [Editable]
        [Searchable]
        public int FrameNumber { get; set; }                               // 0020 0013	IS	Yes	No		Instance Number
        [Addable]
        [Editable]
        public string PixelSpacing { get; set; }                                // 0028 0030	DS	Yes	Yes(P)	Pixel Spacing
        [Addable]
        [Editable]
        public string SliceThickness { get; set; }			                    // 0018 0050	DS   Yes   Yes(U) 	Slice Thickness
        [Addable]
        [Editable]
        public string SpacingBetweenSlices { get; set; }		                // 0018 0088	DS   Yes   Yes(U) 	Spacing Between Slices
        [Addable]
        [Editable]
        public string PatientOrientation { get; set; }						    // 0020 0020	CS	Yes	Yes(P)	Patient Orientation
        [Addable]
        [Editable]
        public string ImagePositionPatient { get; set; }						// 0020 0032	DS	Yes	Yes(P)	Image Position (Patient)
        [Addable]
        [Editable]
        public string ImageOrientationPatient { get; set; }					    // 0020 0037    DS	Yes	Yes(P)	Image Orientation (Patient)

        /// <summary>
        /// An int, unlike the DS string fields, so a fractional intercept cannot be stored.
        /// </summary>
        [Addable]
        [Editable]
        public int? RescaleIntercept { get; set; }                             // 0028 1052	DS	Yes	Yes(U)	Rescale Intercept                                                                                               
        [Addable]
        [Editable]
        public double? RescaleSlope { get; set; }                                // 0028 1053	DS	Yes	Yes(U)	Rescale Slope                                                                                                           
        [Addable]
        [Editable]
        public string RescaleType { get; set; }		                            // 0028 1054	LO   Yes   Yes(U) 	Rescale Type                         

        /// <summary>
        /// MaxValue and MinValue are plain ints with a default of 0, so an unset range reads as 0
        /// to 0.
        /// </summary>
        [Addable]
        [Editable]
        public int MaxValue { get; set; }

        [Addable]
        [Editable]
        public int MinValue { get; set; }

        [Addable]
        [Editable]
        public string UltrasoundRegions { get; set; }

        public string GetKey() { return FrameUID; }

        public string ToKey(string value) { return value; }
    }
}
