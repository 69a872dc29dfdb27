/*
 * Gives a storage handler the folder where received files were saved, and takes back its outcome
 * in Result, which the constructor leaves unset.
 */
using CALVATIA.DSP.Entities;

using System;

namespace CALVATIA.DSP.Net
{
    public class ReceiveStorageEventArgs : EventArgs
    {
        protected ReceiveStorageEventArgs() : this(string.Empty)
        {

        }

        public ReceiveStorageEventArgs(string savedFolder) : base()
        {
            SavedFolder = savedFolder;
        }

        public string SavedFolder { get; }
        public ReceiveStorageResult Result { get; set; }
    }
}
