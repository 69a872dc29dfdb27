/*
 * Immutable outcome of importing one file: a status and a file name, plus either the resulting
 * Instance or the exception caught, chosen by constructor, with the other left null. Exception is
 * left out of data contract serialization. The protected constructor leaves every property unset.
 */
using CALVATIA.DSP.Entities;
using System;
using System.Runtime.Serialization;

namespace CALVATIA.DSP
{
    public class ImportResult
    {
        protected ImportResult()
        {
        }
        public ImportResult(ImportStatus status, string fileName)
        {
            this.Status = status;
            this.FileName = fileName;
        }

        public ImportResult(ImportStatus status, string fileName, Instance instance)
        {
            this.Instance = instance;
            this.Status = status;
            this.FileName = fileName;
        }
        public ImportResult(ImportStatus status, string fileName, Exception ex)
        {
            this.Exception = ex;
            this.Status = status;
            this.FileName = fileName;
        }
        public Instance Instance { get; }
        public ImportStatus Status { get; }
        public string FileName { get; }

        [IgnoreDataMember]
        public Exception Exception { get; }
    }
}
