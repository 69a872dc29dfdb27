// Stand-in for fo-dicom's DicomTransferSyntax: the syntaxes CALVATIA.DSP DICOMFile.cs names, known by UID.
using System.Collections.Generic;

namespace Dicom
{
    public sealed class DicomTransferSyntax
    {
        private static readonly Dictionary<string, DicomTransferSyntax> Known = new Dictionary<string, DicomTransferSyntax>();

        private DicomTransferSyntax(string uid, bool encapsulated)
        {
            UID = new DicomUID(uid, null, DicomUidType.TransferSyntax);
            IsEncapsulated = encapsulated;
            Known[uid] = this;
        }

        public DicomUID UID { get; }

        /// <summary>
        /// True when the pixel data is compressed (encapsulated).
        /// </summary>
        public bool IsEncapsulated { get; }

        public static readonly DicomTransferSyntax ImplicitVRLittleEndian = new DicomTransferSyntax("1.2.840.10008.1.2", false);
        public static readonly DicomTransferSyntax ExplicitVRLittleEndian = new DicomTransferSyntax("1.2.840.10008.1.2.1", false);
        public static readonly DicomTransferSyntax DeflatedExplicitVRLittleEndian = new DicomTransferSyntax("1.2.840.10008.1.2.1.99", false);
        public static readonly DicomTransferSyntax ExplicitVRBigEndian = new DicomTransferSyntax("1.2.840.10008.1.2.2", false);
        public static readonly DicomTransferSyntax JPEGProcess1 = new DicomTransferSyntax("1.2.840.10008.1.2.4.50", true);
        public static readonly DicomTransferSyntax JPEGProcess2_4 = new DicomTransferSyntax("1.2.840.10008.1.2.4.51", true);
        public static readonly DicomTransferSyntax JPEGProcess3_5Retired = new DicomTransferSyntax("1.2.840.10008.1.2.4.52", true);
        public static readonly DicomTransferSyntax JPEGProcess6_8Retired = new DicomTransferSyntax("1.2.840.10008.1.2.4.53", true);
        public static readonly DicomTransferSyntax JPEGProcess7_9Retired = new DicomTransferSyntax("1.2.840.10008.1.2.4.54", true);
        public static readonly DicomTransferSyntax JPEGProcess10_12Retired = new DicomTransferSyntax("1.2.840.10008.1.2.4.55", true);
        public static readonly DicomTransferSyntax JPEGProcess11_13Retired = new DicomTransferSyntax("1.2.840.10008.1.2.4.56", true);
        public static readonly DicomTransferSyntax JPEGProcess14 = new DicomTransferSyntax("1.2.840.10008.1.2.4.57", true);
        public static readonly DicomTransferSyntax JPEGProcess15Retired = new DicomTransferSyntax("1.2.840.10008.1.2.4.58", true);
        public static readonly DicomTransferSyntax JPEGProcess16_18Retired = new DicomTransferSyntax("1.2.840.10008.1.2.4.59", true);
        public static readonly DicomTransferSyntax JPEGProcess17_19Retired = new DicomTransferSyntax("1.2.840.10008.1.2.4.60", true);
        public static readonly DicomTransferSyntax JPEGProcess20_22Retired = new DicomTransferSyntax("1.2.840.10008.1.2.4.61", true);
        public static readonly DicomTransferSyntax JPEGProcess21_23Retired = new DicomTransferSyntax("1.2.840.10008.1.2.4.62", true);
        public static readonly DicomTransferSyntax JPEGProcess24_26Retired = new DicomTransferSyntax("1.2.840.10008.1.2.4.63", true);
        public static readonly DicomTransferSyntax JPEGProcess25_27Retired = new DicomTransferSyntax("1.2.840.10008.1.2.4.64", true);
        public static readonly DicomTransferSyntax JPEGProcess28Retired = new DicomTransferSyntax("1.2.840.10008.1.2.4.65", true);
        public static readonly DicomTransferSyntax JPEGProcess29Retired = new DicomTransferSyntax("1.2.840.10008.1.2.4.66", true);
        public static readonly DicomTransferSyntax JPEGProcess14SV1 = new DicomTransferSyntax("1.2.840.10008.1.2.4.70", true);
        public static readonly DicomTransferSyntax JPEGLSLossless = new DicomTransferSyntax("1.2.840.10008.1.2.4.80", true);
        public static readonly DicomTransferSyntax JPEGLSNearLossless = new DicomTransferSyntax("1.2.840.10008.1.2.4.81", true);
        public static readonly DicomTransferSyntax JPEG2000Lossless = new DicomTransferSyntax("1.2.840.10008.1.2.4.90", true);
        public static readonly DicomTransferSyntax JPEG2000Lossy = new DicomTransferSyntax("1.2.840.10008.1.2.4.91", true);
        public static readonly DicomTransferSyntax RLELossless = new DicomTransferSyntax("1.2.840.10008.1.2.5", true);

        /// <summary>
        /// The known syntax with this UID, or a new encapsulated one for any other UID.
        /// </summary>
        internal static DicomTransferSyntax Lookup(string uid)
        {
            lock (Known)
            {
                if (Known.TryGetValue(uid, out var ts)) return ts;
                return new DicomTransferSyntax(uid, true);
            }
        }
    }
}
