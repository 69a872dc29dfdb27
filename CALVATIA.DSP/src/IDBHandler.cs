/*
 * Declares one broad data-access contract through which callers read and change stored records.
 * These cover DICOM patients, studies, series and instances, plus reports, documents, key images,
 * sharing, accounts, settings, billing, trash, statistics and teleradiology orders. Members repeat
 * a few shapes: a lookup by key returns one item, a list call returns an array, and a search takes
 * an offset, a limit and a QueryBase and returns a SearchedItems page. Most list and search calls
 * take OrderBy values through params, so passing none is legal. A few members return Task and must
 * be awaited, even where their neighbours in the same group are synchronous.
 */
using CALVATIA.DICOM3;
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using System;
using System.IO;
using System.Threading.Tasks;

namespace CALVATIA.DSP
{
    /// <summary>
    /// Only signatures are fixed here, so whether a missing record yields null, false or an
    /// exception is decided by each implementation and should be checked there before relying on
    /// it.
    /// </summary>
    public interface IDBHandler
    {
        /// <summary>
        /// The one member with a setter, so the ISignedApiContract can be replaced after
        /// construction; read it at use time instead of caching it.
        /// </summary>
        ISignedApiContract WebHandler { get; set; }
        /// <summary>
        /// These flags and the PACS string are get-only, so callers cannot change them through this
        /// interface.
        /// </summary>
        bool IsTeleradiology { get; }
        bool IsMD { get; }
        string PACS { get; }

        string GetNumberMD();
        /// <summary>
        /// The caller supplies the target Stream, so it must be writable and its opening and
        /// positioning stay with the caller.
        /// </summary>
        void WriteBarcodeMD(Stream output);

        /// <summary>
        /// Returns nothing, so a caller gets no key or success flag back; stored events are read
        /// again through AllChangeEvent and FindChangeEvent.
        /// </summary>
        void AddChangeEvent(Event ev);

        bool ResetSettings(string account);

        bool LimitOverCXRAI();
        /// <summary>
        /// The signed argument is nullable, so null is a valid value distinct from any number; the
        /// result is awaited and reported as an ImportResult.
        /// </summary>
        Task<ImportResult> CXRAI(string file, int? signed, Instance instance, string id);

        void CreatePatientInformations();
        PatientInformation FindPatientInformation(int no);
        /// <summary>
        /// Returns an array because one id may match several PatientInformation rows, unlike
        /// FindPatientInformation, which takes the int number.
        /// </summary>
        PatientInformation[] FindPatientInformationsFromID(string id);
        /// <summary>
        /// Returns an int, the same type as the no parameter taken by FindPatientInformation and
        /// DeletePatientInformation.
        /// </summary>
        int AddPatientInformation(PatientInformation info);
        bool UpdatePatientInformation(PatientInformation info);
        bool DeletePatientInformation(int no);
        /// <summary>
        /// The offset and limit select a window of the matching rows, and the returned
        /// SearchedItems wraps that page.
        /// </summary>
        SearchedItems<PatientInformation> SearchPatientInformations(int offset, int limit, QueryBase query, params OrderBy[] orderBys);

        bool AddSurveyResponses(string name, string response);
        bool UpdateLicensedTo(string name);

        /// <summary>
        /// Returns an array, while UpdateDefaultSpecificCharacterSets takes a single string, so the
        /// two do not round-trip without conversion by the caller.
        /// </summary>
        string[] GetDefaultSpecificCharacterSets();

        bool AdminPasswordIsDefault();

        TemplateItem FindTemplateItem(int no);
        SearchedItems<TemplateItem> SearchTemplateItems(int offset, int limit, QueryBase query, params OrderBy[] orderBys);
        /// <summary>
        /// Children are looked up by account and the parent's int number, so the same number under
        /// another account is a separate query.
        /// </summary>
        TemplateItem[] FindTemplateItemsFromParent(string account, int no, params OrderBy[] orderBys);
        int AddTemplateItem(TemplateItem templateItem);
        bool UpdateTemplateItem(TemplateItem templateItem);
        bool DeleteTemplateItem(int no);

        TemplateFolder FindTemplateFolder(int no);
        SearchedItems<TemplateFolder> SearchTemplateFolders(int offset, int limit, QueryBase query, params OrderBy[] orderBys);
        /// <summary>
        /// Mirrors FindTemplateItemsFromParent for folders, taking the same account and parent
        /// number.
        /// </summary>
        TemplateFolder[] FindTemplateFoldersFromParent(string account, int no, params OrderBy[] orderBys);
        int AddTemplateFolder(TemplateFolder templateFolder);
        bool UpdateTemplateFolder(TemplateFolder templateFolder);
        bool DeleteTemplateFolder(int no);

        /// <summary>
        /// Takes no argument and reports success only as a bool.
        /// </summary>
        bool DeleteServer();

        CXRAICount GetCXRAICount();

        ShareCount GetShareCount();

        Customer GetCustomer();
        bool UpdateCustomer(Customer customer);

        /// <summary>
        /// Credit cards are keyed by a string cardId, unlike the int numbers used by most other
        /// groups.
        /// </summary>
        bool SetSubjectCreditCard(string cardId, string subject);
        bool SetDefaultCreditCard(string cardId);
        bool DeleteCreditCard(string cardId);
        /// <summary>
        /// Year and month are uint, so negative values cannot be passed; the new CreditCard is
        /// returned rather than a key.
        /// </summary>
        CreditCard AddCreditCard(string subject, string name, string number, uint year, uint month, string cvc);
        CreditCard[] GetCreditCards();

        /// <summary>
        /// Takes no argument and returns a single Subscription, while AllSubscriptions returns
        /// every stored one as an array.
        /// </summary>
        Subscription FindSubscription();
        Subscription[] AllSubscriptions();
        /// <summary>
        /// Takes a sale flag that UpdateSubscription lacks; the other arguments line up in the same
        /// order in both calls.
        /// </summary>
        Subscription CreateSubscription(string cardId, string plan, int web, int storage, int share, string currency, string interval, bool sale);
        bool CancelSubscription();
        Subscription UpdateSubscription(string cardId, string plan, int web, int storage, int share, string currency, string interval);

        /// <summary>
        /// Documents are keyed by Guid, not by an int number.
        /// </summary>
        Document FindDocument(Guid id);
        SearchedItems<Document> SearchDocuments(int offset, int limit, QueryBase query, params OrderBy[] orderBys);
        string[] GetReportNames();
        string[] GetDocumentTitles();

        Document[] FindDocumentsFromReport(int no, params OrderBy[] orderBys);
        /// <summary>
        /// Asynchronous and returns the Guid of the added document; UpdateDocument takes the same
        /// key-image array but runs synchronously.
        /// </summary>
        Task<Guid> AddDocument(Document document, KeyImage[] keyImages);
        bool UpdateDocument(Document document, KeyImage[] keyImages);
        bool DeleteDocument(Guid id);

        /// <summary>
        /// Reports link to a study through its string uid and are otherwise keyed by int number.
        /// </summary>
        Report[] FindReportsFromStudy(string uid, params OrderBy[] orderBys);
        Report FindReport(int no);
        SearchedItems<Report> AllReports(int offset, int limit, params OrderBy[] orderBys);
        SearchedItems<Report> SearchReports(int offset, int limit, QueryBase query, params OrderBy[] orderBys);
        int AddReport(Report report);
        bool UpdateReport(Report report);
        bool DeleteReport(int no);

        Study FindStudy(string uid);
        Study[] FindStudiesFromPatientIDQuery(QueryBase query, params OrderBy[] orderBys);
        Study[] FindStudiesFromPatientID(string id, params OrderBy[] orderBys);
        Study[] FindStudiesFromAccessionNumber(string number, params OrderBy[] orderBys);
        /// <summary>
        /// Builds one PatientTreeItem for an id; notIncludeFavorite is a plain bool, so callers
        /// must choose a value.
        /// </summary>
        PatientTreeItem FindTreeFromPatientID(string id, bool notIncludeFavorite, params OrderBy[] orderBys);
        SearchedItems<Study> AllStudies(int offset, int limit, params OrderBy[] orderBys);
        SearchedItems<Study> SearchStudies(int offset, int limit, QueryBase query, params OrderBy[] orderBys);
        /// <summary>
        /// isShared and favorite are nullable, so null is a third value besides true and false;
        /// SearchStudiesFromStudies takes the same arguments.
        /// </summary>
        SearchedItems<Study> SearchStudiesFromInstances(int offset, int limit, QueryBase query, bool? isShared, bool? favorite, params OrderBy[] orderBys);
        SearchedItems<Study> SearchStudiesFromStudies(int offset, int limit, QueryBase query, bool? isShared, bool? favorite, params OrderBy[] orderBys);

        SearchedItems<ModalityWork> AllModalityWorks(int offset, int limit, params OrderBy[] orderBys);
        SearchedItems<ModalityWork> SearchModalityWorks(int offset, int limit, QueryBase query, params OrderBy[] orderBys);
        ModalityWork FindModalityWork(string uid);
        /// <summary>
        /// Add, update and delete for ModalityWork take the whole object and return bool, unlike
        /// the int-keyed groups that delete by number.
        /// </summary>
        bool AddModalityWork(ModalityWork work);
        bool UpdateModalityWork(ModalityWork work);
        bool DeleteModalityWork(ModalityWork work);

        /// <summary>
        /// isFavorite defaults to null, so callers may omit it.
        /// </summary>
        bool UpdateStudyStatus(Study study, bool? isFavorite = null);

        Series FindSeries(string uid);
        SearchedItems<Patient> AllPatients(int offset, int limit, params OrderBy[] orderBys);
        SearchedItems<Patient> SearchPatients(int offset, int limit, QueryBase query, params OrderBy[] orderBys);
        Patient[] SearchPatientsFromStudies(QueryBase query, params OrderBy[] orderBys);
        Patient FindPatient(string id);
        /// <summary>
        /// Takes an account and returns a Patient object instead of a bool, so the caller receives
        /// the stored result.
        /// </summary>
        Patient UpdatePatient(string account, Patient patient);

        
        /// <summary>
        /// Coronal and sagittal lookups are asynchronous and take account, id and uid together.
        /// </summary>
        Task<Series> FindCoronalSeries(string account, string id, string uid);
        Task<Series> FindSagittalSeries(string account, string id, string uid);
        Series[] FindSeriesFromStudy(string uid, params OrderBy[] orderBys);
        SearchedItems<Series> SearchSeries(int offset, int limit, QueryBase query, params OrderBy[] orderBys);

        Account[] FindAdminAccounts();

        /// <summary>
        /// Listing and finding connectors are asynchronous, while AddConnector, UpdateConnector and
        /// DeleteConnector are synchronous.
        /// </summary>
        Task<Connector[]> AllConnectors(params OrderBy[] orderBys);
        Task<Connector> FindConnector(int no);
        int AddConnector(Connector connector);
        bool UpdateConnector(Connector connector);
        bool DeleteConnector(int no);

        /// <summary>
        /// Overloaded for Instance and KeyImage; both return the path string through a Task.
        /// </summary>
        Task<string> GetFile(Instance instance);
        Task<string> GetFile(KeyImage image);

        /// <summary>
        /// Same arguments as ToJpegLossLess; one must be awaited and the other blocks the caller
        /// until it returns.
        /// </summary>
        Task<string> ToJpegLossLessAsync(string file, string account);
        string ToJpegLossLess(string file, string account);

        Instance FindInstance(string uid);
        Instance[] FindInstancesFromPatient(string id, params OrderBy[] orderBys);
        Instance[] FindInstancesFromStudy(string uid, params OrderBy[] orderBys);
        Instance[] FindInstancesFromSeries(string uid, params OrderBy[] orderBys);
        Task<Instance[]> FindCoronalInstancesFromSeries(string account, string id, string uid, params OrderBy[] orderBys);
        Task<Instance[]> FindSagittalInstancesFromSeries(string account, string id, string uid, params OrderBy[] orderBys);
        SearchedItems<Instance> SearchInstances(int offset, int limit, QueryBase query, params OrderBy[] orderBys);
        /// <summary>
        /// Dose reports are stored together with the instance, and ignoreProperties takes any
        /// number of property names, including none.
        /// </summary>
        bool AddInstance(Instance instance, DoseReport[] dose, params string[] ignoreProperties);

        /// <summary>
        /// Events are filtered by a names array and ordered by SortOrder rather than by OrderBy.
        /// </summary>
        Event[] AllChangeEvent(string[] names, SortOrder order);
        /// <summary>
        /// Start and end dates are passed as strings, so their format must match what the
        /// implementation parses.
        /// </summary>
        Event[] FindChangeEvent(string startDate, string endDate, string[] names, SortOrder order);
        LoginError[] MonthLoginErrors();

        Provider FindProvider(int no);
        Provider[] FindProviderFromPort(int port, params OrderBy[] orderBys);
        /// <summary>
        /// The overload with a nullable connector narrows results further; AllProviders has the
        /// same pair.
        /// </summary>
        Provider[] FindProviderFromPort(int port, int? connector, params OrderBy[] orderBys);
        Provider[] AllProviders(params OrderBy[] orderBys);
        Provider[] AllProviders(int? connector, params OrderBy[] orderBys);
        SearchedItems<Provider> SearchProviders(int offset, int limit, QueryBase query, params OrderBy[] orderBys);
        int AddProvider(Provider provider);
        bool UpdateProvider(Provider provider);
        bool DeleteProvider(int no);
        
        /// <summary>
        /// AE titles are keyed by the title string itself, so DeleteAETitle also takes the string.
        /// </summary>
        AETitle FindAETitle(string title);
        AETitle[] AllAETitles(params OrderBy[] orderBys);
        SearchedItems<AETitle> SearchAETitles(int offset, int limit, QueryBase query, params OrderBy[] orderBys);
        bool AddAETitle(AETitle aetitle);
        bool UpdateAETitle(AETitle aetitle);
        bool DeleteAETitle(string title);
        /// <summary>
        /// The inStudy flag chooses between the two lookups; AllBodyParts takes the same flag.
        /// </summary>
        string[] AllModalities(bool inStudy);
        string[] AllBodyParts(bool inStudy);

        ShareStudy FindShareStudy(int no);
        ShareStudy[] AllShareStudies(params OrderBy[] orderBys);
        /// <summary>
        /// The password is passed beside the ShareStudy rather than inside it; UpdateShareStudy
        /// follows the same pattern.
        /// </summary>
        int AddShareStudy(ShareStudy shareStudy, string password);
        bool UpdateShareStudy(ShareStudy shareStudy, string password);
        bool DeleteShareStudy(int no);
        /// <summary>
        /// Role and institution are nullable, so a caller can match on account alone.
        /// </summary>
        ShareStudy FindEnableShareStudiesFromTo(string account, int? role, int? institution, string studyInstanceUID);
        ShareStudy FindEnableShareStudiesFromGuest(string studyInstanceUID);
        /// <summary>
        /// The enabled lookup needs both access key and study uid, while
        /// FindShareStudyFromAccessKey takes only the key.
        /// </summary>
        ShareStudy FindEnableShareStudyFromAccessKey(string accessKey, string studyInstanceUID);
        ShareStudy FindShareStudyFromAccessKey(string accessKey);
        ShareStudy[] FindShareStudiesFromStudy(string uid, params OrderBy[] orderBys);
        SharePatient[] FindSharePatientsFromPatient(string id, params OrderBy[] orderBys);
        SharePatient FindSharePatient(int no);

        SharePatient[] AllSharePatients(params OrderBy[] orderBys);
        /// <summary>
        /// Patient sharing mirrors study sharing, with the password kept separate from the
        /// SharePatient.
        /// </summary>
        int AddSharePatient(SharePatient sharePatient, string password);
        bool UpdateSharePatient(SharePatient sharePatient, string password);
        bool DeleteSharePatient(int no);
        SharePatient FindEnableSharePatientsFromTo(string account, int? role, int? institution, string patientID);
        SharePatient FindEnableSharePatientsFromAccessKey(string accessKey, string patientID);
        SharePatient FindSharePatientFromAccessKey(string accessKey);

        /// <summary>
        /// Share passwords are looked up by access key, the same key the share lookups accept.
        /// </summary>
        SharePassword FindSharePassword(string accessKey);

        /// <summary>
        /// Returns one ImportResult per sample added for the account.
        /// </summary>
        ImportResult[] AddCloudSamples(string account);

        User FindUser(int no);
        User[] AllUsers(params OrderBy[] orderBys);
        User[] FindUsersFromProvider(int provider, params OrderBy[] orderBys);
        SearchedItems<User> SearchUsers(int offset, int limit, QueryBase query, params OrderBy[] orderBys);
        /// <summary>
        /// Matches users by provider number and an ApplicationEntity rather than an AE title
        /// string.
        /// </summary>
        User[] FindUsersFromAETitle(int provider, ApplicationEntity aeTitle);
        int AddUser(User user);
        bool UpdateUser(User user);
        bool DeleteUser(int no);
        
        Account FindAccount(string id);
        Account[] AllAccounts(params OrderBy[] orderBys);
        SearchedItems<Account> SearchAccounts(int offset, int limit, QueryBase query, params OrderBy[] orderBys);
        /// <summary>
        /// Accounts are keyed by string id, and the password travels beside the Account on add and
        /// update.
        /// </summary>
        bool AddAccount(Account account, string password);
        bool UpdateAccount(Account account, string password);
        bool DeleteAccount(string id);

        /// <summary>
        /// Passwords are read by account id, apart from FindAccount.
        /// </summary>
        Password FindPassword(string id);

        /// <summary>
        /// Send, print and query settings share one shape: paged search, full list, lookup by int
        /// number, per-account list, and add, update and delete.
        /// </summary>
        SearchedItems<SendSetting> SearchSendSettings(int offset, int limit, QueryBase query, params OrderBy[] orderBys);
        SendSetting[] AllSendSettings(params OrderBy[] orderBys);
        SendSetting FindSendSetting(int no);
        SendSetting[] FindSendSettingsFromAccount(string account, params OrderBy[] orderBys);
        int AddSendSetting(SendSetting setting);
        bool UpdateSendSetting(SendSetting setting);
        bool DeleteSendSetting(int no);

        SearchedItems<PrintSetting> SearchPrintSettings(int offset, int limit, QueryBase query, params OrderBy[] orderBys);
        PrintSetting[] AllPrintSettings(params OrderBy[] orderBys);
        PrintSetting FindPrintSetting(int no);
        PrintSetting[] FindPrintSettingsFromAccount(string account, params OrderBy[] orderBys);
        int AddPrintSetting(PrintSetting setting);
        bool UpdatePrintSetting(PrintSetting setting);
        bool DeletePrintSetting(int no);

        SearchedItems<QuerySetting> SearchQuerySettings(int offset, int limit, QueryBase query, params OrderBy[] orderBys);
        QuerySetting[] AllQuerySettings(params OrderBy[] orderBys);
        QuerySetting FindQuerySetting(int no);
        QuerySetting[] FindQuerySettingsFromAccount(string account, params OrderBy[] orderBys);
        int AddQuerySetting(QuerySetting setting);
        bool UpdateQuerySetting(QuerySetting setting);
        bool DeleteQuerySetting(int no);

        /// <summary>
        /// Window settings are keyed by string id rather than an int number.
        /// </summary>
        WindowSetting[] AllWindowSettings(params OrderBy[] orderBys);
        WindowSetting FindWindowSetting(string id);
        bool AddWindowSetting(WindowSetting setting);
        bool UpdateWindowSetting(WindowSetting setting);
        bool DeleteWindowSetting(string id);
        Monitor FindMonitor(string id);
        /// <summary>
        /// Monitors have a single upsert in place of separate add and update calls.
        /// </summary>
        bool UpsertMonitor(Monitor monitor);

        string GetTimeZone();

        KeyImage FindKeyImage(int no);
        SearchedItems<KeyImage> SearchKeyImages(int offset, int limit, QueryBase query, params OrderBy[] orderBys);
        KeyImage[] FindKeyImagesFromDocument(Guid document, params OrderBy[] orderBys);
        KeyImage[] FindKeyImagesFromStudy(string uid, params OrderBy[] orderBys);
        /// <summary>
        /// Takes an UploadedFile with the KeyImage and returns an int matching FindKeyImage's
        /// number.
        /// </summary>
        int AddKeyImage(KeyImage keyImage, UploadedFile file);
        /// <summary>
        /// reCreate is a required flag on each update, so callers must decide it on every call.
        /// </summary>
        bool UpdateKeyImage(KeyImage keyImage, bool reCreate);
        bool DeleteKeyImage(int no);

        /// <summary>
        /// Trash instances are keyed by long, unlike the int numbers used elsewhere.
        /// </summary>
        TrashInstance FindTrashInstance(long no);
        TrashInstance[] AllTrashInstances(params OrderBy[] orderBys);
        TrashInstance[] FindTrashInstances(long[] no, params OrderBy[] orderBys);
        /// <summary>
        /// Asynchronous, and records who returned the item through returnedBy.
        /// </summary>
        Task<bool> ReturnTrashInstance(TrashInstance instance, string returnedBy);
        bool EmptyTrashBox(TrashInstance[] instances, string account);

        TrashDeleteResult FindTrashDeleteResult(int no);
        /// <summary>
        /// Overloaded for a single date string or a start and end pair; FindAutoDeleteResults has
        /// the same pair.
        /// </summary>
        TrashDeleteResult[] FindTrashDeleteResults(string date);
        TrashDeleteResult[] FindTrashDeleteResults(string startDate, string endDate);

        AutoDeleteResult FindAutoDeleteResult(int no);
        AutoDeleteResult[] FindAutoDeleteResults(string date);
        AutoDeleteResult[] FindAutoDeleteResults(string startDate, string endDate);

        /// <summary>
        /// Auth locks are looked up by IP string.
        /// </summary>
        AuthLockItem FindAuthLock(string ip);

        RestoreStatus Restore(RestoreRequest request);

        Product GetProduct();

        /// <summary>
        /// All three builders take a TrashInstance array from the caller instead of querying the
        /// trash.
        /// </summary>
        StudyTrashItem[] CreateTrashStudiesTree(TrashInstance[] trashInstances);
        TrashStudy[] CreateTrashStudies(TrashInstance[] trashInstances);
        TrashSeries[] CreateTrashSeries(TrashInstance[] trashInstances);

        /// <summary>
        /// Takes the period as an int; GetTrashRetentionPeriod reads it back.
        /// </summary>
        bool UpdateTrashRetentionPeriod(int trashRetentionPeriod);
        bool UpdateDefaultSpecificCharacterSets(string characterSets);

        AnonymizedStudy[] FindAnonymizedStudies(params OrderBy[] orderBys);

        DoseReport FindDoseReport(int no);
        int AddDoseReport(DoseReport doseReport);
        bool UpdateDoseReport(DoseReport doseReport);
        bool DeleteDoseReport(int no);
        /// <summary>
        /// Dose reports are listed per study but found as one per series uid.
        /// </summary>
        DoseReport[] FindDoseReportsFromStudy(string uid, params OrderBy[] orderBys);
        DoseReport FindDoseReportFromSeries(string uid);

        SearchedItems<Role> SearchRoles(int offset, int limit, QueryBase query, params OrderBy[] orderBys);
        Role[] AllRoles(params OrderBy[] orderBys);
        Role FindRole(int no);
        /// <summary>
        /// Returns an array, so a name can match more than one role.
        /// </summary>
        Role[] FindRolesByName(string name);
        int AddRole(Role role);
        bool UpdateRole(Role role);
        bool DeleteRole(int no);

        Favorite FindFavorite(int no);
        Favorite[] FindFavoritesFromAccount(string id, params OrderBy[] orderBys);
        /// <summary>
        /// Favorites have add, find and delete but no update.
        /// </summary>
        int AddFavorite(Favorite favorite);
        bool DeleteFavorite(int no);

        Annotation FindAnnotation(int no);
        Annotation[] FindAnnotationsFromPatient(string id, params OrderBy[] orderBys);
        Annotation[] FindAnnotationsFromStudy(string uid, params OrderBy[] orderBys);
        Annotation[] FindAnnotationsFromSeries(string uid, params OrderBy[] orderBys);
        Annotation[] FindAnnotationsFromInstance(string uid, params OrderBy[] orderBys);
        int AddAnnotation(Annotation annotation);
        /// <summary>
        /// EditAnnotation returns an int while UpdateAnnotation returns a bool, so the two are not
        /// interchangeable.
        /// </summary>
        int EditAnnotation(Annotation annotation);
        bool UpdateAnnotation(Annotation annotation);
        bool DeleteAnnotation(int no);
        /// <summary>
        /// Displays are keyed by IP, which update takes separately from the Displays value.
        /// </summary>
        bool UpdateDisplay(string ip, Displays displays);
        bool DeleteDisplay(string ip);
        Displays FindDisplay(string ip);
        Displays[] AllDisplays();

        Institution FindInstitutionByName(string name);
        Institution FindInstitution(int no);
        Institution[] AllInstitutions(params OrderBy[] orderBys);
        SearchedItems<Institution> SearchInstitutions(int offset, int limit, QueryBase query, params OrderBy[] orderBys);
        int AddInstitution(Institution institution);
        bool UpdateInstitution(Institution institution);
        bool DeleteInstitution(int no);
        /// <summary>
        /// Returns a new UID for the given UIDName.
        /// </summary>
        UID CreateNewUID(UIDName name);

        /// <summary>
        /// These members return string arrays of names or titles and take no filter.
        /// </summary>
        string[] AllPerformingPhysicianNamesInStudy();
        string[] AllReferringPhysicianNamesInStudy();
        string[] AllAETitlesInStudy();
        string[] AllInstitutionNamesInStudy();
        string[] AllAETitlesInUser();

        /// <summary>
        /// The only statistics member returning IEnumerable rather than an array, so callers
        /// needing a count or a second pass should materialise it.
        /// </summary>
        System.Collections.Generic.IEnumerable<StatisticalData> ModalityStatistics(QueryBase query, ChronoUnit unit);

        string[] AllReferringPhysicianNamesInAccounts();
        /// <summary>
        /// These return QueryBase values, the type the Search members accept, so results can be
        /// passed into those searches.
        /// </summary>
        QueryBase[] GetShareInSubQueryText(string account, int role, int institution, string accessKey);
        QueryBase GetExistsSharedSubQueryText(bool shared);
        QueryBase GetExistsFavoriteSubQueryText(bool favorite, string account);

        AutoDeleteSetting FindAutoDeleteSetting();
        /// <summary>
        /// Converts a JSON string to an AutoDeleteSetting without storing it;
        /// UpdateAutoDeleteSetting stores it.
        /// </summary>
        AutoDeleteSetting ToAutoDeleteSetting(string json);
        bool UpdateAutoDeleteSetting(AutoDeleteSetting settings);

        AuthConfig FindAuthConfig();
        bool UpdateAuthConfig(AuthConfig config);

        PasswordConfig FindPasswordConfig();
        bool UpdatePasswordConfig(PasswordConfig config);

        int GetTrashRetentionPeriod();

        /// <summary>
        /// Dates are strings and grouping comes from ChronoUnit; the size and share series also
        /// take a SumOption.
        /// </summary>
        StatisticalData[] GetStatisticalWebConnections(string startDate, string endDate, ChronoUnit unit);
        StatisticalData[] GetStatisticalAddedSize(string startDate, string endDate, ChronoUnit unit, SumOption sum);
        StatisticalData[] GetStatisticalDeletedSize(string startDate, string endDate, ChronoUnit unit, SumOption sum);
        StatisticalData[] GetStatisticalCapacity(string startDate, string endDate, ChronoUnit unit, SumOption sum);
        StatisticalData[] GetStatisticalAddedShare(string startDate, string endDate, ChronoUnit unit, SumOption sum);

        /// <summary>
        /// Takes a time-zone string, so "today" depends on the zone passed in.
        /// </summary>
        AutoDeleteResult GetTodayAutoDeleteResult(string timeZone);
        /// <summary>
        /// Result adds return an int and updates return bool, for both auto-delete and trash-delete
        /// results.
        /// </summary>
        int AddAutoDeleteResult(AutoDeleteResult result);
        bool UpdateAutoDeleteResult(AutoDeleteResult result);
        int AddTrashDeleteResult(TrashDeleteResult result);
        bool UpdateTrashDeleteResult(TrashDeleteResult result);

        Order FindOrder(int no);
        /// <summary>
        /// The overload finds an order by study and assigned strings instead of by number.
        /// </summary>
        Order FindOrder(string study, string assigned);
        int AddOrder(Order order);
        bool DeleteOrder(int no);
        bool UpdateOrder(Order order);
        Order[] FindOrdersFromStudy(string uid, params OrderBy[] orderBys);

        /// <summary>
        /// Studies, orders and jobs each have the same four teleradiology shapes: full list, paged
        /// list and two filtered searches.
        /// </summary>
        TeleradiologyStudy[] AllTeleradiologyStudies(params OrderBy[] orderBys);
        SearchedItems<TeleradiologyStudy> AllTeleradiologyStudies(int offset, int limit, params OrderBy[] orderBys);
        SearchedItems<TeleradiologyStudy> SearchTeleradiologyStudiesFromInstances(int offset, int limit, QueryBase query, bool? isShared, bool? favorite, params OrderBy[] orderBys);
        SearchedItems<TeleradiologyStudy> SearchTeleradiologyStudiesFromStudies(int offset, int limit, QueryBase query, bool? isShared, bool? favorite, params OrderBy[] orderBys);

        TeleradiologyOrder[] AllTeleradiologyOrders(params OrderBy[] orderBys);
        SearchedItems<TeleradiologyOrder> AllTeleradiologyOrders(int offset, int limit, params OrderBy[] orderBys);
        SearchedItems<TeleradiologyOrder> SearchTeleradiologyOrdersFromInstances(int offset, int limit, QueryBase query, bool? isShared, bool? favorite, params OrderBy[] orderBys);
        SearchedItems<TeleradiologyOrder> SearchTeleradiologyOrdersFromStudies(int offset, int limit, QueryBase query, bool? isShared, bool? favorite, params OrderBy[] orderBys);

        TeleradiologyJob[] AllTeleradiologyJobs(params OrderBy[] orderBys);
        SearchedItems<TeleradiologyJob> AllTeleradiologyJobs(int offset, int limit, params OrderBy[] orderBys);
        SearchedItems<TeleradiologyJob> SearchTeleradiologyJobsFromInstances(int offset, int limit, QueryBase query, bool? isShared, bool? favorite, params OrderBy[] orderBys);
        SearchedItems<TeleradiologyJob> SearchTeleradiologyJobsFromStudies(int offset, int limit, QueryBase query, bool? isShared, bool? favorite, params OrderBy[] orderBys);

        Assignment FindAssignment(int no);
        /// <summary>
        /// As with orders, an assignment can be found by number or by study and assigned strings.
        /// </summary>
        Assignment FindAssignment(string study, string assigned);
        int AddAssignment(Assignment assignment);
        /// <summary>
        /// Deletes by the whole Assignment, unlike DeleteOrder, which takes a number.
        /// </summary>
        bool DeleteAssignment(Assignment assignment);
        bool UpdateAssignment(Assignment assignment);
        Assignment[] FindAssignmentsFromOrder(int no, params OrderBy[] orderBys);

        /// <summary>
        /// Takes both the order and its assignment, so callers must supply a matching pair.
        /// </summary>
        bool UpdateFinalTeleradiology(Order order, Assignment assignment);

        /// <summary>
        /// Applies a report's status and reports success as a bool.
        /// </summary>
        bool ApplyReportStatus(Report report);

        /// <summary>
        /// Both return strings with no arguments.
        /// </summary>
        string GetTasukyURL();
        string GetStartupPath();
    }
}
