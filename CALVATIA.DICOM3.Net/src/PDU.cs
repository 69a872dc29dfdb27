namespace CALVATIA.DICOM3.Net
{
    public abstract class PDU
    {
        protected PDU() { }
        protected PDU(byte[] data)
        {
            Data = data;
        }
        public abstract PDUType PDUType { get; }
        /// <summary>
        /// Byte count of Data, or 0 when no data was supplied.
        /// </summary>
        public virtual uint Length => Data == null ? 0 : (uint)Data.Length;
        public byte[] Data { get; }
    }
}
