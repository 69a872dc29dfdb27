using System;
using System.IO;
using System.Text;

namespace CALVATIA.IO
{
    /// <summary>
    /// Writes fixed-size numbers in the byte order given by Endian straight to the base stream
    /// (nothing is held back), so callers may write to the base stream between calls.
    /// </summary>
    public class EndianWriter : BinaryWriter, IEndianWriter
    {
        /// <summary>
        /// Encoding.UTF8 applies only to strings and chars written by the base class. Endian
        /// affects only the numeric overloads overridden below.
        /// </summary>
        public EndianWriter(Stream output, bool leaveOpen, Endian endian)
            : base(output, Encoding.UTF8, leaveOpen)
        {
            this.Endian = endian;
        }

        public Endian Endian { get; }

        /// <summary>
        /// True when the requested order differs from the machine order. For example, Big on a
        /// little-endian machine means the bytes are reversed.
        /// </summary>
        private bool Swap => (this.Endian == Endian.Big) == BitConverter.IsLittleEndian;

        private void WriteSwapped(byte[] bytes)
        {
            // BitConverter.GetBytes gives machine order, so reversing gives the other order. For
            // example, int 0x01020304 on little-endian gives 04 03 02 01 and is written as 01 02
            // 03 04.
            Array.Reverse(bytes);
            base.Write(bytes);
        }

        /// <summary>
        /// Only these overloads follow Endian. Decimal and the other Write overloads keep
        /// BinaryWriter's own layout.
        /// </summary>
        public override void Write(short value) { if (this.Swap) this.WriteSwapped(BitConverter.GetBytes(value)); else base.Write(value); }
        public override void Write(ushort value) { if (this.Swap) this.WriteSwapped(BitConverter.GetBytes(value)); else base.Write(value); }
        public override void Write(int value) { if (this.Swap) this.WriteSwapped(BitConverter.GetBytes(value)); else base.Write(value); }
        public override void Write(uint value) { if (this.Swap) this.WriteSwapped(BitConverter.GetBytes(value)); else base.Write(value); }
        public override void Write(long value) { if (this.Swap) this.WriteSwapped(BitConverter.GetBytes(value)); else base.Write(value); }
        public override void Write(ulong value) { if (this.Swap) this.WriteSwapped(BitConverter.GetBytes(value)); else base.Write(value); }
        public override void Write(float value) { if (this.Swap) this.WriteSwapped(BitConverter.GetBytes(value)); else base.Write(value); }
        public override void Write(double value) { if (this.Swap) this.WriteSwapped(BitConverter.GetBytes(value)); else base.Write(value); }

        public void WriteArray<T>(T[] values) where T : struct
        {
            // Each element is boxed so the switch can pick the overload. Only short, ushort, int,
            // uint, float and double are accepted; any other T throws on the first element. An
            // empty array writes nothing and never throws.
            foreach (object value in values)
            {
                switch (value)
                {
                    case short v: this.Write(v); break;
                    case ushort v: this.Write(v); break;
                    case int v: this.Write(v); break;
                    case uint v: this.Write(v); break;
                    case float v: this.Write(v); break;
                    case double v: this.Write(v); break;
                    default: throw new NotSupportedException(typeof(T).Name);
                }
            }
        }
    }

    public static class EndianWriterCreator
    {
        public static EndianWriter Create(Stream output, bool leaveOpen, Endian endian)
        {
            return new EndianWriter(output, leaveOpen, endian);
        }
    }
}
