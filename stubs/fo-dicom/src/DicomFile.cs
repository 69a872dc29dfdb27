// Stand-in for fo-dicom's DicomFile, DicomFileMetaInformation and FileReadOption: a file is read
// only as far as its meta header; saving a clone in another transfer syntax hands on to dcmtk.
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Dicom
{
    public enum FileReadOption
    {
        Default
    }

    public class DicomFileMetaInformation
    {
        public DicomTransferSyntax TransferSyntax { get; internal set; }
    }

    public class DicomFile
    {
        private DicomFile(string path, DicomTransferSyntax sourceSyntax, DicomTransferSyntax syntax)
        {
            SourcePath = path;
            SourceSyntax = sourceSyntax;
            FileMetaInfo = new DicomFileMetaInformation { TransferSyntax = syntax };
        }

        /// <summary>
        /// The file this object was read from; its content is written out again on Save.
        /// </summary>
        internal string SourcePath { get; }

        /// <summary>
        /// The transfer syntax the source file is stored in.
        /// </summary>
        internal DicomTransferSyntax SourceSyntax { get; }

        public DicomFileMetaInformation FileMetaInfo { get; }

        public static DicomFile Open(string fileName, FileReadOption readOption = FileReadOption.Default)
        {
            var path = Path.GetFullPath(fileName);
            var ts = ReadTransferSyntax(path);
            return new DicomFile(path, ts, ts);
        }

        public static Task<DicomFile> OpenAsync(string fileName, FileReadOption readOption = FileReadOption.Default)
        {
            return Task.Run(() => Open(fileName, readOption));
        }

        internal DicomFile CloneAs(DicomTransferSyntax syntax)
        {
            return new DicomFile(SourcePath, SourceSyntax, syntax);
        }

        public void Save(string fileName)
        {
            var dst = Path.GetFullPath(fileName);
            Imaging.Codec.Transcoder.Transcode(SourcePath, SourceSyntax, FileMetaInfo.TransferSyntax, dst);
        }

        public Task SaveAsync(string fileName)
        {
            return Task.Run(() => Save(fileName));
        }

        /// <summary>
        /// Reads (0002,0010) from the file meta information (128-byte preamble, "DICM", then group
        /// 0002 in explicit VR little endian).
        /// </summary>
        private static DicomTransferSyntax ReadTransferSyntax(string path)
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                if (reader.BaseStream.Length < 132)
                    throw new InvalidDataException("Not a DICOM file: " + path);
                reader.BaseStream.Position = 128;
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "DICM")
                    throw new InvalidDataException("Not a DICOM file (no DICM prefix): " + path);

                while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
                {
                    var group = reader.ReadUInt16();
                    var element = reader.ReadUInt16();
                    if (group != 0x0002) break;
                    var vr = Encoding.ASCII.GetString(reader.ReadBytes(2));
                    uint length;
                    switch (vr)
                    {
                        case "OB": case "OD": case "OF": case "OL": case "OV": case "OW":
                        case "SQ": case "SV": case "UC": case "UN": case "UR": case "UT": case "UV":
                            reader.ReadUInt16();
                            length = reader.ReadUInt32();
                            break;
                        default:
                            length = reader.ReadUInt16();
                            break;
                    }
                    if (element == 0x0010)
                    {
                        var uid = Encoding.ASCII.GetString(reader.ReadBytes((int)length)).TrimEnd('\0', ' ');
                        return DicomTransferSyntax.Lookup(uid);
                    }
                    reader.BaseStream.Position += length;
                }
            }
            throw new InvalidDataException("No transfer syntax in the file meta information: " + path);
        }
    }
}
