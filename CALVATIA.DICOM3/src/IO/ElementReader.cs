namespace CALVATIA.DICOM3.IO
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    using CALVATIA.IO;
    using CALVATIA.DICOM3.Util;

    /// <summary>
    /// Reads DICOM data elements one at a time from a seekable stream. Each element's Data is built
    /// from this stream, the value's start offset and its length, so the stream must stay open
    /// while those elements are used.
    /// </summary>
    public class ElementReader
        : IDisposable
    {
        private const int BufferSize = 64;



        private bool _disposedValue;

        protected ElementReader() { }

        public ElementReader(Stream input)
            : this(input, "") { }

        public ElementReader(Stream input, bool leaveOpen)
            : this(input, "", leaveOpen) { }

        public ElementReader(Stream input, string transferSyntaxUID)
            : this(input, transferSyntaxUID, false) { }

        public ElementReader(Stream input, string transferSyntaxUID, bool leaveOpen)
        {
            if (input == null)
            {
                throw new ArgumentNullException(nameof(input));
            }
            else if (!input.CanRead)
            {
                throw new ArgumentException("input.CanRead");
            }
            else if (!input.CanSeek)
            {
                throw new ArgumentException("input.CanSeek");
            }

            this.Stream = input;
            this.LeaveOpen = leaveOpen;
            this.TransferSyntaxUID = transferSyntaxUID;
        }



        public string TransferSyntaxUID
        {
            get;
            private set;
        }

        protected Stream Stream { get; }

        private EndianReader EndianReader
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



        private long EndOfMetaElementGroupOfPosition
        {
            get;
            set;
        }

        private string ReservedTransferSyntaxUID
        {
            get;
            set;
        }

        public virtual void Close()
        {
            this.Dispose(true);
        }

        public virtual Stream BaseStream => this.EndianReader != null ? this.EndianReader.BaseStream : this.Stream;

        /// <summary>
        /// Must run before each tag is read. Once the position reaches the end of the meta group
        /// recorded from (0002,0000), the syntax reserved from (0002,0010) takes over. The endian
        /// reader is rebuilt only when the byte order changes.
        /// </summary>
        private void SetEndianReader()
        {
            if (!string.IsNullOrEmpty(this.ReservedTransferSyntaxUID) && this.Stream.Position == this.EndOfMetaElementGroupOfPosition)
            {
                this.TransferSyntaxUID = this.ReservedTransferSyntaxUID;
                this.ReservedTransferSyntaxUID = null;
            }

            // Only Explicit VR Big Endian reads big endian. Every other syntax, including an empty
            // one, reads little endian.
            var endian = this.TransferSyntaxUID == CALVATIA.DICOM3.TransferSyntaxUID.EXPLICIT_VR_BIG_ENDIAN ? Endian.Big : Endian.Little;

            if (this.EndianReader == null || this.EndianReader.Endian != endian)
            {
                this.EndianReader?.Dispose();
                this.EndianReader = EndianReaderCreator.Create(this.Stream, true, endian);
            }
        }

        public IEnumerable<Element> Read(Element element)
        {
            if (!element.HasItems)
            {
                throw new NotSupportedException();
            }

            using (var stream = element.Data.GetStream())
            {
                while (stream.Length > stream.Position)
                {
                    yield return this.Read();
                }
            }
        }

        private int Counter
        {
            get;
            set;
        }

        public Element Read()
        {
            this.SetEndianReader();
            var creator = new ElementCreator(this.TransferSyntaxUID);



            creator.GroupNumber = this.EndianReader.ReadUInt16();

            // File Meta groups are Explicit VR Little Endian. Without a known syntax, the element
            // is built with that one.
            if (creator.GroupNumber == 0x0002 || creator.GroupNumber == 0x0001)
            {
                if (string.IsNullOrEmpty(this.TransferSyntaxUID))
                {
                    creator.TransferSyntaxUID = CALVATIA.DICOM3.TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN;
                }

                this.SetEndianReader();
            }

            creator.ElementNumber = this.EndianReader.ReadUInt16();

            if (creator.GroupNumber == 0x4944 && creator.ElementNumber == 0x4D43) // DICM
            {
                return this.Read();
            }

            if (creator.Tag.HasImplicitVR() || creator.VREncoding == VREncoding.Implicit)
            {
                creator.VR = creator.TagNumber.GetVR();
                creator.Length = this.EndianReader.ReadUInt32();
            }
            else
            {
                // The VR's two characters are combined by BitConverter, not by the endian reader,
                // so the stream's byte order does not change the value compared with the VR enum.
                var vr = BitConverter.ToUInt16(this.EndianReader.ReadBytes(2), 0);

                if (VRExtensions.IsVR(vr))
                {
                    creator.VR = (VR)vr;

                    // A VR with a reserved field has two reserved bytes and then a 32-bit length.
                    // Other VRs carry a 16-bit length right after the VR.
                    if (creator.VR.HasReserved())
                    {
                        var reserved = this.EndianReader.ReadUInt16();

                        if (creator.VR == VR.UT && reserved != 0)
                        {
                            creator.Length = reserved;
                        }
                        else
                        {
                            creator.Length = this.EndianReader.ReadUInt32();
                        }
                    }
                    else
                    {
                        creator.Length = this.EndianReader.ReadUInt16();
                    }
                }
                else
                {
                    // Bytes that are not a valid VR are read again as the start of a 32-bit
                    // length, and the element is treated as Implicit VR Little Endian.
                    this.Stream.Position -= 2;
                    creator.Length = this.EndianReader.ReadUInt32();
                    creator.TransferSyntaxUID = CALVATIA.DICOM3.TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN;
                }
            }

            // An all-zero tag with zero length is skipped as padding. After more than 100 in a
            // row, the reader jumps to the end of the stream and returns that empty element, which
            // ends loops that read until the end.
            if (creator.GroupNumber == 0x0000 && creator.ElementNumber == 0x0000 && creator.Length == 0x00000000)
            {
                ++this.Counter;

                if (this.Counter > 100)
                {
                    this.Stream.Position = this.Stream.Seek(0, SeekOrigin.End);
                    return creator.Create();
                }

                return this.Read();
            }

            // Any other element resets the run of zero elements.
            this.Counter = 0;



            // Item Delimitation (FFFE,E00D) and Sequence Delimitation (FFFE,E0DD) carry no value,
            // so their length is forced to zero and nothing after them is skipped.
            if (creator.GroupNumber == 0xFFFE && creator.ElementNumber == 0xE00D)
            {
                creator.Length = 0;
            }

            if (creator.GroupNumber == 0xFFFE && creator.ElementNumber == 0xE0DD)
            {
                creator.Length = 0;
            }



            var start = this.Stream.Position;



            // Undefined length: nested elements are read recursively until a delimiter tag or the
            // end of the stream. The data then spans from the value start to just past the
            // delimiter.
            if (creator.UndefinedLength)
            {
                while (this.Read().Tag is var tag && tag != Tag.SEQUENCE_DELIMITATION_ITEM && tag != Tag.ITEM_DELIMITATION_ITEM && (!this.Stream.CanSeek || this.Stream.Length != this.Stream.Position))
                { }



                creator.Data = new StreamData(this.Stream, start, (uint)(this.Stream.Position - start), true);
                return creator.Create();
            }



            // Only the meta group length and the Transfer Syntax UID are read into the buffer,
            // because they are needed to switch syntax after the meta group. The length test keeps
            // the read within the 64-byte buffer; longer values are skipped.
            if (creator.GroupNumber == 0x0002 && (creator.ElementNumber == 0x0000 || creator.ElementNumber == 0x0010) && creator.Length <= BufferSize)
            {
                if (this.Buffer == null)
                {
                    this.Buffer = new byte[BufferSize];
                }

                this.EndianReader.Read(this.Buffer, 0, (int)creator.Length);

                if (creator.ElementNumber == 0x0000)
                {
                    // The group length counts the bytes after this element, so adding it to the
                    // position after the value gives the offset where the meta group ends. For
                    // example, position 144 and length 190 give 334.
                    this.EndOfMetaElementGroupOfPosition = this.Stream.Position + BitConverter.ToUInt32(this.Buffer, 0);
                }
                else if (creator.ElementNumber == 0x0010)
                {
                    // UID values are padded to even length, so trailing NUL and space bytes are
                    // trimmed.
                    this.ReservedTransferSyntaxUID = System.Text.Encoding.ASCII.GetString(this.Buffer, 0, (int)creator.Length).TrimEnd('\0', ' ');
                }
            }
            else
            {
                this.EndianReader.SkipBytes(creator.Length);
            }

            creator.Data = new StreamData(this.Stream, start, creator.Length, true);
            return creator.Create();
        }

        /// <summary>
        /// The endian reader is disposed. The stream is closed only when leaveOpen was false.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this._disposedValue)
            {
                if (disposing)
                {
                    if (this.Stream != null)
                    {
                        this.EndianReader?.Dispose();

                        if (!this.LeaveOpen)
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
