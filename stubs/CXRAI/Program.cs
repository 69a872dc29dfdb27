// Stand-in for the outside chest X-ray AI analysis program (CXRAI64.exe), which is not available here.
// Called by DICOMApp's Model.CXRAI as: CXRAI64.exe <DICOM file> <output folder>. It does no analysis: it
// writes the result as the program's callers take it, one DICOM file in the output folder holding the
// analysed image as a new derived instance (new series and SOP instance UIDs, series description
// "CXR AI") of the same study. Exit code 0 on success, 1 when the input cannot be read.
using System;
using System.IO;
using CALVATIA.DICOM3;
using CALVATIA.DICOM3.IO;
using CALVATIA.DICOM3.Util;

namespace CXRAI
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2 || !File.Exists(args[0]) || !Directory.Exists(args[1]))
            {
                Console.Error.WriteLine("usage: CXRAI64.exe <DICOM file> <output folder>");
                return 1;
            }
            // The elements read keep reading their values from the input, so it stays open until
            // the result is written.
            ElementSet set = new ElementSet();
            using (FileStream input = File.OpenRead(args[0]))
            using (ElementReader reader = new ElementReader(input, true))
            {
                input.Position = 128;
                if (input.Length < 132 || input.ReadByte() != 'D' || input.ReadByte() != 'I' || input.ReadByte() != 'C' || input.ReadByte() != 'M')
                {
                    Console.Error.WriteLine("not a DICOM file: " + args[0]);
                    return 1;
                }
                while (input.Length > input.Position)
                {
                    set.Add(reader.Read());
                }

                string tsuid = DataReader.ReadString(set[Tag.TRANSFER_SYNTAX_UID]);
                string sop = new UIDCreator().Create().ToString();
                Replace(set, new ElementCreator(Tag.MEDIA_STORAGE_SOP_INSTANCE_UID, TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN).Create(new UID(sop)));
                set.Remove((UInt32)0x00020000);
                set.Add(new ElementCreator(0x0002, 0x0000, TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN).Create(set.GetGroupLength(0x0002)));
                Replace(set, new ElementCreator(Tag.SOP_INSTANCE_UID, tsuid).Create(new UID(sop)));
                Replace(set, new ElementCreator(Tag.SERIES_INSTANCE_UID, tsuid).Create(new UID(new UIDCreator().Create().ToString())));
                Replace(set, new ElementCreator(Tag.SERIES_DESCRIPTION, tsuid).Create("ISO 2022 IR 6", StringVR.LO, "CXR AI"));

                using (FileStream output = File.Create(Path.Combine(args[1], sop + ".dcm")))
                using (ElementWriter writer = new ElementWriter(output))
                {
                    writer.WriteMagicNumber();
                    writer.Write(set);
                }
            }
            return 0;
        }

        private static void Replace(ElementSet set, Element element)
        {
            set.Remove(element.Tag);
            set.Add(element);
        }
    }
}
