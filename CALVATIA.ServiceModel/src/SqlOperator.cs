/*
 * Comparison and logical operators for query conditions; explicit values keep each member's number
 * independent of declaration order.
 */
namespace CALVATIA.ServiceModel
{
    public enum SqlOperator
    {
        Equal = 0,
        NotEqual = 16,
        GreaterThan = 32,
        GreaterThanOrEqual = 48,
        LessThan = 64,
        LessThanOrEqual = 80,
        IsNull = 96,
        Between = 128,
        In = 144,
        Like = 272,
        And = 288,
        Or = 304,
        Flags = 320,
        StartWith = 336,
    }
}
