// Stand-in for fo-dicom's DicomTransferSyntax: the syntaxes 010 DICOMFile.cs names, known by UID.
using System.Collections.Generic;

namespace Dicom
{
    public sealed class DicomTransferSyntax
    {
        private static readonly Dictionary<string, DicomTransferSyntax> Known = new Dictionary<string, DicomTransferSyntax>();

        private DicomTransferSyntax(string uid, string name, bool encapsulated)
        {
            UID = new DicomUID(uid, name, DicomUidType.TransferSyntax);
            IsEncapsulated = encapsulated;
            Known[uid] = this;
        }

        public DicomUID UID { get; }

        /// <summary>
        /// True when the pixel data is compressed (encapsulated).
        /// </summary>
        public bool IsEncapsulated { get; }

        public static readonly DicomTransferSyntax ImplicitVRLittleEndian = new DicomTransferSyntax("1.2.840.10008.1.2", "Implicit VR Little Endian", false);
        public static readonly DicomTransferSyntax ExplicitVRLittleEndian = new DicomTransferSyntax("1.2.840.10008.1.2.1", "Explicit VR Little Endian", false);
        public static readonly DicomTransferSyntax DeflatedExplicitVRLittleEndian = new DicomTransferSyntax("1.2.840.10008.1.2.1.99", "Deflated Explicit VR Little Endian", false);
        public static readonly DicomTransferSyntax ExplicitVRBigEndian = new DicomTransferSyntax("1.2.840.10008.1.2.2", "Explicit VR Big Endian", false);
        public static readonly DicomTransferSyntax JPEGProcess1 = new DicomTransferSyntax("1.2.840.10008.1.2.4.50", "JPEG Baseline (Process 1)", true);
        public static readonly DicomTransferSyntax JPEGProcess2_4 = new DicomTransferSyntax("1.2.840.10008.1.2.4.51", "JPEG Extended (Process 2 & 4)", true);
        public static readonly DicomTransferSyntax JPEGProcess3_5Retired = new DicomTransferSyntax("1.2.840.10008.1.2.4.52", "JPEG Extended (Process 3 & 5)", true);
        public static readonly DicomTransferSyntax JPEGProcess6_8Retired = new DicomTransferSyntax("1.2.840.10008.1.2.4.53", "JPEG Spectral Selection, Non-Hierarchical (Process 6 & 8)", true);
        public static readonly DicomTransferSyntax JPEGProcess7_9Retired = new DicomTransferSyntax("1.2.840.10008.1.2.4.54", "JPEG Spectral Selection, Non-Hierarchical (Process 7 & 9)", true);
        public static readonly DicomTransferSyntax JPEGProcess10_12Retired = new DicomTransferSyntax("1.2.840.10008.1.2.4.55", "JPEG Full Progression, Non-Hierarchical (Process 10 & 12)", true);
        public static readonly DicomTransferSyntax JPEGProcess11_13Retired = new DicomTransferSyntax("1.2.840.10008.1.2.4.56", "JPEG Full Progression, Non-Hierarchical (Process 11 & 13)", true);
        public static readonly DicomTransferSyntax JPEGProcess14 = new DicomTransferSyntax("1.2.840.10008.1.2.4.57", "JPEG Lossless, Non-Hierarchical (Process 14)", true);
        public static readonly DicomTransferSyntax JPEGProcess15Retired = new DicomTransferSyntax("1.2.840.10008.1.2.4.58", "JPEG Lossless, Non-Hierarchical (Process 15)", true);
        public static readonly DicomTransferSyntax JPEGProcess16_18Retired = new DicomTransferSyntax("1.2.840.10008.1.2.4.59", "JPEG Extended, Hierarchical (Process 16 & 18)", true);
        public static readonly DicomTransferSyntax JPEGProcess17_19Retired = new DicomTransferSyntax("1.2.840.10008.1.2.4.60", "JPEG Extended, Hierarchical (Process 17 & 19)", true);
        public static readonly DicomTransferSyntax JPEGProcess20_22Retired = new DicomTransferSyntax("1.2.840.10008.1.2.4.61", "JPEG Spectral Selection, Hierarchical (Process 20 & 22)", true);
        public static readonly DicomTransferSyntax JPEGProcess21_23Retired = new DicomTransferSyntax("1.2.840.10008.1.2.4.62", "JPEG Spectral Selection, Hierarchical (Process 21 & 23)", true);
        public static readonly DicomTransferSyntax JPEGProcess24_26Retired = new DicomTransferSyntax("1.2.840.10008.1.2.4.63", "JPEG Full Progression, Hierarchical (Process 24 & 26)", true);
        public static readonly DicomTransferSyntax JPEGProcess25_27Retired = new DicomTransferSyntax("1.2.840.10008.1.2.4.64", "JPEG Full Progression, Hierarchical (Process 25 & 27)", true);
        public static readonly DicomTransferSyntax JPEGProcess28Retired = new DicomTransferSyntax("1.2.840.10008.1.2.4.65", "JPEG Lossless, Hierarchical (Process 28)", true);
        public static readonly DicomTransferSyntax JPEGProcess29Retired = new DicomTransferSyntax("1.2.840.10008.1.2.4.66", "JPEG Lossless, Hierarchical (Process 29)", true);
        public static readonly DicomTransferSyntax JPEGProcess14SV1 = new DicomTransferSyntax("1.2.840.10008.1.2.4.70", "JPEG Lossless, Non-Hierarchical, First-Order Prediction (Process 14 [Selection Value 1])", true);
        public static readonly DicomTransferSyntax JPEGLSLossless = new DicomTransferSyntax("1.2.840.10008.1.2.4.80", "JPEG-LS Lossless", true);
        public static readonly DicomTransferSyntax JPEGLSNearLossless = new DicomTransferSyntax("1.2.840.10008.1.2.4.81", "JPEG-LS Near-Lossless", true);
        public static readonly DicomTransferSyntax JPEG2000Lossless = new DicomTransferSyntax("1.2.840.10008.1.2.4.90", "JPEG 2000 (Lossless Only)", true);
        public static readonly DicomTransferSyntax JPEG2000Lossy = new DicomTransferSyntax("1.2.840.10008.1.2.4.91", "JPEG 2000", true);
        public static readonly DicomTransferSyntax RLELossless = new DicomTransferSyntax("1.2.840.10008.1.2.5", "RLE Lossless", true);

        /// <summary>
        /// The known syntax with this UID, or a new encapsulated one for any other UID.
        /// </summary>
        internal static DicomTransferSyntax Lookup(string uid)
        {
            lock (Known)
            {
                if (Known.TryGetValue(uid, out var ts)) return ts;
                return new DicomTransferSyntax(uid, uid, true);
            }
        }

        public override string ToString()
        {
            return UID.Name;
        }
    }
}
