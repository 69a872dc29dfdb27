/*
 * Record-type codes: each DIRItem subclass writes one as its Directory Record Type, and DIR keys
 * its record arrays on their ToString.
 */
namespace CALVATIA.DICOM3
{
    public static class DirectoryRecodeType
    {
        public static readonly CodeString PATIENT = new CodeString("PATIENT");
        public static readonly CodeString STUDY = new CodeString("STUDY");
        public static readonly CodeString SERIES = new CodeString("SERIES");
        public static readonly CodeString IMAGE = new CodeString("IMAGE");
    }
}
