namespace CALVATIA.DICOM3.Net
{
    /// <summary>
    /// A-ASSOCIATE-RJ-PDU
    /// </summary>
    public class A_ASSOCIATE_RJ_PDU : PDU
    {
        /// <summary>
        /// Creates a <see cref="A_ASSOCIATE_RJ_PDU"/> instance.
        /// </summary>
        protected A_ASSOCIATE_RJ_PDU()
        {

        }

        /// <summary>
        /// Creates a <see cref="A_ASSOCIATE_RJ_PDU"/> instance.
        /// </summary>
        /// <param name="data">The bytes to read.</param>
        public A_ASSOCIATE_RJ_PDU(byte[] data) : base(data)
        {

        }

        /// <summary>
        /// Returns the PDU type.
        /// </summary>
        public override PDUType PDUType 
        {
            get 
            {
                return PDUType.A_ASSOCIATE_RJ;
            }
        }

        /// <summary>
        /// Gets a <see cref="byte"/> value that represents the result.
        /// </summary>
        public byte Result 
        {
            get 
            {
                // Data holds the body without the PDU header, so byte 0 is reserved and the result
                // is byte 1.
                return Data[1];
            }
        }

        /// <summary>
        /// Gets a <see cref="byte"/> value that represents the source.
        /// </summary>
        public byte Source 
        {
            get 
            {
                // Source comes right after the result and picks how the reason byte is read.
                return Data[2];
            }
        }

        /// <summary>
        /// Gets a <see cref="byte"/> value that represents the reason.
        /// </summary>
        public byte Reason 
        {
            get 
            {
                // The reason is returned raw; its meaning depends on the source value.
                return Data[3];
            }
        }
    }
}
