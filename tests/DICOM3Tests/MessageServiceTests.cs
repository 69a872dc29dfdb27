using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using CALVATIA.DICOM3;
using CALVATIA.DICOM3.Net;
using CALVATIA.DICOM3.Net.Entities;
using CALVATIA.DICOM3.Net.IO;
using CALVATIA.DICOM3.Net.Util;
using CALVATIA.DICOM3.Util;
using Xunit;

namespace DICOM3Tests
{
    public class MessageServiceTests
    {
        private const string Implicit = TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN;

        /// <summary>Accepts every presentation context with its first transfer syntax.</summary>
        private class TestService : MessageService
        {
            public TestService(Socket socket) : base(socket) { }
            /// <summary>
            /// 16384 is the default acknowledge maximum length. The tests change only the
            /// requestor's maximum length.
            /// </summary>
            public uint MaximumLength { get; set; } = 16384;
            public ReceiveDataTransferEventArgs Echo { get; private set; }

            protected override void OnReceiveAssociateRequest(ReceivePDUEntityEventArgs<AssociateRequest> e)
            {
                var ack = new AssociateAcknowledge { MaximumLength = MaximumLength, ImplementationClassUID = new UID("1.2.3.4"), ImplementationVersionName = "TEST" };
                foreach (var context in e.Entity.AssociateRQPresentationContexts)
                    ack.AssociateACPresentationContexts.Add(new AssociateACPresentationContext { PresentationContextID = context.PresentationContextID, TransferSyntaxUID = context.TransferSyntaxUIDs[0] });
                SendAssociateResponse(ack);
            }

            protected override void OnReceiveReleaseRequest(System.EventArgs e) => SendReleaseResponse();

            protected override void OnReceiveCEchoRequest(ReceiveDataTransferEventArgs e) => Echo = e;
        }

        private static void Connect(out Socket scu, out Socket scp)
        {
            // This yields a connected loopback socket pair. Stopping the listener after
            // AcceptSocket leaves the accepted socket open.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            scu = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            scu.Connect((IPEndPoint)listener.LocalEndpoint);
            scp = listener.AcceptSocket();
            listener.Stop();
        }

        private static AssociateRequest Request(uint maximumLength)
        {
            var context = new AssociateRQPresentationContext { PresentationContextID = 1, AbstractSyntaxUID = new UID("1.2.840.10008.1.1") };
            context.TransferSyntaxUIDs.Add(new UID(Implicit));
            var request = new AssociateRequest { CalledAETitle = new ApplicationEntity("SCP"), CallingAETitle = new ApplicationEntity("SCU"),
                ImplementationClassUID = new UID("1.2.3.5"), ImplementationVersionName = "TEST", MaximumLength = maximumLength };
            request.AssociateRQPresentationContexts.Add(context);
            return request;
        }

        [Fact]
        public void AssociationIsAcceptedAndEchoReceived()
        {
            Connect(out var scuSocket, out var scpSocket);
            using (var scu = new TestService(scuSocket))
            using (var scp = new TestService(scpSocket))
            {
                // The acceptor reads on another task because SendAssociateRequest returns the
                // acceptor's response, which is only sent while scp.Read runs.
                var accepting = Task.Run(() => scp.Read());

                var response = scu.SendAssociateRequest(Request(16384));

                Assert.Equal(AssociateResponseType.Acknowledge, response.ResponseType);
                Assert.Equal(Implicit, scu.SelectedTransferSyntaxUID(1).ToString());
                Assert.Equal("SCU", scp.CallingAETitle.ToString().Trim());

                var command = new ElementSet();
                command.Add(new ElementCreator(Tag.AFFECTED_SOP_CLASS_UID, Implicit).Create(new UID("1.2.840.10008.1.1")));
                command.Add(new ElementCreator(Tag.COMMAND_FIELD, Implicit).Create(false, (ushort)CommandField.C_ECHO_RQ));
                command.Add(new ElementCreator(Tag.MESSAGE_ID, Implicit).Create(false, (ushort)7));
                // Data Set Type 0x0101 means no data set follows the command, so the echo is
                // complete after this one command set.
                command.Add(new ElementCreator(Tag.DATA_SET_TYPE, Implicit).Create(false, (ushort)0x0101));
                scu.SendMessage(1, MessageType.CommandSet, command);
                Assert.True(accepting.Wait(10000));
                Assert.Equal(7, DataReader.ReadInt32(scp.Echo.MessageCommandSet[Tag.MESSAGE_ID]));

                // A fresh read is started on the acceptor so that it answers the release request;
                // SendReleaseRequest would otherwise have no peer handling it.
                var releasing = Task.Run(() => scp.Read());
                scu.SendReleaseRequest();
                Assert.True(releasing.Wait(10000));
            }
        }

        [Fact]
        public void AcceptorFragmentsByRequestorMaximumLength()
        {
            Connect(out var scuSocket, out var scpSocket);
            using (var scu = new TestService(scuSocket))
            using (var scp = new TestService(scpSocket))
            {
                var accepting = Task.Run(() => scp.Read());
                // The requestor allows PDUs of at most 256 bytes, so 2000 bytes of pixel data must
                // reach it in several P-DATA-TF PDUs.
                scu.SendAssociateRequest(Request(256));

                var data = new ElementSet();
                data.Add(new ElementCreator(Tag.PIXEL_DATA, Implicit).Create(false, new byte[2000]));
                scp.SendMessage(1, MessageType.DataSet, data);

                // PDUs are read straight off the requestor's socket so that each one's length can
                // be checked.
                using (var reader = new PDUReader(new NetworkStream(scuSocket)))
                {
                    var last = false;
                    while (!last)
                    {
                        var pdu = (P_DATA_TF_PDU)reader.Read();
                        Assert.True(pdu.Length <= 256, "PDU length " + pdu.Length);
                        // Only the final fragment carries the last flag, so the loop ends once the
                        // whole data set has arrived.
                        last = pdu.PresentationDataValueItems.Last().IsLast;
                    }
                }
                scu.SendReleaseRequest();
                Assert.True(accepting.Wait(10000));
            }
        }

        [Fact]
        public void MaximumLengthZeroMeansNoLimit()
        {
            var data = new ElementSet();
            data.Add(new ElementCreator(Tag.PIXEL_DATA, Implicit).Create(false, new byte[2000]));

            // A maximum length of 0 means no limit, so all 2000 bytes fit in one value item, which
            // is also the last.
            var items = PresentationDataValueItemCreator.Create(1, null, data, 0).ToList();

            Assert.True(Assert.Single(items).IsLast);
        }
    }
}
