/*
 * Wraps the results of network checks. PingResult gathers ReplyWrapper copies of System.Net
 * PingReply objects for one address, together with a count. EchoResult records whether TCP
 * succeeded, the DICOM association acknowledge or reject, and a status code formatted as hex.
 */
using CALVATIA.DICOM3;
using CALVATIA.DICOM3.Net.Entities;
using System;
using System.Net.NetworkInformation;

namespace CALVATIA.DSP.Entities
{
    public class PingResult
    {
        public PingResult(string ip, int count, ReplyWrapper[] replies)
        {
            this.Replies = replies;
            this.Count = count;
            this.IPAddress = ip;
        }

        public ReplyWrapper[] Replies { get; }

        public string IPAddress { get; }

        public int Count { get; }
    }

    public class ReplyWrapper
    {
        /// <summary>
        /// reply must be non-null. Address stays null when the reply carries no address, and the
        /// other fields are copied as they are.
        /// </summary>
        public ReplyWrapper(PingReply reply)
        {
            if(reply.Address != null)
            {
                this.Address = reply.Address.ToString();
            }

            this.Buffer = reply.Buffer;
            this.RoundtripTime = reply.RoundtripTime;
            this.Status = reply.Status;
            this.Options = reply.Options;
        }

        public PingOptions Options { get; }

        public string Address { get; }

        public byte[] Buffer { get; }

        public long RoundtripTime { get; }

        public IPStatus Status { get; }
    }

    public class EchoResult
    {
        public EchoResult(bool tcpResult, int status, AssociateAcknowledge associateAcknowledge, AssociateReject associateReject)
        {
            this.AssociateReject = associateReject;
            this.AssociateAcknowledge = associateAcknowledge;
            // The status is kept as uppercase hex with at least four digits, so 0 becomes "0000"
            // and 255 becomes "00FF"; larger values use more digits.
            this.Status = status.ToString("X4");
            this.TcpResult = tcpResult;
        }

        public AssociateAcknowledge AssociateAcknowledge { get; }

        public AssociateReject AssociateReject { get; }

        public string Status { get; }

        public bool TcpResult { get; }
    }
}
