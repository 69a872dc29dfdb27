using System;
using System.Text;
using CALVATIA.DICOM3.Net;

namespace CALVATIA.DICOM3.Net
{
    /// <summary>
    /// Application Context Item
    /// </summary>
    public class ApplicationContextItem : AssociateItem
    {
        /// <summary>
        /// Creates a <see cref="ApplicationContextItem"/> instance.
        /// </summary>
        protected ApplicationContextItem()
        {

        }

        /// <summary>
        /// Creates a <see cref="ApplicationContextItem"/> instance.
        /// </summary>
        /// <param name="data">The bytes to read.</param>
        public ApplicationContextItem(byte[] data) : base(data)
        {

        }

        /// <summary>
        /// Creates a <see cref="ApplicationContextItem"/> instance.
        /// </summary>
        /// <param name="data">The bytes to read.</param>
        /// <param name="index">The position of bytes to start reading.</param>
        /// <param name="length">The length of this item.</param>
        public ApplicationContextItem(byte[] data, int index, ushort length) : base(data, index, length)
        {

        }

        /// <summary>
        /// Returns the <see cref="AssociateItemType"/>.
        /// </summary>
        public override AssociateItemType AssociateItemType 
        {
            get 
            {
                // The item reader matches this type to find the single application context item
                // among the variable items.
                return AssociateItemType.ApplicationContext;
            }
        }

        /// <summary>
        /// Gets a <see cref="string"/> value that represents the application context name.
        /// </summary>
        public string ApplicationContextName 
        {
            get 
            {
                // The name fills the whole item body from Index for Length bytes; trailing NULs
                // are trimmed, but spaces are not.
                return Encoding.ASCII.GetString(Data, Index, Length).Trim('\0');
            }
        }
    }
}
