using CALVATIA.DICOM3.Net.Util;

namespace CALVATIA.DICOM3.Net
{
    /// <summary>
    /// Associate-AC Presentation Context Item
    /// </summary>
    public class AssociateACPresentationContextItem : PresentationContextItem
    {
        /// <summary>
        /// Creates a <see cref="AssociateACPresentationContextItem"/> instance.
        /// </summary>
        protected AssociateACPresentationContextItem()
        {

        }

        /// <summary>
        /// Creates a <see cref="AssociateACPresentationContextItem"/> instance.
        /// </summary>
        /// <param name="data">The bytes to read.</param>
        public AssociateACPresentationContextItem(byte[] data) : base(data)
        {

        }

        /// <summary>
        /// Creates a <see cref="AssociateACPresentationContextItem"/> instance.
        /// </summary>
        /// <param name="data">The bytes to read.</param>
        /// <param name="index">The position of bytes to start reading.</param>
        /// <param name="length">The length of this item.</param>
        public AssociateACPresentationContextItem(byte[] data, int index, ushort length) : base(data, index, length)
        {

        }

        /// <summary>
        /// Returns the <see cref="AssociateItemType"/>.
        /// </summary>
        public override AssociateItemType AssociateItemType 
        {
            get 
            {
                // Distinguishes the accepted form of a presentation context from the requested
                // form, whose body layout differs.
                return AssociateItemType.AssociateACPresentationContext;
            }
        }

        /// <summary>
        /// Gets a <see cref="byte"/> value that represents the result.
        /// </summary>
        public byte Result 
        {
            get 
            {
                // Index points at the item body, whose first byte is the context ID, then one
                // reserved byte, so the result is the third byte.
                return Data[Index + 2];
            }
        }

        /// <summary>
        /// Gets the <see cref="TransferSyntaxSubItem"/>.
        /// </summary>
        public TransferSyntaxSubItem TransferSyntaxItem 
        {
            get 
            {
                // Sub-items begin after the 4 fixed bytes of the body (ID, reserved, result,
                // reserved); the accepted context carries one transfer syntax.
                return AssociateItemReader.Read<TransferSyntaxSubItem>(Data, Index + 4);
            }
        }
    }
}
