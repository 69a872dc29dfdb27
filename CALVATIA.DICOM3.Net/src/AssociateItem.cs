namespace CALVATIA.DICOM3.Net
{
    /// <summary>
    /// Association 구성 시 사용하는 Item<para></para>
    ///</summary>
    public abstract class AssociateItem : Item
    {
        /// <summary>
        /// Gets a <see cref="AssociateItemType"/>.
        /// </summary>
        public abstract AssociateItemType AssociateItemType {get;}

        /// <summary>
        /// Creates a <see cref="AssociateItem"/> instance.
        /// </summary>
        protected AssociateItem()
        {

        }

        /// <summary>
        /// Creates a <see cref="AssociateItem"/> instance.
        /// </summary>
        /// <param name="data">The bytes to read.</param>
        protected AssociateItem(byte[] data) : base(data)
        {

        }

        /// <summary>
        /// Creates a <see cref="AssociateItem"/> instance.
        /// </summary>
        /// <param name="data">The bytes to read.</param>
        /// <param name="index">The position of bytes to start reading.</param>
        /// <param name="length">The length of this item.</param>
        protected AssociateItem(byte[] data, int index, ushort length) : base(data, index, length)
        {

        }
    }
}
