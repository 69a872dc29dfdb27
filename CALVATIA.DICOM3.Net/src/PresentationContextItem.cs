namespace CALVATIA.DICOM3.Net
{
    public abstract class PresentationContextItem : AssociateItem
    {

        protected PresentationContextItem() { }
        public PresentationContextItem(byte[] data) : base(data) { }
        public PresentationContextItem(byte[] data, int index, ushort length) : base(data, index, length) { }
        /// <summary>
        /// First byte of the item's window; subclasses may read it elsewhere.
        /// </summary>
        public virtual byte PresentationContextID => Data[Index];
    }
}
