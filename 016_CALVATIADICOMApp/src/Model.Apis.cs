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
    /// The interface members (IApiHandler, IDBHandler, IImporter, IDICOMApiHandler) that Model.cs
    /// does not hold yet, grouped by interface. The issues that own them write their bodies.
    /// </summary>
    public partial class Model
    {
        #region IApiHandler

        public Task<bool> AcceptHTTPConnection(string key)
        {
            throw new NotImplementedException();
        }

        public void Activate(string password)
        {
            throw new NotImplementedException();
        }

        public Task<bool> AliveConnector(string key)
        {
            throw new NotImplementedException();
        }

        public Task<bool> AliveHTTPConnection(string key)
        {
            throw new NotImplementedException();
        }

        public Task<ConnectedUser[]> AllConnectedUsers()
        {
            throw new NotImplementedException();
        }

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

        public void ConverToJpeg(BitmapSource src, Stream dst)
        {
            throw new NotImplementedException();
        }

        public void ConverToPng(BitmapSource src, Stream dst)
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

        public Task<Image[]> GetCoronalImages(string account, string id, string uid)
        {
            throw new NotImplementedException();
        }

        public string GetImageFileFormat(string file)
        {
            throw new NotImplementedException();
        }

        public Task<bool> GetInstanceImage(string account, Instance instance, Stream output)
        {
            throw new NotImplementedException();
        }

        public string GetPDFCreatorTempPath()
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

        public ServiceInfo GetServiceInfo()
        {
            throw new NotImplementedException();
        }

        public string GetStaticImageFilePath(string name)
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

        public bool IsCloud => throw new NotImplementedException();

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

        public bool SetStaticImageFilePath(string file, string name)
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

        #endregion

        #region IDBHandler

        public bool AddAETitle(AETitle aetitle)
        {
            throw new NotImplementedException();
        }

        public int AddAnnotation(Annotation annotation)
        {
            throw new NotImplementedException();
        }

        public int AddAssignment(Assignment assignment)
        {
            throw new NotImplementedException();
        }

        public int AddAutoDeleteResult(AutoDeleteResult result)
        {
            throw new NotImplementedException();
        }

        public void AddChangeEvent(Event ev)
        {
            throw new NotImplementedException();
        }

        public ImportResult[] AddCloudSamples(string account)
        {
            throw new NotImplementedException();
        }

        public int AddConnector(Connector connector)
        {
            throw new NotImplementedException();
        }

        public CreditCard AddCreditCard(string subject, string name, string number, uint year, uint month, string cvc)
        {
            throw new NotImplementedException();
        }

        public int AddDoseReport(DoseReport doseReport)
        {
            throw new NotImplementedException();
        }

        public int AddFavorite(Favorite favorite)
        {
            throw new NotImplementedException();
        }

        public int AddInstitution(Institution institution)
        {
            throw new NotImplementedException();
        }

        public int AddKeyImage(KeyImage keyImage, UploadedFile file)
        {
            throw new NotImplementedException();
        }

        public bool AddModalityWork(ModalityWork work)
        {
            throw new NotImplementedException();
        }

        public int AddOrder(Order order)
        {
            throw new NotImplementedException();
        }

        public int AddPatientInformation(PatientInformation info)
        {
            throw new NotImplementedException();
        }

        public int AddPrintSetting(PrintSetting setting)
        {
            throw new NotImplementedException();
        }

        public int AddQuerySetting(QuerySetting setting)
        {
            throw new NotImplementedException();
        }

        public int AddRole(Role role)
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

        public int AddTrashDeleteResult(TrashDeleteResult result)
        {
            throw new NotImplementedException();
        }

        public bool AddWindowSetting(WindowSetting setting)
        {
            throw new NotImplementedException();
        }

        public AETitle[] AllAETitles(params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public string[] AllAETitlesInStudy()
        {
            throw new NotImplementedException();
        }

        public string[] AllAETitlesInUser()
        {
            throw new NotImplementedException();
        }

        public string[] AllBodyParts(bool inStudy)
        {
            throw new NotImplementedException();
        }

        public Event[] AllChangeEvent(string[] names, SortOrder order)
        {
            throw new NotImplementedException();
        }

        public Task<Connector[]> AllConnectors(params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public Displays[] AllDisplays()
        {
            throw new NotImplementedException();
        }

        public string[] AllInstitutionNamesInStudy()
        {
            throw new NotImplementedException();
        }

        public Institution[] AllInstitutions(params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public string[] AllModalities(bool inStudy)
        {
            throw new NotImplementedException();
        }

        public SearchedItems<ModalityWork> AllModalityWorks(int offset, int limit, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public string[] AllPerformingPhysicianNamesInStudy()
        {
            throw new NotImplementedException();
        }

        public PrintSetting[] AllPrintSettings(params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public Provider[] AllProviders(int? connector, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public QuerySetting[] AllQuerySettings(params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public string[] AllReferringPhysicianNamesInAccounts()
        {
            throw new NotImplementedException();
        }

        public string[] AllReferringPhysicianNamesInStudy()
        {
            throw new NotImplementedException();
        }

        public Role[] AllRoles(params OrderBy[] orderBys)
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

        public TrashInstance[] AllTrashInstances(params OrderBy[] orderBys)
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

        public Task<ImportResult> CXRAI(string file, int? signed, Instance instance, string id)
        {
            throw new NotImplementedException();
        }

        public bool CancelSubscription()
        {
            throw new NotImplementedException();
        }

        public void CreatePatientInformations()
        {
            throw new NotImplementedException();
        }

        public Subscription CreateSubscription(string cardId, string plan, int web, int storage, int share, string currency, string interval, bool sale)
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

        public bool DeleteAETitle(string title)
        {
            throw new NotImplementedException();
        }

        public bool DeleteAnnotation(int no)
        {
            throw new NotImplementedException();
        }

        public bool DeleteAssignment(Assignment assignment)
        {
            throw new NotImplementedException();
        }

        public bool DeleteConnector(int no)
        {
            throw new NotImplementedException();
        }

        public bool DeleteCreditCard(string cardId)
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

        public bool DeleteFavorite(int no)
        {
            throw new NotImplementedException();
        }

        public bool DeleteInstitution(int no)
        {
            throw new NotImplementedException();
        }

        public bool DeleteKeyImage(int no)
        {
            throw new NotImplementedException();
        }

        public bool DeleteModalityWork(ModalityWork work)
        {
            throw new NotImplementedException();
        }

        public bool DeleteOrder(int no)
        {
            throw new NotImplementedException();
        }

        public bool DeletePatientInformation(int no)
        {
            throw new NotImplementedException();
        }

        public bool DeletePrintSetting(int no)
        {
            throw new NotImplementedException();
        }

        public bool DeleteQuerySetting(int no)
        {
            throw new NotImplementedException();
        }

        public bool DeleteRole(int no)
        {
            throw new NotImplementedException();
        }

        public bool DeleteServer()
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

        public bool DeleteWindowSetting(string id)
        {
            throw new NotImplementedException();
        }

        public int EditAnnotation(Annotation annotation)
        {
            throw new NotImplementedException();
        }

        public bool EmptyTrashBox(TrashInstance[] instances, string account)
        {
            throw new NotImplementedException();
        }

        public AETitle FindAETitle(string title)
        {
            throw new NotImplementedException();
        }

        public Account[] FindAdminAccounts()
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

        public AuthConfig FindAuthConfig()
        {
            throw new NotImplementedException();
        }

        public AuthLockItem FindAuthLock(string ip)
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

        public Event[] FindChangeEvent(string startDate, string endDate, string[] names, SortOrder order)
        {
            throw new NotImplementedException();
        }

        public Task<Connector> FindConnector(int no)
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

        public Favorite FindFavorite(int no)
        {
            throw new NotImplementedException();
        }

        public Favorite[] FindFavoritesFromAccount(string id, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public Institution FindInstitution(int no)
        {
            throw new NotImplementedException();
        }

        public Institution FindInstitutionByName(string name)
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

        public ModalityWork FindModalityWork(string uid)
        {
            throw new NotImplementedException();
        }

        public Monitor FindMonitor(string id)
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

        public PasswordConfig FindPasswordConfig()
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

        public PrintSetting FindPrintSetting(int no)
        {
            throw new NotImplementedException();
        }

        public PrintSetting[] FindPrintSettingsFromAccount(string account, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public Provider[] FindProviderFromPort(int port, int? connector, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public QuerySetting FindQuerySetting(int no)
        {
            throw new NotImplementedException();
        }

        public QuerySetting[] FindQuerySettingsFromAccount(string account, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public Role[] FindRolesByName(string name)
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

        public Study[] FindStudiesFromPatientIDQuery(QueryBase query, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public Subscription FindSubscription()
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

        public PatientTreeItem FindTreeFromPatientID(string id, bool notIncludeFavorite, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public WindowSetting FindWindowSetting(string id)
        {
            throw new NotImplementedException();
        }

        public CXRAICount GetCXRAICount()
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

        public string[] GetDocumentTitles()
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

        public Task<string> GetFile(KeyImage image)
        {
            throw new NotImplementedException();
        }

        public string GetNumberMD()
        {
            throw new NotImplementedException();
        }

        public Product GetProduct()
        {
            throw new NotImplementedException();
        }

        public string[] GetReportNames()
        {
            throw new NotImplementedException();
        }

        public ShareCount GetShareCount()
        {
            throw new NotImplementedException();
        }

        public QueryBase[] GetShareInSubQueryText(string account, int role, int institution, string accessKey)
        {
            throw new NotImplementedException();
        }

        public string GetStartupPath()
        {
            throw new NotImplementedException();
        }

        public StatisticalData[] GetStatisticalAddedShare(string startDate, string endDate, ChronoUnit unit, SumOption sum)
        {
            throw new NotImplementedException();
        }

        public StatisticalData[] GetStatisticalAddedSize(string startDate, string endDate, ChronoUnit unit, SumOption sum)
        {
            throw new NotImplementedException();
        }

        public StatisticalData[] GetStatisticalCapacity(string startDate, string endDate, ChronoUnit unit, SumOption sum)
        {
            throw new NotImplementedException();
        }

        public StatisticalData[] GetStatisticalDeletedSize(string startDate, string endDate, ChronoUnit unit, SumOption sum)
        {
            throw new NotImplementedException();
        }

        public StatisticalData[] GetStatisticalWebConnections(string startDate, string endDate, ChronoUnit unit)
        {
            throw new NotImplementedException();
        }

        public string GetTasukyURL()
        {
            throw new NotImplementedException();
        }

        public string GetTimeZone()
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

        public bool IsMD => throw new NotImplementedException();

        public bool IsTeleradiology => throw new NotImplementedException();

        public bool LimitOverCXRAI()
        {
            throw new NotImplementedException();
        }

        public System.Collections.Generic.IEnumerable<StatisticalData> ModalityStatistics(QueryBase query, ChronoUnit unit)
        {
            throw new NotImplementedException();
        }

        public LoginError[] MonthLoginErrors()
        {
            throw new NotImplementedException();
        }

        public string PACS => throw new NotImplementedException();

        public bool ResetSettings(string account)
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

        public SearchedItems<AETitle> SearchAETitles(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public SearchedItems<Institution> SearchInstitutions(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public SearchedItems<KeyImage> SearchKeyImages(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public SearchedItems<ModalityWork> SearchModalityWorks(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public SearchedItems<PatientInformation> SearchPatientInformations(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public Patient[] SearchPatientsFromStudies(QueryBase query, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public SearchedItems<PrintSetting> SearchPrintSettings(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public SearchedItems<QuerySetting> SearchQuerySettings(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public SearchedItems<Role> SearchRoles(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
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

        public AutoDeleteSetting ToAutoDeleteSetting(string json)
        {
            throw new NotImplementedException();
        }

        public string ToJpegLossLess(string file, string account)
        {
            throw new NotImplementedException();
        }

        public Task<string> ToJpegLossLessAsync(string file, string account)
        {
            throw new NotImplementedException();
        }

        public bool UpdateAETitle(AETitle aetitle)
        {
            throw new NotImplementedException();
        }

        public bool UpdateAnnotation(Annotation annotation)
        {
            throw new NotImplementedException();
        }

        public bool UpdateAssignment(Assignment assignment)
        {
            throw new NotImplementedException();
        }

        public bool UpdateAuthConfig(AuthConfig config)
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

        public bool UpdateConnector(Connector connector)
        {
            throw new NotImplementedException();
        }

        public bool UpdateCustomer(Customer customer)
        {
            throw new NotImplementedException();
        }

        public bool UpdateDefaultSpecificCharacterSets(string characterSets)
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

        public bool UpdateFinalTeleradiology(Order order, Assignment assignment)
        {
            throw new NotImplementedException();
        }

        public bool UpdateInstitution(Institution institution)
        {
            throw new NotImplementedException();
        }

        public bool UpdateKeyImage(KeyImage keyImage, bool reCreate)
        {
            throw new NotImplementedException();
        }

        public bool UpdateLicensedTo(string name)
        {
            throw new NotImplementedException();
        }

        public bool UpdateModalityWork(ModalityWork work)
        {
            throw new NotImplementedException();
        }

        public bool UpdateOrder(Order order)
        {
            throw new NotImplementedException();
        }

        public bool UpdatePasswordConfig(PasswordConfig config)
        {
            throw new NotImplementedException();
        }

        public bool UpdatePatientInformation(PatientInformation info)
        {
            throw new NotImplementedException();
        }

        public bool UpdatePrintSetting(PrintSetting setting)
        {
            throw new NotImplementedException();
        }

        public bool UpdateQuerySetting(QuerySetting setting)
        {
            throw new NotImplementedException();
        }

        public bool UpdateRole(Role role)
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

        public bool UpdateTrashDeleteResult(TrashDeleteResult result)
        {
            throw new NotImplementedException();
        }

        public bool UpdateTrashRetentionPeriod(int trashRetentionPeriod)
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

        #endregion

        #region IImporter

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

        public Task FolderImport(String folder, DBMethod method, int? institution, bool delete, String lockName = "")
        {
            throw new NotImplementedException();
        }

        public DateTime GetLastUpdate(string page)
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

        #endregion

        #region IDICOMApiHandler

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

        #endregion

    }
}
