/*
 * Priorities spaced by ten from Lowest (10) to Highest (70), with None at 0.
 */
namespace CALVATIA.DSP.Entities
{
    /// <summary>
    /// The teleradiology priority
    /// </summary>
    public enum TeleradiologyPriority
    {
        None = 0,
        Lowest = 10,
        VeryLow = 20,
        Low = 30,
        Normal = 40,
        High = 50,
        VeryHigh = 60,
        Highest = 70
    }
}
