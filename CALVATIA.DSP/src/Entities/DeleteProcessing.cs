using System;

namespace CALVATIA.DSP.Entities
{
    /// <summary>
    /// The delete processing code
    /// </summary>
    public enum DeleteProcessing
    {
        /// <summary>
        /// Uses the same GettingReady, Exception, Completed and Cancelled values as the other
        /// processing enums.
        /// </summary>
        GettingReady = 0,
        Exception = -1,
        Completed = 2,
        Deleting = 3,
        Cancelled = 13,
    }
}
