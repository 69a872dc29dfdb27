/*
 * A three-byte pixel laid out as Red, Green, then Blue, with no padding between or after the
 * fields.
 */
using System.Runtime.InteropServices;

namespace CALVATIA.DSP
{
    [StructLayout(LayoutKind.Sequential, Size = 3, Pack = 1)]
    public struct DICOMPixel24
    {
        public byte Red;
        public byte Green;
        public byte Blue;
    }
}
