using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace CALVATIA.DSP
{
    /// <summary>
    /// Interface for dicom files import service.
    /// </summary>
    public interface IImporter
    {
        /// <summary>
        /// Fork and import all dicom files from folder.
        /// </summary>
        /// <param name="folder">The folder.</param>
        /// <param name="method">The method.</param>
        /// <param name="institution">The institution.</param>
        /// <param name="delete">if set to <c>true</c> [delete].</param>
        /// <param name="lockName">Name of the lock.</param>
        /// <returns></returns>
        Task FolderImport(String folder, DBMethod method, int? institution, bool delete, String lockName = "");

        /// <summary>
        /// Import one dicom file by path.
        /// </summary>
        /// <param name="file">The file.</param>
        /// <param name="method">The method.</param>
        /// <param name="uploader">The uploader.</param>
        /// <param name="institution">The institution.</param>
        /// <returns></returns>
        ImportResult Import(String file, DBMethod method, String uploader, int? institution);

        /// <summary>
        /// Import one dicom file by path.
        /// </summary>
        /// <param name="file">The file.</param>
        /// <param name="name">The name.</param>
        /// <param name="method">The method.</param>
        /// <param name="uploader">The uploader.</param>
        /// <param name="institution">The institution.</param>
        /// <returns></returns>
        ImportResult Import(String file, String name, DBMethod method, String uploader, int? institution);

        /// <summary>
        /// Import one dicom file by path.
        /// </summary>
        /// <param name="file">The file.</param>
        /// <param name="method">The method.</param>
        /// <param name="uploader">The uploader.</param>
        /// <param name="institution">The institution.</param>
        /// <param name="delete">if set to <c>true</c> [delete].</param>
        /// <returns></returns>
        ImportResult Import(String file, DBMethod method, String uploader, int? institution, bool delete);

        /// <summary>
        /// Edits the dicom tags from file.
        /// </summary>
        /// <param name="account">The account.</param>
        /// <param name="file">The file.</param>
        /// <param name="patientID">The patient ID.</param>
        /// <param name="patientName">Name of the patient.</param>
        /// <param name="accessionNumber">The accession number.</param>
        /// <param name="sourceAE">The source ae.</param>
        /// <param name="institutionName">Name of the institution.</param>
        /// <param name="patientBirthDate">The patient birth date.</param>
        /// <param name="patientComments">The patient comments.</param>
        /// <param name="prefixPatientID">The prefix patient ID.</param>
        /// <param name="prefixPatientName">Name of the prefix patient.</param>
        /// <param name="prefixPatientComments">The prefix patient comments.</param>
        /// <param name="prefixAccessionNumber">The prefix accession number.</param>
        /// <returns></returns>
        string EditFromFile(String account, String file, String patientID, String patientName, String accessionNumber, String sourceAE, String institutionName, String patientBirthDate, String patientComments, String prefixPatientID, String prefixPatientName, String prefixPatientComments, String prefixAccessionNumber);

        /// <summary>
        /// Maps an ImportStatus code to text shown to callers or logs.
        /// </summary>
        String GetImportStatusMessage(ImportStatus status);

        /// <summary>
        /// Opens the file, with retry giving how many attempts may be made, for files that may
        /// still be locked by a writer.
        /// </summary>
        Stream RetryFileOpen(String file, int retry);

        /// <summary>
        /// Creates a new series under the given study, reporting progress through CreateStatus.
        /// </summary>
        CreateStatus CreateSeries(Series series, Study study, string aeTitle, CreateSeriesRequest request);

        /// <summary>
        /// The previous patient ID and study UID are passed so records keyed by the old values can
        /// still be found after the edit.
        /// </summary>
        EditStatus EditStudy(String account, Study study, string beforePatientID, string beforeStudyInstanceUID);
        EditStatus EditSeries(String account, Series series);
        EditStatus EditSeriesComplete(String account, Series series);
        EditStatus EditInstance(String account, Instance instance);

        /// <summary>
        /// Returns the last update time for the named page.
        /// </summary>
        DateTime GetLastUpdate(string page);
        TrashInstance[] FindTrashInstancesFromSeries(string uid);
        TrashInstance[] FindTrashInstancesFromStudy(string uid);
        /// <summary>
        /// Asynchronously checks whether this instance is already stored, so duplicates can be
        /// skipped.
        /// </summary>
        Task<Boolean> ImportAlready(Instance instance);
    }

    /// <summary>
    /// Enum ImportStatus
    /// </summary>
    public enum ImportStatus
    {
        /// <summary>
        /// The success
        /// </summary>
        Success = 0,
        /// <summary>
        /// The source not found
        /// </summary>
        SourceNotFound = 1,
        /// <summary>
        /// The could not read
        /// </summary>
        CouldNotRead = 2,
        /// <summary>
        /// The could not save file main
        /// </summary>
        CouldNotSaveFileMain = 3,
        /// <summary>
        /// The could not save file backup
        /// </summary>
        CouldNotSaveFileBackup = 4,
        /// <summary>
        /// The could not save database
        /// </summary>
        CouldNotSaveDB = 5,
        /// <summary>
        /// The limit over
        /// </summary>
        LimitOver = 6,
        /// <summary>
        /// The could not edit
        /// </summary>
        CouldNotEdit = 7,
        /// <summary>
        /// Image 아님
        /// </summary>
        NotDICOMFile = 8,
        /// <summary>
        /// The could not save log database
        /// </summary>
        CouldNotSaveLogDB = 9,
        /// <summary>
        /// The edited file came back without a valid UID
        /// </summary>
        InvalidUIDError = 10,
    }

    /// <summary>
    /// The not dicom file reason code
    /// </summary>
    public enum NotDICOMFileReason
    {
        /// <summary>
        /// DICOM3.0 파일 표시인 Preamble이 없어 이미지 인식이 불가능
        /// </summary>
        PreambleNotFound = 10,
        /// <summary>
        /// Preamble 뒤에 붙는 DICM이 없어 이미지 인식이 불가능
        /// </summary>
        PrefixNotFound,
    }
}
