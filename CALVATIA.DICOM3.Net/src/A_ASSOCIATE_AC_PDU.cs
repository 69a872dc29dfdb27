using System.Collections.Generic;
using CALVATIA.DICOM3.Net.Util;
using CALVATIA.IO;

namespace CALVATIA.DICOM3.Net
{
    /// <summary>
    /// A-ASSOCIATE-AC-PDU
    /// </summary>
    public class A_ASSOCIATE_AC_PDU : PDU
    {
        /// <summary>
        /// Creates a <see cref="A_ASSOCIATE_AC_PDU"/> instance.
        /// </summary>
        protected A_ASSOCIATE_AC_PDU()
        {

        }

        /// <summary>
        /// Creates a <see cref="A_ASSOCIATE_AC_PDU"/> instance.
        /// </summary>
        /// <param name="data">The bytes to read.</param>
        public A_ASSOCIATE_AC_PDU(byte[] data) : base(data)
        {

        }

        /// <summary>
        /// Returns the PDU type.
        /// </summary>
        public override PDUType PDUType 
        {
            get 
            {
                return PDUType.A_ASSOCIATE_AC;
            }
        }

        /// <summary>
        /// Gets a <see cref="ushort"/> value that represents the protocol version.
        /// </summary>
        public ushort ProtocolVersion 
        {
            get 
            {
                // Same layout as the request: 2-byte big-endian version, then 2 reserved bytes.
                return BigEndianBitConverter.ToUInt16(Data, 0);
            }
        }

        /// <summary>
        /// Gets the <see cref="ApplicationContextItem"/>.
        /// </summary>
        public ApplicationContextItem ApplicationContextItem 
        {
            get 
            {
                // Offset 68 is kept even though this PDU reads no titles, because the acceptor
                // echoes the title fields and reserved bytes.
                return AssociateItemReader.Read<ApplicationContextItem>(Data, 68);
            }
        }

        /// <summary>
        /// Gets the <see cref="AssociateACPresentationContextItem"/>s.
        /// </summary>
        public IEnumerable<AssociateACPresentationContextItem> AssociateACPresentationContextItems 
        {
            get 
            {
                // Every presentation context in the accept is read from the shared variable item
                // list at offset 68.
                return AssociateItemReader.ReadItems<AssociateACPresentationContextItem>(Data, 68);
            }
        }

        /// <summary>
        /// Gets the <see cref="UserInformationItem"/>.
        /// </summary>
        public UserInformationItem UserInformationItem
        {
            get 
            {
                // Scans the item list at offset 68 again on each access; nothing is cached.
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
                // Unrecognised items in the accept are exposed here and are not discarded.
                return AssociateItemReader.ReadItems<UnknownAssociateItem>(Data, 68);
            }
        }
    }
}
