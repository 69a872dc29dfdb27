/*
 * Selects one of three database backends, numbered 0 to 2 in order.
 */
namespace CALVATIA.DSP
{
    public enum Database
    {
        SqlServerCompact,
        SqlServer,
        PostgreSQL,
    }
}
