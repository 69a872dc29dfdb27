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
    /// Interface members for shares, teleradiology, billing, AI (issue model-shares).
    /// </summary>
    public partial class Model
    {
        public bool IsCloud => throw new NotImplementedException();

        public int AddAssignment(Assignment assignment)
        {
            throw new NotImplementedException();
        }

        public ImportResult[] AddCloudSamples(string account)
        {
            throw new NotImplementedException();
        }

        public CreditCard AddCreditCard(string subject, string name, string number, uint year, uint month, string cvc)
        {
            throw new NotImplementedException();
        }

        public int AddOrder(Order order)
        {
            throw new NotImplementedException();
        }

        public int AddSharePatient(SharePatient sharePatient, string password)
        {
            throw new NotImplementedException();
        }

        public int AddShareStudy(ShareStudy shareStudy, string password)
        {
            throw new NotImplementedException();
        }

        public bool AddSurveyResponses(string name, string response)
        {
            throw new NotImplementedException();
        }

        public SharePatient[] AllSharePatients(params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public ShareStudy[] AllShareStudies(params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public Subscription[] AllSubscriptions()
        {
            throw new NotImplementedException();
        }

        public SearchedItems<TeleradiologyJob> AllTeleradiologyJobs(int offset, int limit, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public TeleradiologyJob[] AllTeleradiologyJobs(params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public SearchedItems<TeleradiologyOrder> AllTeleradiologyOrders(int offset, int limit, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public TeleradiologyOrder[] AllTeleradiologyOrders(params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public SearchedItems<TeleradiologyStudy> AllTeleradiologyStudies(int offset, int limit, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public TeleradiologyStudy[] AllTeleradiologyStudies(params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public Task<ImportResult> CXRAI(string file, int? signed, Instance instance, string id)
        {
            throw new NotImplementedException();
        }

        public bool CancelSubscription()
        {
            throw new NotImplementedException();
        }

        public Subscription CreateSubscription(string cardId, string plan, int web, int storage, int share, string currency, string interval, bool sale)
        {
            throw new NotImplementedException();
        }

        public bool DeleteAssignment(Assignment assignment)
        {
            throw new NotImplementedException();
        }

        public bool DeleteCreditCard(string cardId)
        {
            throw new NotImplementedException();
        }

        public bool DeleteOrder(int no)
        {
            throw new NotImplementedException();
        }

        public bool DeleteSharePatient(int no)
        {
            throw new NotImplementedException();
        }

        public bool DeleteShareStudy(int no)
        {
            throw new NotImplementedException();
        }

        public AnonymizedStudy[] FindAnonymizedStudies(params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public Assignment FindAssignment(int no)
        {
            throw new NotImplementedException();
        }

        public Assignment FindAssignment(string study, string assigned)
        {
            throw new NotImplementedException();
        }

        public Assignment[] FindAssignmentsFromOrder(int no, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public SharePatient FindEnableSharePatientsFromAccessKey(string accessKey, string patientID)
        {
            throw new NotImplementedException();
        }

        public SharePatient FindEnableSharePatientsFromTo(string account, int? role, int? institution, string patientID)
        {
            throw new NotImplementedException();
        }

        public ShareStudy FindEnableShareStudiesFromGuest(string studyInstanceUID)
        {
            throw new NotImplementedException();
        }

        public ShareStudy FindEnableShareStudiesFromTo(string account, int? role, int? institution, string studyInstanceUID)
        {
            throw new NotImplementedException();
        }

        public ShareStudy FindEnableShareStudyFromAccessKey(string accessKey, string studyInstanceUID)
        {
            throw new NotImplementedException();
        }

        public Order FindOrder(int no)
        {
            throw new NotImplementedException();
        }

        public Order FindOrder(string study, string assigned)
        {
            throw new NotImplementedException();
        }

        public Order[] FindOrdersFromStudy(string uid, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public SharePassword FindSharePassword(string accessKey)
        {
            throw new NotImplementedException();
        }

        public SharePatient FindSharePatient(int no)
        {
            throw new NotImplementedException();
        }

        public SharePatient FindSharePatientFromAccessKey(string accessKey)
        {
            throw new NotImplementedException();
        }

        public SharePatient[] FindSharePatientsFromPatient(string id, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public ShareStudy[] FindShareStudiesFromStudy(string uid, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public ShareStudy FindShareStudy(int no)
        {
            throw new NotImplementedException();
        }

        public ShareStudy FindShareStudyFromAccessKey(string accessKey)
        {
            throw new NotImplementedException();
        }

        public Subscription FindSubscription()
        {
            throw new NotImplementedException();
        }

        public CreditCard[] GetCreditCards()
        {
            throw new NotImplementedException();
        }

        public Customer GetCustomer()
        {
            throw new NotImplementedException();
        }

        public ShareCount GetShareCount()
        {
            throw new NotImplementedException();
        }

        public StatisticalData[] GetStatisticalAddedShare(string startDate, string endDate, ChronoUnit unit, SumOption sum)
        {
            throw new NotImplementedException();
        }

        public string GetTasukyURL()
        {
            throw new NotImplementedException();
        }

        public bool IsTeleradiology => throw new NotImplementedException();

        public bool LimitOverCXRAI()
        {
            throw new NotImplementedException();
        }

        public string PACS => throw new NotImplementedException();

        public SearchedItems<TeleradiologyJob> SearchTeleradiologyJobsFromInstances(int offset, int limit, QueryBase query, bool? isShared, bool? favorite, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public SearchedItems<TeleradiologyJob> SearchTeleradiologyJobsFromStudies(int offset, int limit, QueryBase query, bool? isShared, bool? favorite, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public SearchedItems<TeleradiologyOrder> SearchTeleradiologyOrdersFromInstances(int offset, int limit, QueryBase query, bool? isShared, bool? favorite, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public SearchedItems<TeleradiologyOrder> SearchTeleradiologyOrdersFromStudies(int offset, int limit, QueryBase query, bool? isShared, bool? favorite, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public SearchedItems<TeleradiologyStudy> SearchTeleradiologyStudiesFromInstances(int offset, int limit, QueryBase query, bool? isShared, bool? favorite, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public SearchedItems<TeleradiologyStudy> SearchTeleradiologyStudiesFromStudies(int offset, int limit, QueryBase query, bool? isShared, bool? favorite, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public bool SetDefaultCreditCard(string cardId)
        {
            throw new NotImplementedException();
        }

        public bool SetSubjectCreditCard(string cardId, string subject)
        {
            throw new NotImplementedException();
        }

        public bool UpdateAssignment(Assignment assignment)
        {
            throw new NotImplementedException();
        }

        public bool UpdateCustomer(Customer customer)
        {
            throw new NotImplementedException();
        }

        public bool UpdateFinalTeleradiology(Order order, Assignment assignment)
        {
            throw new NotImplementedException();
        }

        public bool UpdateOrder(Order order)
        {
            throw new NotImplementedException();
        }

        public bool UpdateSharePatient(SharePatient sharePatient, string password)
        {
            throw new NotImplementedException();
        }

        public bool UpdateShareStudy(ShareStudy shareStudy, string password)
        {
            throw new NotImplementedException();
        }

        public Subscription UpdateSubscription(string cardId, string plan, int web, int storage, int share, string currency, string interval)
        {
            throw new NotImplementedException();
        }
    }
}
