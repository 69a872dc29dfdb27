/*
 * Writes the same number types IEndianReader reads, one Write overload per type, in the byte order
 * its Endian property names.
 */
namespace CALVATIA.IO
{
    public interface IEndianWriter
    {
        Endian Endian { get; }

        void Write(int value);
        void Write(uint value);

        void Write(short value);
        void Write(ushort value);

        void Write(long value);
        void Write(ulong value);

        void Write(float value);
        void Write(double value);
    }
}
