using System;

namespace CALVATIA.DSP.Entities
{
    /// <summary>
    /// The edit processing code
    /// </summary>
    public enum EditProcessing
    {
        /// <summary>
        /// Deleting is a separate step from Editing; the shared codes match the other processing
        /// enums.
        /// </summary>
        GettingReady = 0,
        Exception = -1,
        Completed = 2,
        Editing = 3,
        Deleting = 4,
        Cancelled = 13,
    }
}
