/*
 * Static helpers that use the fo-dicom library to send DICOM files to a remote node with C-STORE
 * and to re-encode files into other transfer syntaxes. Before it does any work, each public method
 * sets the process-wide DicomImplementation.ClassUID, so associations and saved files afterwards
 * carry that implementation UID. Send queues one request per file, counts responses into a shared
 * StorageStatus and sends the queue in one batch. The conversion methods open a file, clone it
 * into the target transfer syntax and save the clone to a destination path. ToDicomTransferSyntax
 * maps this program's own transfer syntax UID constants to fo-dicom's types.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Dicom;
using Dicom.Network;
using Dicom.Network.Client;
using Dicom.Imaging.Codec;
using CALVATIA.DSP.Entities;

namespace CALVATIA.DSP
{
    /// <summary>
    /// DICOM File을 처리하기 위한 기능을 제공하는 클래스를 정의합니다.
    /// </summary>
    public class DICOMFile
    {
        public DICOMFile()
        {
            
        }

        /// <summary>
        /// DICOM 파일을 송신합니다.
        /// </summary>
        /// <param name="status">상태 개체를 지정합니다.</param>
        /// <param name="files">파일 목록을 지정합니다.</param>
        /// <param name="toIP">수신자 IP주소를 지정합니다.</param>
        /// <param name="port">수신자 포트번호를 지정합니다.</param>
        /// <param name="calling">송신자 AE타이틀을 지정합니다.</param>
        /// <param name="called">수신자 AE타이틀을 지정합니다.</param>
        public static async Task Send(StorageStatus status, string[] files, string toIP, int port, string calling, string called, CancellationTokenSource cts)
        {
            DicomImplementation.ClassUID = new DicomUID(
                "1.2.392.100224.1.2001.100.5",
                "Implementation Class UID",
                DicomUidType.Unknown
            );

            // The client opens its association to toIP:port with the given calling and called AE
            // titles; nothing goes over the network until SendAsync.
            var client = new DicomClient(toIP, port, false, calling, called, 5 * 1000, 10 * 1000, 50, null);
            // Requests asynchronous operations window negotiation for the association, with both
            // counts set to 0.
            client.NegotiateAsyncOps(0, 0);

            foreach (var file in files)
            {
                var request = new DicomCStoreRequest(file);
                // Each response advances Progress by one and increments either SuccessCount or
                // FailedCount, so after a full send SuccessCount + FailedCount equals the number
                // of responses received.
                request.OnResponseReceived += (req, response) =>
                {
                    status.UpdatedAt = DateTime.UtcNow;
                    status.Progress.Value++;
                    if (response.Status == DicomStatus.Success)
                        status.SuccessCount++;
                    else
                        status.FailedCount++;
                };

                await client.AddRequestAsync(request);
                // Cancellation is checked after each file is queued; if it was requested, the
                // method returns before SendAsync, so none of the queued requests are sent. cts
                // must not be null.
                if (cts.IsCancellationRequested)
                {
                    return;
                }
            }

            // Sends every queued request; the token can also cancel while sending.
            await client.SendAsync(cts.Token);
        }

        public static async Task ToImplicit(string f, string dst)
        {
            DicomImplementation.ClassUID = new DicomUID(
                "1.2.392.100224.1.2001.100.5",
                "Implementation Class UID",
                DicomUidType.Unknown
            );

            var dicom = await Dicom.DicomFile.OpenAsync(f, FileReadOption.Default);
            // Clone re-encodes the dataset into Implicit VR Little Endian, decompressing pixel
            // data if the source is compressed, and the copy is saved to dst.
            var newDicom = dicom.Clone(DicomTransferSyntax.ImplicitVRLittleEndian);
            await newDicom.SaveAsync(dst);
        }

        public static async Task<string> IfJpegLsThenToJpegLossLessAsync(string f, string dst)
        {
            DicomImplementation.ClassUID = new DicomUID(
                "1.2.392.100224.1.2001.100.5",
                "Implementation Class UID",
                DicomUidType.Unknown
            );

            var dicom = await Dicom.DicomFile.OpenAsync(f, FileReadOption.Default);
            // Returns the source path unchanged when nothing could be opened, so callers can
            // always use the returned path.
            if (dicom == null) return f;
            // Only JPEG-LS lossless and near-lossless sources are converted, to JPEG lossless
            // process 14 SV1. Any other syntax returns f and writes nothing to dst.
            if (dicom.FileMetaInfo.TransferSyntax == DicomTransferSyntax.JPEGLSLossless ||
                dicom.FileMetaInfo.TransferSyntax == DicomTransferSyntax.JPEGLSNearLossless)
            {
                var newDicom = dicom.Clone(DicomTransferSyntax.JPEGProcess14SV1);
                await newDicom.SaveAsync(dst);
                // The returned path tells the caller which file to use: dst after conversion, f
                // otherwise.
                return dst;
            }

            return f;
        }

        /// <summary>
        /// Synchronous twin of IfJpegLsThenToJpegLossLessAsync with the same rules and return
        /// value.
        /// </summary>
        public static string IfJpegLsThenToJpegLossLess(string f, string dst)
        {
            DicomImplementation.ClassUID = new DicomUID(
                "1.2.392.100224.1.2001.100.5",
                "Implementation Class UID",
                DicomUidType.Unknown
            );

            var dicom = Dicom.DicomFile.Open(f, FileReadOption.Default);
            if (dicom == null) return f;
            if (dicom.FileMetaInfo.TransferSyntax == DicomTransferSyntax.JPEGLSLossless ||
                dicom.FileMetaInfo.TransferSyntax == DicomTransferSyntax.JPEGLSNearLossless)
            {
                var newDicom = dicom.Clone(DicomTransferSyntax.JPEGProcess14SV1);
                newDicom.Save(dst);
                return dst;
            }
            return f;
        }

        public static async Task ChangeTransferSyntax(string f, string dst, string newTransferSyntaxUID)
        {
            DicomImplementation.ClassUID = new DicomUID(
                "1.2.392.100224.1.2001.100.5",
                "Implementation Class UID",
                DicomUidType.Unknown
            );

            DicomTransferSyntax trans = ToDicomTransferSyntax(newTransferSyntaxUID);
            // An unrecognised UID makes the method return without writing dst, and the caller gets
            // no error.
            if (trans == null) return;
            var dicom = await Dicom.DicomFile.OpenAsync(f, FileReadOption.Default);
            var newDicom = dicom.Clone(trans);
            await newDicom.SaveAsync(dst);
        }

        private static DicomTransferSyntax ToDicomTransferSyntax(string transferSyntaxUID)
        {
            // Case labels must be compile-time constants, so the TransferSyntaxUID members used
            // here are constant strings. Note that JPEG2000 maps to the lossy syntax, while the
            // lossless-only constant maps to JPEG2000Lossless.
            switch(transferSyntaxUID)
            {
                case CALVATIA.DICOM3.TransferSyntaxUID.DEFLATED_EXPLICIT_VR_LITTLE_ENDIAN:
                    return DicomTransferSyntax.DeflatedExplicitVRLittleEndian;
                case CALVATIA.DICOM3.TransferSyntaxUID.EXPLICIT_VR_BIG_ENDIAN:
                    return DicomTransferSyntax.ExplicitVRBigEndian;
                case CALVATIA.DICOM3.TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN:
                    return DicomTransferSyntax.ExplicitVRLittleEndian;
                case CALVATIA.DICOM3.TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN:
                    return DicomTransferSyntax.ImplicitVRLittleEndian;
                case CALVATIA.DICOM3.TransferSyntaxUID.JPEG2000:
                    return DicomTransferSyntax.JPEG2000Lossy;
                case CALVATIA.DICOM3.TransferSyntaxUID.JPEG2000_LOSSLESS_ONLY:
                    return DicomTransferSyntax.JPEG2000Lossless;
                case CALVATIA.DICOM3.TransferSyntaxUID.JPEG_BASELINE_1:
                    return DicomTransferSyntax.JPEGProcess1;
                case CALVATIA.DICOM3.TransferSyntaxUID.JPEG_EXTENDED_2_4:
                    return DicomTransferSyntax.JPEGProcess2_4;
                case CALVATIA.DICOM3.TransferSyntaxUID.JPEG_EXTENDED_3_5:
                    return DicomTransferSyntax.JPEGProcess3_5Retired;
                case CALVATIA.DICOM3.TransferSyntaxUID.JPEG_EXTENDED_HIER_16_18:
                    return DicomTransferSyntax.JPEGProcess16_18Retired;
                case CALVATIA.DICOM3.TransferSyntaxUID.JPEG_EXTENDED_HIER_17_19:
                    return DicomTransferSyntax.JPEGProcess17_19Retired;
                case CALVATIA.DICOM3.TransferSyntaxUID.JPEG_FULL_HIER_24_26:
                    return DicomTransferSyntax.JPEGProcess24_26Retired;
                case CALVATIA.DICOM3.TransferSyntaxUID.JPEG_FULL_HIER_25_27:
                    return DicomTransferSyntax.JPEGProcess25_27Retired;
                case CALVATIA.DICOM3.TransferSyntaxUID.JPEG_FULL_NONHIER_10_12:
                    return DicomTransferSyntax.JPEGProcess10_12Retired;
                case CALVATIA.DICOM3.TransferSyntaxUID.JPEG_FULL_NONHIER_11_13:
                    return DicomTransferSyntax.JPEGProcess11_13Retired;
                case CALVATIA.DICOM3.TransferSyntaxUID.JPEG_LOSSLESS_HIER_PROCESS_28:
                    return DicomTransferSyntax.JPEGProcess28Retired;
                case CALVATIA.DICOM3.TransferSyntaxUID.JPEG_LOSSLESS_HIER_PROCESS_29:
                    return DicomTransferSyntax.JPEGProcess29Retired;
                case CALVATIA.DICOM3.TransferSyntaxUID.JPEG_LOSSLESS_NONHIER_14:
                    return DicomTransferSyntax.JPEGProcess14;
                case CALVATIA.DICOM3.TransferSyntaxUID.JPEG_LOSSLESS_NONHIER_14B:
                    return DicomTransferSyntax.JPEGProcess14SV1;
                case CALVATIA.DICOM3.TransferSyntaxUID.JPEG_LOSSLESS_NONHIER_15:
                    return DicomTransferSyntax.JPEGProcess15Retired;
                case CALVATIA.DICOM3.TransferSyntaxUID.JPEG_LS_LOSSLESS:
                    return DicomTransferSyntax.JPEGLSLossless;
                case CALVATIA.DICOM3.TransferSyntaxUID.JPEG_LS_LOSSY:
                    return DicomTransferSyntax.JPEGLSNearLossless;
                case CALVATIA.DICOM3.TransferSyntaxUID.JPEG_SPECTRAL_HIER_20_22:
                    return DicomTransferSyntax.JPEGProcess20_22Retired;
                case CALVATIA.DICOM3.TransferSyntaxUID.JPEG_SPECTRAL_HIER_21_23:
                    return DicomTransferSyntax.JPEGProcess21_23Retired;
                case CALVATIA.DICOM3.TransferSyntaxUID.JPEG_SPECTRAL_NONHIER_6_8:
                    return DicomTransferSyntax.JPEGProcess6_8Retired;
                case CALVATIA.DICOM3.TransferSyntaxUID.JPEG_SPECTRAL_NONHIER_7_9:
                    return DicomTransferSyntax.JPEGProcess7_9Retired;
                case CALVATIA.DICOM3.TransferSyntaxUID.RLE_LOSSLESS:
                    return DicomTransferSyntax.RLELossless;
            }
            // Any UID not listed, including null, yields null.
            return null;
        }
    }
}
