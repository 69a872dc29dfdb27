/*
 * PACS connection states, including pending requests to create, enable, disable or delete.
 */
namespace CALVATIA.DSP.Entities
{
    /// <summary>
    /// The PACS connection status
    /// </summary>
    public enum PACSStatus
    {
        Disabled = 0,
        Enabled = 1,
        CreateRequested = 2,
        Deleted = 3,
        DisableRequested = 4,
        DeleteRequested = 5,
        EnableRequested = 6,
        /// <summary>
        /// Waiting sits apart from the others at 10.
        /// </summary>
        Waiting = 10
    }
}
