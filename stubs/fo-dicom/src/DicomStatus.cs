// Stand-in for fo-dicom's DicomStatus (only Success is named by 010 DICOMFile.cs).
namespace Dicom
{
    public class DicomStatus
    {
        public DicomStatus(ushort code, string description)
        {
            Code = code;
            Description = description;
        }

        public ushort Code { get; }
        public string Description { get; }

        public static readonly DicomStatus Success = new DicomStatus(0x0000, "Success");
        public static readonly DicomStatus ProcessingFailure = new DicomStatus(0x0110, "Processing Failure");

        public static bool operator ==(DicomStatus a, DicomStatus b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a is null || b is null) return false;
            return a.Code == b.Code;
        }

        public static bool operator !=(DicomStatus a, DicomStatus b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is DicomStatus s && s.Code == Code;
        }

        public override int GetHashCode()
        {
            return Code;
        }

        public override string ToString()
        {
            return Description;
        }
    }
}
