using System;

namespace CALVATIA.DSP.Entities
{
    /// <summary>
    /// The restore status code
    /// </summary>
    public enum RestoreStatusCode
    {
        /// <summary>
        /// Shares the common processing codes -1, 0, 2 and 13.
        /// </summary>
        GettingReady = 0,
        Exception = -1,
        Completed = 2,
        Creating = 3,
        Restoring = 4,
        Cancelled = 13,
    }
}
