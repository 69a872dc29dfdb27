namespace CALVATIA.DICOM3.Net
{
	public class A_RELEASE_RQ_PDU : PDU
	{
		/// <summary>
		/// Takes no data: the base always gets a new four-byte array of zeros.
		/// </summary>
		public A_RELEASE_RQ_PDU() : base(new byte[4]) { }

		public override PDUType PDUType => PDUType.A_RELEASE_RQ;
	}
}
