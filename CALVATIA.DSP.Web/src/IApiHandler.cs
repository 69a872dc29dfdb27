/*
 * Declares the service surface that the web API calls into. It extends the database and import
 * contracts with view, image, print, storage, export, delete, process, connection and
 * configuration operations. Several job kinds are exposed as status objects that are looked up by
 * a string id and cancelled by that same id. Print, storage, export and delete also have a call
 * that starts the job and returns its first status. Image calls are asynchronous and either return
 * Image values or write encoded data into a stream the caller passes in.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using CALVATIA.DICOM3;
using CALVATIA.DICOM3.Imaging;
using CALVATIA.DSP.Entities;
using System.Windows.Media.Imaging;

namespace CALVATIA.DSP.Web
{
    public interface IApiHandler : IDBHandler, IImporter
    {
        string Id { get; }
        IWebServerLogger WebServerLogger { get; }
        bool IsCloud { get; }

        ViewStatus View(string account);
        ViewStatus UpdateViewStatus(string account, string id);
        ViewStatus FindViewStatus(string id);
        void RefreshView(string account, string id, string[] uids);
        /// <summary>
        /// CopyMainFolder hands back frames through an out array, and CopyBackupFolders takes a
        /// frames array for the same source file and instance, so the result of the main copy can
        /// be passed to the backup copies.
        /// </summary>
        bool CopyMainFolder(string sourceFile, Instance instance, out string[] frames);
        bool CopyBackupFolders(string sourceFile, Instance instance, string[] frames);
        string GetTempFolder();
        string GetAccountTempFolder(string id);
        object GetErrorMessages();
        ServerStatus GetServerStatus();
        ServiceInfo GetServiceInfo();
        /// <summary>
        /// Coronal and sagittal calls return an array of images for one uid, while GetImage returns
        /// a single one; all three are also keyed by account and id.
        /// </summary>
        Task<Image[]> GetCoronalImages(string account, string id, string uid);
        Task<Image[]> GetSagittalImages(string account, string id, string uid);
        Task<Image> GetImage(string account, string id, string uid);
        /// <summary>
        /// These three write the image into the given output stream and report only success or
        /// failure as a bool.
        /// </summary>
        Task<bool> GetSeriesImage(string account, Series series, Stream output);
        Task<bool> GetInstanceImage(string account, Instance instance, Stream output);
        Task<bool> GetTrashInstanceImage(string account, TrashInstance instance, Stream output);
        Task<ElementItem[]> GetMetaData(string uid);

        PrintStatus Print(string viewId, string accout, PrintRequest request);
        PrintStatus FindPrintStatus(string id);
        bool CancelPrint(string id);

        StorageStatus Storage(Instance[] instances, SendSetting setting, string[] anonymizeColumns);
        StorageStatus FindStorageStatus(string id);
        bool CancelStorage(string id);

        CreateStatus FindCreateStatus(string id);
        bool CancelCreate(string id);

        RestoreStatus FindRestoreStatus(string id);
        bool CancelRestore(string id);

        EchoResult SendEcho(Provider provider, User user);

        ExportStatus Export(Instance[] instances, ExportRequest request);
        /// <summary>
        /// Targets are given as separate string arrays per level (instances, series, studies,
        /// patients), and the returned DeleteStatus carries the id that FindDeleteStatus and
        /// CancelDelete take.
        /// </summary>
        DeleteStatus Delete(string account, string[] instances, string[] series, string[] studies, string[] patients);
        ExportStatus FindExportStatus(string id);
        bool CancelExport(string id);

        EditStatus FindEditStatus(string id);
        bool CancelEdit(string id);

        DeleteStatus FindDeleteStatus(string id);
        bool CancelDelete(string id);

        PingResult SendPing(string ip, int count);

        ExecuteStatus ExecuteOtherProcess(string file, string arguments, bool waitExit);
        bool ExistsOtherProcess(string file);

        Task<ConnectedUser[]> AllConnectedUsers();
        Task<bool> AcceptHTTPConnection(string key);
        Task<bool> AliveHTTPConnection(string key);
        Task<bool> AliveConnector(string key);

        void ConverToJpeg(BitmapSource src, Stream dst);
        void ConverToPng(BitmapSource src, Stream dst);
        int GetPatientAge(string studyDate, string patientBirthDate);
        bool SaveTempFile(string id, string sender, string file, string name);
        string GetTempFile(string id, string sender, string name);
        void Activate(string password);
        string GetStaticImageFilePath(string name);
        /// <summary>
        /// This pair converts between UTC and local time for a time zone named by a string; the
        /// expected name format is up to the implementation.
        /// </summary>
        System.DateTime ToLocalDateTime(System.DateTime utc, string timeZone);
        System.DateTime ToUTCDateTime(System.DateTime local, string timeZone);
        string GetImageFileFormat(string file);
        bool SetStaticImageFilePath(string file, string name);
        string GetPDFCreatorTempPath();

        /// <summary>
        /// Config search pages by offset and limit, filters with a QueryBase and sorts by any
        /// number of OrderBy values; FindConfig and DeleteConfig identify a config by its name.
        /// </summary>
        ServiceModel.SearchedItems<Config> SearchConfigs(int offset, int limit, ServiceModel.QueryBase query, params ServiceModel.OrderBy[] orderBys);
        System.Collections.Generic.Dictionary<string, Config> AllConfigs(params ServiceModel.OrderBy[] orderBys);
        Config FindConfig(string name);
        bool AddConfig(Config config);
        bool UpdateConfig(Config config);
        bool DeleteConfig(string name);
    }
}
