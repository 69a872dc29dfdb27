// Stand-in for fo-dicom's DicomCStoreRequest and DicomCStoreResponse: a file to send and the
// answer to it (only the members CALVATIA.DSP DICOMFile.cs calls).
namespace Dicom.Network
{
    public class DicomCStoreRequest
    {
        public delegate void ResponseDelegate(DicomCStoreRequest request, DicomCStoreResponse response);

        public DicomCStoreRequest(string fileName)
        {
            FileName = fileName;
        }

        public string FileName { get; }

        /// <summary>
        /// Called once with the peer's answer to this request.
        /// </summary>
        public ResponseDelegate OnResponseReceived;
    }

    public class DicomCStoreResponse
    {
        public DicomCStoreResponse(DicomStatus status)
        {
            Status = status;
        }

        public DicomStatus Status { get; }
    }
}
