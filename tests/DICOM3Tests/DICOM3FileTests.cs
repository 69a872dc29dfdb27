/*
 * Round-trip and parsing checks for the DICOM3 library. Elements are built with ElementCreator and
 * gathered in an ElementSet or a DIR. They are written to a MemoryStream by ElementWriter after
 * the magic number, then read back with ElementReader, DataReader or DIRReader. Value parsers and
 * patterns are called directly, and each test owns its stream, so tests share no state.
 */
using System.IO;
using System.Linq;
using CALVATIA.DICOM3;
using CALVATIA.DICOM3.IO;
using CALVATIA.DICOM3.Util;
using Xunit;

namespace DICOM3Tests
{
    public class DICOM3FileTests
    {
        /// <summary>
        /// Every test creates the file meta elements with this syntax, whatever syntax the rest of
        /// its set uses, because the meta group is encoded as explicit VR little endian.
        /// </summary>
        private const string Explicit = TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN;

        [Theory]
        [InlineData(TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN)]
        [InlineData(TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN)]
        public void FileWrittenByElementWriterReadsBack(string ts)
        {
            var set = new ElementSet();
            set.Add(new ElementCreator(Tag.TRANSFER_SYNTAX_UID, Explicit).Create(new UID(ts)));
            // GetGroupLength reads the set as it is at this point, so the group 0002 elements must
            // be added before the length element is created.
            set.Add(new ElementCreator(0x0002, 0x0000, Explicit).Create(set.GetGroupLength(0x0002)));
            set.Add(new ElementCreator(Tag.PATIENT_NAME, ts).Create("ISO_IR 100", StringVR.PN, "Doe^John"));
            set.Add(new ElementCreator(Tag.ROWS, ts).Create(false, (ushort)512));
            var code = new ElementCreator(Tag.CODE_VALUE, ts).Create("", StringVR.SH, "T-D1100");
            var item = new ElementCreator(ts).Create(false, code);
            set.Add(new ElementCreator(Tag.ANATOMIC_REGION_SEQUENCE, ts).Create(true, item));

            using (var stream = new MemoryStream())
            {
                using (var writer = new ElementWriter(stream, true))
                {
                    writer.WriteMagicNumber();
                    writer.Write(set);
                }

                // Position 132 skips the 128-byte preamble and the 4-byte DICM marker that
                // WriteMagicNumber puts before the data set.
                stream.Position = 132;
                var read = new ElementSet();
                using (var reader = new ElementReader(stream, true))
                {
                    // Top-level elements are read one at a time until the stream is used up; the
                    // sequence's contents are read separately below through reader.Read(element).
                    while (stream.Length > stream.Position)
                        read.Add(reader.Read());

                    Assert.Equal(VR.PN, read[Tag.PATIENT_NAME].VR);
                    Assert.Equal("Doe^John", DataReader.ReadString(read[Tag.PATIENT_NAME]));
                    Assert.Equal(512, DataReader.ReadInt32(read[Tag.ROWS]));
                    // Only Item elements are kept from the sequence's contents, and exactly one
                    // must remain; reading that item then yields its single code value element.
                    var items = reader.Read(read[Tag.ANATOMIC_REGION_SEQUENCE]).Where(e => e.Tag == Tag.ITEM).ToList();
                    var children = reader.Read(Assert.Single(items)).ToList();
                    Assert.Equal("T-D1100", DataReader.ReadString(Assert.Single(children)));
                }
            }
        }

        [Fact]
        public void MultiValuedReadStringChecksEachValue()
        {
            // Two UIDs sit in one element, and ReadString is expected to join them with the DICOM
            // value separator, a backslash.
            var element = new ElementCreator(Tag.FAILED_SOP_INSTANCE_UID_LIST, Explicit).Create(new UID("1.2.3"), new UID("1.2.4"));

            Assert.Equal(@"1.2.3\1.2.4", DataReader.ReadString(element));
        }

        [Fact]
        public void TryParseRefusesMalformedValuesWithoutThrowing()
        {
            // 2147483648 is one more than int.MaxValue, so it lies outside the 32-bit signed range
            // an IS value may hold.
            Assert.False(IntegerString.TryParse("2147483648", out _));
            Assert.False(DecimalString.TryParse("1.5abc", out _));
            // Nine digits without a point are refused, while the same digits with the fraction
            // after a point parse and format back unchanged.
            Assert.False(Time.TryParse("123045123", out _));
            Assert.True(Time.TryParse("123045.123", out var time));
            Assert.Equal("123045.123", time.ToString());
            Assert.False(ValuePattern.IsMonth.IsMatch("012"));
        }

        [Fact]
        public void OtherDoubleIsCreated()
        {
            // Two doubles of 8 bytes each give a value length of 16.
            var element = new ElementCreator(0x7FE0, 0x0009, Explicit).Create(true, 1.5, 2.5);

            Assert.Equal(16u, element.Length);
        }

        [Fact]
        public void DicomdirLastRootOffsetPointsAtLastPatientRecord()
        {
            // Two patients each get one study, one series and one image, chained by UIDs derived
            // from their parents.
            var patients = new[] { "P1", "P2" }.Select(id => new DIRPatient { PatientID = id, PatientName = id }).ToArray();
            var studies = patients.Select((p, i) => new DIRStudy(p) { StudyInstanceUID = "1.2.3." + i, StudyID = "S" + i }).ToArray();
            var series = studies.Select(s => new DIRSeries(s.StudyInstanceUID) { SeriesInstanceUID = s.StudyInstanceUID + ".1", Modality = "CT" }).ToArray();
            var images = series.Select(s => new DIRImage(s.SeriesInstanceUID) { SOPInstanceUID = s.SeriesInstanceUID + ".1", ReferencedFileID = "IMAGE\\1",
                ReferencedSOPClassUIDInFile = "1.2.840.10008.5.1.4.1.1.2", ReferencedTransferSyntaxUIDInFile = Explicit }).ToArray();
            var set = new DIR { Patients = patients, Studies = studies, Series = series, Images = images, FileSetID = "",
                ImplementationClassUID = "1.2.3.4", ImplementationVersionName = "1", SOPInstanceUID = "1.2.3.5" }.ToElementSet();

            using (var stream = new MemoryStream())
            {
                using (var writer = new ElementWriter(stream, true))
                {
                    writer.WriteMagicNumber();
                    writer.Write(set);
                }

                // The offset element is read as a double array and truncated to uint. Because the
                // written stream starts with the preamble, the stored offset serves as an absolute
                // stream position, and the test expects it to land on P2's record.
                stream.Position = (uint)DataReader.Read(set[Tag.OFFSET_LAST_ROOT_DIRECTORY]).ToDoubleArray()[0];
                // The first Read returns the record item at that offset, and the second returns
                // the elements inside it.
                using (var reader = new ElementReader(stream, Explicit, true))
                {
                    var record = reader.Read(reader.Read()).ToList();
                    Assert.Equal("PATIENT", DataReader.ReadString(record.Single(e => e.Tag == Tag.DIRECTORY_RECORD_TYPE)));
                    Assert.Equal("P2", DataReader.ReadString(record.Single(e => e.Tag == Tag.PATIENT_ID)));
                }
            }
        }

        [Fact]
        public void DicomdirKeepsRecordsWithoutChildren()
        {
            // Both studies hang under P2, leaving P1 without one; study 1.2.4 gets no series, and
            // no images are given at all. Every level thus has a record without children, and
            // these records must survive the round trip in their order.
            var patients = new[] { "P1", "P2" }.Select(id => new DIRPatient { PatientID = id, PatientName = id }).ToArray();
            var studies = new[] { "1.2.3", "1.2.4" }.Select(uid => new DIRStudy(patients[1]) { StudyInstanceUID = uid, StudyID = "S" }).ToArray();
            var set = new DIR { Patients = patients, Studies = studies, Series = new[] { new DIRSeries("1.2.3") { SeriesInstanceUID = "1.2.3.1", Modality = "CT" } },
                FileSetID = "", ImplementationClassUID = "1.2.3.4", ImplementationVersionName = "1", SOPInstanceUID = "1.2.3.5" }.ToElementSet();

            using (var stream = new MemoryStream())
            {
                using (var writer = new ElementWriter(stream, true))
                {
                    writer.WriteMagicNumber();
                    writer.Write(set);
                }

                var dir = DIRReader.Read(stream);
                Assert.Equal(new[] { "P1", "P2" }, dir.Patients.Select(p => p.PatientID));
                Assert.Equal(new[] { "1.2.3", "1.2.4" }, dir.Studies.Select(s => s.StudyInstanceUID));
                Assert.Equal("1.2.3.1", Assert.Single(dir.Series).SeriesInstanceUID);
            }
        }
    }
}
