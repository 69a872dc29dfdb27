/*
 * Passes an incoming retrieve request to a handler. The query level, match keys, transfer syntax
 * and destination AE title come in, and the handler supplies the destination address and port plus
 * the files to send as RetrieveItem entries. Status uses the find status type and starts as
 * OutOfResources, so a request that no handler answers reports failure.
 */
using CALVATIA.DICOM3;
using CALVATIA.DSP.Entities;

using System;
using System.Collections.Generic;
using System.Net;

namespace CALVATIA.DSP.Net
{
    public class ReceiveRetrieveEventArgs : EventArgs
    {
        protected ReceiveRetrieveEventArgs() : this(null, null, string.Empty, null)
        {

        }

        public ReceiveRetrieveEventArgs(CodeString queryLevel, ElementSet elementSet, string transferSyntaxUID, ApplicationEntity moveAETitle) : base()
        {
            QueryLevel = queryLevel;
            ElementSet = elementSet;
            Status = DICOM3.Net.C_FIND_STATUS.OutOfResources;
            TransferSyntaxUID = transferSyntaxUID;
            MoveAETitle = moveAETitle;
        }

        public CodeString QueryLevel { get; }
        public ElementSet ElementSet { get; }

        public DICOM3.Net.C_FIND_STATUS Status { get; set; }

        public string TransferSyntaxUID { get; }

        public ApplicationEntity MoveAETitle { get; }
        /// <summary>
        /// The constructor sets neither the address nor the port, so they stay null and 0 until a
        /// handler fills them in for MoveAETitle.
        /// </summary>
        public IPAddress MoveIPAddress { get; set; }
        public ushort MovePort { get; set; }

        public IEnumerable<RetrieveItem> Items { get; set; }
    }

    /// <summary>
    /// One file to send, with the SOP class and transfer syntax it is stored under.
    /// </summary>
    public class RetrieveItem
    {
        public RetrieveItem(string file, UID sopClassUID, UID transferSyntaxUID) : base()
        {
            File = file;
            SOPClassUID = sopClassUID;
            TransferSyntaxUID = transferSyntaxUID;
        }

        /// <summary>
        /// This overload wraps each UID string in a new UID.
        /// </summary>
        public RetrieveItem(string file, string sopClassUID, string transferSyntaxUID) : base()
        {
            File = file;
            SOPClassUID = new UID(sopClassUID);
            TransferSyntaxUID = new UID(transferSyntaxUID);
        }

        public string File { get; set; }
        public UID SOPClassUID { get; set; }
        public UID TransferSyntaxUID { get; set; }
    }
}
