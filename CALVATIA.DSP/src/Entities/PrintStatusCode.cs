/*
 * Progress and failure codes for a print job, where Exception is -1 and Cancelled is 13.
 */
using System;

namespace CALVATIA.DSP.Entities
{
    /// <summary>
    /// The print status code
    /// </summary>
    public enum PrintStatusCode
    {
        GettingReady = 0,
        Exception = -1,
        Completed = 2,
        Creating = 3,
        Printing = 4,
        /// <summary>
        /// Values 5 through 12 each name a specific failure, from AE title and address checks to
        /// file problems.
        /// </summary>
        RemoteAETitleError = 5,
        ConnectionError = 6,
        LocalAETitleError = 7,
        RemotePortError = 8,
        RemoteIPAddressError = 9,
        AssociateReject = 10,
        TagNotFound = 11,
        NotDICOMFile = 12,
        Cancelled = 13,
    }
}
