using System;
using CALVATIA.DICOM3;
using CALVATIA.DICOM3.Net;
using CALVATIA.DICOM3.Net.Entities;

namespace ConnectorNetwork
{
    // Associate 요청 수신 시 발생하는 이벤트 인자 클래스
    public class ReceiveAssociateEventArgs : EventArgs
    {
        /// <summary>
        /// Leaves both AE titles null, because only the public constructor can set them.
        /// </summary>
        protected ReceiveAssociateEventArgs() : base() { }
        public ReceiveAssociateEventArgs(string calledAETitle, string callingAETitle)
        {
            this.CalledAETitle = calledAETitle;
            this.CallingAETitle = callingAETitle;
        }

        public string CalledAETitle { get; }
        public string CallingAETitle { get; }

        /// <summary>
        /// The four reply fields keep their defaults, Reason zero, until assigned.
        /// </summary>
        public A_ASSOCIATE_STATUS Status { get; set; }
        public AssociateRejectResult Result { get; set; }
        public AssociateRejectSource Source { get; set; }
        public byte Reason { get; set; }
    }
}
