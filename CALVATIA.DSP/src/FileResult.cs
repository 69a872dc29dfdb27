/*
 * Immutable outcome of handling one file: an ImportStatus and a file name, plus either a Guid or
 * the exception that occurred, depending on the constructor used. Exception is left out of data
 * contract serialization. The protected constructor leaves every property at its default.
 */
using System;
using System.Runtime.Serialization;

namespace CALVATIA.DSP
{
    public class FileResult
    {
        protected FileResult()
        {
        }
        public FileResult(ImportStatus status, string fileName)
        {
            this.Status = status;
            this.FileName = fileName;
        }

        public FileResult(ImportStatus status, string fileName, Guid uid)
        {
            this.Uid = uid;
            this.Status = status;
            this.FileName = fileName;
        }
        public FileResult(ImportStatus status, string fileName, Exception ex)
        {
            this.Exception = ex;
            this.Status = status;
            this.FileName = fileName;
        }
        public Guid Uid { get; }
        public ImportStatus Status { get; }
        public string FileName { get; }

        [IgnoreDataMember]
        public Exception Exception { get; }
    }
}
