/*
 * Read-only name, IP address, AE title and port that describe one network member.
 */
namespace CALVATIA.DSP.Entities
{
    public interface IMember
    {
        string Name { get; }
        string IPAddress { get; }
        string AETitle { get; }
        int Port { get; }
    }
}
