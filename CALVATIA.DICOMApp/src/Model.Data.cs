using CALVATIA.DICOM3;
using CALVATIA.DICOM3.Imaging;
using CALVATIA.DICOM3.Net.Entities;
using CALVATIA.DICOM3.Util;
using CALVATIA.DSP;
using CALVATIA.DSP.Entities;
using CALVATIA.DSP.Net;
using CALVATIA.DSP.Web;
using CALVATIA.ServiceModel;
using Jil;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using DateTime = System.DateTime;
using AuthConfig = CALVATIA.DSP.AuthConfig;
using PasswordConfig = CALVATIA.DSP.PasswordConfig;
using Product = CALVATIA.DSP.Entities.Product;

namespace CALVATIA.DICOMApp
{
    /// <summary>
    /// Interface members for import, edit, delete, trash, export, send, print.
    /// </summary>
    public partial class Model
    {
        #region Fields - Jobs

        /// <summary>
        /// Create, edit, delete, restore and print jobs keep their status in memory by id, as the
        /// export and storage jobs do in Resources; one cancel token per job id.
        /// </summary>
        private static readonly ConcurrentDictionary<string, CreateStatus> CreateStatuses = new ConcurrentDictionary<string, CreateStatus>();
        private static readonly ConcurrentDictionary<string, EditStatus> EditStatuses = new ConcurrentDictionary<string, EditStatus>();
        private static readonly ConcurrentDictionary<string, DeleteStatus> DeleteStatuses = new ConcurrentDictionary<string, DeleteStatus>();
        private static readonly ConcurrentDictionary<string, RestoreStatus> RestoreStatuses = new ConcurrentDictionary<string, RestoreStatus>();
        private static readonly ConcurrentDictionary<string, PrintStatus> PrintStatuses = new ConcurrentDictionary<string, PrintStatus>();
        private static readonly ConcurrentDictionary<string, CancellationTokenSource> JobCancels = new ConcurrentDictionary<string, CancellationTokenSource>();

        /// <summary>
        /// RemovedAt and DeletedAt of a trash row still in the trash box (TrashInstanceModel
        /// compares against this value).
        /// </summary>
        private static readonly DateTime TrashActive = new DateTime(1800, 1, 1);

        #endregion

        #region Methods - Jobs

        private static T FindJob<T>(ConcurrentDictionary<string, T> statuses, string id) where T : class
        {
            T status = null;
            if (!string.IsNullOrEmpty(id))
            {
                // Lookups use the lower-cased id, while AddJob stores the id as given, so a job is
                // found only through a lower-case stored id.
                statuses.TryGetValue(id.ToLower(), out status);
            }
            return status;
        }

        private static bool CancelJob<T>(ConcurrentDictionary<string, T> statuses, string id, Func<T, bool> running) where T : class
        {
            T status = FindJob(statuses, id);
            CancellationTokenSource cancel;
            // A job that has already finished, or whose id is unknown, returns false. A null or
            // empty id stops at FindJob, so ToLower is never reached on null.
            if (status == null || !running(status) || !JobCancels.TryGetValue(id.ToLower(), out cancel))
            {
                return false;
            }
            cancel.Cancel();
            return true;
        }

        private static CancellationToken AddJob<T>(ConcurrentDictionary<string, T> statuses, string id, T status)
        {
            CancellationTokenSource cancel = new CancellationTokenSource();
            // The token is registered before the status, so any status that can be found already
            // has its cancel source. TryAdd leaves an existing entry with the same id in place.
            JobCancels.TryAdd(id, cancel);
            statuses.TryAdd(id, status);
            return cancel.Token;
        }

        public CreateStatus FindCreateStatus(string id) => FindJob(CreateStatuses, id);

        public bool CancelCreate(string id) => CancelJob(CreateStatuses, id, s => s.Running);

        public EditStatus FindEditStatus(string id) => FindJob(EditStatuses, id);

        public bool CancelEdit(string id) => CancelJob(EditStatuses, id, s => s.Running);

        public DeleteStatus FindDeleteStatus(string id) => FindJob(DeleteStatuses, id);

        public bool CancelDelete(string id) => CancelJob(DeleteStatuses, id, s => s.Running);

        public RestoreStatus FindRestoreStatus(string id) => FindJob(RestoreStatuses, id);

        public bool CancelRestore(string id) => CancelJob(RestoreStatuses, id, s => s.Running);

        public PrintStatus FindPrintStatus(string id) => FindJob(PrintStatuses, id);

        public bool CancelPrint(string id) => CancelJob(PrintStatuses, id, s => s.Running);

        #endregion

        #region Methods - Temp files

        public string GetAccountTempFolder(string id)
        {
            return Path.Combine(GetTempFolder(), id);
        }

        /// <summary>
        /// Keeps an uploaded file of an open view under TempFolder/view/Temp/sender/name.
        /// </summary>
        public bool SaveTempFile(string id, string sender, string file, string name)
        {
            // Only an open view may keep uploads; the view id is matched in lower case.
            if (!File.Exists(file) || FindViewStatus(id.ToLower()) == null)
            {
                return false;
            }
            // Checked with the same parts that build destination, so the check and the copy see
            // the same path.
            if (!IsInsideFolder(GetTempFolder(), id.ToLower(), "Temp", sender, name))
            {
                return false;
            }
            string destination = Path.Combine(GetTempFolder(), id.ToLower(), "Temp", sender, name);
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            // A later upload with the same name replaces the earlier one.
            File.Copy(file, destination, true);
            return true;
        }

        public string GetTempFile(string id, string sender, string name)
        {
            string file = Path.Combine(GetTempFolder(), id.ToLower(), "Temp", sender, name);
            if (IsInsideFolder(GetTempFolder(), id.ToLower(), "Temp", sender, name) && File.Exists(file))
            {
                return file;
            }
            // Returns an empty string, not null, when the file is outside the folder or missing.
            return "";
        }

        public async Task<string> ToJpegLossLessAsync(string file, string account)
        {
            // Each conversion gets a random name, so concurrent imports do not overwrite each
            // other.
            string folder = Path.Combine(GetAccountTempFolder(account), "JpegLossLess");
            Directory.CreateDirectory(folder);
            try
            {
                return await DICOMFile.IfJpegLsThenToJpegLossLessAsync(file, Path.Combine(folder, Path.GetRandomFileName()));
            }
            catch (Exception ex)
            {
                // Not a readable DICOM file: it goes on unconverted and the import reports it.
                Warning("ToJpegLossLess: " + ex.Message);
                return file;
            }
        }

        #endregion

        #region Methods - DICOM file editing

        private static void Put(ElementSet dataSet, Element element)
        {
            // Remove then add, so the set keeps one element per tag whether or not the tag was
            // present.
            dataSet.Remove(element.TagNumberUInt32);
            dataSet.Add(element);
        }

        /// <summary>
        /// Reads a DICOM file, lets edit change its data set (arguments: data set, transfer syntax,
        /// specific character set) and writes the result to a new file in folder, with the group
        /// lengths recomputed. Returns null when the file is not a DICOM file.
        /// </summary>
        private string RewriteFile(string file, string folder, Action<ElementSet, string, string> edit)
        {
            // Falls back to the configured character sets, joined with backslashes. If none are
            // configured it uses "ISO 2022 IR 6". A Specific Character Set element in the file
            // overrides either.
            string specificCharacterSet = String.Join(@"\", GetDefaultSpecificCharacterSets());
            if (specificCharacterSet.Length == 0)
            {
                specificCharacterSet = "ISO 2022 IR 6";
            }
            ElementSet dataSet = new ElementSet();
            using (FileStream input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (CALVATIA.DICOM3.IO.ElementReader reader = new CALVATIA.DICOM3.IO.ElementReader(input))
            {
                // A file shorter than the 128-byte preamble plus the 4-byte marker cannot be a
                // DICOM file.
                if (input.Length < 132)
                {
                    return null;
                }
                input.Position = 128;
                // Reads the four bytes after the 128-byte preamble big-endian and compares them
                // with the same "DICM" marker that CreateFile checks byte by byte.
                if ((input.ReadByte() << 24) + (input.ReadByte() << 16) + (input.ReadByte() << 8) + input.ReadByte() != 0x4449434D)
                {
                    return null;
                }
                while (input.Length > input.Position)
                {
                    Element element = reader.Read();
                    if (element.Tag == Tag.SPECIFIC_CHARACTER_SET)
                    {
                        string[] strings = DataReader.ReadStringArray(element);
                        if (strings != null && strings.Length > 0)
                        {
                            specificCharacterSet = String.Join(@"\", strings);
                        }
                    }
                    dataSet.Add(element);
                }
                string transferSyntaxUID = reader.TransferSyntaxUID;
                edit(dataSet, transferSyntaxUID, specificCharacterSet);
                // The group list is materialised first because the loop removes and adds elements
                // of the same set it groups.
                foreach (ushort group in dataSet.Select(e => e.TagNumber.GroupNumber).Distinct().ToArray())
                {
                    // Only groups that already carried a group length element get a new one. It is
                    // removed first so that the new value is computed from the edited set.
                    if (dataSet.Remove(group, 0))
                    {
                        // Group 0002, the file meta group, is always written explicit VR little
                        // endian, whatever the data set's transfer syntax.
                        dataSet.Add(new ElementCreator(group, 0, group == 0x0002 ? TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN : transferSyntaxUID).Create(dataSet.GetGroupLength(group)));
                    }
                }
                Directory.CreateDirectory(folder);
                string path = Path.Combine(folder, Path.GetRandomFileName());
                using (FileStream output = new FileStream(path, FileMode.Create))
                using (CALVATIA.DICOM3.IO.ElementWriter writer = new CALVATIA.DICOM3.IO.ElementWriter(output))
                {
                    writer.WriteMagicNumber();
                    writer.Write(dataSet);
                }
                return path;
            }
        }

        public string EditFromFile(String account, String file, String patientID, String patientName, String accessionNumber, String sourceAE, String institutionName, String patientBirthDate, String patientComments, String prefixPatientID, String prefixPatientName, String prefixPatientComments, String prefixAccessionNumber)
        {
            Instance current;
            try
            {
                using (FileStream input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    current = CreateInstance(input);
                }
            }
            catch (Exception)
            {
                return null;
            }
            // All three UIDs must be present and, joined as the archive path, must stay inside the
            // main folder. Otherwise the edit returns null, as it does for an unreadable file.
            if (string.IsNullOrEmpty(current.StudyInstanceUID) || string.IsNullOrEmpty(current.SeriesInstanceUID) || string.IsNullOrEmpty(current.SOPInstanceUID) ||
                !IsInsideFolder(GetMainFolder(), current.StudyInstanceUID, current.SeriesInstanceUID, current.SOPInstanceUID + ".dcm"))
            {
                return null;
            }
            return RewriteFile(file, Path.Combine(GetAccountTempFolder(account), "Edit"), (dataSet, ts, charset) =>
            {
                // Null means keep the current value. A prefix is added to the new value, or to the
                // current value when no new one is given. Example: prefix "X-" with no new ID and
                // a current ID of "123" gives "X-123".
                if (patientID != null || prefixPatientID != null)
                {
                    Put(dataSet, new ElementCreator(Tag.PATIENT_ID, ts).Create(charset, StringVR.LO, prefixPatientID + (patientID ?? current.PatientID)));
                }
                if (patientName != null || prefixPatientName != null)
                {
                    Put(dataSet, new ElementCreator(Tag.PATIENT_NAME, ts).Create(charset, StringVR.PN, prefixPatientName + (patientName ?? current.PatientName)));
                }
                if (patientComments != null || prefixPatientComments != null)
                {
                    Put(dataSet, new ElementCreator(Tag.PATIENT_COMMENTS, ts).Create(charset, TextVR.LT, prefixPatientComments + (patientComments ?? current.PatientComments)));
                }
                if (accessionNumber != null || prefixAccessionNumber != null)
                {
                    Put(dataSet, new ElementCreator(Tag.ACCESSION_NUMBER, ts).Create(charset, StringVR.SH, prefixAccessionNumber + (accessionNumber ?? current.AccessionNumber)));
                }
                // Null keeps the current institution name; an empty string writes an empty value.
                if (institutionName != null)
                {
                    Put(dataSet, new ElementCreator(Tag.INSTITUTION_NAME, ts).Create(charset, StringVR.LO, institutionName));
                }
                if (patientBirthDate != null)
                {
                    Put(dataSet, new ElementCreator(Tag.PATIENT_BIRTH_DATE, ts).Create(new Date(patientBirthDate)));
                }
                // Source AE sits in the file meta group, so it is always written explicit VR
                // little endian. An empty title leaves the element unchanged.
                if (!string.IsNullOrEmpty(sourceAE))
                {
                    Put(dataSet, new ElementCreator(Tag.SOURCE_APPLICATION_ENTITY_TITLE, TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN).Create(new ApplicationEntity(sourceAE)));
                }
            });
        }

        /// <summary>
        /// Writes the patient, study, series and instance attributes of instance into a data set.
        /// </summary>
        private static void PutInstance(ElementSet dataSet, string ts, string charset, Instance instance)
        {
            // The meta header's copy of the SOP Instance UID is kept equal to the data set's copy
            // and is written explicit VR little endian, as group 0002 requires.
            Put(dataSet, new ElementCreator(Tag.MEDIA_STORAGE_SOP_INSTANCE_UID, TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN).Create(new UID(instance.SOPInstanceUID)));
            Put(dataSet, new ElementCreator(Tag.SOP_INSTANCE_UID, ts).Create(new UID(instance.SOPInstanceUID)));
            Put(dataSet, new ElementCreator(Tag.STUDY_INSTANCE_UID, ts).Create(new UID(instance.StudyInstanceUID)));
            Put(dataSet, new ElementCreator(Tag.SERIES_INSTANCE_UID, ts).Create(new UID(instance.SeriesInstanceUID)));
            // A null value becomes an empty element, so every listed attribute of the new instance
            // is present.
            Put(dataSet, new ElementCreator(Tag.PATIENT_NAME, ts).Create(charset, StringVR.PN, instance.PatientName ?? ""));
            Put(dataSet, new ElementCreator(Tag.PATIENT_ID, ts).Create(charset, StringVR.LO, instance.PatientID ?? ""));
            Put(dataSet, new ElementCreator(Tag.PATIENT_BIRTH_DATE, ts).Create(new Date(instance.PatientBirthDate)));
            Put(dataSet, new ElementCreator(Tag.PATIENT_SEX, ts).Create(new CodeString(instance.PatientSex, true)));
            Put(dataSet, new ElementCreator(Tag.PATIENT_COMMENTS, ts).Create(charset, TextVR.LT, instance.PatientComments ?? ""));
            // An age that does not parse is not written, and the file's own Patient Age, if any,
            // stays.
            if (!string.IsNullOrEmpty(instance.PatientAge) && AgeString.TryParse(instance.PatientAge, out AgeString age))
            {
                Put(dataSet, new ElementCreator(Tag.PATIENT_AGE, ts).Create(age));
            }
            Put(dataSet, new ElementCreator(Tag.STUDY_ID, ts).Create(charset, StringVR.SH, instance.StudyID ?? ""));
            Put(dataSet, new ElementCreator(Tag.STUDY_DATE, ts).Create(new Date(instance.StudyDate)));
            Put(dataSet, new ElementCreator(Tag.STUDY_TIME, ts).Create(new Time(instance.StudyTime)));
            Put(dataSet, new ElementCreator(Tag.STUDY_DESCRIPTION, ts).Create(charset, StringVR.LO, instance.StudyDescription ?? ""));
            Put(dataSet, new ElementCreator(Tag.ACCESSION_NUMBER, ts).Create(charset, StringVR.SH, instance.AccessionNumber ?? ""));
            Put(dataSet, new ElementCreator(Tag.INSTITUTION_NAME, ts).Create(charset, StringVR.LO, instance.InstitutionName ?? ""));
            Put(dataSet, new ElementCreator(Tag.REFERRING_PHYSICIAN_NAME, ts).Create(charset, StringVR.PN, instance.ReferringPhysicianName ?? ""));
            Put(dataSet, new ElementCreator(Tag.PERFORMING_PHYSICIAN_NAME, ts).Create(charset, StringVR.PN, instance.PerformingPhysicianName ?? ""));
            Put(dataSet, new ElementCreator(Tag.SERIES_NUMBER, ts).Create(new IntegerString(instance.SeriesNumber.ToString())));
            Put(dataSet, new ElementCreator(Tag.SERIES_DATE, ts).Create(new Date(instance.SeriesDate)));
            Put(dataSet, new ElementCreator(Tag.SERIES_TIME, ts).Create(new Time(instance.SeriesTime)));
            Put(dataSet, new ElementCreator(Tag.SERIES_DESCRIPTION, ts).Create(charset, StringVR.LO, instance.SeriesDescription ?? ""));
            Put(dataSet, new ElementCreator(Tag.MODALITY, ts).Create(new CodeString(instance.Modality, true)));
            Put(dataSet, new ElementCreator(Tag.BODY_PART_EXAMINED, ts).Create(new CodeString(instance.BodyPartExamined, true)));
            Put(dataSet, new ElementCreator(Tag.INSTANCE_NUMBER, ts).Create(new IntegerString(instance.InstanceNumber.ToString())));
        }

        /// <summary>
        /// Empties the named attributes of a data set before it is sent (the columns of the
        /// DICOMStorage contract); "Overlay" removes the overlay groups 6000-601E.
        /// </summary>
        private static void Anonymize(ElementSet dataSet, string[] anonymizeColumns, string transferSyntaxUID)
        {
            if (anonymizeColumns == null || anonymizeColumns.Length == 0)
            {
                return;
            }
            // Padding (NUL or space) is trimmed from the transfer syntax UID so that
            // ElementCreator gets the bare UID.
            transferSyntaxUID = transferSyntaxUID.TrimEnd('\0', ' ');
            var tags = new Dictionary<string, Tag>
            {
                { "PatientID", Tag.PATIENT_ID }, { "PatientName", Tag.PATIENT_NAME }, { "PatientBirthDate", Tag.PATIENT_BIRTH_DATE },
                { "PatientAge", Tag.PATIENT_AGE }, { "PatientSex", Tag.PATIENT_SEX }, { "AccessionNumber", Tag.ACCESSION_NUMBER },
                { "StudyID", Tag.STUDY_ID }, { "StudyDescription", Tag.STUDY_DESCRIPTION },
            };
            foreach (string column in anonymizeColumns)
            {
                if (column == "Overlay")
                {
                    // Only the even groups in the range are taken; ToArray is needed because
                    // elements are removed during the walk.
                    foreach (Element element in dataSet.Where(e => e.TagNumber.GroupNumber >= 0x6000 && e.TagNumber.GroupNumber <= 0x601E && e.TagNumber.GroupNumber % 2 == 0).ToArray())
                    {
                        dataSet.Remove(element);
                    }
                }
                else if (tags.ContainsKey(column) && dataSet.Contains(tags[column]))
                {
                    Element element = dataSet[tags[column]];
                    // The emptied element keeps its original tag and VR, so the attribute stays
                    // present but has no value.
                    Put(dataSet, new ElementCreator(element.TagNumber.GroupNumber, element.TagNumber.ElementNumber, transferSyntaxUID) { VR = element.VR }.Create());
                }
            }
            // Anonymizing only changes groups 0008, 0010 and 0020, so only their group lengths are
            // recomputed, and only where one already existed.
            foreach (ushort group in new ushort[] { 0x0008, 0x0010, 0x0020 })
            {
                if (dataSet.Remove(group, 0))
                {
                    dataSet.Add(new ElementCreator(group, 0, transferSyntaxUID).Create(dataSet.GetGroupLength(group)));
                }
            }
        }

        #endregion

        #region Methods - Create

        public CreateStatus CreateSeries(Series series, Study study, string aeTitle, CreateSeriesRequest request)
        {
            UploadedFile[] files = request.Files ?? new UploadedFile[0];
            CreateStatus status = new CreateStatus(GetTempId());
            status.Account = request.Account;
            status.Progress = new Progress { StagePages = 1, StagePage = 1, Maximum = files.Length };
            status.Results = files.Select(f => new CreateResult(f.FileName)).ToArray();
            status.Processing = "Create";
            status.Status = (int)CreateProcessing.CheckFileFormat;
            status.Description = CreateProcessing.CheckFileFormat.ToString();
            status.Running = true;
            status.UpdatedAt = DateTime.Now;
            // The status is returned before any file is processed; callers poll FindCreateStatus
            // for progress.
            CancellationToken cancel = AddJob(CreateStatuses, status.Id, status);

            void Finish(CreateProcessing code)
            {
                status.Status = (int)code;
                status.Description = code.ToString();
                status.Processing = "Stopped";
                status.UpdatedAt = DateTime.Now;
                status.Running = false;
            }

            Task.Run(() =>
            {
                string folder = Path.Combine(GetAccountTempFolder(request.Account), "Create", status.Id);
                try
                {
                    for (int i = 0; i < files.Length; i++)
                    {
                        // Cancellation is checked between files only; a file already being created
                        // finishes first.
                        if (cancel.IsCancellationRequested)
                        {
                            Finish(CreateProcessing.Cancelled);
                            return;
                        }
                        Instance instance = new Instance();
                        study.CopyTo(instance);
                        series.CopyTo(instance);
                        instance.AETitle = aeTitle;
                        // Each file gets its own new SOP Instance UID. Instance numbers run from 1
                        // in upload order.
                        instance.SOPInstanceUID = CreateNewUID(UIDName.Instance).ToString();
                        instance.InstanceNumber = i + 1;
                        // A failed file only records its code and the loop goes on. Only an
                        // exception stops the whole job.
                        status.Results[i].Codes = new[] { CreateFile(files[i], instance, folder, request.Account, s => { status.Status = (int)s; status.Description = s.ToString(); }) };
                        status.Progress.Value++;
                        status.UpdatedAt = DateTime.Now;
                    }
                    Finish(CreateProcessing.Completed);
                }
                catch (Exception ex)
                {
                    WebServerLogger.Error(this.Id, this.ClassName, "CreateSeries", "FailedToCreate", ex);
                    Finish(CreateProcessing.Exception);
                }
                finally
                {
                    // Uploads and the working folder are removed on every outcome: completed,
                    // cancelled or failed.
                    foreach (var file in files)
                    {
                        File.Delete(file.LocalFileName);
                    }
                    if (Directory.Exists(folder))
                    {
                        Directory.Delete(folder, true);
                    }
                }
            });
            return status;
        }

        /// <summary>
        /// Makes one DICOM file of the new series from an uploaded DICOM or picture file and imports
        /// it (the licence study limit applies).
        /// </summary>
        private CreateResultCode CreateFile(UploadedFile file, Instance instance, string folder, string account, Action<CreateProcessing> stage)
        {
            stage(CreateProcessing.CheckFileFormat);
            if (!File.Exists(file.LocalFileName))
            {
                return CreateResultCode.SourceNotFound;
            }
            string path;
            byte[] head = new byte[132];
            using (FileStream input = new FileStream(file.LocalFileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                input.Read(head, 0, head.Length);
            }
            // A file shorter than 132 bytes leaves zeros in head and is treated as a picture.
            if (head[128] == 'D' && head[129] == 'I' && head[130] == 'C' && head[131] == 'M')
            {
                file.FileFormat = "DICOM";
                stage(CreateProcessing.CreateDICOMFile);
                try
                {
                    path = RewriteFile(file.LocalFileName, folder, (dataSet, ts, charset) => PutInstance(dataSet, ts, charset, instance));
                }
                catch (Exception)
                {
                    return CreateResultCode.CouldNotCreate;
                }
            }
            else
            {
                try
                {
                    // System.Drawing must load the file before conversion; anything it cannot open
                    // is FileNotSupported.
                    using (var image = System.Drawing.Image.FromFile(file.LocalFileName))
                    {
                        file.FileFormat = new System.Drawing.ImageFormatConverter().ConvertToString(image.RawFormat);
                    }
                }
                catch (Exception)
                {
                    return CreateResultCode.FileNotSupported;
                }
                stage(CreateProcessing.ConvertImage);
                try
                {
                    // The converted file needs a character set; the configured default is used
                    // when the series gives none.
                    if (string.IsNullOrEmpty(instance.SpecificCharacterSet))
                    {
                        instance.SpecificCharacterSet = String.Join(@"\", GetDefaultSpecificCharacterSets());
                    }
                    byte[] bytes = new DICOMColorCreator("1.2.392.200224.1.2000", "2.0").Create(instance, new[] { file.LocalFileName }, (total, index, ex) => { });
                    Directory.CreateDirectory(folder);
                    path = Path.Combine(folder, Path.GetRandomFileName());
                    File.WriteAllBytes(path, bytes);
                }
                catch (Exception)
                {
                    return CreateResultCode.CouldNotConvertImage;
                }
            }
            stage(CreateProcessing.Importing);
            ImportResult result = Import(path, file.FileName, DBMethod.Create, account, null);
            // The built file is only an intermediate; the import keeps its own copy.
            File.Delete(path);
            CreateResultCode code;
            // Import statuses map to CreateResultCode by name; a status with no matching name
            // becomes CouldNotImport.
            return Enum.TryParse(result.Status.ToString(), out code) ? code : CreateResultCode.CouldNotImport;
        }

        #endregion

        #region Methods - Edit

        private EditStatus NewEditStatus(string account)
        {
            EditStatus status = new EditStatus(GetTempId());
            status.Account = account;
            status.Progress = new Progress { StagePages = 1, StagePage = 1, Maximum = 1 };
            status.Processing = "Edit";
            status.Status = (int)EditProcessing.Editing;
            status.Description = EditProcessing.Editing.ToString();
            status.Running = true;
            status.UpdatedAt = DateTime.Now;
            return status;
        }

        private static void FinishEdit(EditStatus status, EditProcessing code)
        {
            status.Status = (int)code;
            status.Description = code.ToString();
            status.Processing = "Stopped";
            status.UpdatedAt = DateTime.Now;
            status.Running = false;
        }

        /// <summary>
        /// Runs one of the study, series or instance edits (UpdateStudy, UpdateSeries,
        /// UpdateInstance) as a job; the edited study ends up in EditStatus.Study.
        /// </summary>
        private EditStatus StartEdit(string account, Func<Study> edit)
        {
            EditStatus status = NewEditStatus(account);
            CancellationToken cancel = AddJob(EditStatuses, status.Id, status);
            Task.Run(() =>
            {
                // Cancellation is only possible before the edit starts; once edit() runs it cannot
                // be stopped.
                if (cancel.IsCancellationRequested)
                {
                    FinishEdit(status, EditProcessing.Cancelled);
                    return;
                }
                try
                {
                    status.Study = edit();
                    status.Progress.Value = 1;
                    // A null study from the update counts as a failed edit.
                    FinishEdit(status, status.Study == null ? EditProcessing.Exception : EditProcessing.Completed);
                }
                catch (Exception ex)
                {
                    WebServerLogger.Error(this.Id, this.ClassName, "Edit", "FailedToEdit", ex);
                    FinishEdit(status, EditProcessing.Exception);
                }
            });
            return status;
        }

        public EditStatus EditStudy(String account, Study study, string beforePatientID, string beforeStudyInstanceUID)
        {
            if (!string.IsNullOrEmpty(beforeStudyInstanceUID))
            {
                study.StudyInstanceUID = beforeStudyInstanceUID;
            }
            return StartEdit(account, () => UpdateStudy(account, study));
        }

        public EditStatus EditSeries(String account, Series series)
        {
            return StartEdit(account, () => UpdateSeries(account, series));
        }

        public EditStatus EditInstance(String account, Instance instance)
        {
            return StartEdit(account, () => UpdateInstance(account, instance));
        }

        /// <summary>
        /// Only the dose report changed: nothing to rewrite, the job is complete at once.
        /// </summary>
        public EditStatus EditSeriesComplete(String account, Series series)
        {
            EditStatus status = NewEditStatus(account);
            status.Study = FindStudy(series.StudyInstanceUID);
            status.Progress.Value = 1;
            FinishEdit(status, EditProcessing.Completed);
            // Registered already finished, so FindEditStatus reports Completed and CancelEdit
            // returns false.
            AddJob(EditStatuses, status.Id, status);
            return status;
        }

        #endregion

        #region Methods - Delete and trash

        private string GetTrashFile(TrashInstance instance)
        {
            // Kept files are named by the trash row number, not by UID, so the same instance can
            // be trashed more than once without a clash.
            return Path.Combine(GetMainFolder(), "Deleted", instance.No.ToString() + ".dcm");
        }

        /// <summary>
        /// Records the instance in the trash box, keeps its file under MainFolder/Deleted and
        /// removes it from the archive.
        /// </summary>
        private bool MoveToTrash(Instance instance, string createdBy)
        {
            // The file path is resolved synchronously because the job threads call this method in
            // a loop.
            string file = GetFile(instance).Result;
            TrashInstance trash = new TrashInstance(instance);
            trash.CreatedAt = DateTime.UtcNow;
            trash.CreatedBy = createdBy;
            trash.RemovedAt = TrashActive;
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (TrashInstanceModel model = new TrashInstanceModel(connection, null))
            {
                trash.No = model.AddAutoKeyEntity(trash);
                trash.DeletedAt = TrashActive;
                // No == 0 means the insert failed. The row and the kept copy come before
                // DeleteInstance, so a failure up to here leaves the archive untouched.
                if (trash.No == 0 || !model.Update(trash))
                {
                    return false;
                }
            }
            string path = GetTrashFile(trash);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // An instance whose file is missing is still recorded and removed from the archive,
            // with nothing kept under Deleted.
            if (File.Exists(file))
            {
                File.Copy(file, path, true);
            }
            // If this fails, the trash row and the kept copy stay while the instance also stays
            // archived.
            return DeleteInstance(createdBy, instance.SOPInstanceUID);
        }

        /// <summary>
        /// Takes an instance out of the trash box for good: its kept file is deleted and the row is
        /// marked removed and deleted.
        /// </summary>
        private bool RemoveFromTrash(TrashInstance instance, string removedBy)
        {
            string file = GetTrashFile(instance);
            if (File.Exists(file))
            {
                File.Delete(file);
            }
            instance.RemovedAt = DateTime.UtcNow;
            instance.RemovedBy = removedBy;
            // Setting both times moves the row off TrashActive, which the trash box lists filter
            // on.
            instance.DeletedAt = instance.RemovedAt;
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (TrashInstanceModel model = new TrashInstanceModel(connection, null))
            {
                return model.Update(instance);
            }
        }

        public DeleteStatus Delete(string account, string[] instances, string[] series, string[] studies, string[] patients)
        {
            List<Instance> targets = new List<Instance>();
            // Unknown instance UIDs are skipped.
            targets.AddRange((instances ?? new string[0]).Select(FindInstance).Where(i => i != null));
            targets.AddRange((series ?? new string[0]).SelectMany(uid => FindInstancesFromSeries(uid)));
            targets.AddRange((studies ?? new string[0]).SelectMany(uid => FindInstancesFromStudy(uid)));
            targets.AddRange((patients ?? new string[0]).SelectMany(id => FindInstancesFromPatient(id)));
            // An instance reached through more than one selector, for example both its series and
            // its study, is moved once; the first occurrence wins.
            Instance[] items = targets.GroupBy(i => i.SOPInstanceUID).Select(g => g.First()).ToArray();

            DeleteStatus status = new DeleteStatus(GetTempId());
            status.Account = account;
            status.Progress = new Progress { StagePages = 1, StagePage = 1, Maximum = items.Length };
            status.Processing = "Delete";
            status.Status = (int)DeleteProcessing.Deleting;
            status.Description = DeleteProcessing.Deleting.ToString();
            status.Running = true;
            status.UpdatedAt = DateTime.Now;
            CancellationToken cancel = AddJob(DeleteStatuses, status.Id, status);

            void Finish(DeleteProcessing code)
            {
                status.Status = (int)code;
                status.Description = code.ToString();
                status.Processing = "Stopped";
                status.UpdatedAt = DateTime.Now;
                status.Running = false;
            }

            Task.Run(() =>
            {
                try
                {
                    foreach (Instance instance in items)
                    {
                        if (cancel.IsCancellationRequested)
                        {
                            Finish(DeleteProcessing.Cancelled);
                            return;
                        }
                        // The first failure ends the job as Exception. Instances already moved
                        // stay in the trash box.
                        if (!MoveToTrash(instance, account))
                        {
                            throw new IOException("FailedToDelete: " + instance.SOPInstanceUID);
                        }
                        status.Progress.Value++;
                        status.UpdatedAt = DateTime.Now;
                    }
                    Finish(DeleteProcessing.Completed);
                }
                catch (Exception ex)
                {
                    WebServerLogger.Error(this.Id, this.ClassName, "Delete", "FailedToDelete", ex);
                    Finish(DeleteProcessing.Exception);
                }
            });
            return status;
        }

        public TrashInstance FindTrashInstance(long no)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (TrashInstanceModel model = new TrashInstanceModel(connection, null))
            {
                return model.Find(no);
            }
        }

        public TrashInstance[] FindTrashInstances(long[] no, params OrderBy[] orderBys)
        {
            if (no == null || no.Length == 0)
            {
                return new TrashInstance[0];
            }
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (TrashInstanceModel model = new TrashInstanceModel(connection, null))
            {
                return model.FindAll(new InQuery("No", no, DbType.Int64), orderBys).ToArray();
            }
        }

        public TrashInstance[] AllTrashInstances(params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (TrashInstanceModel model = new TrashInstanceModel(connection, null))
            {
                return model.AllActive(orderBys).ToArray();
            }
        }

        public TrashInstance[] FindTrashInstancesFromSeries(string uid)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (TrashInstanceModel model = new TrashInstanceModel(connection, null))
            {
                return model.FindActiveFromSeries(uid).ToArray();
            }
        }

        public TrashInstance[] FindTrashInstancesFromStudy(string uid)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (TrashInstanceModel model = new TrashInstanceModel(connection, null))
            {
                return model.FindActiveFromStudy(uid).ToArray();
            }
        }

        /// <summary>
        /// The trash box item ids name one instance of the group: "Series-No", "Study-No".
        /// </summary>
        private static TrashSeries ToTrashSeries(TrashInstance[] items)
        {
            // Groups from GroupBy are never empty, so items[0] exists. The first row's No gives
            // the item id.
            TrashSeries series = new TrashSeries(items[0].ToInstance());
            series.Id = "Series-" + items[0].No;
            series.NumberOfSeriesRelatedInstances = items.Length;
            series.FileSize = items.Sum(i => i.FileSize);
            // The series is dated by its most recent move into the trash.
            series.UpdatedAt = items.Max(i => i.CreatedAt);
            return series;
        }

        private static TrashStudy ToTrashStudy(TrashInstance[] items)
        {
            TrashStudy study = new TrashStudy(items[0].ToInstance());
            study.Id = "Study-" + items[0].No;
            study.CreatedAt = items.Max(i => i.CreatedAt);
            study.NumberOfStudyRelatedSeries = items.Select(i => i.SeriesInstanceUID).Distinct().Count();
            study.NumberOfStudyRelatedInstances = items.Length;
            study.ModalitiesInStudy = String.Join(" ", items.Select(i => i.Modality).Distinct());
            study.FileSize = items.Sum(i => i.FileSize);
            return study;
        }

        public TrashSeries[] CreateTrashSeries(TrashInstance[] trashInstances)
        {
            return (trashInstances ?? new TrashInstance[0]).GroupBy(i => i.SeriesInstanceUID).Select(g => ToTrashSeries(g.ToArray())).ToArray();
        }

        public TrashStudy[] CreateTrashStudies(TrashInstance[] trashInstances)
        {
            return (trashInstances ?? new TrashInstance[0]).GroupBy(i => i.StudyInstanceUID).Select(g => ToTrashStudy(g.ToArray())).ToArray();
        }

        public StudyTrashItem[] CreateTrashStudiesTree(TrashInstance[] trashInstances)
        {
            return (trashInstances ?? new TrashInstance[0]).GroupBy(i => i.StudyInstanceUID).Select(g =>
            {
                TrashStudy study = ToTrashStudy(g.ToArray());
                return new StudyTrashItem
                {
                    Id = study.Id,
                    Study = study,
                    CreatedAt = study.CreatedAt,
                    Series = g.GroupBy(i => i.SeriesInstanceUID).Select(s =>
                    {
                        TrashSeries series = ToTrashSeries(s.ToArray());
                        return new SeriesTrashItem { Id = series.Id, Series = series, Instances = s.ToArray() };
                    }).ToArray(),
                };
            }).ToArray();
        }

        public Task<bool> ReturnTrashInstance(TrashInstance instance, string returnedBy)
        {
            return Task.Run(() =>
            {
                string file = GetTrashFile(instance);
                if (!File.Exists(file))
                {
                    return false;
                }
                // Without the Edit flag the licence study limit applies to a restore as well.
                DBMethod method = ((DBMethod)instance.Method & ~DBMethod.Edit) | DBMethod.Returned;
                // The instance is re-imported under its SOP Instance UID with its original
                // uploader and institution.
                ImportResult result = Import(file, instance.SOPInstanceUID + ".dcm", method, instance.Uploader, instance.Institution);
                // A failed backup copy still counts as restored.
                if (result.Status != ImportStatus.Success && result.Status != ImportStatus.CouldNotSaveFileBackup)
                {
                    WebServerLogger.Warning(this.Id, this.ClassName, "ReturnTrashInstance", "FailedToRestore: " + GetImportStatusMessage(result.Status));
                    return false;
                }
                // The trash row and kept file are only removed after a successful import, so a
                // failed restore can be retried.
                return RemoveFromTrash(instance, returnedBy);
            });
        }

        public RestoreStatus Restore(RestoreRequest request)
        {
            TrashInstance[] items = request.Instances ?? new TrashInstance[0];
            RestoreStatus status = new RestoreStatus(GetTempId());
            status.Account = request.Account;
            status.Progress = new Progress { StagePages = 1, StagePage = 1, Maximum = items.Length };
            status.Processing = "Restore";
            status.Status = (int)RestoreStatusCode.Restoring;
            status.Description = RestoreStatusCode.Restoring.ToString();
            status.Running = true;
            status.UpdatedAt = DateTime.Now;
            CancellationToken cancel = AddJob(RestoreStatuses, status.Id, status);

            void Finish(RestoreStatusCode code)
            {
                status.Status = (int)code;
                status.Description = code.ToString();
                status.Processing = "Stopped";
                // The target is cleared so a stopped job does not show the last instance as still
                // in progress.
                status.Target = "";
                status.UpdatedAt = DateTime.Now;
                status.Running = false;
            }

            Task.Run(async () =>
            {
                try
                {
                    foreach (TrashInstance instance in items)
                    {
                        if (cancel.IsCancellationRequested)
                        {
                            Finish(RestoreStatusCode.Cancelled);
                            return;
                        }
                        status.Target = instance.SOPInstanceUID;
                        // A failed instance is counted and the job goes on; this differs from
                        // Delete, which stops at the first failure.
                        if (await ReturnTrashInstance(instance, request.Account))
                        {
                            status.SuccessCount++;
                        }
                        else
                        {
                            status.FailedCount++;
                        }
                        status.Progress.Value++;
                        status.UpdatedAt = DateTime.Now;
                    }
                    Finish(RestoreStatusCode.Completed);
                }
                catch (Exception ex)
                {
                    WebServerLogger.Error(this.Id, this.ClassName, "Restore", "FailedToRestore", ex);
                    Finish(RestoreStatusCode.Exception);
                }
            });
            return status;
        }

        public bool EmptyTrashBox(TrashInstance[] instances, string account)
        {
            bool result = true;
            foreach (TrashInstance instance in instances ?? new TrashInstance[0])
            {
                // RemoveFromTrash is called before the && so every item is still tried after an
                // earlier failure; the result is false if any single removal failed.
                result = RemoveFromTrash(instance, account) && result;
            }
            return result;
        }

        public async Task<bool> GetTrashInstanceImage(string account, TrashInstance instance, Stream output)
        {
            string file = GetTrashFile(instance);
            // Only instances recorded with pixel data have something to draw, and only the first
            // frame is decoded.
            if (!File.Exists(file) || !instance.PixelData.HasValue)
            {
                return false;
            }
            Image image = this.ToImage(instance.ToInstance());
            image.SourceFile = file;
            byte[] bytes = new PixelDataDecoder(image).DecodeFirstFrame();
            if (bytes == null)
            {
                return false;
            }
            // The thumbnail is drawn as for an archived instance, under the account's temp folder.
            string folder = Path.Combine(GetAccountTempFolder(account), "Trash", instance.No.ToString());
            Directory.CreateDirectory(folder);
            return CopyThumbnail(SaveThumbnail(image, bytes, Path.Combine(folder, "Thumbnail.jpg")), output);
        }

        #endregion

        #region Methods - Settings (Statuses)

        /// <summary>
        /// The server's Status row (FindStatus creates it on first use).
        /// </summary>
        private Status FindDataStatus()
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (StatusModel model = new StatusModel(connection, null))
            {
                return FindStatus(model);
            }
        }

        private bool UpdateDataStatus(Action<Status> change)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (StatusModel model = new StatusModel(connection, null))
            {
                // Read, change and write on one connection; UpdatedAt is kept in UTC.
                Status status = FindStatus(model);
                change(status);
                status.UpdatedAt = DateTime.UtcNow;
                return model.Update(status);
            }
        }

        private string GetDataTimeZone()
        {
            string timeZone = GetTimeZone();
            // With no configured zone, the server's local zone id is used.
            return string.IsNullOrEmpty(timeZone) ? TimeZoneInfo.Local.Id : timeZone;
        }

        public int GetTrashRetentionPeriod()
        {
            return FindDataStatus().TrashRetentionPeriod;
        }

        public bool UpdateTrashRetentionPeriod(int trashRetentionPeriod)
        {
            return UpdateDataStatus(s => s.TrashRetentionPeriod = trashRetentionPeriod);
        }

        public AutoDeleteSetting ToAutoDeleteSetting(string json)
        {
            return JSON.Deserialize<AutoDeleteSetting>(json);
        }

        public AutoDeleteSetting FindAutoDeleteSetting()
        {
            string json = FindDataStatus().AutoDeleteSettings;
            // Null when auto delete has never been set.
            return string.IsNullOrEmpty(json) ? null : ToAutoDeleteSetting(json);
        }

        public bool UpdateAutoDeleteSetting(AutoDeleteSetting settings)
        {
            return UpdateDataStatus(s => s.AutoDeleteSettings = JSON.Serialize(settings));
        }

        #endregion

        #region Methods - Auto delete and trash expiry results

        private static TimeZoneInfo FindZone(string timeZone)
        {
            try
            {
                // An unknown zone id falls back to the local zone instead of failing the scheduled
                // run.
                return string.IsNullOrEmpty(timeZone) ? TimeZoneInfo.Local : TimeZoneInfo.FindSystemTimeZoneById(timeZone);
            }
            catch (Exception)
            {
                return TimeZoneInfo.Local;
            }
        }

        /// <summary>
        /// CreatedAt (UTC) conditions for days given as yyyyMMdd in zone, from the start of
        /// startDate to the end of endDate; an empty date leaves that end open. Null for a date
        /// that does not parse.
        /// </summary>
        private static QueryBase[] CreatedAtQueries(string startDate, string endDate, TimeZoneInfo zone)
        {
            List<QueryBase> queries = new List<QueryBase>();
            DateTime day;
            if (!string.IsNullOrEmpty(startDate))
            {
                if (!TryParseDate(startDate, out day))
                {
                    return null;
                }
                // The day starts at local midnight in the zone and is stored as UTC. Example: in a
                // UTC+9 zone, day D gives D-1 15:00 UTC <= CreatedAt.
                queries.Add(new FieldQuery("CreatedAt", SqlOperator.GreaterThanOrEqual, TimeZoneInfo.ConvertTimeToUtc(day, zone), DbType.DateTime, 1));
            }
            if (!string.IsNullOrEmpty(endDate))
            {
                if (!TryParseDate(endDate, out day))
                {
                    return null;
                }
                // The end is exclusive at the start of the next day, so the whole end day is
                // included. With the UTC+9 example: CreatedAt < D 15:00 UTC.
                queries.Add(new FieldQuery("CreatedAt", SqlOperator.LessThan, TimeZoneInfo.ConvertTimeToUtc(day.AddDays(1), zone), DbType.DateTime, 2));
            }
            return queries.ToArray();
        }

        private static T[] FindResults<T>(EntityDbModel<T, int> model, QueryBase[] queries) where T : IUniqueEntity<int>, new()
        {
            if (queries == null)
            {
                return null;
            }
            // Null (a date that did not parse) is passed on as null. No conditions at all returns
            // every row.
            return (queries.Length == 0 ? model.All() : model.FindAll(new AndQuery(queries))).ToArray();
        }

        private static string Today(string timeZone)
        {
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, FindZone(timeZone)).ToString("yyyyMMdd");
        }

        public int AddAutoDeleteResult(AutoDeleteResult result)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (AutoDeleteResultModel model = new AutoDeleteResultModel(connection, null))
            {
                return model.AddAutoKeyEntity(result);
            }
        }

        public bool UpdateAutoDeleteResult(AutoDeleteResult result)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (AutoDeleteResultModel model = new AutoDeleteResultModel(connection, null))
            {
                return model.Update(result);
            }
        }

        public AutoDeleteResult FindAutoDeleteResult(int no)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (AutoDeleteResultModel model = new AutoDeleteResultModel(connection, null))
            {
                return model.Find(no);
            }
        }

        public AutoDeleteResult[] FindAutoDeleteResults(string date)
        {
            return FindAutoDeleteResults(date, date);
        }

        public AutoDeleteResult[] FindAutoDeleteResults(string startDate, string endDate)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (AutoDeleteResultModel model = new AutoDeleteResultModel(connection, null))
            {
                return FindResults(model, CreatedAtQueries(startDate, endDate, FindZone(GetDataTimeZone())));
            }
        }

        public AutoDeleteResult GetTodayAutoDeleteResult(string timeZone)
        {
            string today = Today(timeZone);
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (AutoDeleteResultModel model = new AutoDeleteResultModel(connection, null))
            {
                return FindResults(model, CreatedAtQueries(today, today, FindZone(timeZone))).FirstOrDefault();
            }
        }

        public int AddTrashDeleteResult(TrashDeleteResult result)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (TrashDeleteResultModel model = new TrashDeleteResultModel(connection, null))
            {
                return model.AddAutoKeyEntity(result);
            }
        }

        public bool UpdateTrashDeleteResult(TrashDeleteResult result)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (TrashDeleteResultModel model = new TrashDeleteResultModel(connection, null))
            {
                return model.Update(result);
            }
        }

        public TrashDeleteResult FindTrashDeleteResult(int no)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (TrashDeleteResultModel model = new TrashDeleteResultModel(connection, null))
            {
                return model.Find(no);
            }
        }

        public TrashDeleteResult[] FindTrashDeleteResults(string date)
        {
            return FindTrashDeleteResults(date, date);
        }

        public TrashDeleteResult[] FindTrashDeleteResults(string startDate, string endDate)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (TrashDeleteResultModel model = new TrashDeleteResultModel(connection, null))
            {
                return FindResults(model, CreatedAtQueries(startDate, endDate, FindZone(GetDataTimeZone())));
            }
        }

        #endregion

        #region Methods - Auto delete and trash expiry

        /// <summary>
        /// The timed deletes, run by the service's cleaning timer: the auto delete once a day at
        /// its hour when enabled, and the removal of trash older than the retention period (days,
        /// 0 keeps it) once a day.
        /// </summary>
        public void RunScheduledDeletes()
        {
            string timeZone = GetDataTimeZone();
            AutoDeleteSetting setting = FindAutoDeleteSetting();
            // Runs only during the configured hour and only when no auto delete result exists yet
            // for today in the zone. AutoDelete records its result row before it starts work, so a
            // later tick in the same hour skips the run even when the first one failed.
            if (setting != null && setting.Enabled && TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, FindZone(timeZone)).Hour == setting.Hour && GetTodayAutoDeleteResult(timeZone) == null)
            {
                AutoDelete(setting, timeZone);
            }
            int days = GetTrashRetentionPeriod();
            // Zero or a negative period keeps trash forever. Otherwise expiry runs once a day, at
            // any hour.
            if (days > 0 && FindTrashDeleteResults(Today(timeZone)).Length == 0)
            {
                DeleteExpiredTrash(days, timeZone);
            }
        }

        /// <summary>
        /// A study's date from the named Study column (StudyDate, with StudyTime, when none or an
        /// unknown one is named); null when it holds no date.
        /// </summary>
        private static DateTime? GetStudyDate(Study study, string column)
        {
            var property = string.IsNullOrEmpty(column) ? null : typeof(Study).GetProperty(column);
            if (property == null || property.Name == nameof(Study.StudyDate))
            {
                DateTime date;
                // Separators '/', '.' and '-' are stripped, so both plain and separated yyyyMMdd
                // forms parse.
                if (!DateTime.TryParseExact((study.StudyDate ?? "").Replace("/", "").Replace(".", "").Replace("-", ""), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                {
                    return null;
                }
                DateTime time;
                // Colons are removed and the first six digits are read as HHmmss, so "12:30:45.5"
                // gives 12:30:45. A shorter time leaves the date at midnight.
                string studyTime = (study.StudyTime ?? "").Replace(":", "");
                if (studyTime.Length >= 6 && DateTime.TryParseExact(studyTime.Substring(0, 6), "HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out time))
                {
                    date = date.Add(time.TimeOfDay);
                }
                return date;
            }
            object value = property.GetValue(study);
            if (value is DateTime)
            {
                return (DateTime)value;
            }
            DateTime parsed;
            // Any other column must hold a DateTime or text that parses as one; anything else
            // counts as no date.
            return value != null && DateTime.TryParse(value.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed) ? parsed : (DateTime?)null;
        }

        private static IEnumerable<Study> OldestFirst(IEnumerable<Study> studies, string column)
        {
            // A study with no readable date sorts as DateTime.MaxValue, so it is the last to go
            // for the count and capacity limits.
            return studies.OrderBy(s => GetStudyDate(s, column) ?? DateTime.MaxValue);
        }

        /// <summary>
        /// Removes the studies past the setting's lifetime (days), capacity (bytes) and number of
        /// studies, oldest first by the set columns: into the trash box, or for good with
        /// DeleteNow. The run is recorded in AutoDeleteResults.
        /// </summary>
        public AutoDeleteResult AutoDelete(AutoDeleteSetting setting, string timeZone)
        {
            // The result row is written before any work so that a failed run is still recorded,
            // and so that RunScheduledDeletes sees today's run.
            AutoDeleteResult result = new AutoDeleteResult { CreatedAt = DateTime.UtcNow, TimeZone = timeZone ?? "", Settings = JSON.Serialize(setting) };
            result.No = AddAutoDeleteResult(result);
            try
            {
                Study[] studies;
                using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
                using (StudyModel model = new StudyModel(connection, null))
                {
                    studies = model.All().ToArray();
                }
                List<Study> targets = new List<Study>();
                if (setting.Lifetime > 0)
                {
                    DateTime limit = DateTime.Now.AddDays(-setting.Lifetime);
                    // A study with no date gives null, and null < limit is false, so an undated
                    // study is never over its lifetime.
                    Study[] over = studies.Where(s => GetStudyDate(s, setting.LifetimeColumn) < limit).ToArray();
                    result.OverLifetime = over.Length;
                    targets.AddRange(over);
                }
                if (setting.NumberOfStudies > 0 && studies.Length > setting.NumberOfStudies)
                {
                    // Keeps the newest NumberOfStudies studies. Example: 120 studies with a limit
                    // of 100 takes the 20 oldest.
                    Study[] over = OldestFirst(studies, setting.NumberOfStudiesColumn).Take(studies.Length - setting.NumberOfStudies).ToArray();
                    result.OverNumberOfStudies = over.Length;
                    targets.AddRange(over);
                }
                if (setting.Capacity > 0)
                {
                    // ToDictionary needs unique StudyInstanceUIDs; a duplicate throws, and the run
                    // is then recorded with that error.
                    Dictionary<string, long> sizes = studies.ToDictionary(s => s.StudyInstanceUID, s => FindInstancesFromStudy(s.StudyInstanceUID).Sum(i => i.FileSize));
                    long total = sizes.Values.Sum();
                    List<Study> over = new List<Study>();
                    foreach (Study study in OldestFirst(studies, setting.CapacityColumn))
                    {
                        // Walks the studies oldest first and takes them until the remaining total
                        // fits. Example: 12 GB in the archive, a capacity of 10 GB and oldest
                        // studies of 1, 0.5 and 2 GB: three studies are taken and 8.5 GB remains.
                        if (total <= setting.Capacity)
                        {
                            break;
                        }
                        over.Add(study);
                        total -= sizes[study.StudyInstanceUID];
                    }
                    result.OverCapacity = over.Count;
                    targets.AddRange(over);
                }
                // The three limits are applied independently, so one study can count in more than
                // one Over* field. It is still removed only once.
                string[] uids = targets.Select(s => s.StudyInstanceUID).Distinct().ToArray();
                long size = 0;
                foreach (string uid in uids)
                {
                    foreach (Instance instance in FindInstancesFromStudy(uid))
                    {
                        size += instance.FileSize;
                        // The first failure stops the run. Studies already removed stay removed,
                        // and the result then carries Error with no Deleted or Removed totals.
                        if (!(setting.DeleteNow ? DeleteInstance(Trash.AUTO, instance.SOPInstanceUID) : MoveToTrash(instance, Trash.AUTO)))
                        {
                            throw new IOException("FailedToDelete: " + instance.SOPInstanceUID);
                        }
                    }
                }
                if (setting.DeleteNow)
                {
                    result.DeletedAt = DateTime.UtcNow;
                    result.DeletedStudies = uids.Length;
                    result.DeletedSize = size;
                }
                else
                {
                    result.RemovedAt = DateTime.UtcNow;
                    result.RemovedStudies = uids.Length;
                    result.RemovedSize = size;
                }
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
                Error("FailedToAutoDelete", ex);
            }
            UpdateAutoDeleteResult(result);
            return result;
        }

        /// <summary>
        /// Deletes for good what has been in the trash box longer than days; recorded in
        /// TrashDeleteResults.
        /// </summary>
        public TrashDeleteResult DeleteExpiredTrash(int days, string timeZone)
        {
            TrashDeleteResult result = new TrashDeleteResult { CreatedAt = DateTime.UtcNow, TimeZone = timeZone ?? "", Settings = JSON.Serialize(new TrashBoxSetting { TrashRetentionPeriod = days }) };
            result.No = AddTrashDeleteResult(result);
            try
            {
                DateTime limit = DateTime.UtcNow.AddDays(-days);
                // CreatedAt is when the instance entered the trash box (UTC), so retention counts
                // from deletion, not from the study date.
                TrashInstance[] expired = AllTrashInstances().Where(i => i.CreatedAt < limit).ToArray();
                // Counts studies, not instances; a study with several expired instances counts
                // once.
                result.ExpiredTrashStudies = expired.Select(i => i.StudyInstanceUID).Distinct().Count();
                // EmptyTrashBox still tries every item. On a failure the error is recorded and
                // DeletedAt stays unset.
                if (!EmptyTrashBox(expired, Trash.TRASHBOX))
                {
                    throw new IOException("FailedToDeleteTrash");
                }
                result.DeletedAt = DateTime.UtcNow;
                result.DeletedStudies = result.ExpiredTrashStudies;
                result.DeletedSize = expired.Sum(i => i.FileSize);
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
                Error("FailedToDeleteTrash", ex);
            }
            UpdateTrashDeleteResult(result);
            return result;
        }

        #endregion

        #region Methods - Network

        public EchoResult SendEcho(Provider provider, User user)
        {
            // IPv4 only; an unparsable address throws here and is not turned into an EchoResult.
            IPEndPoint endPoint = new IPEndPoint(IPAddress.Parse(user.IPAddress), user.Port);
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                socket.SendBufferSize = 16384;
                socket.ReceiveBufferSize = 16384;
                socket.NoDelay = true;
                try
                {
                    socket.Connect(endPoint);
                }
                catch (SocketException)
                {
                    // Connection failure: not connected, code -1.
                    return new EchoResult(false, -1, null, null);
                }
                using (SCU scu = new SCU(socket))
                {
                    AssociateRQPresentationContext presentationContext = new AssociateRQPresentationContext();
                    presentationContext.PresentationContextID = 1;
                    presentationContext.AbstractSyntaxUID = new UID(SOPClassUID.VERIFICATION_CLASS);
                    presentationContext.TransferSyntaxUIDs.Add(new UID(TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN));
                    AssociateRequest request = new AssociateRequest();
                    request.AssociateRQPresentationContexts.Add(presentationContext);
                    request.CalledAETitle = new ApplicationEntity(user.AETitle);
                    request.CallingAETitle = new ApplicationEntity(provider.AETitle);
                    request.ImplementationClassUID = new UID("1.2.392.200224.1.2000.100.5");
                    request.ImplementationVersionName = "1.0";
                    AssociateResponse response = scu.SendAssociateRequest(request);
                    int code = -1;
                    // A reject or an unreadable echo reply still returns connected, with code -1.
                    if (response.ResponseType == AssociateResponseType.Acknowledge)
                    {
                        ElementSet result = scu.SendEchoRequest(1);
                        if (result != null)
                        {
                            code = (int)DataReader.Read(result[Tag.STATUS]).ToDoubleArray()[0];
                        }
                        // Release is only sent on an accepted association.
                        scu.SendReleaseRequest();
                    }
                    return new EchoResult(true, code, response as AssociateAcknowledge, response as AssociateReject);
                }
            }
        }

        public PingResult SendPing(string ip, int count)
        {
            using (var ping = new System.Net.NetworkInformation.Ping())
            {
                List<ReplyWrapper> replies = new List<ReplyWrapper>();
                // Pings run one after another, each waiting for a reply or the default Ping.Send
                // timeout. A count of zero or less sends none.
                for (int i = 0; i < count; i++)
                {
                    replies.Add(new ReplyWrapper(ping.Send(ip)));
                }
                return new PingResult(ip, count, replies.ToArray());
            }
        }

        public PrintStatus Print(string viewId, string accout, PrintRequest request)
        {
            PrintStatus status = new PrintStatus(GetTempId());
            status.Account = accout;
            // Two stages: page 1 collects the images, page 2 sends them to the printer.
            status.Progress = new Progress { StagePages = 2, StagePage = 1, Maximum = request.Instances.Length };
            status.Processing = "Create";
            status.Status = (int)PrintStatusCode.Creating;
            status.Description = PrintStatusCode.Creating.ToString();
            status.Running = true;
            status.UpdatedAt = DateTime.Now;
            CancellationToken cancel = AddJob(PrintStatuses, status.Id, status);

            void Finish(PrintStatusCode code)
            {
                status.Status = (int)code;
                status.Description = code.ToString();
                status.Processing = "Stopped";
                status.UpdatedAt = DateTime.Now;
                status.Running = false;
            }

            Task.Run(async () =>
            {
                try
                {
                    List<PrintImage> images = new List<PrintImage>();
                    // Every per-image array in the request is read at the same index as Instances,
                    // so each must be at least that long.
                    for (int i = 0; i < request.Instances.Length; i++)
                    {
                        // Cancellation is only checked while images are collected; sending cannot
                        // be cancelled.
                        if (cancel.IsCancellationRequested)
                        {
                            Finish(PrintStatusCode.Cancelled);
                            return;
                        }
                        Instance instance = FindInstance(request.Instances[i]);
                        if (instance == null)
                        {
                            // One missing instance aborts the whole print.
                            throw new FileNotFoundException("Instance not found.", request.Instances[i]);
                        }
                        images.Add(new PrintImage
                        {
                            Image = await GetImage(accout, viewId, instance.SOPInstanceUID) ?? ToImage(instance),
                            Instance = instance,
                            FrameIndex = request.FrameIndexies[i],
                            InvertColor = request.InvertColors[i],
                            FlipHorizontal = request.FlipHorizontals[i],
                            FlipVertical = request.FlipVerticals[i],
                            RealSize = request.RealSizes[i],
                            WindowLevel = new WindowLevel(request.WindowWidths[i], request.WindowCenters[i]),
                        });
                        status.Progress.Value++;
                        status.UpdatedAt = DateTime.Now;
                    }
                    request.Config.Images = images.ToArray();
                    status.Progress.StagePage = 2;
                    status.Processing = "Print";
                    status.Status = (int)PrintStatusCode.Printing;
                    status.Description = PrintStatusCode.Printing.ToString();
                    // A result other than Success ends the job as Exception.
                    status.Result = await new PrintSCU(request.Setting).Send(request.Config, GetDefaultSpecificCharacterSets());
                    Finish(status.Result == PrintResult.Success ? PrintStatusCode.Completed : PrintStatusCode.Exception);
                }
                catch (SocketException ex)
                {
                    WebServerLogger.Error(this.Id, this.ClassName, "Print", "FailedToPrint: Unable to communicate with destination.", ex);
                    Finish(PrintStatusCode.ConnectionError);
                }
                catch (AssociateRejectException ex)
                {
                    WebServerLogger.Error(this.Id, this.ClassName, "Print", "FailedToPrint: Associate request was rejected by the destination.", ex);
                    Finish(PrintStatusCode.AssociateReject);
                }
                catch (Exception ex)
                {
                    WebServerLogger.Error(this.Id, this.ClassName, "Print", "FailedToPrint", ex);
                    Finish(PrintStatusCode.Exception);
                }
            });
            return status;
        }

        #endregion

        #region Methods - Other processes

        /// <summary>
        /// Starts a helper program from the "option" folder beside the service. Code: 0 started,
        /// 16 failed to start, 32 no option folder, 48 no such program.
        /// </summary>
        public ExecuteStatus ExecuteOtherProcess(string file, string arguments, bool waitExit)
        {
            ExecuteStatus status = new ExecuteStatus { Code = 255, ExitCode = -1, WaitExit = waitExit };
            string folder = Path.Combine(SettingsManager.Instance.StartupPath, "option");
            if (!Directory.Exists(folder))
            {
                status.Code = 32;
                return status;
            }
            string path = Path.Combine(folder, file);
            // The program name must stay inside the option folder once combined.
            if (!IsInsideFolder(folder, file) || !File.Exists(path))
            {
                status.Code = 48;
                return status;
            }
            // Without the shell the path must be a program, not a document.
            ProcessStartInfo info = new ProcessStartInfo(path) { CreateNoWindow = true, UseShellExecute = false };
            if (!string.IsNullOrEmpty(arguments))
            {
                info.Arguments = arguments;
            }
            try
            {
                using (Process process = Process.Start(info))
                {
                    status.Code = 0;
                    // Without waiting, the handle is released at once and ExitCode stays -1.
                    if (waitExit)
                    {
                        process.WaitForExit();
                        status.ExitCode = process.ExitCode;
                    }
                }
            }
            catch (Exception ex)
            {
                status.ErrorMessage = ex.ToString();
                status.Code = 16;
            }
            return status;
        }

        public bool ExistsOtherProcess(string file)
        {
            string folder = Path.Combine(SettingsManager.Instance.StartupPath, "option");
            return Directory.Exists(folder) && IsInsideFolder(folder, file) && File.Exists(Path.Combine(folder, file));
        }

        #endregion

        /// <summary>
        /// The latest UpdatedAt of the rows a page lists ("patients", "series", "instances",
        /// otherwise studies).
        /// </summary>
        public DateTime GetLastUpdate(string page)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            {
                // Page names are compared case-insensitively; null or any other name gives the
                // studies table.
                switch ((page ?? "").ToLower())
                {
                    case "patients":
                        using (PatientModel model = new PatientModel(connection, null)) return model.Max<DateTime>("UpdatedAt");
                    case "series":
                        using (SeriesModel model = new SeriesModel(connection, null)) return model.Max<DateTime>("UpdatedAt");
                    case "instances":
                        using (InstanceModel model = new InstanceModel(connection, null)) return model.Max<DateTime>("UpdatedAt");
                    default:
                        using (StudyModel model = new StudyModel(connection, null)) return model.Max<DateTime>("UpdatedAt");
                }
            }
        }
    }
}
