/*
 * Holds the patient, study, series and image records of a DICOM directory and turns them into an
 * element set for a DICOMDIR file. Assigning the Studies, Series and Images arrays rebuilds lookup
 * tables that tie each record to its parent by UID or by patient object, and the Get methods read
 * those tables. ToElementSet builds the file meta and directory header elements and works out the
 * byte position where the first record will start. It then has InitItems emit the records depth
 * first, patching each record's sibling and first-child offsets. InitItems stores the last
 * patient's position in a field that ToElementSet reads right after, so the two must run in that
 * order.
 */
using System.Collections.Generic;
using System.Linq;

namespace CALVATIA.DICOM3
{
    public class DIR
    {
        /// <summary>
        /// One record array per level, keyed by the DirectoryRecodeType name. The four level
        /// properties read and write it, and the constructor seeds every level with an empty array
        /// so the getters never hit a missing key.
        /// </summary>
        Dictionary<string, DIRItem[]> _items = new Dictionary<string, DIRItem[]>();

        /// <summary>
        /// Studies grouped under the DIRPatient object they reference. GetDIRItems looks patients
        /// up here, so a study is written only if its DIRPatient matches an entry of Patients under
        /// this dictionary's key comparison.
        /// </summary>
        Dictionary<DIRPatient, List<DIRStudy>> _studiesKeyPatient = new Dictionary<DIRPatient, List<DIRStudy>>();
        Dictionary<string, DIRStudy> _studies = new Dictionary<string, DIRStudy>();
        /// <summary>
        /// The tables below share one pattern: a list per parent UID holds every child in input
        /// order, while the lookup by the record's own UID keeps the first record with that UID and
        /// ignores later duplicates.
        /// </summary>
        Dictionary<string, List<DIRSeries>> _seriesFromStudy = new Dictionary<string, List<DIRSeries>>();
        Dictionary<string, DIRSeries> _series = new Dictionary<string, DIRSeries>();
        Dictionary<string, List<DIRImage>> _imagesFromSeries = new Dictionary<string, List<DIRImage>>();
        Dictionary<string, DIRImage> _images = new Dictionary<string, DIRImage>();
        /// <summary>
        /// Start position of the last PATIENT record, written by InitItems and read by ToElementSet
        /// once InitItems has run.
        /// </summary>
        uint _offsetLastPatient;

        public DIR()
        {
            _items.Add(DirectoryRecodeType.PATIENT.ToString(), new DIRPatient[] { });
            _items.Add(DirectoryRecodeType.STUDY.ToString(), new DIRStudy[] { });
            _items.Add(DirectoryRecodeType.SERIES.ToString(), new DIRSeries[] { });
            _items.Add(DirectoryRecodeType.IMAGE.ToString(), new DIRImage[] { });
        }

        public string SOPInstanceUID { get; set; }
        public string ImplementationClassUID { get; set; }
        public string ImplementationVersionName { get; set; }
        public string FileSetID { get; set; }
        public string FilePath { get; set; }

        public DIRPatient[] Patients
        {
            get => _items[DirectoryRecodeType.PATIENT.ToString()] as DIRPatient[];
            set
            {
                // A null assignment stores an empty array instead, so enumerations over Patients
                // never see null. Patients get no index; GetPatient scans the array.
                if (value == null)
                    _items[DirectoryRecodeType.PATIENT.ToString()] = new DIRPatient[] { };
                else
                    _items[DirectoryRecodeType.PATIENT.ToString()] = value;
            }
        }

        public DIRStudy[] Studies
        {
            get => _items[DirectoryRecodeType.STUDY.ToString()] as DIRStudy[];
            set
            {
                if (value == null)
                    _items[DirectoryRecodeType.STUDY.ToString()] = new DIRStudy[] { };
                else
                {
                    _items[DirectoryRecodeType.STUDY.ToString()] = value;

                    // Both indexes are cleared and rebuilt on each assignment, so they describe
                    // only the latest array.
                    _studiesKeyPatient.Clear();
                    _studies.Clear();

                    foreach (var item in value)
                    {
                        if (!_studiesKeyPatient.ContainsKey(item.DIRPatient))
                            _studiesKeyPatient.Add(item.DIRPatient, new List<DIRStudy>());

                        _studiesKeyPatient[item.DIRPatient].Add(item);

                        if (!_studies.ContainsKey(item.StudyInstanceUID))
                            _studies.Add(item.StudyInstanceUID, item);
                    }
                }
            }
        }

        public DIRSeries[] Series
        {
            get => _items[DirectoryRecodeType.SERIES.ToString()] as DIRSeries[];
            set
            {
                if (value == null)
                    _items[DirectoryRecodeType.SERIES.ToString()] = new DIRSeries[] { };
                else
                {
                    _items[DirectoryRecodeType.SERIES.ToString()] = value;

                    _seriesFromStudy.Clear();
                    _series.Clear();

                    foreach (var item in value)
                    {
                        if (!_seriesFromStudy.ContainsKey(item.StudyInstanceUID))
                            _seriesFromStudy.Add(item.StudyInstanceUID, new List<DIRSeries>());

                        _seriesFromStudy[item.StudyInstanceUID].Add(item);

                        if (!_series.ContainsKey(item.SeriesInstanceUID))
                            _series.Add(item.SeriesInstanceUID, item);
                    }
                }
            }
        }

        public DIRImage[] Images
        {
            get => _items[DirectoryRecodeType.IMAGE.ToString()] as DIRImage[];
            set
            {
                if (value == null)
                    _items[DirectoryRecodeType.IMAGE.ToString()] = new DIRImage[] { };
                else
                {
                    _items[DirectoryRecodeType.IMAGE.ToString()] = value;

                    _imagesFromSeries.Clear();
                    _images.Clear();

                    foreach (var item in value)
                    {
                        if (!_imagesFromSeries.ContainsKey(item.SeriesInstanceUID))
                            _imagesFromSeries.Add(item.SeriesInstanceUID, new List<DIRImage>());

                        _imagesFromSeries[item.SeriesInstanceUID].Add(item);

                        // An image without its own SOPInstanceUID is indexed by its referenced SOP
                        // instance UID instead, and GetImage must be given that UID to find it.
                        var key = item.SOPInstanceUID ?? item.ReferencedSOPInstanceUIDInFile;

                        if (!_images.ContainsKey(key))
                            _images.Add(key, item);
                    }
                }
            }
        }

        public DIRPatient GetPatient(string patientID)
        {
            // Linear search with case-insensitive ordinal comparison; returns null when no patient
            // matches or Patients is empty.
            return Patients.FirstOrDefault(x => string.Equals(x.PatientID, patientID, System.StringComparison.OrdinalIgnoreCase));
        }

        public DIRStudy GetStudy(string studyInstanceUID)
        {
            if (_studies.ContainsKey(studyInstanceUID))
                return _studies[studyInstanceUID];

            return null;
        }

        public DIRSeries GetSeries(string seriesInstanceUID)
        {
            if (_series.ContainsKey(seriesInstanceUID))
                return _series[seriesInstanceUID];

            return null;
        }

        public DIRImage GetImage(string sopInstanceUID)
        {
            if (_images.ContainsKey(sopInstanceUID))
                return _images[sopInstanceUID];

            return null;
        }

        public IEnumerable<DIRSeries> GetSeriesFromStudy(string studyInstanceUID)
        {
            if (_seriesFromStudy.ContainsKey(studyInstanceUID))
                return _seriesFromStudy[studyInstanceUID];

            return Enumerable.Empty<DIRSeries>();
        }

        /// <summary>
        /// Lazy iterator: it reads the indexes when enumerated, not when called, and yields nothing
        /// for an unknown study UID. Images come series by series, in the order the series were
        /// assigned.
        /// </summary>
        public IEnumerable<DIRImage> GetImageFromStudy(string studyInstanceUID)
        {
            if (_seriesFromStudy.ContainsKey(studyInstanceUID))
            {
                foreach (var dirSeries in _seriesFromStudy[studyInstanceUID])
                {
                    if (_imagesFromSeries.ContainsKey(dirSeries.SeriesInstanceUID))
                    {
                        foreach (var dirImage in _imagesFromSeries[dirSeries.SeriesInstanceUID])
                        {
                            yield return dirImage;
                        }
                    }
                }
            }
        }

        public IEnumerable<DIRImage> GetImageFromSeries(string seriesInstanceUID)
        {
            if (_imagesFromSeries.ContainsKey(seriesInstanceUID))
                return _imagesFromSeries[seriesInstanceUID];

            return Enumerable.Empty<DIRImage>();
        }

        /// <summary>
        /// Walks the hierarchy depth first: each patient is followed by its studies, each study by
        /// its series, each series by its images. Records are written in this order, and InitItems
        /// computes offsets for it. Records not linked to an emitted parent are skipped.
        /// </summary>
        IEnumerable<DIRItem> GetDIRItems()
        {
            foreach (var patient in Patients)
            {
                yield return patient;

                // A patient with no studies, or a study or series with no children, yields no
                // records below it.
                foreach (var study in _studiesKeyPatient.ContainsKey(patient) ? _studiesKeyPatient[patient] : Enumerable.Empty<DIRStudy>())
                {
                    yield return study;

                    foreach (var series in GetSeriesFromStudy(study.StudyInstanceUID))
                    {
                        yield return series;

                        foreach (var image in GetImageFromSeries(series.SeriesInstanceUID))
                        {
                            yield return image;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the sibling link as a 4-byte unsigned value from bytes 8 to 11 of the record's
        /// binary data, in BitConverter's machine byte order. SetOffsetNextDirectory writes the
        /// same four bytes.
        /// </summary>
        uint GetOffsetNextDirectory(Item item)
        {
            return System.BitConverter.ToUInt32(((BinaryData)item.Data).Data, 8);
        }

        void SetOffsetNextDirectory(Item item, uint value)
        {
            var bytes = System.BitConverter.GetBytes(value);
            var data = ((BinaryData)item.Data).Data;
            data[8] = bytes[0];
            data[9] = bytes[1];
            data[10] = bytes[2];
            data[11] = bytes[3];
        }

        /// <summary>
        /// Same as the sibling link but at bytes 30 to 33. InitItems treats zero here as meaning no
        /// child has been linked yet.
        /// </summary>
        uint GetOffsetChildDirectory(Item item)
        {
            return System.BitConverter.ToUInt32(((BinaryData)item.Data).Data, 30);
        }

        void SetOffsetChildDirectory(Item item, uint value)
        {
            var bytes = System.BitConverter.GetBytes(value);
            var data = ((BinaryData)item.Data).Data;
            data[30] = bytes[0];
            data[31] = bytes[1];
            data[32] = bytes[2];
            data[33] = bytes[3];
        }

        /// <summary>
        /// On entry offset must be the byte position where the first record item will start; on
        /// return it points just past the last item.
        /// </summary>
        protected Item[] InitItems(ref uint offset)
        {
            var items = new List<Item>();

            Item patient = null;
            Item study = null;
            Item series = null;
            Item image = null;

            foreach (var dirItem in GetDIRItems())
            {
                items.Add(dirItem.ToItem());

                if (dirItem is DIRPatient)
                {
                    // A new patient extends the previous patient's sibling chain by pointing that
                    // patient at this record's start.
                    if (patient != null)
                        SetOffsetNextDirectory(patient, offset);

                    patient = items[items.Count - 1];
                    _offsetLastPatient = offset;
                    // Clearing the lower trackers stops this patient's first study from being
                    // linked as a sibling of the previous patient's last study.
                    study = null;
                    series = null;
                    image = null;
                }

                if (dirItem is DIRStudy)
                {
                    if (study != null)
                        SetOffsetNextDirectory(study, offset);

                    // Only the first study sets the patient's child link, because later studies
                    // find it non-zero. This relies on ToItem leaving that field zero.
                    if (patient != null && GetOffsetChildDirectory(patient) == 0)
                        SetOffsetChildDirectory(patient, offset);

                    study = items[items.Count - 1];
                    series = null;
                    image = null;
                }

                if (dirItem is DIRSeries)
                {
                    if (series != null)
                        SetOffsetNextDirectory(series, offset);

                    if (study != null && GetOffsetChildDirectory(study) == 0)
                        SetOffsetChildDirectory(study, offset);

                    series = items[items.Count - 1];
                    image = null;
                }

                if (dirItem is DIRImage)
                {
                    if (image != null)
                        SetOffsetNextDirectory(image, offset);

                    if (series != null && GetOffsetChildDirectory(series) == 0)
                        SetOffsetChildDirectory(series, offset);

                    image = items[items.Count - 1];
                }

                // Each record is an item whose encoding adds an 8-byte tag and length header to
                // its data. Example: a patient starting at 400 with 100 data bytes puts the next
                // record at 508.
                offset += items[items.Count - 1].Data.Length + 8;
            }

            return items.ToArray();
        }

        public ElementSet ToElementSet()
        {
            var result = new ElementSet();

            var ec = new Util.ElementCreator(Tag.TRANSFER_SYNTAX_UID, TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN);
            // Every meta element is built for explicit VR little endian, the transfer syntax the
            // file declares here.
            result.Add(ec.Create(new UID(TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN)));

            ec = new Util.ElementCreator(Tag.MEDIA_STORAGE_SOP_CLASS_UID, TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN);
            result.Add(ec.Create(new UID(SOPClassUID.MEDIA_STORAGE_DIRECTORY)));

            ec = new Util.ElementCreator(Tag.MEDIA_STORAGE_SOP_INSTANCE_UID, TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN);
            result.Add(ec.Create(new UID(SOPInstanceUID)));

            ec = new Util.ElementCreator(Tag.IMPLEMENTATION_CLASS_UID, TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN);
            result.Add(ec.Create(new UID(ImplementationClassUID)));

            ec = new Util.ElementCreator(Tag.IMPLEMENTATION_VERSION_NAME, TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN);
            result.Add(ec.Create("ISO 2022 IR 6", StringVR.SH, ImplementationVersionName));

            ec = new Util.ElementCreator(Tag.FILE_META_INFORMATION_VERSION, TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN);
            result.Add(ec.Create(false, new FileMetaInformationVersion().ToBinary()));


            // Group 2's length is taken before its own group length element is added, so the value
            // leaves that element out.
            uint offset = result.GetGroupLength(0x0002);

            ec = new Util.ElementCreator(0x0002, 0x0000, TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN);
            result.Add(ec.Create(offset));

            offset += 12; // File Meta Information Group Length의 element 크기
            offset += 4; // DICM Size
            offset += 128; // Preamble Size


            // Offset now marks where group 4 data begins in the file. With a group 2 length of
            // 190, it is 190 + 12 + 4 + 128 = 334.
            ec = new Util.ElementCreator(Tag.FILE_SET_ID, TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN);

            // Without a file-set ID, an element with VR CS and no value is written, so the element
            // is present either way.
            if (string.IsNullOrEmpty(FileSetID))
            {
                ec.VR = VR.CS;
                result.Add(ec.Create());
            }
            else
                result.Add(ec.Create(new CodeString(FileSetID, true)));

            // Both root offsets start as 4-byte zero placeholders. This lets group 4's length, and
            // with it the record start, be measured before their real values are known. Replacing
            // them later keeps that length unchanged.
            ec = new Util.ElementCreator(Tag.OFFSET_FIRST_ROOT_DIRECTORY, TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN);
            result.Add(ec.Create(0u));

            ec = new Util.ElementCreator(Tag.OFFSET_LAST_ROOT_DIRECTORY, TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN);
            result.Add(ec.Create(0u));

            ec = new Util.ElementCreator(Tag.FILE_SET_CONSISTENCY_FLAG, TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN);
            result.Add(ec.Create(false, ushort.MinValue));

            // After the next line, offset is the start of the first record item, which is also the
            // position of the first root record.
            offset += result.GetGroupLength(0x0004);
            offset += 12; // Directory Record Sequence의 element 크기

            ec = new Util.ElementCreator(Tag.OFFSET_FIRST_ROOT_DIRECTORY, TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN);
            // Remove before Add replaces the placeholder instead of adding a second element with
            // the same tag.
            result.Remove(Tag.OFFSET_FIRST_ROOT_DIRECTORY);
            result.Add(ec.Create(offset));

            ec = new Util.ElementCreator(Tag.DIRECTORY_RECORD_SEQUENCE, TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN);
            // InitItems notes where the last root (PATIENT) record starts; that is the last-root value.
            result.Add(ec.Create(false, InitItems(ref offset)));

            // Must follow InitItems, which sets _offsetLastPatient. If Patients is empty, the
            // field keeps its earlier value, zero on a new instance.
            ec = new Util.ElementCreator(Tag.OFFSET_LAST_ROOT_DIRECTORY, TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN);
            result.Remove(Tag.OFFSET_LAST_ROOT_DIRECTORY);
            result.Add(ec.Create(_offsetLastPatient));

            return result;
        }
    }
}
