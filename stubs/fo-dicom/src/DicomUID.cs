// Stand-in for fo-dicom's DicomUID, DicomUidType and DicomImplementation (only the members
// 010 DICOMFile.cs calls).
namespace Dicom
{
    public enum DicomUidType
    {
        TransferSyntax,
        SOPClass,
        Unknown
    }

    public class DicomUID
    {
        public DicomUID(string uid, string name, DicomUidType type)
        {
            UID = uid;
            Name = name;
            Type = type;
        }

        public string UID { get; }
        public string Name { get; }
        public DicomUidType Type { get; }

        public override string ToString()
        {
            return UID;
        }
    }

    /// <summary>
    /// Process-wide implementation identity. The dcmtk tools this stand-in hands on to write
    /// their own implementation class UID, so the value is kept here only.
    /// </summary>
    public static class DicomImplementation
    {
        public static DicomUID ClassUID { get; set; } = new DicomUID("1.2.826.0.1.3680043.2.1343.1", "Implementation Class UID", DicomUidType.Unknown);
    }
}
