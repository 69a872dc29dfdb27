using System;

namespace CALVATIA.DSP.Entities
{
    /// <summary>
    /// The create processing code
    /// </summary>
    public enum CreateProcessing
    {
        /// <summary>
        /// Codes are not in order: Exception is -1 and Cancelled is 13, values shared with the
        /// other processing enums.
        /// </summary>
        GettingReady = 0,
        Exception = -1,
        Completed = 2,
        CheckFileFormat = 3,
        Sending = 4,
        ConvertImage = 5,
        CreateDICOMFile = 6,
        CheckDICOMFile = 7,
        Importing = 8,
        Cancelled = 13,
    }

    /// <summary>
    /// The create type
    /// </summary>
    public enum CreateType
    {
        /// <summary>
        /// Ordered from smallest scope to largest: instance, series, study.
        /// </summary>
        Instance = 0,
        Series = 1,
        Study = 2,
    }
}
