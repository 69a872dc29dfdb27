/*
 * Same names and values as DocumentStatus, running from None (0) to Deleted (7).
 */
namespace CALVATIA.DSP.Entities
{
    /// <summary>
    /// The report status
    /// </summary>
    public enum ReportStatus
    {
        None = 0,
        Draft = 1,
        Partial = 2,
        UnVerified = 3,
        Verified = 4,
        Complete = 5,
        Final = 6,
        Deleted = 7
    }
}
