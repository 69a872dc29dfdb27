using System.Collections.Generic;
using System.Text;
using CALVATIA.DICOM3.Net.Util;
using CALVATIA.IO;

namespace CALVATIA.DICOM3.Net
{
    /// <summary>
    /// A-ASSOCIATE-RQ-PDU
    /// </summary>
    public class A_ASSOCIATE_RQ_PDU : PDU
    {
        /// <summary>
        /// Creates a <see cref="A_ASSOCIATE_RQ_PDU"/> instance.
        /// </summary>
        protected A_ASSOCIATE_RQ_PDU()
        {

        }

        /// <summary>
        /// Creates a <see cref="A_ASSOCIATE_RQ_PDU"/> instance.
        /// </summary>
        /// <param name="data">The bytes to read.</param>
        public A_ASSOCIATE_RQ_PDU(byte[] data) : base(data)
        {

        }

        /// <summary>
        /// Returns the PDU type.
        /// </summary>
        public override PDUType PDUType 
        {
            get 
            {
                return PDUType.A_ASSOCIATE_RQ;
            }
        }

        /// <summary>
        /// Gets a <see cref="ushort"/> value that represents the protocol version.
        /// </summary>
        public ushort ProtocolVersion 
        {
            get 
            {
                // The body begins with the 2-byte big-endian version, followed by 2 reserved bytes
                // before the called title.
                return BigEndianBitConverter.ToUInt16(Data, 0);
            }
        }

        /// <summary>
        /// Gets a <see cref="string"/> value that represents the called application entity title.
        /// </summary>
        public string CalledAETitle 
        {
            get 
            {
                // The called title takes 16 bytes from offset 4; NULs and trailing space padding
                // are both removed.
                return Encoding.ASCII.GetString(Data, 4, 16).Trim('\0').TrimEnd(' ');
            }
        }

        /// <summary>
        /// Gets a <see cref="string"/> value that represents the calling application entity title.
        /// </summary>
        public string CallingAETitle 
        {
            get 
            {
                // The calling title takes the next 16 bytes, offset 20, through 35; bytes 36 to 67
                // are reserved.
                return Encoding.ASCII.GetString(Data, 20, 16).Trim('\0').TrimEnd(' ');
            }
        }

        /// <summary>
        /// Gets the <see cref="ApplicationContextItem"/>.
        /// </summary>
        public ApplicationContextItem ApplicationContextItem 
        {
            get 
            {
                // Variable items start at offset 68: 4 header bytes, two 16-byte titles and 32
                // reserved bytes.
                return AssociateItemReader.Read<ApplicationContextItem>(Data, 68);
            }
        }

        /// <summary>
        /// Gets the <see cref="AssociateRQPresentationContextItem"/>s.
        /// </summary>
        public IEnumerable<AssociateRQPresentationContextItem> AssociateRQPresentationContextItems 
        {
            get 
            { 
                // All requested presentation contexts are scanned from the same offset, because
                // items of different types share the list.
                return AssociateItemReader.ReadItems<AssociateRQPresentationContextItem>(Data, 68);
            }
        }

        /// <summary>
        /// Gets the <see cref="UserInformationItem"/>.
        /// </summary>
        public UserInformationItem UserInformationItem 
        {
            get 
            {
                // Scans the same variable item list as the other getters and returns the user
                // information item.
                return AssociateItemReader.Read<UserInformationItem>(Data, 68);
            }
        }

        /// <summary>
        /// Gets the <see cref="UnknownAssociateItem"/>s.
        /// </summary>
        public IEnumerable<UnknownAssociateItem> UnknownAssociateItems 
        {
            get 
            {
                // Items whose type is not recognised are exposed here and are not dropped.
                return AssociateItemReader.ReadItems<UnknownAssociateItem>(Data, 68);
            }
        }
    }
}
