/*
 * Numbers document states from None (0) through Final (6), with Deleted last at 7.
 */
namespace CALVATIA.DSP.Entities
{
    /// <summary>
    /// The document status
    /// </summary>
    public enum DocumentStatus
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
