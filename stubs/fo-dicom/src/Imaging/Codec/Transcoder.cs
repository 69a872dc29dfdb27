// Stand-in for fo-dicom's transcoding: hands on to Debian's dcmtk tools (dcmconv, dcmcjpeg/dcmdjpeg,
// dcmcjpls/dcmdjpls, dcmcrle/dcmdrle). JPEG 2000 and the hierarchical JPEG processes have no dcmtk
// codec and throw.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dicom.Imaging.Codec
{
    internal static class Transcoder
    {
        public static void Transcode(string src, DicomTransferSyntax from, DicomTransferSyntax to, string dst)
        {
            if (from == to)
            {
                if (!string.Equals(src, dst, StringComparison.Ordinal)) File.Copy(src, dst, true);
                return;
            }

            string temp = null;
            try
            {
                var input = src;
                if (from.IsEncapsulated)
                {
                    var decoder = DecoderOf(from);
                    var plain = UncompressedOption(to);
                    if (plain != null && plain != "+td")
                    {
                        // Decoding straight into the wanted uncompressed syntax.
                        Dcmtk.Run(decoder, plain, src, dst);
                        return;
                    }
                    temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".dcm");
                    Dcmtk.Run(decoder, "+te", src, temp);
                    input = temp;
                }

                var option = UncompressedOption(to);
                if (option != null)
                {
                    Dcmtk.Run("dcmconv", option, input, dst);
                    return;
                }

                var encoder = EncoderOf(to);
                var args = new List<string>(encoder.Skip(1)) { input, dst };
                Dcmtk.Run(encoder[0], args.ToArray());
            }
            finally
            {
                if (temp != null && File.Exists(temp)) File.Delete(temp);
            }
        }

        private static string UncompressedOption(DicomTransferSyntax ts)
        {
            if (ts == DicomTransferSyntax.ImplicitVRLittleEndian) return "+ti";
            if (ts == DicomTransferSyntax.ExplicitVRLittleEndian) return "+te";
            if (ts == DicomTransferSyntax.ExplicitVRBigEndian) return "+tb";
            if (ts == DicomTransferSyntax.DeflatedExplicitVRLittleEndian) return "+td";
            return null;
        }

        private static readonly Dictionary<DicomTransferSyntax, string[]> Encoders = new Dictionary<DicomTransferSyntax, string[]>
        {
            { DicomTransferSyntax.JPEGProcess1, new[] { "dcmcjpeg", "+eb" } },
            { DicomTransferSyntax.JPEGProcess2_4, new[] { "dcmcjpeg", "+ee" } },
            { DicomTransferSyntax.JPEGProcess6_8Retired, new[] { "dcmcjpeg", "+es" } },
            { DicomTransferSyntax.JPEGProcess10_12Retired, new[] { "dcmcjpeg", "+ep" } },
            { DicomTransferSyntax.JPEGProcess14, new[] { "dcmcjpeg", "+el" } },
            { DicomTransferSyntax.JPEGProcess14SV1, new[] { "dcmcjpeg", "+e1" } },
            { DicomTransferSyntax.JPEGLSLossless, new[] { "dcmcjpls", "+el" } },
            { DicomTransferSyntax.JPEGLSNearLossless, new[] { "dcmcjpls", "+en" } },
            { DicomTransferSyntax.RLELossless, new[] { "dcmcrle" } },
        };

        private static string[] EncoderOf(DicomTransferSyntax ts)
        {
            if (Encoders.TryGetValue(ts, out var encoder)) return encoder;
            throw new NotSupportedException("No codec to encode " + ts.UID.UID);
        }

        private static string DecoderOf(DicomTransferSyntax ts)
        {
            if (ts == DicomTransferSyntax.RLELossless) return "dcmdrle";
            if (ts == DicomTransferSyntax.JPEGLSLossless || ts == DicomTransferSyntax.JPEGLSNearLossless) return "dcmdjpls";
            var uid = ts.UID.UID;
            if (uid.StartsWith("1.2.840.10008.1.2.4.5", StringComparison.Ordinal) || uid.StartsWith("1.2.840.10008.1.2.4.6", StringComparison.Ordinal) || uid == "1.2.840.10008.1.2.4.70")
                return "dcmdjpeg";
            throw new NotSupportedException("No codec to decode " + uid);
        }
    }
}
