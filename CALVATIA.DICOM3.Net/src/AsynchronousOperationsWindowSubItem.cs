using CALVATIA.DICOM3.Net;
using CALVATIA.IO;

namespace CALVATIA.DICOM3.Net
{
    /// <summary>
    /// Asynchronous Operations Window Sub-Item
    /// </summary>
    public class AsynchronousOperationsWindowSubItem : AssociateItem
    {
        /// <summary>
        /// Creates a <see cref="AsynchronousOperationsWindowSubItem"/> instance.
        /// </summary>
        protected AsynchronousOperationsWindowSubItem()
        {

        }

        /// <summary>
        /// Creates a <see cref="AsynchronousOperationsWindowSubItem"/> instance.
        /// </summary>
        /// <param name="data">The bytes to read.</param>
        public AsynchronousOperationsWindowSubItem(byte[] data) : base(data)
        {

        }

        /// <summary>
        /// Creates a <see cref="AsynchronousOperationsWindowSubItem"/> instance.
        /// </summary>
        /// <param name="data">The bytes to read.</param>
        /// <param name="index">The position of bytes to start reading.</param>
        /// <param name="length">The length of this item.</param>
        public AsynchronousOperationsWindowSubItem(byte[] data, int index, ushort length) : base(data, index, length)
        {

        }

        /// <summary>
        /// Returns the <see cref="AssociateItemType"/>.
        /// </summary>
        public override AssociateItemType AssociateItemType 
        {
            get 
            {
                // The item reader uses this type to find this sub-item inside the user information
                // item.
                return AssociateItemType.AsynchronousOperationsWindow;
            }
        }

        /// <summary>
        /// Gets a <see cref="ushort"/> value that represents the maximum number operations invoked.
        /// </summary>
        public ushort MaximumNumberOperationsInvoked 
        {
            get 
            {
                // Both counts are 2-byte big-endian values; the invoked count sits at the start of
                // the body.
                return BigEndianBitConverter.ToUInt16(Data, Index);
            }
        }

        /// <summary>
        /// Gets a <see cref="ushort"/> value that represents the maximum number operations performed.
        /// </summary>
        public ushort MaximumNumberOperationsPerformed 
        {
            get 
            {
                // The performed count follows at Index + 2, so the body must be at least 4 bytes.
                return BigEndianBitConverter.ToUInt16(Data, Index + 2);
            }
        }
    }
}
