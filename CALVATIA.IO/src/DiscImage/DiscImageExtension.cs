/*
 * Packs a directory into an ISO image file by driving the IMAPI2 file-system image COM object
 * through late binding, then copying its result stream to disk. ISOCreator.Create configures the
 * image and adds the folder tree. It then asks IMAPI for the finished image and wraps its COM
 * IStream in ComStream, so Stream.CopyTo can pull the bytes into a FileStream. ComStream forwards
 * each call to the IStream and keeps its own position field, which only Seek updates. The enums
 * mirror numeric constants of the COM and IMAPI interfaces, so their values are what reach native
 * code.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices.ComTypes;
using System.Linq;

namespace CALVATIA.IO.DiscImage
{
    using STATSTG = System.Runtime.InteropServices.ComTypes.STATSTG;

    /// <summary>
    /// Adapts a COM IStream to System.IO.Stream; all three capability flags report true, leaving
    /// the underlying stream to refuse what it cannot do.
    /// </summary>
    internal class ComStream : Stream
    {
        private long _currentPosition;
        private IStream _baseStream;

        public ComStream(IStream baseStream)
        {
            // A null stream is rejected here so the other members can call _baseStream directly.
            if (baseStream == null)
            {
                throw new ArgumentNullException();
            }
            _baseStream = baseStream;
        }

        public override bool CanRead
        {
            get
            {
                return true;
            }
        }

        public override bool CanSeek
        {
            get
            {
                return true;
            }
        }

        public override bool CanWrite
        {
            get
            {
                return true;
            }
        }

        public override void Flush()
        {
            // Zero is the default commit mode, STGC_DEFAULT.
            _baseStream.Commit(0);
        }

        public override long Length
        {
            get
            {
                // Flag 0 is STATFLAG_DEFAULT; only cbSize is used, the total size in bytes
                // regardless of the current position.
                _baseStream.Stat(out STATSTG stg, 0);
                return stg.cbSize;
            }
        }

        public override long Position
        {
            // Returns the last position reported by Seek; Read and Write do not change this field.
            get { return _currentPosition; }
            set { Seek(value, SeekOrigin.Begin); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Native buffer that IStream.Read fills with the number of bytes actually read; it is
            // freed once the count is taken.
            var pNum = Marshal.AllocHGlobal(IntPtr.Size);
            // IStream.Read fills from the start of the array it gets, so a nonzero offset needs a
            // scratch array of count bytes that is copied into buffer at offset afterwards; with
            // offset 0 the caller's buffer is filled directly.
            var target = offset == 0 ? buffer : new byte[count];
            _baseStream.Read(target, count, pNum);
            var read = Marshal.ReadInt32(pNum);
            if (target != buffer)
            {
                // Only the bytes actually read are copied: offset 10, count 100 and 40 bytes read
                // fill buffer[10] through buffer[49].
                Array.Copy(target, 0, buffer, offset, read);
            }

            Marshal.FreeHGlobal(pNum);
            // Returns 0 at end of stream, which ends the Stream.CopyTo loop in Create.
            return read;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            // Eight native bytes receive the new absolute position that IStream.Seek writes.
            var rBytes = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Int64)));
            // SeekOrigin Begin, Current and End are 0, 1 and 2, the same numbers IStream.Seek
            // takes for its origin, so a plain cast is enough.
            _baseStream.Seek(offset, (int)origin, rBytes);
            var len = Marshal.ReadInt64(rBytes);

            Marshal.FreeHGlobal(rBytes);
            _currentPosition = len;
            return len;
        }

        public override void SetLength(long value)
        {
            _baseStream.SetSize(value);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // As in Read, a nonzero offset is handled by copying count bytes starting at offset
            // into a fresh array, since IStream.Write reads from index 0.
            var source = offset == 0 ? buffer : buffer.Skip(offset).Take(count).ToArray();
            // IntPtr.Zero tells IStream.Write not to report how many bytes were written.
            _baseStream.Write(source, count, IntPtr.Zero);
        }
    }

    /// <summary>
    /// Commit flags with the same numbers as the COM constants; Flush passes the literal 0 rather
    /// than a member.
    /// </summary>
    internal enum STGC
    {
        STGC_DEFAULT = 0,
        STGC_OVERWRITE = 1,
        STGC_ONLYIFCURRENT = 2,
        STGC_DANGEROUSLYCOMMITMERELYTODISKCACHE = 4,
        STGC_CONSOLIDATE = 8
    }

    /// <summary>
    /// Stat flags with the same numbers as the COM constants; Length passes the literal 0 rather
    /// than a member.
    /// </summary>
    internal enum STATFLAG
    {
        STATFLAG_DEFAULT = 0,
        STATFLAG_NONAME = 1,
        STATFLAG_NOOPEN = 2
    }

    public static class ISOCreator
    {
        /// <summary>
        /// Bit flags; Create combines ISO9660 and Joliet into 3, so the image carries both
        /// directory formats.
        /// </summary>
        enum FsiFileSystems
        {
            FsiFileSystemNone = 0,
            FsiFileSystemISO9660 = 1,
            FsiFileSystemJoliet = 2,
            FsiFileSystemUDF = 4,
            FsiFileSystemUnknown = 0x40000000
        }

        /// <summary>
        /// Values are positional, so UNKNOWN is 0 and DISK is 12; inserting or reordering members
        /// changes the number IMAPI receives.
        /// </summary>
        private enum IMAPI_MEDIA_PHYSICAL_TYPE
        {
            IMAPI_MEDIA_TYPE_UNKNOWN,
            IMAPI_MEDIA_TYPE_CDROM,
            IMAPI_MEDIA_TYPE_CDR,
            IMAPI_MEDIA_TYPE_CDRW,
            IMAPI_MEDIA_TYPE_DVDROM,
            IMAPI_MEDIA_TYPE_DVDRAM,
            IMAPI_MEDIA_TYPE_DVDPLUSR,       // DVD-R sequential recording. This is DVD+R.
            IMAPI_MEDIA_TYPE_DVDPLUSRW,      // DVD-RW in restricted overwrite mode. This is DVD+RW.
            IMAPI_MEDIA_TYPE_DVDPLUSR_DUALLAYER,  // Dual layer DVD+R. This is DVD+R9.
            IMAPI_MEDIA_TYPE_DVDDASHR,       // DVD-R in general, and DVD-R sequential recording. This is DVD-R.
            IMAPI_MEDIA_TYPE_DVDDASHRW,      // DVD-RW in sequential recording mode, or restricted overwrite mode.
            IMAPI_MEDIA_TYPE_DVDDASHR_DUALLAYER,  // Dual-layer DVD-R in sequential recording mode. This is DVD-R9.
            IMAPI_MEDIA_TYPE_DISK,                // Random access writes. This is a hard drive or flash memory writer.
            IMAPI_MEDIA_TYPE_DVDPLUSRW_DUALLAYER, // Double-layer DVD+RW.
            IMAPI_MEDIA_TYPE_HDDVDROM,        // HD DVD-ROM.
            IMAPI_MEDIA_TYPE_HDDVDR,   // HD DVD-Recordable.
            IMAPI_MEDIA_TYPE_HDDVDRAM,   // HD DVD-RAM.
            IMAPI_MEDIA_TYPE_BDROM,           // Blu-ray DVD (BD) ROM.
            IMAPI_MEDIA_TYPE_BDR,                 // Blu-ray DVD-Recordable (BD-R) in sequential recording mode.
            IMAPI_MEDIA_TYPE_BDRE, // Blu-ray DVD-Rewritable (BD-RE).
            IMAPI_MEDIA_TYPE_MAX = IMAPI_MEDIA_TYPE_BDRE,         // End value. Not used except to indicate the upper end of the range.
        }

        /// <summary>
        /// Access mode bits for SHCreateStreamOnFile; DIRECT, READ and FAILIFTHERE all share 0, so
        /// they are what a mode means when no other bit is set.
        /// </summary>
        [Flags]
        private enum STGM : int
        {
            DIRECT = 0x00000000,
            TRANSACTED = 0x00010000,
            SIMPLE = 0x08000000,
            READ = 0x00000000,
            WRITE = 0x00000001,
            READWRITE = 0x00000002,
            SHARE_DENY_NONE = 0x00000040,
            SHARE_DENY_READ = 0x00000030,
            SHARE_DENY_WRITE = 0x00000020,
            SHARE_EXCLUSIVE = 0x00000010,
            PRIORITY = 0x00040000,
            DELETEONRELEASE = 0x04000000,
            NOSCRATCH = 0x00100000,
            CREATE = 0x00001000,
            CONVERT = 0x00020000,
            FAILIFTHERE = 0x00000000,
            NOSNAPSHOT = 0x00200000,
            DIRECT_SWMR = 0x00400000,
        }

        /// <summary>
        /// PreserveSig false turns a failing HRESULT into a thrown exception instead of a return
        /// code.
        /// </summary>
        [DllImport("shlwapi.dll", EntryPoint = "SHCreateStreamOnFileW", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = false)]
        private static extern void SHCreateStreamOnFile(string pszFile, STGM grfMode, out IStream ppstm);

        public static void Create(string volumeLabel, string srcPath, string file)
        {
            // The IMAPI2 object is created from its ProgID and used through dynamic, so every
            // member call binds at run time; if the ProgID is not registered, GetTypeFromProgID
            // returns null and CreateInstance throws.
            dynamic img = Activator.CreateInstance(Type.GetTypeFromProgID("IMAPI2FS.MsftFileSystemImage"));
            img.FileSystemsToCreate = FsiFileSystems.FsiFileSystemISO9660 | FsiFileSystems.FsiFileSystemJoliet;
            img.VolumeName = volumeLabel;
            // Picks IMAPI's image defaults for the DISK media type (value 12) rather than an
            // optical disc type.
            img.ChooseImageDefaultsForMediaType(IMAPI_MEDIA_PHYSICAL_TYPE.IMAPI_MEDIA_TYPE_DISK);

            // false leaves the source folder itself out, so its contents sit at the image root.
            img.Root.AddTree(srcPath, false);
            // CreateResultImage comes after AddTree because the image is built from what has been
            // added; both streams are disposed when the copy ends, the file first.
            using (var s = new ComStream(img.CreateResultImage().ImageStream))
            using (FileStream fs = File.Create(file))
            {
                s.CopyTo(fs);
            }
        }
    }
}
