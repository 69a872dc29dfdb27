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
    /// Interface members for browse, search and view studies (issue model-studies).
    /// </summary>
    public partial class Model
    {
        public void ConverToJpeg(BitmapSource src, Stream dst)
        {
            throw new NotImplementedException();
        }

        public void ConverToPng(BitmapSource src, Stream dst)
        {
            throw new NotImplementedException();
        }

        public Task<Image[]> GetCoronalImages(string account, string id, string uid)
        {
            throw new NotImplementedException();
        }

        public Task<bool> GetInstanceImage(string account, Instance instance, Stream output)
        {
            throw new NotImplementedException();
        }

        public int GetPatientAge(string studyDate, string patientBirthDate)
        {
            throw new NotImplementedException();
        }

        public Task<Image[]> GetSagittalImages(string account, string id, string uid)
        {
            throw new NotImplementedException();
        }

        public Task<bool> GetSeriesImage(string account, Series series, Stream output)
        {
            throw new NotImplementedException();
        }

        public System.DateTime ToLocalDateTime(System.DateTime utc, string timeZone)
        {
            throw new NotImplementedException();
        }

        public System.DateTime ToUTCDateTime(System.DateTime local, string timeZone)
        {
            throw new NotImplementedException();
        }

        public int AddFavorite(Favorite favorite)
        {
            throw new NotImplementedException();
        }

        public int AddPatientInformation(PatientInformation info)
        {
            throw new NotImplementedException();
        }

        public string[] AllAETitlesInStudy()
        {
            throw new NotImplementedException();
        }

        public string[] AllBodyParts(bool inStudy)
        {
            throw new NotImplementedException();
        }

        public string[] AllInstitutionNamesInStudy()
        {
            throw new NotImplementedException();
        }

        public string[] AllPerformingPhysicianNamesInStudy()
        {
            throw new NotImplementedException();
        }

        public string[] AllReferringPhysicianNamesInStudy()
        {
            throw new NotImplementedException();
        }

        public void CreatePatientInformations()
        {
            throw new NotImplementedException();
        }

        public bool DeleteFavorite(int no)
        {
            throw new NotImplementedException();
        }

        public bool DeletePatientInformation(int no)
        {
            throw new NotImplementedException();
        }

        public Favorite FindFavorite(int no)
        {
            throw new NotImplementedException();
        }

        public Favorite[] FindFavoritesFromAccount(string id, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public PatientInformation FindPatientInformation(int no)
        {
            throw new NotImplementedException();
        }

        public PatientInformation[] FindPatientInformationsFromID(string id)
        {
            throw new NotImplementedException();
        }

        public Study[] FindStudiesFromPatientIDQuery(QueryBase query, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public PatientTreeItem FindTreeFromPatientID(string id, bool notIncludeFavorite, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public QueryBase GetExistsFavoriteSubQueryText(bool favorite, string account)
        {
            throw new NotImplementedException();
        }

        public QueryBase GetExistsSharedSubQueryText(bool shared)
        {
            throw new NotImplementedException();
        }

        public QueryBase[] GetShareInSubQueryText(string account, int role, int institution, string accessKey)
        {
            throw new NotImplementedException();
        }

        public string GetTimeZone()
        {
            throw new NotImplementedException();
        }

        public SearchedItems<PatientInformation> SearchPatientInformations(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public SearchedItems<Study> SearchStudiesFromInstances(int offset, int limit, QueryBase query, bool? isShared, bool? favorite, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public SearchedItems<Study> SearchStudiesFromStudies(int offset, int limit, QueryBase query, bool? isShared, bool? favorite, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public bool UpdatePatientInformation(PatientInformation info)
        {
            throw new NotImplementedException();
        }
    }
}
