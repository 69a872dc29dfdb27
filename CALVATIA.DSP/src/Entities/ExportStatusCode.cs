/*
 * Progress and failure codes for an export, where Exception is -1.
 */
using System;

namespace CALVATIA.DSP.Entities
{
    /// <summary>
    /// The export status code
    /// </summary>
    public enum ExportStatusCode
    {
        GettingReady = 0,
        Exception = -1,
        Completed = 2,
        TargetNotFound = 3,
        Copying = 4,
        Packing = 5,
        /// <summary>
        /// Values are not in declaration order: CopyError is 8, after ZipError (6) and ISOError
        /// (7).
        /// </summary>
        CopyError = 8,
        ZipError = 6,
        ISOError = 7,
        DICOMDIRError = 9,
        Cancelled = 13,
    }
}
