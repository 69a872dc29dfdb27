using CALVATIA.DICOM3.Net.IO;
using System;
using System.IO;

namespace CALVATIA.DICOM3.Net
{
	/// <summary>
	/// Exchanges PDUs on one stream that must be both readable and writable. Each received PDU
	/// raises its matching event.
	/// </summary>
	public class UpperLayerService : IDisposable
	{
		protected UpperLayerService() { }
		public UpperLayerService(Stream stream) : this(stream, false) { }
		public UpperLayerService(Stream stream, bool leaveOpen)
		{
			if (stream == null)
			{
				throw new ArgumentNullException(nameof(stream));
			}
			if (!stream.CanRead)
			{
				throw new ArgumentException("stream.CanRead");
			}
			if (!stream.CanWrite)
			{
				throw new ArgumentException("stream.CanWrite");
			}

			Stream = stream;
			LeaveOpen = leaveOpen;
		}

		protected Stream Stream { get; }
		public virtual void Close() => Dispose(true);

		public virtual Stream BaseStream
		{
			get
			{
				// Flushes first, so anything written through this service has reached the stream
				// before the caller uses it.
				Flush();
				return Stream;
			}
		}

		public virtual void Flush() => Stream.Flush();

		public void Write(PDU pdu)
		{
			if (pdu == null)
			{
				throw new ArgumentNullException(nameof(pdu));
			}

			// The writer leaves the stream open, so disposing it does not close the shared stream.
			using (var writer = new PDUWriter(Stream, true))
			{
				// A reply written from a handler inside Read decides whether that loop goes on.
				// These three PDUs end it, and any other keeps it reading.
				if (pdu.PDUType == PDUType.A_RELEASE_RP || pdu.PDUType == PDUType.A_ABORT || pdu.PDUType == PDUType.A_ASSOCIATE_RJ)
				{
					NextRead = false;
				}
				else
				{
					NextRead = true;
				}
				writer.Write(pdu);
			}
		}

		public bool NextRead { get; set; }
		/// <summary>
		/// Each pass clears NextRead before reading, so the loop continues only if a handler writes
		/// a PDU or sets NextRead itself.
		/// </summary>
		public void Read()
		{
			using (var reader = new PDUReader(Stream, true))
			{
				NextRead = true;
				while (NextRead)
				{
					NextRead = false;
					var pdu = reader.Read();

					// A stream that ends before a PDU arrives ends Read with an exception.
					if (pdu == null)
					{
						throw new NullReferenceException(nameof(pdu));
					}

					switch (pdu.PDUType)
					{
						case PDUType.A_ASSOCIATE_RQ:
							OnReceiveAAssociateRequest(new ReceivePDUEventArgs<A_ASSOCIATE_RQ_PDU>(pdu as A_ASSOCIATE_RQ_PDU));
							break;
						case PDUType.A_ASSOCIATE_AC:
							OnReceiveAAssociateAcknowledge(new ReceivePDUEventArgs<A_ASSOCIATE_AC_PDU>(pdu as A_ASSOCIATE_AC_PDU));
							break;
						case PDUType.A_ASSOCIATE_RJ:
							OnReceiveAAssociateReject(new ReceivePDUEventArgs<A_ASSOCIATE_RJ_PDU>(pdu as A_ASSOCIATE_RJ_PDU));
							break;
						case PDUType.A_RELEASE_RQ:
							OnReceiveAReleaseRequest(new ReceivePDUEventArgs<A_RELEASE_RQ_PDU>(pdu as A_RELEASE_RQ_PDU));
							break;
						case PDUType.A_RELEASE_RP:
							OnReceiveAReleaseResponse(new ReceivePDUEventArgs<A_RELEASE_RP_PDU>(pdu as A_RELEASE_RP_PDU));
							break;
						case PDUType.A_ABORT:
							OnReceiveAAbort(new ReceivePDUEventArgs<A_ABORT_PDU>(pdu as A_ABORT_PDU));
							break;
						case PDUType.P_DATA_TF:
							OnReceivePDataTransfer(new ReceivePDUEventArgs<P_DATA_TF_PDU>(pdu as P_DATA_TF_PDU));
							break;
						default:
							throw new InvalidCastException("pdu.PDUType");
					}
				}
			}
		}

		public event EventHandler<ReceivePDUEventArgs<A_ASSOCIATE_RQ_PDU>> ReceiveAAssociateRequest;
		public event EventHandler<ReceivePDUEventArgs<A_ASSOCIATE_AC_PDU>> ReceiveAAssociateAcknowledge;
		public event EventHandler<ReceivePDUEventArgs<A_ASSOCIATE_RJ_PDU>> ReceiveAAssociateReject;
		public event EventHandler<ReceivePDUEventArgs<A_RELEASE_RQ_PDU>> ReceiveAReleaseRequest;
		public event EventHandler<ReceivePDUEventArgs<A_RELEASE_RP_PDU>> ReceiveAReleaseResponse;
		public event EventHandler<ReceivePDUEventArgs<A_ABORT_PDU>> ReceiveAAbort;
		public event EventHandler<ReceivePDUEventArgs<P_DATA_TF_PDU>> ReceivePDataTransfer;

		protected virtual void OnReceiveAAssociateRequest(ReceivePDUEventArgs<A_ASSOCIATE_RQ_PDU> e) => ReceiveAAssociateRequest?.Invoke(this, e);
		protected virtual void OnReceiveAAssociateAcknowledge(ReceivePDUEventArgs<A_ASSOCIATE_AC_PDU> e) => ReceiveAAssociateAcknowledge?.Invoke(this, e);
		protected virtual void OnReceiveAAssociateReject(ReceivePDUEventArgs<A_ASSOCIATE_RJ_PDU> e) => ReceiveAAssociateReject?.Invoke(this, e);
		protected virtual void OnReceiveAReleaseRequest(ReceivePDUEventArgs<A_RELEASE_RQ_PDU> e) => ReceiveAReleaseRequest?.Invoke(this, e);
		protected virtual void OnReceiveAReleaseResponse(ReceivePDUEventArgs<A_RELEASE_RP_PDU> e) => ReceiveAReleaseResponse?.Invoke(this, e);
		protected virtual void OnReceiveAAbort(ReceivePDUEventArgs<A_ABORT_PDU> e) => ReceiveAAbort?.Invoke(this, e);
		protected virtual void OnReceivePDataTransfer(ReceivePDUEventArgs<P_DATA_TF_PDU> e) => ReceivePDataTransfer?.Invoke(this, e);

		private bool LeaveOpen { get; }

		#region IDisposable Support
		private bool _disposedValue = false;

		/// <summary>
		/// With LeaveOpen the stream is only flushed, otherwise it is closed. Calls after the first
		/// do nothing.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!_disposedValue)
			{
				if (disposing)
				{
					if (Stream != null)
					{
						if (LeaveOpen)
						{
							Stream.Flush();
						}
						else
						{
							Stream.Close();
						}
					}
				}

				_disposedValue = true;
			}
		}

		public void Dispose() => Dispose(true);
		#endregion
	}
}
