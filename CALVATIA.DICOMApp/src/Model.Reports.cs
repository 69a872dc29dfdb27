using CALVATIA.DICOM3;
using CALVATIA.DICOM3.Imaging;
using CALVATIA.DSP;
using CALVATIA.DSP.Entities;
using CALVATIA.DSP.Web;
using CALVATIA.ServiceModel;
using Jil;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using DateTime = System.DateTime;
using AuthConfig = CALVATIA.DSP.AuthConfig;
using PasswordConfig = CALVATIA.DSP.PasswordConfig;
using Product = CALVATIA.DSP.Entities.Product;

namespace CALVATIA.DICOMApp
{
    /// <summary>
    /// Interface members for reports, documents, key images, annotations, displays, dose reports.
    /// </summary>
    public partial class Model
    {
        public string GetPDFCreatorTempPath()
        {
            // Created on demand on every call, so a folder removed from the temp folder comes
            // back.
            string path = Path.Combine(SettingsManager.Instance.GetSettings().TempFolder, "PDFCreator");
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            return path;
        }

        public int AddAnnotation(Annotation annotation)
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (AnnotationModel model = new AnnotationModel(connection, null))
            {
                // Report-side rows are stamped in local time.
                annotation.UpdatedAt = DateTime.Now;
                return model.AddAutoKeyEntity(annotation);
            }
        }

        public int AddDoseReport(DoseReport doseReport)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (DoseReportModel model = new DoseReportModel(connection, null))
            {
                return model.AddAutoKeyEntity(doseReport);
            }
        }

        public int AddKeyImage(KeyImage keyImage, UploadedFile file)
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (KeyImageModel model = new KeyImageModel(connection, null))
            {
                int no = 0;
                bool result = model.DbTransactionExecute(null, () =>
                {
                    no = AddKeyImage(model, keyImage, file.LocalFileName);
                    return no > 0;
                }, memberName: "AddKeyImage");
                // When the transaction reports failure, 0 is returned even if a number was
                // assigned inside it, e.g. when the row was added but a picture copy failed.
                return result ? no : 0;
            }
        }

        public bool AddWindowSetting(WindowSetting setting)
        {
            // Splitting rewrites Value on the caller's object. A 9000-character value becomes
            // Value 4000, Value2 4000, Value3 1000 and Value4 null. Over 16000 characters, nothing
            // is saved.
            if (!SplitWindowSettingValue(setting))
            {
                return false;
            }
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (WindowSettingModel model = new WindowSettingModel(connection, null))
            {
                setting.UpdatedAt = DateTime.Now;
                return model.Add(setting);
            }
        }

        public Displays[] AllDisplays()
        {
            return ReadDisplays(null);
        }

        public WindowSetting[] AllWindowSettings(params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (WindowSettingModel model = new WindowSettingModel(connection, null))
            {
                return model.All(orderBys).ToArray();
            }
        }

        public bool ApplyReportStatus(Report report)
        {
            // The same rule as the Documents contract: the first document that is not deleted, in
            // the order FindDocumentsFromReport gives (newest first), decides Draft or Final.
            ReportStatus status = ReportStatus.None;
            Document document = FindDocumentsFromReport(report.No).FirstOrDefault(d => d.Status != DocumentStatus.Deleted);
            if (document != null)
            {
                if (document.Status == DocumentStatus.Draft)
                {
                    status = ReportStatus.Draft;
                }
                else if (document.Status == DocumentStatus.Final)
                {
                    status = ReportStatus.Final;
                }
            }
            // The report is written only when its status changes. The study is still brought in
            // line when the report was already right.
            if (report.Status != status)
            {
                report.Status = status;
                if (!UpdateReport(report))
                {
                    // The study is left alone when the report could not be updated.
                    return false;
                }
            }
            // A report whose study is gone has nothing to apply its status to.
            Study study = FindStudy(report.StudyInstanceUID);
            if (study == null || study.ReportStatus == status)
            {
                return true;
            }
            study.ReportStatus = status;
            return UpdateStudyStatus(study);
        }

        public bool DeleteAnnotation(int no)
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (AnnotationModel model = new AnnotationModel(connection, null))
            {
                // Annotations are kept with their deletion time, not removed.
                Annotation annotation = model.Find(no);
                if (annotation == null)
                {
                    return false;
                }
                annotation.DeletedAt = DateTime.Now;
                return model.Update(annotation);
            }
        }

        public bool DeleteDisplay(string ip)
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (IDbCommand cmd = connection.CreateCommand())
            {
                connection.Open();
                cmd.CommandText = "DELETE FROM [Displays] WHERE [IPAddress]=@IPAddress";
                cmd.Parameters.Add(cmd.CreateParameter("IPAddress", DbType.String, ip));
                // Only exactly one removed row counts as success; an unknown address gives false.
                return cmd.ExecuteNonQuery() == 1;
            }
        }

        public bool DeleteDoseReport(int no)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (DoseReportModel model = new DoseReportModel(connection, null))
            {
                return model.Delete(no);
            }
        }

        public bool DeleteKeyImage(int no)
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (KeyImageModel model = new KeyImageModel(connection, null))
            {
                KeyImage keyImage = model.Find(no);
                if (keyImage == null)
                {
                    return false;
                }
                // The row is looked up outside the transaction. Removing the row and moving its
                // pictures happen inside it.
                return model.DbTransactionExecute(null, () => DeleteKeyImage(model, keyImage), memberName: "DeleteKeyImage");
            }
        }

        public bool DeleteWindowSetting(string id)
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (WindowSettingModel model = new WindowSettingModel(connection, null))
            {
                return model.Delete(id);
            }
        }

        public int EditAnnotation(Annotation annotation)
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (AnnotationModel model = new AnnotationModel(connection, null))
            {
                // An edit writes a new annotation that refers to the first one of its line and
                // marks the one edited as deleted.
                Annotation edited = new Annotation();
                // Every edit points at the first annotation of its line. Editing No 5 (ReferenceNo
                // 0) writes ReferenceNo 5; editing that result, say No 8 with ReferenceNo 5, again
                // writes ReferenceNo 5.
                edited.ReferenceNo = annotation.ReferenceNo > 0 ? annotation.ReferenceNo : annotation.No;
                edited.PatientID = annotation.PatientID;
                edited.StudyInstanceUID = annotation.StudyInstanceUID;
                edited.SeriesInstanceUID = annotation.SeriesInstanceUID;
                edited.SOPInstanceUID = annotation.SOPInstanceUID;
                edited.Writer = annotation.Writer;
                edited.ViewID = annotation.ViewID;
                edited.Data = annotation.Data;
                edited.UpdatedAt = DateTime.Now;
                int newNo = 0;
                bool result = model.DbTransactionExecute(null, () =>
                {
                    // The row is read again inside the transaction; if it is gone by then, no new
                    // annotation is added.
                    Annotation before = model.Find(annotation.No);
                    if (before == null)
                    {
                        return false;
                    }
                    newNo = model.AddAutoKeyEntity(edited);
                    if (newNo < 1)
                    {
                        return false;
                    }
                    // The edited row gets the same time as its replacement, which ties the two
                    // together.
                    before.DeletedAt = edited.UpdatedAt;
                    return model.Update(before);
                }, memberName: "EditAnnotation");
                return result ? newNo : 0;
            }
        }

        public Annotation FindAnnotation(int no)
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (AnnotationModel model = new AnnotationModel(connection, null))
            {
                return model.Find(no);
            }
        }

        public Annotation[] FindAnnotationsFromInstance(string uid, params OrderBy[] orderBys)
        {
            return FindAnnotations("SOPInstanceUID", uid, orderBys);
        }

        public Annotation[] FindAnnotationsFromPatient(string id, params OrderBy[] orderBys)
        {
            return FindAnnotations("PatientID", id, orderBys);
        }

        public Annotation[] FindAnnotationsFromSeries(string uid, params OrderBy[] orderBys)
        {
            return FindAnnotations("SeriesInstanceUID", uid, orderBys);
        }

        public Annotation[] FindAnnotationsFromStudy(string uid, params OrderBy[] orderBys)
        {
            return FindAnnotations("StudyInstanceUID", uid, orderBys);
        }

        public Displays FindDisplay(string ip)
        {
            return ReadDisplays(ip).FirstOrDefault();
        }

        public DoseReport FindDoseReport(int no)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (DoseReportModel model = new DoseReportModel(connection, null))
            {
                return model.Find(no);
            }
        }

        public DoseReport FindDoseReportFromSeries(string uid)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (DoseReportModel model = new DoseReportModel(connection, null))
            {
                // With several dose reports in the series, only the first one found is returned.
                return model.FindAll("SeriesInstanceUID", uid).FirstOrDefault();
            }
        }

        public DoseReport[] FindDoseReportsFromStudy(string uid, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (DoseReportModel model = new DoseReportModel(connection, null))
            {
                return model.FindAll("StudyInstanceUID", uid, orderBys).ToArray();
            }
        }

        public KeyImage FindKeyImage(int no)
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (KeyImageModel model = new KeyImageModel(connection, null))
            {
                return model.Find(no);
            }
        }

        public KeyImage[] FindKeyImagesFromDocument(Guid document, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (KeyImageModel model = new KeyImageModel(connection, null))
            {
                return model.FindAll("Document", document, orderBys).ToArray();
            }
        }

        public KeyImage[] FindKeyImagesFromStudy(string uid, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (KeyImageModel model = new KeyImageModel(connection, null))
            {
                return model.FindAll("StudyInstanceUID", uid, orderBys).ToArray();
            }
        }

        public Monitor FindMonitor(string id)
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (MonitorModel model = new MonitorModel(connection, null))
            {
                return model.Find(id);
            }
        }

        public WindowSetting FindWindowSetting(string id)
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (WindowSettingModel model = new WindowSettingModel(connection, null))
            {
                return model.Find(id);
            }
        }

        public string[] GetDocumentTitles()
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (DocumentModel model = new DocumentModel(connection, null))
            {
                return model.GroupBy<string>("Title").Where(s => !string.IsNullOrEmpty(s)).ToArray();
            }
        }

        public string GetNumberMD()
        {
            // DICOMApp holds no medical-device number (none in its settings, licence or
            // resources), so it is not a medical-device build (IsMD) and has no number to give.
            return null;
        }

        public string[] GetReportNames()
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (ReportModel model = new ReportModel(connection, null))
            {
                return model.GroupBy<string>("Name").Where(s => !string.IsNullOrEmpty(s)).ToArray();
            }
        }

        public bool IsMD => false;

        public SearchedItems<KeyImage> SearchKeyImages(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (KeyImageModel model = new KeyImageModel(connection, null))
            {
                return model.Search(offset, limit, query, orderBys);
            }
        }

        public bool UpdateAnnotation(Annotation annotation)
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (AnnotationModel model = new AnnotationModel(connection, null))
            {
                annotation.UpdatedAt = DateTime.Now;
                return model.Update(annotation);
            }
        }

        public bool UpdateDisplay(string ip, Displays displays)
        {
            string items = JSON.Serialize(displays.Items);
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (IDbCommand cmd = connection.CreateCommand())
            {
                connection.Open();
                cmd.Parameters.Add(cmd.CreateParameter("IPAddress", DbType.String, ip));
                cmd.Parameters.Add(cmd.CreateParameter("Items", DbType.String, items));
                cmd.Parameters.Add(cmd.CreateParameter("Updated", DbType.DateTime, DateTime.Now));
                // The update is tried first; when no row has this address, the same parameters are
                // reused to insert one. Either way exactly one row must be affected.
                cmd.CommandText = "UPDATE [Displays] SET [Items]=@Items, [Updated]=@Updated WHERE [IPAddress]=@IPAddress";
                if (cmd.ExecuteNonQuery() == 1)
                {
                    return true;
                }
                cmd.CommandText = "INSERT INTO [Displays] ([IPAddress], [Items], [Updated]) VALUES (@IPAddress, @Items, @Updated)";
                return cmd.ExecuteNonQuery() == 1;
            }
        }

        public bool UpdateDoseReport(DoseReport doseReport)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (DoseReportModel model = new DoseReportModel(connection, null))
            {
                return model.Update(doseReport);
            }
        }

        public bool UpdateKeyImage(KeyImage keyImage, bool reCreate)
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (KeyImageModel model = new KeyImageModel(connection, null))
            {
                keyImage.UpdatedAt = DateTime.Now;
                if (!model.Update(keyImage))
                {
                    return false;
                }
                // The picture itself is written again to the backup folders from the stored copy.
                return !reCreate || CreateReportFileModel().CopyBackupFoldersReport(GetFile(keyImage).Result, keyImage.StudyInstanceUID, keyImage.SeriesInstanceUID, keyImage.SOPInstanceUID, keyImage.No, keyImage.FrameNumber, "UpdateKeyImage");
            }
        }

        public bool UpdateWindowSetting(WindowSetting setting)
        {
            if (!SplitWindowSettingValue(setting))
            {
                return false;
            }
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (WindowSettingModel model = new WindowSettingModel(connection, null))
            {
                setting.UpdatedAt = DateTime.Now;
                return model.Update(setting);
            }
        }

        public bool UpsertMonitor(Monitor monitor)
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (MonitorModel model = new MonitorModel(connection, null))
            {
                monitor.UpdatedAt = DateTime.Now;
                return model.Upsert(monitor);
            }
        }

        public void WriteBarcodeMD(Stream output)
        {
            // No medical-device number (see GetNumberMD), so there is no barcode to write.
        }

        private Annotation[] FindAnnotations(string field, string value, OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (AnnotationModel model = new AnnotationModel(connection, null))
            {
                // Annotations replaced by an edit or deleted are left out.
                QueryBase query = new AndQuery(new FieldQuery(field, SqlOperator.Equal, value, DbType.String), new IsNullQuery("DeletedAt"));
                // The rows come back in the caller's order; with no order given, the database
                // decides.
                return model.FindAll(query, orderBys).ToArray();
            }
        }

        private static FileModel CreateReportFileModel()
        {
            // Settings are read on every call, so a change of main or backup folders applies to
            // the next file operation.
            Settings settings = SettingsManager.Instance.GetSettings();
            FileModel model = new FileModel();
            model.MainFolder = settings.MainFolder;
            model.BackupFolders = settings.BackupFolders;
            return model;
        }

        /// <summary>
        /// Adds the key image row and stores its picture (a JPEG file) under its new number, on the
        /// model's current command (inside the caller's transaction).
        /// </summary>
        private int AddKeyImage(KeyImageModel model, KeyImage keyImage, string sourceFile)
        {
            keyImage.UpdatedAt = DateTime.Now;
            // The number must exist before the copy, because the picture's file name contains it
            // (no_sop_frame.jpg).
            int no = model.AddAutoKeyEntity(keyImage);
            if (no < 1)
            {
                return 0;
            }
            keyImage.No = no;
            FileModel fileModel = CreateReportFileModel();
            // The backup folders are tried only after the main copy succeeded. A failure returns 0
            // even though the row was already added in the transaction.
            if (!fileModel.CopyMainFolderReport(sourceFile, keyImage.StudyInstanceUID, keyImage.SeriesInstanceUID, keyImage.SOPInstanceUID, no, keyImage.FrameNumber, "AddKeyImage")
                || !fileModel.CopyBackupFoldersReport(sourceFile, keyImage.StudyInstanceUID, keyImage.SeriesInstanceUID, keyImage.SOPInstanceUID, no, keyImage.FrameNumber, "AddKeyImage"))
            {
                return 0;
            }
            return no;
        }

        /// <summary>
        /// Gives a document its own copies of key images (of its study, or of the document it was
        /// edited from): new rows with the same view and the same picture.
        /// </summary>
        private bool CopyKeyImages(KeyImageModel model, Guid document, KeyImage[] keyImages)
        {
            // A null array copies nothing and counts as success. The first failure stops the loop;
            // copies made before it were added on the same model.
            foreach (KeyImage keyImage in keyImages ?? new KeyImage[0])
            {
                KeyImage copy = new KeyImage();
                copy.Document = document;
                copy.StudyInstanceUID = keyImage.StudyInstanceUID;
                copy.SeriesInstanceUID = keyImage.SeriesInstanceUID;
                copy.SOPInstanceUID = keyImage.SOPInstanceUID;
                copy.Query = keyImage.Query;
                copy.Zoom = keyImage.Zoom;
                copy.Top = keyImage.Top;
                copy.Left = keyImage.Left;
                copy.OrderNo = keyImage.OrderNo;
                copy.FrameNumber = keyImage.FrameNumber;
                // The source is the original's stored picture. The copy gets its own number, so it
                // is written to a separate file.
                if (AddKeyImage(model, copy, GetFile(keyImage).Result) < 1)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Removes the row and moves the picture to the Report/Deleted folders (FileModel).
        /// </summary>
        private bool DeleteKeyImage(KeyImageModel model, KeyImage keyImage)
        {
            // The files are moved only after the row was removed, first from the main folder, then
            // from the backups; a main-folder failure skips the backups.
            if (!model.Delete(keyImage.No))
            {
                return false;
            }
            FileModel fileModel = CreateReportFileModel();
            return fileModel.DeleteFromMainFolderReport(keyImage.StudyInstanceUID, keyImage.SeriesInstanceUID, keyImage.SOPInstanceUID, keyImage.No, keyImage.FrameNumber, "DeleteKeyImage")
                && fileModel.DeleteFromBackupFoldersReport(keyImage.StudyInstanceUID, keyImage.SeriesInstanceUID, keyImage.SOPInstanceUID, keyImage.No, keyImage.FrameNumber, "DeleteKeyImage");
        }

        /// <summary>
        /// WindowSettings keeps Value in four columns of 4000 characters (WindowSettingModel joins
        /// them when reading); a longer value does not fit.
        /// </summary>
        private static bool SplitWindowSettingValue(WindowSetting setting)
        {
            const int size = 4000;
            string value = setting.Value ?? "";
            // Exactly 16000 characters still fit.
            if (value.Length > size * 4)
            {
                return false;
            }
            string[] parts = new string[4];
            for (int i = 0; i < parts.Length; i++)
            {
                // A part is null once no characters are left, e.g. exactly 4000 characters fill
                // Value and leave Value2 to Value4 null.
                parts[i] = value.Length > i * size ? value.Substring(i * size, Math.Min(size, value.Length - i * size)) : null;
            }
            // A null Value stays null; an empty one stays empty rather than becoming null.
            setting.Value = setting.Value == null ? null : parts[0] ?? "";
            setting.Value2 = parts[1];
            setting.Value3 = parts[2];
            setting.Value4 = parts[3];
            return true;
        }

        /// <summary>
        /// The displays of one device (ip) or of all devices; Items are kept as JSON.
        /// </summary>
        private Displays[] ReadDisplays(string ip)
        {
            using (IDbConnection connection = DBManager.Instance.GetReportDbConnection())
            using (IDbCommand cmd = connection.CreateCommand())
            {
                connection.Open();
                cmd.CommandText = "SELECT [IPAddress], [Items], [Updated] FROM [Displays]";
                // A null ip reads every device, sorted by address; FindDisplay takes the first
                // row.
                if (ip != null)
                {
                    cmd.CommandText += " WHERE [IPAddress]=@IPAddress";
                    cmd.Parameters.Add(cmd.CreateParameter("IPAddress", DbType.String, ip));
                }
                cmd.CommandText += " ORDER BY [IPAddress]";
                return cmd.EnumerateRecords(r =>
                {
                    Displays displays = new Displays();
                    displays.IPAddress = r.GetString(0);
                    string items = r.GetValueOrDefault<string>(1);
                    // An empty Items column gives null Items, not an empty array.
                    displays.Items = items == null ? null : JSON.Deserialize<Display[]>(items);
                    displays.Updated = r.GetDateTime(2);
                    return displays;
                }).ToArray();
            }
        }
    }
}
