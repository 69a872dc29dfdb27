/*
 * Builds an in-memory DICOMDIR model, a DIR holding flat arrays of patients, studies, series and
 * images, in one of two ways: by scanning a folder of DICOM Part 10 files, or by parsing an
 * existing DICOMDIR stream. ReadFolder parses each file through ReadElementSet and groups the
 * files that carry pixel data by Study, Series and SOP Instance UID, counting series and instances
 * as it goes. Read(string) opens a file and hands the stream to Read(Stream), which walks the
 * directory record sequence and links each record to the latest record of the level above. Both
 * paths use the same default character set and fold each series' modality into its study's
 * ModalitiesInStudy in the same way.
 */
using CALVATIA.DICOM3;
using CALVATIA.DICOM3.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;

namespace CALVATIA.DICOM3.IO
{
    /// <summary>
    /// Its one piece of shared state is the UIDCreator field at the end, which stamps the DIRs that
    /// ReadFolder builds.
    /// </summary>
    public static class DIRReader
    {
        /// <summary>
        /// Scans the folder on a thread-pool task and resolves to null when the folder is missing
        /// or no file yields a study. progress is called on that pool thread with (total file
        /// count, 1-based file index, exception or null). A file whose parsing throws is reported
        /// twice: first with the exception, then with null, because set is reset to null after the
        /// catch.
        /// </summary>
        public static Task<DIR> ReadFolder(string folder, bool includeSubFolder, Action<int, int, Exception> progress)
        {
            return Task.Run(() =>
            {
                var folderObj = new DirectoryInfo(folder);
                if (!folderObj.Exists) return null;
                // With includeSubFolder set, files in nested folders are returned too, and their
                // path relative to the root later becomes ReferencedFileID.
                var opt = includeSubFolder ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                // The "*" pattern takes every file, including a DICOMDIR or non-DICOM files; these
                // drop out later at the marker check in ReadElementSet or the pixel data test.
                var files = folderObj.GetFiles("*", opt);
                if (files == null) return null;
                var totalFileCount = files.Length;
                // Studies, series and images are keyed by instance UID so that many files of one
                // study or series fold into a single entry; patients is a plain list because a
                // patient is only created together with a new study.
                var patients = new List<DIRPatient>();
                var studies = new Dictionary<string, DIRStudy>();
                var series = new Dictionary<string, DIRSeries>();
                var images = new Dictionary<string, DIRImage>();
                // Length of the root path exactly as passed; it is cut from each file's full name
                // to form ReferencedFileID.
                var rootFolderPathLength = folder.Length;
                // Incremented at the top of the loop, so the n-th file is reported as index n.
                var fileIndex = 0;
                foreach (var file in files)
                {
                    fileIndex++;
                    // The stream stays open for the whole record because fs.Length is read later
                    // for FileSize. The stream is opened outside the try, so an exception here is
                    // not routed to progress; it escapes the loop and faults the returned task.
                    using (var fs = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        try
                        {
                            ElementSet set = null;
                            // A parse failure is reported with its exception here and then handled
                            // like a non-DICOM file just below.
                            try
                            {
                                set = ReadElementSet(fs);
                            }
                            catch (Exception err)
                            {
                                progress(totalFileCount, fileIndex, err);
                                set = null;
                            }
                            if (set == null)
                            {
                                progress(totalFileCount, fileIndex, null);
                                continue;
                            }
                            // Only files with Pixel Data become image records; e.g. a DICOMDIR
                            // lying in the folder still advances progress but adds nothing.
                            if (!set.Contains(Tag.PIXEL_DATA))
                            {
                                progress(totalFileCount, fileIndex, null);
                                continue;
                            }
                            //Get this file's data
                            var charSet = new string[] { "ISO 2022 IR 6" };
                            if (set.Contains(Tag.SPECIFIC_CHARACTER_SET))
                            {
                                string[] characterSetString = DataReader.ReadStringArray(set[Tag.SPECIFIC_CHARACTER_SET]);
                                if (characterSetString != null && characterSetString.Length > 0)
                                {
                                    charSet = characterSetString;
                                }
                            }

                            // Read without a Contains check, as are the series and SOP instance
                            // UIDs below; any exception from these reads lands in the outer catch
                            // and is reported with this file's index.
                            var studyInstanceUID = DataReader.ReadString(set[Tag.STUDY_INSTANCE_UID]);
                            DIRStudy study;
                            // The first file seen for a study fills every study and patient field;
                            // later files of that study only add series and images, so differing
                            // patient data in them is ignored.
                            if (studies.ContainsKey(studyInstanceUID))
                            {
                                study = studies[studyInstanceUID];
                            }
                            else
                            {
                                //새로운 Study, 따라서 새로운 Patient
                                var patient = new DIRPatient(charSet);
                                // Patients are never merged by Patient ID, so one person with two
                                // studies appears as two DIRPatient entries. Free-text values such
                                // as name, ID and comments are decoded with charSet, while dates
                                // and coded values like sex are read without it.
                                if (set.Contains(Tag.PATIENT_BIRTH_DATE)) patient.PatientBirthDate = DataReader.ReadDateString(set[Tag.PATIENT_BIRTH_DATE]);
                                if (set.Contains(Tag.PATIENT_COMMENTS)) patient.PatientComments = DataReader.ReadString(set[Tag.PATIENT_COMMENTS], charSet);
                                if (set.Contains(Tag.PATIENT_ID)) patient.PatientID = DataReader.ReadString(set[Tag.PATIENT_ID], charSet);
                                if (set.Contains(Tag.PATIENT_NAME)) patient.PatientName = DataReader.ReadString(set[Tag.PATIENT_NAME], charSet);
                                if (set.Contains(Tag.PATIENT_SEX)) patient.PatientSex = DataReader.ReadString(set[Tag.PATIENT_SEX]);

                                study = new DIRStudy(patient, charSet);
                                if (set.Contains(Tag.ACCESSION_NUMBER)) study.AccessionNumber = DataReader.ReadString(set[Tag.ACCESSION_NUMBER], charSet);
                                if (set.Contains(Tag.MODALITIES_IN_STUDY))
                                {
                                    study.ModalitiesInStudy = DataReader.ReadString(set[Tag.MODALITIES_IN_STUDY]);
                                    if (!String.IsNullOrEmpty(study.ModalitiesInStudy))
                                    {
                                        // DICOM separates multiple values with a backslash; here
                                        // they become space-separated, e.g. "CT\PT" gives "CT PT",
                                        // the same form the series merge below appends to.
                                        study.ModalitiesInStudy = study.ModalitiesInStudy.Replace(@"\", " ");
                                    }
                                }
                                if (set.Contains(Tag.STUDY_DATE)) study.StudyDate = DataReader.ReadDateString(set[Tag.STUDY_DATE]);
                                if (set.Contains(Tag.STUDY_DESCRIPTION)) study.StudyDescription = DataReader.ReadString(set[Tag.STUDY_DESCRIPTION], charSet);
                                if (set.Contains(Tag.STUDY_ID)) study.StudyID = DataReader.ReadString(set[Tag.STUDY_ID], charSet);
                                //NumberOfStudyRelatedSeries는 나중에 채움. 일단 0.
                                //NumberOfStudyRelatedInstances는 나중에 채움. 일단 0.
                                if (set.Contains(Tag.PATIENT_AGE)) study.PatientAge = DataReader.ReadString(set[Tag.PATIENT_AGE]);
                                if (set.Contains(Tag.STUDY_INSTANCE_UID)) study.StudyInstanceUID = studyInstanceUID;
                                if (set.Contains(Tag.STUDY_TIME)) study.StudyTime = DataReader.ReadTimeString(set[Tag.STUDY_TIME]);
                                
                                // Both collections grow only here and together, so patients and
                                // studies always have the same count.
                                studies.Add(studyInstanceUID, study);
                                patients.Add(patient);
                            }
                            
                            // Series are looked up across the whole folder by UID alone; an
                            // existing series keeps the study UID of the file that first
                            // introduced it.
                            var seriesInstanceUID = DataReader.ReadString(set[Tag.SERIES_INSTANCE_UID]);
                            DIRSeries serie;
                            if (series.ContainsKey(seriesInstanceUID))
                            {
                                serie = series[seriesInstanceUID];
                            }
                            else
                            {
                                // Links to its study by UID, not by reference; DIRImage below
                                // links to its series the same way.
                                serie = new DIRSeries(studyInstanceUID, charSet);
                                if (set.Contains(Tag.MODALITY))
                                {
                                    serie.Modality = DataReader.ReadString(set[Tag.MODALITY]);

                                    // Runs only when a series is new, so each series contributes
                                    // at most once. E.g. a study holding "CT" plus a new series
                                    // with modality "PT" ends with "CT PT". A modality already
                                    // contained in the string is not appended again, and an empty
                                    // study value is simply replaced.
                                    if (!String.IsNullOrEmpty(study.ModalitiesInStudy))
                                    {
                                        //스터디레벨에서 모달리 이름을 이미 만들어준 적이 있다면...
                                        if (!String.IsNullOrEmpty(serie.Modality) && !study.ModalitiesInStudy.Contains(serie.Modality))
                                        {
                                            study.ModalitiesInStudy += " " + serie.Modality;
                                        }
                                    }
                                    else
                                    {
                                        study.ModalitiesInStudy = serie.Modality;
                                    }
                                }
                                if (set.Contains(Tag.SERIES_DATE)) serie.SeriesDate = DataReader.ReadDateString(set[Tag.SERIES_DATE]);
                                if (set.Contains(Tag.SERIES_DESCRIPTION)) serie.SeriesDescription = DataReader.ReadString(set[Tag.SERIES_DESCRIPTION], charSet);
                                if (set.Contains(Tag.SERIES_INSTANCE_UID)) serie.SeriesInstanceUID = seriesInstanceUID;
                                if (set.Contains(Tag.SERIES_NUMBER)) serie.SeriesNumber = DataReader.ReadString(set[Tag.SERIES_NUMBER]);
                                if (set.Contains(Tag.SERIES_TIME)) serie.SeriesTime = DataReader.ReadTimeString(set[Tag.SERIES_TIME]);
                                //NumberOfSeriesRelatedInstances는 나중에 채움. 일단 0.
                                //BodyPartExamined
                                if (set.Contains(Tag.BODY_PART_EXAMINED)) serie.BodyPartExamined = DataReader.ReadString(set[Tag.BODY_PART_EXAMINED], charSet);
                                series.Add(seriesInstanceUID, serie);
                                // Counted only when the series is created, so a series spread over
                                // many files adds one to its study.
                                study.NumberOfStudyRelatedSeries++;
                            }

                            //Pixel Data가 있는 최하위 인스턴스
                            var sopInstanceUID = DataReader.ReadString(set[Tag.SOP_INSTANCE_UID]);
                            // A SOP Instance UID seen before, e.g. the same image copied into two
                            // subfolders, is skipped: it still reaches progress but adds no image
                            // and raises no counter.
                            if (!images.ContainsKey(sopInstanceUID))
                            {
                                var image = new DIRImage(seriesInstanceUID, charSet);
                                if (set.Contains(Tag.IMAGE_TYPE)) image.ImageType = DataReader.ReadString(set[Tag.IMAGE_TYPE]);
                                if (set.Contains(Tag.INSTANCE_NUMBER)) image.InstanceNumber = DataReader.ReadString(set[Tag.INSTANCE_NUMBER]);
                                if (set.Contains(Tag.SOP_CLASS_UID)) image.ReferencedSOPClassUIDInFile = DataReader.ReadString(set[Tag.SOP_CLASS_UID]);
                                image.ReferencedSOPInstanceUIDInFile = sopInstanceUID;
                                if (set.Contains(Tag.TRANSFER_SYNTAX_UID)) image.ReferencedTransferSyntaxUIDInFile = DataReader.ReadString(set[Tag.TRANSFER_SYNTAX_UID]);
                                image.SOPInstanceUID = sopInstanceUID;
                                image.StudyInstanceUID = studyInstanceUID;
                                // Assumes folder has no trailing separator; the path separators
                                // become DICOM's backslash and the leading one is trimmed, so, e.g.,
                                // "/data" and "/data/a/b.dcm" give "a\b.dcm".
                                image.ReferencedFileID = file.FullName.Substring(rootFolderPathLength).Replace(Path.DirectorySeparatorChar, '\\').TrimStart('\\');
                                // Size in bytes of the stream opened for this file.
                                image.FileSize = fs.Length;
                                image.NumberOfFrames = 1;
                                // ReadInt32 returns a nullable, and a null result falls back to
                                // the single-frame default set just above.
                                if (set.Contains(Tag.NUMBER_OF_FRAMES)) image.NumberOfFrames = DataReader.ReadInt32(set[Tag.NUMBER_OF_FRAMES]) ?? 1;

                                images.Add(sopInstanceUID, image);
                                study.NumberOfStudyRelatedInstances++;
                                serie.NumberOfSeriesRelatedInstances++;
                            }
                            // Success path: one progress call per processed file.
                            progress(totalFileCount, fileIndex, null);
                        }
                        catch (Exception err)
                        {
                            // Any failure after parsing, e.g. in the UID reads, is reported with
                            // its exception. A study or series already added for this file stays
                            // in the dictionaries.
                            progress(totalFileCount, fileIndex, err);
                        }
                    }
                }
                // No file produced a study, so no DIR is built.
                if (patients.Count == 0) return null;
                // Only an in-memory model: FilePath names where a DICOMDIR would sit in the root
                // folder, but nothing is written here. FileSetID is left empty, and each call
                // draws a fresh SOP Instance UID from the shared generator.
                return new DIR
                {
                    Patients = patients.ToArray(),
                    Studies = studies.Values.ToArray(),
                    Series = series.Values.ToArray(),
                    Images = images.Values.ToArray(),
                    FileSetID = "",
                    ImplementationClassUID = "1.2.392.100224.1.2002",
                    ImplementationVersionName = "3.0",
                    SOPInstanceUID = (string)UIDCreator.Create(),
                    FilePath = Path.Combine(folder, "DICOMDIR")
                };
            });
        }

        /// <summary>
        /// Returns null instead of throwing when the stream is null, shorter than 132 bytes or
        /// missing the DICM marker, so ReadFolder can skip such files. Exceptions from
        /// ElementReader still propagate to ReadFolder's catch.
        /// </summary>
        private static ElementSet ReadElementSet(Stream input)
        {
            if (input == null) return null;
            using (var reader = new ElementReader(input, true))
            {
                // This check runs before the marker read, so none of the four ReadByte calls can
                // hit the end of the stream.
                if (input.Length < 132) return null; //128(Preamble) + 4(DICM Prefix) + ???(MetaToken) + ???(Element)
                input.Position = 128; //DICM 위치.
                // The four bytes are combined big-endian and compared with 0x4449434D, the ASCII
                // codes 0x44 'D', 0x49 'I', 0x43 'C', 0x4D 'M'. After the check the position is
                // 132, where element reading starts.
                if (((input.ReadByte() << 24) + (input.ReadByte() << 16) + (input.ReadByte() << 8) + input.ReadByte()) != 0x4449434D) return null;

                //[0]파일 전체 길이 -[1]현재 읽고 있는 포인터 위치보다 크면 루프
                var total = input.Length;
                var output = new ElementSet();
                while (total > input.Position) //파일 끝까지 읽기
                {
                    // The loop ends only because each Read advances the stream position. File meta
                    // elements land in the same flat set, which is why ReadFolder can look up
                    // Transfer Syntax UID there.
                    var e = reader.Read();
                    output.Add(e);
                }
                return output;
            }
        }

        /// <summary>
        /// Returns null when the file does not exist, but lets exceptions from Read(Stream) for
        /// malformed content propagate. On success, FilePath is set to the absolute path of the
        /// file that was read.
        /// </summary>
        public static DIR Read(string file)
        {
            var f = new FileInfo(file);
            if (!f.Exists) return null;

            using (var fs = f.Open(FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var output = Read(fs);
                if (output == null) return null;
                output.FilePath = f.FullName;
                return output;
            }
        }

        /// <summary>
        /// Throws a bare Exception on null input, a stream under 132 bytes, a missing DICM marker,
        /// or a stream that ends without a Directory Record Sequence. It returns as soon as that
        /// sequence is processed, so only top-level elements that precede it in the stream, such as
        /// File-set ID, fill their DIR fields.
        /// </summary>
        public static DIR Read(Stream input)
        {
            if (input == null) throw new Exception();

            using (var reader = new ElementReader(input, true))
            {
                if (input.Length < 132) throw new Exception();
                input.Position = 128;
                if (((input.ReadByte() << 24) + (input.ReadByte() << 16) + (input.ReadByte() << 8) + input.ReadByte()) != 0x4449434D) throw new Exception();
                var output = new DIR();
                var total = input.Length;
                while (total > input.Position) //파일 끝까지 읽기
                {
                    var e = reader.Read();
                    // Tags not listed here are read and discarded.
                    switch (e.Tag)
                    {
                        // Media Storage SOP Instance UID from the file meta group becomes the
                        // DIR's own SOPInstanceUID, the field ReadFolder fills with a generated
                        // UID.
                        case Tag.MEDIA_STORAGE_SOP_INSTANCE_UID:
                            output.SOPInstanceUID = DataReader.ReadString(e);
                            break;
                        case Tag.IMPLEMENTATION_CLASS_UID:
                            output.ImplementationClassUID = DataReader.ReadString(e);
                            break;
                        case Tag.IMPLEMENTATION_VERSION_NAME:
                            output.ImplementationVersionName = DataReader.ReadString(e);
                            break;
                        case Tag.FILE_SET_ID:
                            output.FileSetID = DataReader.ReadString(e);
                            break;
                        case Tag.DIRECTORY_RECORD_SEQUENCE:
                            var patients = new List<DIRPatient>();
                            var studies = new List<DIRStudy>();
                            var series = new List<DIRSeries>();
                            var images = new List<DIRImage>();
                            // Records are taken in stream order, and each item's elements are
                            // gathered into an ElementSet so tags can be looked up by key.
                            foreach (var item in reader.Read(e))
                            {
                                if (item.HasItems)
                                {
                                    var itemSet = new ElementSet();
                                    foreach (var sq in reader.Read(item))
                                    {
                                        itemSet.Add(sq);
                                    }
                                    // Items lacking a record type add no record.
                                    if (!itemSet.Contains(Tag.DIRECTORY_RECORD_TYPE)) continue;
                                    var recordType = DataReader.ReadString(itemSet[Tag.DIRECTORY_RECORD_TYPE]);
                                    // Each record is decoded with its own Specific Character Set,
                                    // defaulting to the same repertoire as ReadFolder.
                                    var charSet = new string[] { "ISO 2022 IR 6" };
                                    if (itemSet.Contains(Tag.SPECIFIC_CHARACTER_SET))
                                    {
                                        string[] characterSetString = DataReader.ReadStringArray(itemSet[Tag.SPECIFIC_CHARACTER_SET]);
                                        if (characterSetString.Length > 0)
                                        {
                                            charSet = characterSetString;
                                        }
                                    }
                                    // Parents are inferred from order, not from record offset
                                    // links: a STUDY belongs to the last PATIENT read, a SERIES to
                                    // the last STUDY, an IMAGE to the last SERIES and STUDY. E.g.
                                    // PATIENT, STUDY A, SERIES 1, IMAGE, STUDY B, SERIES 2 puts
                                    // SERIES 2 under study B. A child read before any parent makes
                                    // the index Count - 1 equal -1, and List throws
                                    // ArgumentOutOfRangeException out of Read.
                                    switch (recordType)
                                    {
                                        case "PATIENT":
                                            var patient = new DIRPatient(charSet);
                                            patients.Add(patient);
                                            //PATIENT를 읽었다는 근거는 STUDY가 나오면 STUDY에 대한 PATIENT가 여기 있단 뜻이므로 바로 읽지 않고 캐시해둠.
                                            if (itemSet.Contains(Tag.PATIENT_BIRTH_DATE)) patient.PatientBirthDate = DataReader.ReadDateString(itemSet[Tag.PATIENT_BIRTH_DATE]);//ValueSyntax.Date
                                            if (itemSet.Contains(Tag.PATIENT_COMMENTS)) patient.PatientComments = DataReader.ReadString(itemSet[Tag.PATIENT_COMMENTS], charSet);//ValueSyntax.String
                                            if (itemSet.Contains(Tag.PATIENT_ID)) patient.PatientID = DataReader.ReadString(itemSet[Tag.PATIENT_ID], charSet);//ValueSyntax.String
                                            if (itemSet.Contains(Tag.PATIENT_NAME)) patient.PatientName = DataReader.ReadString(itemSet[Tag.PATIENT_NAME], charSet);//ValueSyntax.String
                                            if (itemSet.Contains(Tag.PATIENT_SEX)) patient.PatientSex = DataReader.ReadString(itemSet[Tag.PATIENT_SEX]);//ValueSyntax.CodeString
                                            break;
                                        case "STUDY":
                                            // Keeps a reference to the patient object itself,
                                            // while series and images keep parent UIDs.
                                            var study = new DIRStudy(patients[patients.Count - 1], charSet);
                                            studies.Add(study);
                                            if (itemSet.Contains(Tag.ACCESSION_NUMBER)) study.AccessionNumber = DataReader.ReadString(itemSet[Tag.ACCESSION_NUMBER], charSet);//ValueSyntax.String
                                            if (itemSet.Contains(Tag.MODALITIES_IN_STUDY))//ValueSyntax.CodeString
                                            {
                                                study.ModalitiesInStudy = DataReader.ReadString(itemSet[Tag.MODALITIES_IN_STUDY]);
                                                if (!String.IsNullOrEmpty(study.ModalitiesInStudy))
                                                {
                                                    study.ModalitiesInStudy = study.ModalitiesInStudy.Replace(@"\", " ");
                                                }
                                            }
                                            if (itemSet.Contains(Tag.STUDY_DATE)) study.StudyDate = DataReader.ReadDateString(itemSet[Tag.STUDY_DATE]);//ValueSyntax.Date
                                            if (itemSet.Contains(Tag.STUDY_DESCRIPTION)) study.StudyDescription = DataReader.ReadString(itemSet[Tag.STUDY_DESCRIPTION], charSet);//ValueSyntax.String
                                            if (itemSet.Contains(Tag.PATIENT_AGE)) study.PatientAge = DataReader.ReadString(itemSet[Tag.PATIENT_AGE]);//ValueSyntax.AgeString
                                            if (itemSet.Contains(Tag.STUDY_ID)) study.StudyID = DataReader.ReadString(itemSet[Tag.STUDY_ID], charSet);//ValueSyntax.String
                                            if (itemSet.Contains(Tag.STUDY_INSTANCE_UID)) study.StudyInstanceUID = DataReader.ReadString(itemSet[Tag.STUDY_INSTANCE_UID]);//ValueSyntax.UI
                                            if (itemSet.Contains(Tag.STUDY_TIME)) study.StudyTime = DataReader.ReadTimeString(itemSet[Tag.STUDY_TIME]);//ValueSyntax.Time
                                            break;
                                        case "SERIES":
                                            // The parent study UID is copied when the series is
                                            // created, from the most recent study.
                                            var serie = new DIRSeries(studies[studies.Count - 1].StudyInstanceUID, charSet);
                                            series.Add(serie);
                                            if (itemSet.Contains(Tag.MODALITY))//ValueSyntax.CodeString
                                            {
                                                serie.Modality = DataReader.ReadString(itemSet[Tag.MODALITY]);
                                                var parentStudy = studies[studies.Count - 1];
                                                // The STUDY record's own ModalitiesInStudy is
                                                // extended with each series modality it does not yet
                                                // contain, exactly as in ReadFolder.
                                                if (!String.IsNullOrEmpty(parentStudy.ModalitiesInStudy))
                                                {
                                                    //스터디레벨에서 모달리 이름을 이미 만들어준 적이 있다면...
                                                    if (!String.IsNullOrEmpty(serie.Modality) && !parentStudy.ModalitiesInStudy.Contains(serie.Modality))
                                                    {
                                                        parentStudy.ModalitiesInStudy += " " + serie.Modality;
                                                    }
                                                }
                                                else
                                                {
                                                    parentStudy.ModalitiesInStudy = serie.Modality;
                                                }
                                            }
                                            if (itemSet.Contains(Tag.SERIES_DATE)) serie.SeriesDate = DataReader.ReadDateString(itemSet[Tag.SERIES_DATE]);//ValueSyntax.Date
                                            if (itemSet.Contains(Tag.SERIES_DESCRIPTION)) serie.SeriesDescription = DataReader.ReadString(itemSet[Tag.SERIES_DESCRIPTION], charSet);//ValueSyntax.String
                                            if (itemSet.Contains(Tag.SERIES_INSTANCE_UID)) serie.SeriesInstanceUID = DataReader.ReadString(itemSet[Tag.SERIES_INSTANCE_UID]);//ValueSyntax.UI
                                            if (itemSet.Contains(Tag.SERIES_NUMBER)) serie.SeriesNumber = DataReader.ReadString(itemSet[Tag.SERIES_NUMBER]);//ValueSyntax.IS
                                            if (itemSet.Contains(Tag.SERIES_TIME)) serie.SeriesTime = DataReader.ReadTimeString(itemSet[Tag.SERIES_TIME]);//ValueSyntax.Time
                                            if (itemSet.Contains(Tag.BODY_PART_EXAMINED)) serie.BodyPartExamined = DataReader.ReadString(itemSet[Tag.BODY_PART_EXAMINED], charSet);//ValueSyntax.CodeString
                                            studies[studies.Count - 1].NumberOfStudyRelatedSeries++;
                                            break;
                                        case "IMAGE":
                                            // The image belongs to the most recent series; its
                                            // StudyInstanceUID is taken below from the most recent
                                            // study.
                                            var image = new DIRImage(series[series.Count - 1].SeriesInstanceUID, charSet);
                                            images.Add(image);
                                            if (itemSet.Contains(Tag.IMAGE_TYPE)) image.ImageType = DataReader.ReadString(itemSet[Tag.IMAGE_TYPE]);//ValueSyntax.CodeString
                                            if (itemSet.Contains(Tag.INSTANCE_NUMBER)) image.InstanceNumber = DataReader.ReadString(itemSet[Tag.INSTANCE_NUMBER]);//ValueSyntax.IS
                                            if (itemSet.Contains(Tag.REFERENCED_FILE_ID))
                                            {
                                                image.ReferencedFileID = DataReader.ReadString(itemSet[Tag.REFERENCED_FILE_ID], charSet);//ValueSyntax.CodeString
                                                // A leading backslash is trimmed so IDs match
                                                // ReadFolder's relative form, e.g. "\IMG\0001"
                                                // becomes "IMG\0001".
                                                if (!String.IsNullOrEmpty(image.ReferencedFileID)) image.ReferencedFileID = image.ReferencedFileID.TrimStart('\\');
                                            }
                                            if (itemSet.Contains(Tag.REFERENCED_SOP_CLASS_UID_IN_FILE)) image.ReferencedSOPClassUIDInFile = DataReader.ReadString(itemSet[Tag.REFERENCED_SOP_CLASS_UID_IN_FILE]);//ValueSyntax.UI
                                            if (itemSet.Contains(Tag.REFERENCED_SOP_INSTANCE_UID_IN_FILE)) image.ReferencedSOPInstanceUIDInFile = DataReader.ReadString(itemSet[Tag.REFERENCED_SOP_INSTANCE_UID_IN_FILE]);//ValueSyntax.UI
                                            if (itemSet.Contains(Tag.REFERENCED_TRANSFER_SYNTAX_UID_IN_FILE)) image.ReferencedTransferSyntaxUIDInFile = DataReader.ReadString(itemSet[Tag.REFERENCED_TRANSFER_SYNTAX_UID_IN_FILE]);//ValueSyntax.UI
                                            if (itemSet.Contains(Tag.SOP_INSTANCE_UID)) image.SOPInstanceUID = DataReader.ReadString(itemSet[Tag.SOP_INSTANCE_UID]);//ValueSyntax.UI
                                            // Unlike ReadFolder, NumberOfFrames is not preset to 1
                                            // here, so a record without the tag keeps whatever
                                            // DIRImage starts with.
                                            if (itemSet.Contains(Tag.NUMBER_OF_FRAMES)) image.NumberOfFrames = DataReader.ReadInt32(itemSet[Tag.NUMBER_OF_FRAMES]) ?? 1;

                                            image.StudyInstanceUID = studies[studies.Count - 1].StudyInstanceUID;
                                            studies[studies.Count - 1].NumberOfStudyRelatedInstances++;
                                            series[series.Count - 1].NumberOfSeriesRelatedInstances++;
                                            break;
                                        default:
                                            // continue skips the array refresh below; unknown
                                            // record types add nothing, so nothing is lost.
                                            continue;
                                    }
                                }
                                // Runs after every item and rebuilds all four arrays, so the last
                                // refresh holds every record. If the sequence yields no items,
                                // these properties are never assigned.
                                output.Patients = patients.ToArray();
                                output.Studies = studies.ToArray();
                                output.Series = series.ToArray();
                                output.Images = images.ToArray();
                            }
                            // Returns right after the first Directory Record Sequence; later
                            // top-level elements are not read.
                            return output;
                    }
                }
            }
            // Reached only when the stream ends without a Directory Record Sequence.
            throw new Exception();
        }

        /// <summary>
        /// One generator for the whole class, built once from a fixed root UID; every ReadFolder
        /// result draws its SOP Instance UID from it.
        /// </summary>
        private static UIDCreator UIDCreator = new UIDCreator(new UID("1.2.392.100224.1"), 1230u);
    }
}
