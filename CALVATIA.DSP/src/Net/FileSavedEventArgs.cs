using CALVATIA.DSP.Entities;

using System;

namespace CALVATIA.DSP.Net
{
    public class FileSavedEventArgs : EventArgs
    {
        protected FileSavedEventArgs() : this(string.Empty)
        {

        }

        public FileSavedEventArgs(string filePath) : base()
        {
            FilePath = filePath;
            // Starts as OutOfResources, so a handler that never sets Status reports failure.
            Status = DICOM3.Net.C_STORE_STATUS.OutOfResources;
        }

        public string FilePath { get; }
        public DICOM3.Net.C_STORE_STATUS Status { get; set; }
    }
}
