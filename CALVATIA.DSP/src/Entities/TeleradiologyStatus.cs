/*
 * States with gaps: Ordered 10, Reading 20, Final 30, Reject 90, Deleted 100.
 */
namespace CALVATIA.DSP.Entities
{
    /// <summary>
    /// The teleradiology status
    /// </summary>
    public enum TeleradiologyStatus
    {
        None = 0,
        Ordered = 10,
        Reading = 20,
        Final = 30,
        Reject = 90,
        Deleted = 100
    }
}
