// Stand-in for fo-dicom's DicomStatus (only Success is named by CALVATIA.DSP DICOMFile.cs; a status compares
// by its code).
namespace Dicom
{
    public class DicomStatus
    {
        private DicomStatus(ushort code)
        {
            Code = code;
        }

        public ushort Code { get; }

        public static readonly DicomStatus Success = new DicomStatus(0x0000);
        public static readonly DicomStatus ProcessingFailure = new DicomStatus(0x0110);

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
    }
}
