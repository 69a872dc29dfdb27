namespace CALVATIA.DICOM3.Net
{
    public abstract class Item
    {
        protected Item() { }
        protected Item(byte[] data) : this(data, 0, (ushort)data.Length) { }
        /// <summary>
        /// Index and Length mark a window into Data; the array is held, not copied.
        /// </summary>
        protected Item(byte[] data, int index, ushort length)
        {
            Data = data;
            Index = index;
            Length = length;
        }

        public ushort Length { get; }
        public int Index { get; }
        public byte[] Data { get; }
    }
}
