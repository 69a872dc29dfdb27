/*
 * Ascending or descending direction for sorting results.
 */
namespace CALVATIA.ServiceModel
{
    public enum SortOrder
    {
        ASC,
        DESC
    }
}
