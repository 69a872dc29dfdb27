namespace CALVATIA.DSP.Entities
{
    /// <summary>
    /// The export type
    /// </summary>
    public enum ExportType
    {
        /// <summary>
        /// Starts at 1, so a zero value matches no named member.
        /// </summary>
        FileOnly = 1,
        Directory = 2,
        DICOMDIR = 3,
    }
}
