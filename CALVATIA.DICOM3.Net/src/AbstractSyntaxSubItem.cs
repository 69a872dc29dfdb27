using System.Text;
using CALVATIA.DICOM3.Net;

namespace CALVATIA.DICOM3.Net
{
    /// <summary>
    /// Abstract Syntax Sub-Item
    /// </summary>
    public class AbstractSyntaxSubItem : AssociateItem
    {
        /// <summary>
        /// Creates a <see cref="AbstractSyntaxSubItem"/> instance.
        /// </summary>
        protected AbstractSyntaxSubItem()
        {

        }

        /// <summary>
        /// Creates a <see cref="AbstractSyntaxSubItem"/> instance.
        /// </summary>
        /// <param name="data">The bytes to read.</param>
        public AbstractSyntaxSubItem(byte[] data) : base(data)
        {

        }

        /// <summary>
        /// Creates a <see cref="AbstractSyntaxSubItem"/> instance.
        /// </summary>
        /// <param name="data">The bytes to read.</param>
        /// <param name="index">The position of bytes to start reading.</param>
        /// <param name="length">The length of this item.</param>
        public AbstractSyntaxSubItem(byte[] data, int index, ushort length) : base(data, index, length)
        {

        }

        /// <summary>
        /// Returns the <see cref="AssociateItemType"/>.
        /// </summary>
        public override AssociateItemType AssociateItemType 
        {
            get 
            {
                // The item reader uses this type to pick the abstract syntax sub-item out of a
                // presentation context.
                return AssociateItemType.AbstractSyntax;
            }
        }

        /// <summary>
        /// Gets a <see cref="string"/> value that represents the abstract syntax name.
        /// </summary>
        public string AbstractSyntaxName 
        {
            get 
            {
                // The name fills the whole item body from Index for Length bytes; only NUL padding
                // is trimmed, so trailing spaces are kept.
                return Encoding.ASCII.GetString(Data, Index, Length).Trim('\0');
            }
        }
    }
}
