using System.Collections.Generic;
using CALVATIA.DICOM3.Net.Util;

namespace CALVATIA.DICOM3.Net
{
    /// <summary>
    /// Associate-RQ Presentation Context Item
    /// </summary>
    public class AssociateRQPresentationContextItem : PresentationContextItem
    {
        /// <summary>
        /// Creates a <see cref="AssociateRQPresentationContextItem"/> instance.
        /// </summary>
        protected AssociateRQPresentationContextItem()
        {

        }

        /// <summary>
        /// Creates a <see cref="AssociateRQPresentationContextItem"/> instance.
        /// </summary>
        /// <param name="data">The bytes to read.</param>
        public AssociateRQPresentationContextItem(byte[] data) : base(data)
        {

        }

        /// <summary>
        /// Creates a <see cref="AssociateRQPresentationContextItem"/> instance.
        /// </summary>
        /// <param name="data">The bytes to read.</param>
        /// <param name="index">The position of bytes to start reading.</param>
        /// <param name="length">The length of this item.</param>
        public AssociateRQPresentationContextItem(byte[] data, int index, ushort length) : base(data, index, length)
        {

        }

        /// <summary>
        /// Returns the <see cref="AssociateItemType"/>.
        /// </summary>
        public override AssociateItemType AssociateItemType 
        {
            get 
            {
                // Marks the requested form, whose body has syntax sub-items in place of a result
                // byte.
                return AssociateItemType.AssociateRQPresentationContext;
            }
        }

        /// <summary>
        /// Gets the <see cref="AbstractSyntaxSubItem"/>.
        /// </summary>
        public AbstractSyntaxSubItem AbstractSyntaxSubItem 
        {
            get 
            {
                // Sub-items follow 4 fixed body bytes: the context ID and three reserved bytes.
                return AssociateItemReader.Read<AbstractSyntaxSubItem>(Data, Index + 4);
            }
        }

        /// <summary>
        /// Gets the <see cref="TransferSyntaxSubItem"/>s.
        /// </summary>
        public IEnumerable<TransferSyntaxSubItem> TransferSyntaxSubItems 
        {
            get 
            {
                // One abstract syntax is followed by one or more transfer syntaxes; all of them
                // are read from the same start offset.
                return AssociateItemReader.ReadItems<TransferSyntaxSubItem>(Data, Index + 4);
            }
        }
    }
}
