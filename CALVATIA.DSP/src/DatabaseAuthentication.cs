/*
 * Chooses between Windows and SQL Server authentication for a database connection.
 */
namespace CALVATIA.DSP
{
    public enum DatabaseAuthentication
    {
        WindowsAuthentication,
        SQLServerAuthentication,
    }
}
