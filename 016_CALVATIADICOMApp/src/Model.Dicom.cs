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
    /// Interface members for DICOM network jobs (issue model-dicom).
    /// </summary>
    public partial class Model
    {
        public string[] AllModalities(bool inStudy)
        {
            throw new NotImplementedException();
        }

        public Institution FindInstitution(int no)
        {
            throw new NotImplementedException();
        }

        public Task<string> GetFile(KeyImage image)
        {
            throw new NotImplementedException();
        }

        public SearchedItems<ModalityWork> SearchModalityWorks(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public Patient[] SearchPatientsFromStudies(QueryBase query, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public string ToJpegLossLess(string file, string account)
        {
            throw new NotImplementedException();
        }

        public bool UpdateModalityWork(ModalityWork work)
        {
            throw new NotImplementedException();
        }

        public Task FolderImport(String folder, DBMethod method, int? institution, bool delete, String lockName = "")
        {
            throw new NotImplementedException();
        }

        public ImportResult Import(String file, DBMethod method, String uploader, int? institution, bool delete)
        {
            throw new NotImplementedException();
        }

        public Task<Boolean> ImportAlready(Instance instance)
        {
            throw new NotImplementedException();
        }

        public Stream RetryFileOpen(String file, int retry)
        {
            throw new NotImplementedException();
        }

        public QueryBase CreateFilterFromInstitutionOnly(int no, string level)
        {
            throw new NotImplementedException();
        }

        public string GetLogFolder()
        {
            throw new NotImplementedException();
        }

        public bool GetMWMNotProgress()
        {
            throw new NotImplementedException();
        }
    }
}
