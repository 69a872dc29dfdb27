/*
 * Passes the query level, match keys and transfer syntax of an incoming find request to a handler,
 * which answers by filling Results and Status. Status starts as OutOfResources, so a query that no
 * handler answers reports failure.
 */
using CALVATIA.DICOM3;
using CALVATIA.DSP.Entities;

using System;
using System.Collections.Generic;

namespace CALVATIA.DSP.Net
{
    public class ReceiveQueryEventArgs : EventArgs
    {
        protected ReceiveQueryEventArgs() : this(null, null, string.Empty)
        {

        }

        public ReceiveQueryEventArgs(CodeString queryLevel, ElementSet elementSet, string transferSyntaxUID) : base()
        {
            QueryLevel = queryLevel;
            ElementSet = elementSet;
            Status = DICOM3.Net.C_FIND_STATUS.OutOfResources;
            TransferSyntaxUID = transferSyntaxUID;
        }

        public CodeString QueryLevel { get; }
        public ElementSet ElementSet { get; }

        public DICOM3.Net.C_FIND_STATUS Status { get; set; }

        public string TransferSyntaxUID { get; }

        /// <summary>
        /// Results stays null unless a handler assigns it.
        /// </summary>
        public IEnumerable<ElementSet> Results { get; set; }
    }
}
