/*
 * Exception for a numeric status shown as four uppercase hex digits, so status 272 gives
 * "Status:0110".
 */
using CALVATIA.DICOM3.Net.Entities;
using System;

namespace CALVATIA.DSP
{
    public class StorageException : Exception
    {
        protected StorageException() : base()
        {

        }
        public StorageException(int status)
            : base("Status:" + status.ToString("X4"))
        {

        }
    }
}
