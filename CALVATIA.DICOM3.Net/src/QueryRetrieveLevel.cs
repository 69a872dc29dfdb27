namespace CALVATIA.DICOM3.Net
{
    /// <summary>
    /// One shared CodeString per level, created once when the class is first used.
    /// </summary>
    public static class QueryRetrieveLevel
    {
        public static readonly CodeString Patient = new CodeString("PATIENT");
        public static readonly CodeString Study = new CodeString("STUDY");
        public static readonly CodeString Series = new CodeString("SERIES");
        public static readonly CodeString Image = new CodeString("IMAGE");
        public static readonly CodeString WorkList = new CodeString("WORKLIST");
    }
}
