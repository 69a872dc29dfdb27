/*
 * Chooses between no sum, a total and a grand total.
 */
namespace CALVATIA.DSP
{
    public enum SumOption
    {
        None = 0,
        Total = 1,
        GrandTotal = 2
    }
}
