using System;
using System.IO;

using CALVATIA.IO;

namespace CALVATIA.DICOM3.IO
{
    /// <summary>
    /// Writes each element as tag, then VR and length, then value bytes. The byte order is switched
    /// per element to the element's Endian.
    /// </summary>
    public class ElementWriter
        : IDisposable
    {
        /// <summary>
        /// This is the copy buffer for element values. Its first 132 bytes also hold the preamble
        /// and marker.
        /// </summary>
        private const int BufferSize = 8192;



        private bool _disposedValue;

        protected ElementWriter() { }

        public ElementWriter(Stream output)
            : this(output, false) { }

        public ElementWriter(Stream output, bool leaveOpen)
        {
            if (output == null)
            {
                throw new ArgumentNullException(nameof(output));
            }
            else if (!output.CanWrite)
            {
                throw new ArgumentException("output.CanWrite");
            }

            this.Stream = output;
            this.LeaveOpen = leaveOpen;
        }



        protected Stream Stream { get; }

        private EndianWriter EndianWriter
        {
            get;
            set;
        }

        private bool LeaveOpen
        {
            get;
        }

        private byte[] Buffer
        {
            get;
            set;
        }

        public virtual void Close()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// When no endian writer exists yet, the stream is flushed before it is handed out.
        /// </summary>
        public virtual Stream BaseStream
        {
            get
            {
                if (this.EndianWriter != null)
                {
                    return this.EndianWriter.BaseStream;
                }

                this.Flush();
                return this.Stream;
            }
        }

        public virtual void Flush()
        {
            if (this.EndianWriter != null)
            {
                this.EndianWriter.Flush();
            }
            else
            {
                this.Stream.Flush();
            }
        }

        /// <summary>
        /// Writes a 128-byte zero preamble and the "DICM" marker, so it is valid only at the start
        /// of the stream. A reused buffer is zeroed only up to 128, because bytes 128 to 131 are
        /// overwritten next.
        /// </summary>
        public void WriteMagicNumber()
        {
            if (this.Stream.Position != 0)
            {
                throw new InvalidOperationException("Stream.Position is not 0.");
            }

            if (this.Buffer == null)
            {
                this.Buffer = new byte[BufferSize];
            }
            else
            {
                for (var i = 0; i < 128; ++i)
                {
                    this.Buffer[i] = 0;
                }
            }

            this.Buffer[128] = (byte)'D';
            this.Buffer[129] = (byte)'I';
            this.Buffer[130] = (byte)'C';
            this.Buffer[131] = (byte)'M';

            this.Stream.Write(this.Buffer, 0, 132);
        }

        private void SetEndianWriter(Endian endian)
        {
            if (this.EndianWriter == null || this.EndianWriter.Endian != endian)
            {
                this.EndianWriter?.Dispose();
                this.EndianWriter = EndianWriterCreator.Create(this.Stream, true, endian);
            }
        }

        public void Write(ElementSet elementSet)
        {
            foreach (var element in elementSet)
            {
                this.Write(element);
            }
        }

        public void Write(System.Collections.Generic.IEnumerable<Element> elements)
        {
            foreach (var element in elements)
            {
                this.Write(element);
            }
        }

        public void Write(Element element)
        {
            // This is set before the tag, since group, element and length all use the element's
            // byte order.
            this.SetEndianWriter(element.Endian);

            this.EndianWriter.Write(element.TagNumber.GroupNumber);
            this.EndianWriter.Write(element.TagNumber.ElementNumber);

            if (element.Tag.HasImplicitVR() || element.VREncoding == VREncoding.Implicit)
            {
                this.EndianWriter.Write(element.Length);
            }
            else
            {
                this.EndianWriter.Write(element.VR.ToBinary());

                if (element.VR.HasReserved())
                {
                    // These VRs have two reserved zero bytes before a 32-bit length.
                    this.EndianWriter.Write((short)0);
                    this.EndianWriter.Write(element.Length);
                }
                else
                {
                    // Other VRs carry a 16-bit length, so only the low 16 bits of Length are
                    // written.
                    this.EndianWriter.Write((ushort)element.Length);
                }
            }

            if (element.Data.Length > 0)
            {
                if (this.Buffer == null)
                {
                    this.Buffer = new byte[BufferSize];
                }

                // Value bytes are copied to Stream as held in Data, with no byte swapping.
                element.Data.CopyTo(this.Stream, this.Buffer);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this._disposedValue)
            {
                if (disposing)
                {
                    if (this.Stream != null)
                    {
                        this.EndianWriter?.Dispose();

                        // With leaveOpen, the stream is flushed instead of closed, so the caller
                        // sees every written byte.
                        if (this.LeaveOpen)
                        {
                            this.Stream.Flush();
                        }
                        else
                        {
                            this.Stream.Close();
                        }
                    }
                }

                this._disposedValue = true;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
        }
    }
}
