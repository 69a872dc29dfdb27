using CALVATIA.DICOM3;
using CALVATIA.DICOM3.Imaging;
using CALVATIA.DSP;
using CALVATIA.DSP.Entities;
using CALVATIA.DSP.Web;
using CALVATIA.ServiceModel;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using DateTime = System.DateTime;
using AuthConfig = CALVATIA.DSP.AuthConfig;
using PasswordConfig = CALVATIA.DSP.PasswordConfig;
using Product = CALVATIA.DSP.Entities.Product;

namespace CALVATIA.DICOMApp
{
    /// <summary>
    /// Interface members for import, edit, delete, trash, export, send, print (issue model-data).
    /// </summary>
    public partial class Model
    {
        public bool CancelCreate(string id)
        {
            throw new NotImplementedException();
        }

        public bool CancelDelete(string id)
        {
            throw new NotImplementedException();
        }

        public bool CancelEdit(string id)
        {
            throw new NotImplementedException();
        }

        public bool CancelPrint(string id)
        {
            throw new NotImplementedException();
        }

        public bool CancelRestore(string id)
        {
            throw new NotImplementedException();
        }

        public DeleteStatus Delete(string account, string[] instances, string[] series, string[] studies, string[] patients)
        {
            throw new NotImplementedException();
        }

        public ExecuteStatus ExecuteOtherProcess(string file, string arguments, bool waitExit)
        {
            throw new NotImplementedException();
        }

        public bool ExistsOtherProcess(string file)
        {
            throw new NotImplementedException();
        }

        public CreateStatus FindCreateStatus(string id)
        {
            throw new NotImplementedException();
        }

        public DeleteStatus FindDeleteStatus(string id)
        {
            throw new NotImplementedException();
        }

        public EditStatus FindEditStatus(string id)
        {
            throw new NotImplementedException();
        }

        public PrintStatus FindPrintStatus(string id)
        {
            throw new NotImplementedException();
        }

        public RestoreStatus FindRestoreStatus(string id)
        {
            throw new NotImplementedException();
        }

        public string GetAccountTempFolder(string id)
        {
            throw new NotImplementedException();
        }

        public string GetTempFile(string id, string sender, string name)
        {
            throw new NotImplementedException();
        }

        public Task<bool> GetTrashInstanceImage(string account, TrashInstance instance, Stream output)
        {
            throw new NotImplementedException();
        }

        public PrintStatus Print(string viewId, string accout, PrintRequest request)
        {
            throw new NotImplementedException();
        }

        public bool SaveTempFile(string id, string sender, string file, string name)
        {
            throw new NotImplementedException();
        }

        public EchoResult SendEcho(Provider provider, User user)
        {
            throw new NotImplementedException();
        }

        public PingResult SendPing(string ip, int count)
        {
            throw new NotImplementedException();
        }

        public int AddAutoDeleteResult(AutoDeleteResult result)
        {
            throw new NotImplementedException();
        }

        public int AddTrashDeleteResult(TrashDeleteResult result)
        {
            throw new NotImplementedException();
        }

        public TrashInstance[] AllTrashInstances(params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public TrashSeries[] CreateTrashSeries(TrashInstance[] trashInstances)
        {
            throw new NotImplementedException();
        }

        public TrashStudy[] CreateTrashStudies(TrashInstance[] trashInstances)
        {
            throw new NotImplementedException();
        }

        public StudyTrashItem[] CreateTrashStudiesTree(TrashInstance[] trashInstances)
        {
            throw new NotImplementedException();
        }

        public bool EmptyTrashBox(TrashInstance[] instances, string account)
        {
            throw new NotImplementedException();
        }

        public AutoDeleteResult FindAutoDeleteResult(int no)
        {
            throw new NotImplementedException();
        }

        public AutoDeleteResult[] FindAutoDeleteResults(string date)
        {
            throw new NotImplementedException();
        }

        public AutoDeleteResult[] FindAutoDeleteResults(string startDate, string endDate)
        {
            throw new NotImplementedException();
        }

        public AutoDeleteSetting FindAutoDeleteSetting()
        {
            throw new NotImplementedException();
        }

        public TrashDeleteResult FindTrashDeleteResult(int no)
        {
            throw new NotImplementedException();
        }

        public TrashDeleteResult[] FindTrashDeleteResults(string date)
        {
            throw new NotImplementedException();
        }

        public TrashDeleteResult[] FindTrashDeleteResults(string startDate, string endDate)
        {
            throw new NotImplementedException();
        }

        public TrashInstance FindTrashInstance(long no)
        {
            throw new NotImplementedException();
        }

        public TrashInstance[] FindTrashInstances(long[] no, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public AutoDeleteResult GetTodayAutoDeleteResult(string timeZone)
        {
            throw new NotImplementedException();
        }

        public int GetTrashRetentionPeriod()
        {
            throw new NotImplementedException();
        }

        public RestoreStatus Restore(RestoreRequest request)
        {
            throw new NotImplementedException();
        }

        public Task<bool> ReturnTrashInstance(TrashInstance instance, string returnedBy)
        {
            throw new NotImplementedException();
        }

        public AutoDeleteSetting ToAutoDeleteSetting(string json)
        {
            throw new NotImplementedException();
        }

        public Task<string> ToJpegLossLessAsync(string file, string account)
        {
            throw new NotImplementedException();
        }

        public bool UpdateAutoDeleteResult(AutoDeleteResult result)
        {
            throw new NotImplementedException();
        }

        public bool UpdateAutoDeleteSetting(AutoDeleteSetting settings)
        {
            throw new NotImplementedException();
        }

        public bool UpdateTrashDeleteResult(TrashDeleteResult result)
        {
            throw new NotImplementedException();
        }

        public bool UpdateTrashRetentionPeriod(int trashRetentionPeriod)
        {
            throw new NotImplementedException();
        }

        public CreateStatus CreateSeries(Series series, Study study, string aeTitle, CreateSeriesRequest request)
        {
            throw new NotImplementedException();
        }

        public string EditFromFile(String account, String file, String patientID, String patientName, String accessionNumber, String sourceAE, String institutionName, String patientBirthDate, String patientComments, String prefixPatientID, String prefixPatientName, String prefixPatientComments, String prefixAccessionNumber)
        {
            throw new NotImplementedException();
        }

        public EditStatus EditInstance(String account, Instance instance)
        {
            throw new NotImplementedException();
        }

        public EditStatus EditSeries(String account, Series series)
        {
            throw new NotImplementedException();
        }

        public EditStatus EditSeriesComplete(String account, Series series)
        {
            throw new NotImplementedException();
        }

        public EditStatus EditStudy(String account, Study study, string beforePatientID, string beforeStudyInstanceUID)
        {
            throw new NotImplementedException();
        }

        public TrashInstance[] FindTrashInstancesFromSeries(string uid)
        {
            throw new NotImplementedException();
        }

        public TrashInstance[] FindTrashInstancesFromStudy(string uid)
        {
            throw new NotImplementedException();
        }

        public DateTime GetLastUpdate(string page)
        {
            throw new NotImplementedException();
        }
    }
}
