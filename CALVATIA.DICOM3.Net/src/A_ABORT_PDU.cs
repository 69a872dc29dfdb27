using CALVATIA.DICOM3.Net.Util;

namespace CALVATIA.DICOM3.Net
{
    /// <summary>
    /// A-ABORT-PDU
    /// </summary>
    public class A_ABORT_PDU : PDU
    {
        /// <summary>
        /// Creates a <see cref="A_ABORT_PDU"/> instance.
        /// </summary>
        protected A_ABORT_PDU()
        {

        }

        /// <summary>
        /// Creates a <see cref="A_ABORT_PDU"/> instance.
        /// </summary>
        /// <param name="data">The bytes to read.</param>
        public A_ABORT_PDU(byte[] data) : base(data)
        {

        }

        /// <summary>
        /// Returns the PDU type.
        /// </summary>
        public override PDUType PDUType 
        {
            get 
            {
                return PDUType.A_ABORT;
            }
        }

        /// <summary>
        /// Gets a <see cref="byte"/> value that represents the source of the Abort Service Message.
        /// </summary>
        public byte Source 
        {
            get 
            {
                // Data starts after the 6-byte PDU header, so this is the fifth byte on the wire;
                // the first two bytes of the body are reserved.
                return Data[2];
            }
        }

        /// <summary>
        /// Gets a <see cref="byte"/> value that represents the reason of the Abort Service Message.
        /// </summary>
        public byte Reason 
        {
            get 
            {
                // A source of 0 is treated as carrying no reason, so the reason byte is reported
                // as 0 whatever it holds.
                if(Source == 0)
                    return 0;

                return Data[3];
            }
        }

        /// <summary>
        /// The fixed body size of this PDU: two reserved bytes, then the source byte and the reason
        /// byte.
        /// </summary>
        public override uint Length => 4;
    }
}
