/*
 * ReceiveStorageResult is a bit-flag set, so values can combine; for example, Received | Raised =
 * 5.
 */
using System;

namespace CALVATIA.DSP.Net
{
    [Flags]
    public enum ReceiveStorageResult
    {
        None = 0x00,
        Received = 0x01,
        Failed = 0x02,
        Raised = 0x04
    }

    public enum QueryRoot
    {
        StudyRootQuery,
        PatientRootQuery
    }
}
