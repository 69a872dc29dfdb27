/*
 * Progress and failure codes for sending to storage. Only 3 and 4 differ from PrintStatusCode:
 * they are TargetNotFound and Sending instead of Creating and Printing.
 */
using System;

namespace CALVATIA.DSP.Entities
{
    /// <summary>
    /// The storage status code
    /// </summary>
    public enum StorageStatusCode
    {
        GettingReady = 0,
        Exception = -1,
        Completed = 2,
        TargetNotFound = 3,
        Sending = 4,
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
