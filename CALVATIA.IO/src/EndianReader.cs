using System;
using System.IO;
using System.Text;

namespace CALVATIA.IO
{
    /// <summary>
    /// Reads fixed-size numbers in the byte order given by Endian. It reads only the bytes each
    /// call needs, so the base stream may be moved between calls.
    /// </summary>
    public class EndianReader : BinaryReader, IEndianReader
    {
        public EndianReader(Stream input, bool leaveOpen, Endian endian)
            : base(input, Encoding.UTF8, leaveOpen)
        {
            this.Endian = endian;
        }

        public Endian Endian { get; }

        private bool Swap => (this.Endian == Endian.Big) == BitConverter.IsLittleEndian;

        private byte[] ReadSwapped(int count)
        {
            var bytes = base.ReadBytes(count);
            if (bytes.Length < count) throw new EndOfStreamException();
            Array.Reverse(bytes);
            return bytes;
        }

        public override short ReadInt16() => this.Swap ? BitConverter.ToInt16(this.ReadSwapped(2), 0) : base.ReadInt16();
        public override ushort ReadUInt16() => this.Swap ? BitConverter.ToUInt16(this.ReadSwapped(2), 0) : base.ReadUInt16();
        public override int ReadInt32() => this.Swap ? BitConverter.ToInt32(this.ReadSwapped(4), 0) : base.ReadInt32();
        public override uint ReadUInt32() => this.Swap ? BitConverter.ToUInt32(this.ReadSwapped(4), 0) : base.ReadUInt32();
        public override long ReadInt64() => this.Swap ? BitConverter.ToInt64(this.ReadSwapped(8), 0) : base.ReadInt64();
        public override ulong ReadUInt64() => this.Swap ? BitConverter.ToUInt64(this.ReadSwapped(8), 0) : base.ReadUInt64();
        public override float ReadSingle() => this.Swap ? BitConverter.ToSingle(this.ReadSwapped(4), 0) : base.ReadSingle();
        public override double ReadDouble() => this.Swap ? BitConverter.ToDouble(this.ReadSwapped(8), 0) : base.ReadDouble();

        public void SkipBytes(uint count)
        {
            this.BaseStream.Seek(count, SeekOrigin.Current);
        }
    }

    public static class EndianReaderCreator
    {
        public static EndianReader Create(Stream input, bool leaveOpen, Endian endian)
        {
            return new EndianReader(input, leaveOpen, endian);
        }
    }
}
