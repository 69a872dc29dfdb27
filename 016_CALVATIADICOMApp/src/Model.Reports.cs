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
    /// Interface members for reports, documents, key images, annotations, displays, dose reports (issue model-reports).
    /// </summary>
    public partial class Model
    {
        public string GetPDFCreatorTempPath()
        {
            throw new NotImplementedException();
        }

        public int AddAnnotation(Annotation annotation)
        {
            throw new NotImplementedException();
        }

        public int AddDoseReport(DoseReport doseReport)
        {
            throw new NotImplementedException();
        }

        public int AddKeyImage(KeyImage keyImage, UploadedFile file)
        {
            throw new NotImplementedException();
        }

        public bool AddWindowSetting(WindowSetting setting)
        {
            throw new NotImplementedException();
        }

        public Displays[] AllDisplays()
        {
            throw new NotImplementedException();
        }

        public WindowSetting[] AllWindowSettings(params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public bool ApplyReportStatus(Report report)
        {
            throw new NotImplementedException();
        }

        public bool DeleteAnnotation(int no)
        {
            throw new NotImplementedException();
        }

        public bool DeleteDisplay(string ip)
        {
            throw new NotImplementedException();
        }

        public bool DeleteDoseReport(int no)
        {
            throw new NotImplementedException();
        }

        public bool DeleteKeyImage(int no)
        {
            throw new NotImplementedException();
        }

        public bool DeleteWindowSetting(string id)
        {
            throw new NotImplementedException();
        }

        public int EditAnnotation(Annotation annotation)
        {
            throw new NotImplementedException();
        }

        public Annotation FindAnnotation(int no)
        {
            throw new NotImplementedException();
        }

        public Annotation[] FindAnnotationsFromInstance(string uid, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public Annotation[] FindAnnotationsFromPatient(string id, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public Annotation[] FindAnnotationsFromSeries(string uid, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public Annotation[] FindAnnotationsFromStudy(string uid, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public Displays FindDisplay(string ip)
        {
            throw new NotImplementedException();
        }

        public DoseReport FindDoseReport(int no)
        {
            throw new NotImplementedException();
        }

        public DoseReport FindDoseReportFromSeries(string uid)
        {
            throw new NotImplementedException();
        }

        public DoseReport[] FindDoseReportsFromStudy(string uid, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public KeyImage FindKeyImage(int no)
        {
            throw new NotImplementedException();
        }

        public KeyImage[] FindKeyImagesFromDocument(Guid document, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public KeyImage[] FindKeyImagesFromStudy(string uid, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public Monitor FindMonitor(string id)
        {
            throw new NotImplementedException();
        }

        public WindowSetting FindWindowSetting(string id)
        {
            throw new NotImplementedException();
        }

        public string[] GetDocumentTitles()
        {
            throw new NotImplementedException();
        }

        public string GetNumberMD()
        {
            throw new NotImplementedException();
        }

        public string[] GetReportNames()
        {
            throw new NotImplementedException();
        }

        public bool IsMD => throw new NotImplementedException();

        public SearchedItems<KeyImage> SearchKeyImages(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public bool UpdateAnnotation(Annotation annotation)
        {
            throw new NotImplementedException();
        }

        public bool UpdateDisplay(string ip, Displays displays)
        {
            throw new NotImplementedException();
        }

        public bool UpdateDoseReport(DoseReport doseReport)
        {
            throw new NotImplementedException();
        }

        public bool UpdateKeyImage(KeyImage keyImage, bool reCreate)
        {
            throw new NotImplementedException();
        }

        public bool UpdateWindowSetting(WindowSetting setting)
        {
            throw new NotImplementedException();
        }

        public bool UpsertMonitor(Monitor monitor)
        {
            throw new NotImplementedException();
        }

        public void WriteBarcodeMD(Stream output)
        {
            throw new NotImplementedException();
        }
    }
}
