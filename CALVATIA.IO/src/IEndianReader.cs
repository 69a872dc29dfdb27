/*
 * Reads 2-, 4- and 8-byte integers, signed and unsigned, and single and double floats in the byte
 * order its Endian property names.
 */
namespace CALVATIA.IO
{
    public interface IEndianReader
    {
        Endian Endian { get; }
        int ReadInt32();
        uint ReadUInt32();

        short ReadInt16();
        ushort ReadUInt16();

        long ReadInt64();
        ulong ReadUInt64();

        float ReadSingle();
        double ReadDouble();
    }
}
