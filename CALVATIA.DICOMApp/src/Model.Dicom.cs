using CALVATIA.DICOM3;
using CALVATIA.DICOM3.Imaging;
using CALVATIA.DSP;
using CALVATIA.DSP.Entities;
using CALVATIA.DSP.Web;
using CALVATIA.ServiceModel;
using System;
using System.Collections.Concurrent;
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
    /// Interface members for DICOM network jobs.
    /// </summary>
    public partial class Model
    {
        /// <summary>
        /// One lock per FolderImport lock name, so folders received from the same peer import one
        /// after the other.
        /// </summary>
        private static readonly ConcurrentDictionary<string, object> FolderImportLocks = new ConcurrentDictionary<string, object>();

        /// <summary>
        /// Inside a study the values come from the study-level ModalitiesInStudy column, otherwise
        /// from each series' Modality; null and empty values are dropped in both cases.
        /// </summary>
        public string[] AllModalities(bool inStudy)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            {
                if (inStudy)
                {
                    using (StudyModel model = new StudyModel(connection, null))
                    {
                        return model.GroupBy<string>("ModalitiesInStudy").Where(m => !String.IsNullOrEmpty(m)).ToArray();
                    }
                }
                using (SeriesModel model = new SeriesModel(connection, null))
                {
                    return model.GroupBy<string>("Modality").Where(m => !String.IsNullOrEmpty(m)).ToArray();
                }
            }
        }

        public Institution FindInstitution(int no)
        {
            // Institution 0 means none (the Providers column default); like the web contracts'
            // EmptyInstitution it stands for "not bound to an institution".
            if (no == 0)
            {
                return new Institution(0) { Targets = new Targets() };
            }
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (InstitutionModel model = new InstitutionModel(connection, null))
            {
                return ToTargets(model.Find(no));
            }
        }

        public Task<string> GetFile(KeyImage image)
        {
            // The layout FileModel.CopyMainFolderReport writes: Report/study/series/no_sop_frame.jpg.
            return Task.FromResult(Path.Combine(GetMainFolder(), "Report", image.StudyInstanceUID, image.SeriesInstanceUID, image.No + "_" + image.SOPInstanceUID + "_" + image.FrameNumber + ".jpg"));
        }

        public SearchedItems<ModalityWork> SearchModalityWorks(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (ModalityWorkModel model = new ModalityWorkModel(connection, null))
            {
                return model.Search(offset, limit, query, orderBys);
            }
        }

        public Patient[] SearchPatientsFromStudies(QueryBase query, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (PatientModel model = new PatientModel(connection, null))
            {
                // An empty query matches every patient that has a study.
                QueryBase studies = String.IsNullOrEmpty(query?.ToString()) ? null : query;
                // Patients are matched by PatientID against the Study rows that fit the query, so
                // a patient without any study is never returned.
                return model.FindAll(new InSubQuery("PatientID", StudyModel.GetPluralizedName(nameof(Study)), studies, "PatientID"), orderBys).ToArray();
            }
        }

        public string ToJpegLossLess(string file, string account)
        {
            // The converted file goes next to the source, e.g. "C:\in\a.dcm" gives
            // "C:\in\a_jpeglossless.dcm".
            string dst = Path.Combine(Path.GetDirectoryName(file), Path.GetFileNameWithoutExtension(file) + "_jpeglossless.dcm");
            return DICOMFile.IfJpegLsThenToJpegLossLess(file, dst);
        }

        public bool UpdateModalityWork(ModalityWork work)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (ModalityWorkModel model = new ModalityWorkModel(connection, null))
            {
                // Modality works are stamped in UTC, unlike the report-side rows, which get local
                // time.
                work.UpdatedAt = DateTime.UtcNow;
                return model.Update(work);
            }
        }

        public Task FolderImport(String folder, DBMethod method, int? institution, bool delete, String lockName = "")
        {
            // Runs on the thread pool, so the caller is not held while the folder imports.
            return Task.Run(() =>
            {
                // A null name shares the lock of the default "", so all unnamed imports run one at
                // a time. Entries are never removed from the dictionary.
                lock (FolderImportLocks.GetOrAdd(lockName ?? "", n => new object()))
                {
                    if (!Directory.Exists(folder))
                    {
                        return;
                    }
                    // The file list is read once, so files that arrive during the import wait for
                    // a later call. Every file is imported with no uploader.
                    foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                    {
                        this.Import(file, method, null, institution, delete);
                    }
                    // A file is deleted only after a successful import, so a folder with any
                    // failed file is kept. The recursive delete also removes the empty subfolders
                    // left behind.
                    if (delete && Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Length == 0)
                    {
                        Directory.Delete(folder, true);
                    }
                }
            });
        }

        public ImportResult Import(String file, DBMethod method, String uploader, int? institution, bool delete)
        {
            ImportResult result = this.Import(file, method, uploader, institution);
            // A failed import is only logged and its file stays in place for another try.
            if (result.Status != ImportStatus.Success)
            {
                Warning("FailedToSaveData: " + GetImportStatusMessage(result.Status) + " " + file + (result.Exception != null ? " " + result.Exception.Message : ""));
            }
            else if (delete)
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    // A file that cannot be deleted is only logged; the import still counts as a
                    // success.
                    Error("FailedToSaveData: Failed to delete temp files.", ex);
                }
            }
            return result;
        }

        public Task<Boolean> ImportAlready(Instance instance)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (InstanceModel model = new InstanceModel(connection, null))
            {
                // The lookup runs synchronously, and the connection is closed before the completed
                // task is returned.
                return Task.FromResult(model.Exsits(instance.SOPInstanceUID));
            }
        }

        public Stream RetryFileOpen(String file, int retry)
        {
            // Read only; a file still held by its writer is tried again, retry attempts in all.
            for (int i = 1; ; i++)
            {
                try
                {
                    return new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                }
                catch (IOException) when (i < retry && File.Exists(file))
                {
                    // With retry = 5 there are up to 4 waits of 100 ms, about 400 ms in all. A
                    // missing file, or the last attempt, lets the IOException out.
                    System.Threading.Thread.Sleep(100);
                }
            }
        }

        public QueryBase CreateFilterFromInstitutionOnly(int no, string level)
        {
            // No institution: no restriction (an empty query). An unknown institution: null, so
            // the caller finds nothing. Worklist rows carry no institution.
            if (no == 0)
            {
                return new AndQuery();
            }
            // This check comes before the worklist case, so an unknown institution gives null on
            // every level.
            if (FindInstitution(no) == null)
            {
                return null;
            }
            if (level == "WORKLIST")
            {
                return new AndQuery();
            }
            return new FieldQuery("Institution", SqlOperator.Equal, no, DbType.Int32);
        }

        public string GetLogFolder()
        {
            return SettingsManager.Instance.GetSettings().LogFolder;
        }

        public bool GetMWMNotProgress()
        {
            // Config "MWMNotProgress" = "true": worklist items stay Ready after they were sent.
            Config config = FindConfig("MWMNotProgress");
            // Matching ignores case. A missing config, or any other value, means worklist items
            // progress.
            return config != null && String.Equals(config.Value, "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
