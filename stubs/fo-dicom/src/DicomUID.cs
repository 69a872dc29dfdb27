// Stand-in for fo-dicom's DicomUID, DicomUidType and DicomImplementation (only the members
// CALVATIA.DSP DICOMFile.cs calls).
namespace Dicom
{
    public enum DicomUidType
    {
        TransferSyntax,
        Unknown
    }

    public class DicomUID
    {
        public DicomUID(string uid, string name, DicomUidType type)
        {
            UID = uid;
        }

        public string UID { get; }
    }

    /// <summary>
    /// Process-wide implementation identity. The dcmtk tools this stand-in hands on to write
    /// their own implementation class UID, so the value is kept here only.
    /// </summary>
    public static class DicomImplementation
    {
        public static DicomUID ClassUID { get; set; }
    }
}
