using System;

namespace CALVATIA.DICOM3.Net
{
	public class ReceiveDataTransferEventArgs : EventArgs
	{
		/// <summary>
		/// Carries a received message's command set and data set, with the presentation context ID
		/// they came on.
		/// </summary>
		public ReceiveDataTransferEventArgs(byte presentationContextID, ElementSet messageCommandSet, ElementSet messageDataSet)
		{
			PresentationContextID = presentationContextID;

			MessageCommandSet = messageCommandSet;
			MessageDataSet = messageDataSet;
		}

		protected ReceiveDataTransferEventArgs() { }

		public ElementSet MessageDataSet { get; }

		public byte PresentationContextID { get; }
		public ElementSet MessageCommandSet { get; }
	}
}
