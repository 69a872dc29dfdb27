/*
 * Time units a duration or period can be expressed in.
 */
namespace CALVATIA.ServiceModel
{
    public enum ChronoUnit
    {
        Days,
        Months,
        Years,
        Hours
    }
}
