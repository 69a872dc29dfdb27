/*
 * Carries the called and calling AE titles of an incoming association request to a handler, which
 * answers through the settable Status, Result, Source and Reason properties.
 */
using CALVATIA.DSP.Entities;

using System;

namespace CALVATIA.DSP.Net
{
    public class ReceiveAssociateEventArgs : EventArgs
    {
        protected ReceiveAssociateEventArgs() : base()
        {

        }

        public ReceiveAssociateEventArgs(string calledAETitle, string callingAETitle) : base()
        {
            CalledAETitle = calledAETitle;
            CallingAETitle = callingAETitle;
        }

        public string CalledAETitle { get; }
        public string CallingAETitle { get; }

        /// <summary>
        /// The constructor does not set Status, so it keeps the enum's default value until a
        /// handler assigns one.
        /// </summary>
        public DICOM3.Net.A_ASSOCIATE_STATUS Status { get; set; }
        public DICOM3.Net.Entities.AssociateRejectResult Result { get; set; }
        public DICOM3.Net.Entities.AssociateRejectSource Source { get; set; }
        public byte Reason { get; set; }
    }
}
