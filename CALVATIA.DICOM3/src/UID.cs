/*
 * Wraps identifier strings in a UID type that checks length and pattern through ValuePattern and
 * then compares by text, and collects well-known identifiers as plain string constants. The
 * constructor stores only the matched text. Parse wraps the constructor, while TryParse repeats
 * the checks without throwing but rejects the null and empty input that the constructor turns into
 * an empty UID. Equals, GetHashCode, == and != all rest on that stored string, so UIDs built from
 * the same text act as the same dictionary key. TransferSyntaxUID.IsCompressed classifies a syntax
 * string against four uncompressed constants.
 */
using CALVATIA.DICOM3.Util;
using System;

namespace CALVATIA.DICOM3
{
    /// <summary>
    /// Immutable object and has value equality.
    /// </summary>
    public class UID : IEquatable<UID>
    {
        /// <summary>
        /// Delegates to the string constructor with an empty string, which skips validation and
        /// leaves Value empty, so the result equals a UID built from null.
        /// </summary>
        public UID() : this("")
        {
        }

        /// <summary>
        /// Null and empty both produce an empty UID with no check at all; any other input must pass
        /// the length limit and then the IsUID pattern before anything is stored.
        /// </summary>
        public UID(string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                // Length is tested before the pattern, so a 65-character string fails here with
                // ArgumentOutOfRangeException even if it would also fail the pattern; exactly 64
                // characters still passes.
                if (value.Length > 64)
                {
                    throw new ArgumentOutOfRangeException("value.Length");
                }
                // Input that IsUID rejects throws ArgumentException, and the message carries the
                // rejected text.
                if (!ValuePattern.IsUID.IsMatch(value))
                {
                    throw new ArgumentException("value: " + value);
                }

                // Stores the first substring that ValuePattern.UID matches rather than the input
                // itself, so any characters outside that match are not kept.
                Value = ValuePattern.UID.Match(value).Value;
            }
            else
            {
                Value = "";
            }
        }

        /// <summary>
        /// Private, so the text is reachable only through ToString and the explicit string
        /// conversion; it is set once in the constructor and is never null.
        /// </summary>
        private string Value { get; }

        /// <summary>
        /// Returns the stored text and is also what Equals(UID) uses to read the other side; the
        /// argument must not be null, because reading Value from a null reference throws
        /// NullReferenceException.
        /// </summary>
        public static explicit operator string(UID uid)
        {
            return uid.Value;
        }

        public override string ToString()
        {
            return Value;
        }

        /// <summary>
        /// Behaves exactly like the constructor: null or empty gives an empty UID, while a too-long
        /// or non-matching string throws.
        /// </summary>
        public static UID Parse(string s)
        {
            return new UID(s);
        }

        /// <summary>
        /// Non-throwing counterpart of the constructor with one difference: null or empty returns
        /// false with result null, where Parse would return an empty UID. Example: a 65-character
        /// string returns false here instead of throwing ArgumentOutOfRangeException.
        /// </summary>
        public static bool TryParse(string s, out UID result)
        {
            result = null;

            if (string.IsNullOrEmpty(s)) return false;
            if (s.Length > 64) return false;
            if (!ValuePattern.IsUID.IsMatch(s)) return false;

            // Passes the already matched substring to the constructor, which runs the length and
            // IsUID checks again on that text.
            result = new UID(ValuePattern.UID.Match(s).Value);
            return true;
        }

        public static bool operator ==(UID c1, UID c2)
        {
            // The casts to object force reference comparison, so this test covers the same
            // instance and two nulls without calling this operator again.
            if ((object)c1 == (object)c2) return true;
            // A single null side means unequal; past this line both operands are non-null, so
            // Equals(UID) runs on a real instance.
            if ((object)c1 == null || (object)c2 == null) return false;
            return c1.Equals(c2);
        }

        public static bool operator !=(UID c1, UID c2)
        {
            // Defined as the negation of ==, so the two operators cannot disagree.
            return !(c1 == c2);
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            // Requires the exact same runtime type, so an instance of a class derived from UID
            // never equals a plain UID here, even with identical text.
            if (GetType() != obj.GetType()) return false;

            // Compares against obj.ToString(), which for UID returns the stored Value; the string
            // comparison is ordinal and case-sensitive.
            return Value == obj.ToString();
        }

        public override int GetHashCode()
        {
            // Hashes the same string that Equals compares, so equal UIDs always produce equal hash
            // codes.
            return Value.GetHashCode();
        }

        /// <summary>
        /// Unlike Equals(object), this overload does not check the runtime type, so a derived
        /// instance with the same text compares equal here.
        /// </summary>
        public bool Equals(UID other)
        {
            // This == resolves to the UID operator, whose reference check returns true for a null
            // other, so a null argument yields false without recursion.
            if (other == null) return false;
            return Value == (string)other;
        }
    }

    /// <summary>
    /// Sop Class UID
    /// </summary>
    public class SOPClassUID
    {
        /// <summary>
        /// SOPClassUID holds only const strings, so their values are compiled into any code that
        /// uses them; to compare one with a UID instance, use the explicit string cast or wrap the
        /// constant in new UID(...).
        /// </summary>
        public const string VERIFICATION_CLASS = "1.2.840.10008.1.1";
        public const string MEDIA_STORAGE_DIRECTORY = "1.2.840.10008.1.3.10";
        public const string BASIC_STUDY_NOTIFICATION_CLASS = "1.2.840.10008.1.9";
        public const string STORAGE_COMMITMENT_PUSH_MODEL_CLASS = "1.2.840.10008.1.20.1";
        public const string STORAGE_COMMITMENT_PULL_MODEL_CLASS = "1.2.840.10008.1.20.2";
        public const string DICOM_CONTROLLED_TERMINOLOGY = "1.2.840.10008.2.16.4";
        public const string DETACHED_PATIENT_CLASS = "1.2.840.10008.3.1.2.1.1";
        public const string DETACHED_VISIT_CLASS = "1.2.840.10008.3.1.2.2.1";
        public const string DETACHED_STUDY_CLASS = "1.2.840.10008.3.1.2.3.1";
        public const string STUDY_COMPONENT_CLASS = "1.2.840.10008.3.1.2.3.2";
        public const string MODALITY_PERFORMED_CLASS = "1.2.840.10008.3.1.2.3.3";
        public const string MODALITY_PERFORMED_RETRIEVE_CLASS = "1.2.840.10008.3.1.2.3.4";
        public const string MODALITY_PERFORMED_NOTIFICATION_CLASS = "1.2.840.10008.3.1.2.3.5";
        public const string DETACHED_RESULTS_CLASS = "1.2.840.10008.3.1.2.5.1";
        public const string DETACHED_INTERPRETATION_CLASS = "1.2.840.10008.3.1.2.6.1";
        public const string BASIC_FILM_SESSION_CLASS = "1.2.840.10008.5.1.1.1";
        public const string BASIC_FILM_BOX_CLASS = "1.2.840.10008.5.1.1.2";
        public const string BASIC_GRAYSCALE_IMAGE_BOX_CLASS = "1.2.840.10008.5.1.1.4";
        public const string BASIC_COLOR_IMAGE_BOX_CLASS = "1.2.840.10008.5.1.1.4.1";
        public const string REFERENCED_IMAGE_BOX_CLASS_RETIRED = "1.2.840.10008.5.1.1.4.2";
        public const string PRINT_JOB_CLASS = "1.2.840.10008.5.1.1.14";
        public const string BASIC_ANNOTATION_BOX_CLASS = "1.2.840.10008.5.1.1.15";
        public const string PRINTER_CLASS = "1.2.840.10008.5.1.1.16";
        public const string PRINTER_CONFIGURATION_RETRIEVAL_CLASS = "1.2.840.10008.5.1.1.16.376";
        public const string VOI_LUT_BOX_CLASS_RETIRED = "1.2.840.10008.5.1.1.22";
        public const string PRESENTATION_LUT_CLASS = "1.2.840.10008.5.1.1.23";
        public const string IMAGE_OVERLAY_BOX_CLASS_RETIRED = "1.2.840.10008.5.1.1.24";
        public const string BASIC_PRINT_IMAGE_OVERLAY_BOX_CLASS = "1.2.840.10008.5.1.1.24.1";
        public const string PRINT_QUEUE_CLASS = "1.2.840.10008.5.1.1.26";
        public const string STORED_PRINT_STORAGE_CLASS = "1.2.840.10008.5.1.1.27";
        public const string HARDCOPY_GRAYSCALE_IMAGE_STORAGE_CLASS = "1.2.840.10008.5.1.1.29";
        public const string HARDCOPY_COLOR_IMAGE_STORAGE_CLASS = "1.2.840.10008.5.1.1.30";
        public const string PULL_PRINT_REQUEST_CLASS = "1.2.840.10008.5.1.1.31";
        public const string CR_IMAGE_STORAGE = "1.2.840.10008.5.1.4.1.1.1";
        public const string CT_IMAGE_STORAGE = "1.2.840.10008.5.1.4.1.1.2";
        public const string US_MULTIFRAME_IMAGE_STORAGE_RETIRED = "1.2.840.10008.5.1.4.1.1.3";
        public const string US_MULTIFRAME_IMAGE_STORAGE = "1.2.840.10008.5.1.4.1.1.3.1";
        public const string MR_IMAGE_STORAGE = "1.2.840.10008.5.1.4.1.1.4";
        public const string ENHANCED_MR_IMAGE_STORAGE = "1.2.840.10008.5.1.4.1.1.4.1";
        public const string MR_SPECTROSCOPY_STORAGE = "1.2.840.10008.5.1.4.1.1.4.2";
        public const string ENHANCED_MR_COLOR_IMAGE_STORAGE = "1.2.840.10008.5.1.4.1.1.4.3";
        public const string NM_IMAGE_STORAGE_RETIRED = "1.2.840.10008.5.1.4.1.1.5";
        public const string US_IMAGE_STORAGE_RETIRED = "1.2.840.10008.5.1.4.1.1.6";
        public const string US_IMAGE_STORAGE = "1.2.840.10008.5.1.4.1.1.6.1";
        public const string SC_IMAGE_STORAGE = "1.2.840.10008.5.1.4.1.1.7";
        public const string SC_MULTI_FRAME_SINGLE_BIT_IMAGE_STORAGE = "1.2.840.10008.5.1.4.1.1.7.1";
        public const string SC_MULTI_FRAME_GRAYSCALE_BYTE_IMAGE_STORAGE = "1.2.840.10008.5.1.4.1.1.7.2";
        public const string SC_MULTI_FRAME_GRAYSCALE_WORD_IMAGE_STORAGE = "1.2.840.10008.5.1.4.1.1.7.3";
        public const string SC_MULTI_FRAME_TRUE_COLOR_IMAGE_STORAGE = "1.2.840.10008.5.1.4.1.1.7.4";
        public const string STANDALONE_OVERLAY_STORAGE = "1.2.840.10008.5.1.4.1.1.8";
        public const string STANDALONE_CURVE_STORAGE = "1.2.840.10008.5.1.4.1.1.9";
        public const string STANDALONE_MODALITY_LUT_STORAGE = "1.2.840.10008.5.1.4.1.1.10";
        public const string STANDALONE_VOI_LUT_STORAGE = "1.2.840.10008.5.1.4.1.1.11";
        public const string XA_IMAGE_STORAGE = "1.2.840.10008.5.1.4.1.1.12.1";
        public const string XRF_IMAGE_STORAGE = "1.2.840.10008.5.1.4.1.1.12.2";
        public const string XA_BIPLANE_IMAGE_STORAGE_RETIRED = "1.2.840.10008.5.1.4.1.1.12.3";
        public const string NM_IMAGE_STORAGE = "1.2.840.10008.5.1.4.1.1.20";
        public const string RAW_DATA_STORAGE = "1.2.840.10008.5.1.4.1.1.66";
        public const string PET_IMAGE_STORAGE = "1.2.840.10008.5.1.4.1.1.128";
        public const string STANDALONE_PET_CURVE_STORAGE = "1.2.840.10008.5.1.4.1.1.129";
        public const string RT_IMAGE_STORAGE = "1.2.840.10008.5.1.4.1.1.481.1";
        public const string RT_DOSE_STORAGE = "1.2.840.10008.5.1.4.1.1.481.2";
        public const string RT_STRUCTURE_STORAGE = "1.2.840.10008.5.1.4.1.1.481.3";
        public const string RT_BEAMS_TREATMENT_RECORD_STORAGE_CLASS = "1.2.840.10008.5.1.4.1.1.481.4";
        public const string RT_PLAN_STORAGE = "1.2.840.10008.5.1.4.1.1.481.5";
        public const string RT_BRACHY_TREATMENT_RECORD_STORAGE_CLASS = "1.2.840.10008.5.1.4.1.1.481.6";
        public const string RT_TREATMENT_SUMMARY_RECORD_STORAGE_CLASS = "1.2.840.10008.5.1.4.1.1.481.7";
        public const string PATIENT_ROOT_QUERY_FIND = "1.2.840.10008.5.1.4.1.2.1.1";
        public const string PATIENT_ROOT_QUERY_MOVE = "1.2.840.10008.5.1.4.1.2.1.2";
        public const string PATIENT_ROOT_QUERY_GET = "1.2.840.10008.5.1.4.1.2.1.3";
        public const string STUDY_ROOT_QUERY_FIND = "1.2.840.10008.5.1.4.1.2.2.1";
        public const string STUDY_ROOT_QUERY_MOVE = "1.2.840.10008.5.1.4.1.2.2.2";
        public const string STUDY_ROOT_QUERY_GET = "1.2.840.10008.5.1.4.1.2.2.3";
        public const string PATIENT_STUDY_QUERY_FIND = "1.2.840.10008.5.1.4.1.2.3.1";
        public const string PATIENT_STUDY_QUERY_MOVE = "1.2.840.10008.5.1.4.1.2.3.2";
        public const string PATIENT_STUDY_QUERY_GET = "1.2.840.10008.5.1.4.1.2.3.3";
        public const string MODALITY_WORKLIST_FIND = "1.2.840.10008.5.1.4.31";
        public const string GENERAL_PURPOSE_WORKLIST_FIND = "1.2.840.10008.5.1.4.32.1";
        public const string GENERAL_PURPOSE_WORKLIST_MANAGEMENT_META_SOP_CLASS = "1.2.840.10008.5.1.4.32";
        public const string GENERAL_PURPOSE_SCHEDULED_PROCEDURE_STEP_SOP_CLASS = "1.2.840.10008.5.1.4.32.2";
        public const string GENERAL_PURPOSE_PERFORMED_PROCEDURE_STEP_SOP_CLASS = "1.2.840.10008.5.1.4.32.3";
        public const string DX_IMAGE_STORAGE_PRESENTATION = "1.2.840.10008.5.1.4.1.1.1.1";
        public const string DX_IMAGE_STORAGE_PROCESSING = "1.2.840.10008.5.1.4.1.1.1.1.1";
        public const string DX_MAMMOGRAPHY_IMAGE_STORAGE_PRESENTATION = "1.2.840.10008.5.1.4.1.1.1.2";
        public const string DX_MAMMOGRAPHY_IMAGE_STORAGE_PROCESSING = "1.2.840.10008.5.1.4.1.1.1.2.1";
        public const string DX_INTRAORAL_IMAGE_STORAGE_PRESENTATION = "1.2.840.10008.5.1.4.1.1.1.3";
        public const string DX_INTRAORAL_IMAGE_STORAGE_PROCESSING = "1.2.840.10008.5.1.4.1.1.1.3.1";
        public const string VL_IMAGE_STORAGE_RETIRED = "1.2.840.10008.5.1.4.1.1.77.1";
        public const string VL_MULTIFRAME_IMAGE_STORAGE_RETIRED = "1.2.840.10008.5.1.4.1.1.77.2";
        public const string VL_ENDOSCOPIC_IMAGE_STORAGE_CLASS = "1.2.840.10008.5.1.4.1.1.77.1.1";
        public const string VL_MICROSCOPIC_IMAGE_STORAGE_CLASS = "1.2.840.10008.5.1.4.1.1.77.1.2";
        public const string VL_SLIDE_COORDINATES_MICROSCOPIC_IMAGE_STORAGE_CLASS = "1.2.840.10008.5.1.4.1.1.77.1.3";
        public const string VL_PHOTOGRAPHIC_IMAGE_STORAGE_CLASS = "1.2.840.10008.5.1.4.1.1.77.1.4";
        public const string PAPYRUS_3_IMPLICIT_VR_LITTLE_ENDIAN = "1.2.840.10008.1.20";
        public const string WAVEFORM_STORAGE = "1.2.840.10008.5.1.4.1.1.9.1";
        public const string LEAD_ECG_WAVEFORM_STORAGE = "1.2.840.10008.5.1.4.1.1.9.1.1";
        public const string GENERAL_ECG_WAVEFORM_STORAGE = "1.2.840.10008.5.1.4.1.1.9.1.2";
        public const string GE_MR_IMAGE = "1.2.840.113619.4.2";
        public const string GE_CT_IMAGE = "1.2.840.113619.4.3";
        public const string GE_DISPLAY_IMAGERMATION = "1.2.840.113619.4.4";
        public const string GE_ARM_MIGRATION = "1.2.840.113619.4.10";
        public const string GE_ARM_MIGRATION_INSTANCE = "1.2.840.113619.7.2";
        public const string BASIC_TEXT_SR = "1.2.840.10008.5.1.4.1.1.88.11";
        public const string ENHANCED_SR = "1.2.840.10008.5.1.4.1.1.88.22";
        public const string COMPREHENSIVE_SR = "1.2.840.10008.5.1.4.1.1.88.33";
        public const string MAMMOGRAPHY_CAD_SR = "1.2.840.10008.5.1.4.1.1.88.50";
        public const string KEY_OBJECT_SELECTION_DOCUMENT = "1.2.840.10008.5.1.4.1.1.88.59";
        public const string CHEST_CAD_SR = "1.2.840.10008.5.1.4.1.1.88.65";

        // From 2018 version
        public const string AMBULATORY_ECG_WAVEFORM_STORAGE = "1.2.840.10008.5.1.4.1.1.9.1.3";
        public const string HEMODYNAMIC_WAVEFORM_STORAGE = "1.2.840.10008.5.1.4.1.1.9.2.1";
        public const string CARDIAC_ELECTROPHYSIOLOGY_WAVEFORM_STORAGE = "1.2.840.10008.5.1.4.1.1.9.3.1";
        public const string BASIC_VOICE_AUDIO_WAVEFORM_STORAGE = "1.2.840.10008.5.1.4.1.1.9.4.1";
        public const string GRAYSCALE_SOFTCOPY_PRESENTATION_STATE_STORAGE = "1.2.840.10008.5.1.4.1.1.11.1";
        public const string X_RAY_3D_ANGIOGRAPHIC_IMAGE_STORAGE = "1.2.840.10008.5.1.4.1.1.13.1.1";
        public const string X_RAY_3D_CRANIOFACIAL_IMAGE_STORAGE = "1.2.840.10008.5.1.4.1.1.13.1.2";
        public const string BREAST_TOMOSYNTHESIS_IMAGE_STORAGE = "1.2.840.10008.5.1.4.1.1.13.1.3";
        public const string VIDEO_PHOTOGRAPHIC_IMAGE_STORAGE = "1.2.840.10008.5.1.4.1.1.77.1.4.1";
    }

    /// <summary>
    /// Transfer syntax identifiers as const strings; IsCompressed below treats every value other
    /// than the first four constants as compressed.
    /// </summary>
    public class TransferSyntaxUID
    {
        public const string IMPLICIT_VR_LITTLE_ENDIAN = "1.2.840.10008.1.2";

        public const string EXPLICIT_VR_LITTLE_ENDIAN = "1.2.840.10008.1.2.1";

        public const string DEFLATED_EXPLICIT_VR_LITTLE_ENDIAN = "1.2.840.10008.1.2.1.99";

        public const string EXPLICIT_VR_BIG_ENDIAN = "1.2.840.10008.1.2.2";

        public const string JPEG_BASELINE_1 = "1.2.840.10008.1.2.4.50";

        public const string JPEG_EXTENDED_2_4 = "1.2.840.10008.1.2.4.51";

        public const string JPEG_EXTENDED_3_5 = "1.2.840.10008.1.2.4.52";

        public const string JPEG_SPECTRAL_NONHIER_6_8 = "1.2.840.10008.1.2.4.53";

        public const string JPEG_SPECTRAL_NONHIER_7_9 = "1.2.840.10008.1.2.4.54";

        public const string JPEG_FULL_NONHIER_10_12 = "1.2.840.10008.1.2.4.55";

        public const string JPEG_FULL_NONHIER_11_13 = "1.2.840.10008.1.2.4.56";

        public const string JPEG_LOSSLESS_NONHIER_14 = "1.2.840.10008.1.2.4.57";

        public const string JPEG_LOSSLESS_NONHIER_15 = "1.2.840.10008.1.2.4.58";

        public const string JPEG_EXTENDED_HIER_16_18 = "1.2.840.10008.1.2.4.59";

        public const string JPEG_EXTENDED_HIER_17_19 = "1.2.840.10008.1.2.4.60";

        public const string JPEG_SPECTRAL_HIER_20_22 = "1.2.840.10008.1.2.4.61";

        public const string JPEG_SPECTRAL_HIER_21_23 = "1.2.840.10008.1.2.4.62";

        public const string JPEG_FULL_HIER_24_26 = "1.2.840.10008.1.2.4.63";

        public const string JPEG_FULL_HIER_25_27 = "1.2.840.10008.1.2.4.64";

        public const string JPEG_LOSSLESS_HIER_PROCESS_28 = "1.2.840.10008.1.2.4.65";

        public const string JPEG_LOSSLESS_HIER_PROCESS_29 = "1.2.840.10008.1.2.4.66";

        public const string JPEG_LOSSLESS_NONHIER_14B = "1.2.840.10008.1.2.4.70";

        public const string JPEG_LS_LOSSLESS = "1.2.840.10008.1.2.4.80";

        public const string JPEG_LS_LOSSY = "1.2.840.10008.1.2.4.81";

        public const string JPEG2000_LOSSLESS_ONLY = "1.2.840.10008.1.2.4.90";

        public const string JPEG2000 = "1.2.840.10008.1.2.4.91";

        public const string RLE_LOSSLESS = "1.2.840.10008.1.2.5";

        /// <summary>
        /// From 2018 version
        /// </summary>
        public const string MPEG_4_AVC_H264_HIGH_PROFILE_LEVEL_4_1 = "1.2.840.10008.1.2.4.102";

        /// <summary>
        /// Exact, case-sensitive comparison against four syntaxes: "1.2.840.10008.1.2.1" gives
        /// false, while "1.2.840.10008.1.2.4.50" gives true. Null, empty or any unknown text also
        /// gives true, because it equals none of the four.
        /// </summary>
        public static bool IsCompressed(string value)
        {
            // Any further uncompressed syntax constant has to be added to this chain, or
            // IsCompressed will report it as compressed.
            return value != IMPLICIT_VR_LITTLE_ENDIAN &&
                value != EXPLICIT_VR_LITTLE_ENDIAN &&
                value != DEFLATED_EXPLICIT_VR_LITTLE_ENDIAN &&
                value != EXPLICIT_VR_BIG_ENDIAN;
        }
    }

    /// <summary>
    /// Holds one constant for the application context name; like the other constant classes here,
    /// it has no instance members.
    /// </summary>
    public class ApplicationContext
    {
        public const string APPLICATION_CONTEXT_NAME = "1.2.840.10008.3.1.1.1";
    }

    /// <summary>
    /// Meta SOP class identifiers kept apart from SOPClassUID. Some are prefixes of others, for
    /// example BASIC_GRAYSCALE_PRINT_META_CLASS of REFERENCED_GRAYSCALE_PRINT_META_CLASS_RETIRED,
    /// so matches must compare whole strings.
    /// </summary>
    public class MetaSOPClassUID
    {
        public const string DETACHED_PATIENT_META_CLASS = "1.2.840.10008.3.1.2.1.4";

        public const string DETACHED_RESULTS_META_CLASS = "1.2.840.10008.3.1.2.5.4";

        public const string DETACHED_STUDY_META_CLASS = "1.2.840.10008.3.1.2.5.5";

        public const string BASIC_COLOR_PRINT_META_CLASS = "1.2.840.10008.5.1.1.18";

        public const string REFERENCED_COLOR_PRINT_META_CLASS_RETIRED = "1.2.840.10008.5.1.1.18.1";

        public const string PULL_STORED_PRINT_META_CLASS = "1.2.840.10008.5.1.1.32";

        public const string BASIC_GRAYSCALE_PRINT_META_CLASS = "1.2.840.10008.5.1.1.9";

        public const string REFERENCED_GRAYSCALE_PRINT_META_CLASS_RETIRED = "1.2.840.10008.5.1.1.9.1";
    }

    /// <summary>
    /// Fixed SOP instance identifiers for storage commitment. Each one extends the matching
    /// SOPClassUID constant by one final component, for example STORAGE_COMMITMENT_PUSH_MODEL_CLASS
    /// followed by ".1".
    /// </summary>
    public class WellknownSOPInstanceUID
    {
        public const string STORAGE_COMMITMENT_PUSH_MODEL_INSTANCE = "1.2.840.10008.1.20.1.1";

        public const string STORAGE_COMMITMENT_PULL_MODEL_INSTANCE = "1.2.840.10008.1.20.2.1";
    }

    /// <summary>
    /// Fixed instance identifiers for printer objects, separate from the printer class identifiers
    /// in SOPClassUID.
    /// </summary>
    public class WellknownPrinterSOPInstanceUID
    {
        public const string PRINTER_INSTANCE = "1.2.840.10008.5.1.1.17";

        public const string PRINTER_CONFIGURATION_RETRIEVAL_INSTANCE = "1.2.840.10008.5.1.1.17.376";
    }

    /// <summary>
    /// Single fixed print queue instance identifier; the class identifier is
    /// SOPClassUID.PRINT_QUEUE_CLASS.
    /// </summary>
    public class WellknownPrintQueueSOPInstanceUID
    {
        public const string PRINT_QUEUE_INSTANCE = "1.2.840.10008.5.1.1.25";
    }
}
