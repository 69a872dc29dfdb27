using System;

namespace CALVATIA.DICOM3.Net
{
	/// <summary>
	/// A typed wrapper, so each handler gets its own PDU subclass.
	/// </summary>
	public class ReceivePDUEventArgs<T> : EventArgs where T : PDU
	{
		public ReceivePDUEventArgs(T pdu)
		{
			PDU = pdu;
		}

		protected ReceivePDUEventArgs() { }

		public T PDU { get; }
	}
}
