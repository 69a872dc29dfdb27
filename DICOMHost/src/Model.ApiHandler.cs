using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CALVATIA.DICOM3;
using CALVATIA.DICOM3.Imaging;
using CALVATIA.DSP;
using CALVATIA.DSP.Entities;
using CALVATIA.DSP.Web;
using CALVATIA.ServiceModel;
using Jil;
using DateTime = System.DateTime;
using Entities = CALVATIA.DSP.Entities;
using AuthConfig = CALVATIA.DSP.AuthConfig;
using PasswordConfig = CALVATIA.DSP.PasswordConfig;

namespace DICOMHost
{
    /// <summary>
    /// The interface members of Model for one guest on read-only
    /// media: lookups and searches are answered from the DICOMDIR, changes are refused (false, 0 or
    /// null, as UpdateAccount does) and what the media does not hold (accounts besides the guest,
    /// settings, shares, reports, jobs, trash ...) is empty.
    /// </summary>
    public partial class Model
    {
        public bool IsMD
        {
            get
            {
                // The media host is never an MD.
                return false;
            }
        }

        public SearchedItems<Account> SearchAccounts(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            // Accounts come only from AllAccounts and are paged the same way as studies, with the
            // total counted before paging.
            var items = AllAccounts().Where(s => Matches(s, query)).ToArray();
            var page = items.Skip(offset).Take(limit).ToArray();

            // The arguments are the page, the total number of matches, the caller's offset and the
            // page length.
            return new SearchedItems<Account>(page, items.Length, offset, page.Length);
        }

        public SearchedItems<Entities.Study> SearchStudiesFromStudies(int offset, int limit, QueryBase query, bool? isShared, bool? favorite, params OrderBy[] orderBys)
        {
            return FilterStudies(offset, limit, s => Matches(s, query), isShared, favorite);
        }
        public SearchedItems<Entities.Study> SearchStudiesFromInstances(int offset, int limit, QueryBase query, bool? isShared, bool? favorite, params OrderBy[] orderBys)
        {
            // A study is found when one of its instances, which carry the patient, study and
            // series fields, meets the query.
            return FilterStudies(offset, limit, s => (FindInstancesFromStudy(s.StudyInstanceUID) ?? new Entities.Instance[0]).Any(i => Matches(i, query)), isShared, favorite);
        }
        /// <summary>
        /// match is the last test in the Where, so the per-study work it does (an instance lookup
        /// for the instance search) runs only for studies that pass the shared and favorite flags.
        /// Every study is converted, series included, before paging, so the cost grows with the
        /// whole media, not with the page.
        /// </summary>
        private SearchedItems<Entities.Study> FilterStudies(int offset, int limit, Func<Entities.Study, bool> match, bool? isShared, bool? favorite)
        {
            // With no DIRECTORY loaded, searches return an empty page that still echoes the
            // caller's offset.
            if (DIR == null)
            {
                return new SearchedItems<Entities.Study>(new Entities.Study[0], 0, offset, 0);
            }

            // Nothing on the media is shared or a favorite.
            var items =
                DIR.Studies.OrderByDescending(s => s.StudyDate)
                    .ThenByDescending(s => s.StudyTime)
                    .Select(s => s.ToStudy(DIR.GetSeriesFromStudy(s.StudyInstanceUID).ToArray()))
                    .Where(s => (!isShared.HasValue || s.IsShared == isShared.Value) && (!favorite.HasValue || s.IsFavorite == favorite.Value) && match(s))
                    .ToArray();
            // The total counts all matches, not just the page. An offset past the end gives an
            // empty page with the full total, and limit 0 gives only the count. Skip treats a
            // negative offset as 0.
            var page = items.Skip(offset).Take(limit).ToArray();

            return new SearchedItems<Entities.Study>(page, items.Length, offset, page.Length);
        }
        public Entities.Study[] FindStudiesFromPatientIDQuery(QueryBase query, params OrderBy[] orderBys)
        {
            if (DIR == null)
            {
                return new Entities.Study[0];
            }

            // This is the same newest-first order as FilterStudies, with every match and no
            // paging.
            return
                DIR.Studies.OrderByDescending(s => s.StudyDate)
                    .ThenByDescending(s => s.StudyTime)
                    .Select(s => s.ToStudy(DIR.GetSeriesFromStudy(s.StudyInstanceUID).ToArray()))
                    .Where(s => Matches(s, query))
                    .ToArray();
        }
        public Entities.Patient[] SearchPatientsFromStudies(QueryBase query, params OrderBy[] orderBys)
        {
            if (DIR == null)
            {
                return new Entities.Patient[0];
            }

            // Distinct runs on the DIRPatient entries before conversion, so duplicates collapse by
            // DIRPatient equality. A patient with several matching studies appears once, at the
            // place of its first study in DIR.Studies order.
            return
                DIR.Studies.Where(s => Matches(s.ToStudy(DIR.GetSeriesFromStudy(s.StudyInstanceUID).ToArray()), query))
                    .Select(s => s.DIRPatient)
                    .Distinct()
                    .Select(s => s.ToPatient())
                    .ToArray();
        }
        public PatientTreeItem FindTreeFromPatientID(string id, bool notIncludeFavorite, params OrderBy[] orderBys)
        {
            var patient = FindPatient(id);
            // An unknown patient gives null, not an empty tree.
            if (patient == null)
            {
                return null;
            }

            // The whole tree is built at once, down to every instance of every series. A null
            // instance array from a series becomes an empty one.
            return new PatientTreeItem
            {
                Patient = patient,
                Studies = FindStudiesFromPatientID(id).Select(study => new StudyTreeItem
                {
                    Study = study,
                    Series = FindSeriesFromStudy(study.StudyInstanceUID).Select(series => new SeriesTreeItem
                    {
                        Series = series,
                        Instances = (FindInstancesFromSeries(series.SeriesInstanceUID) ?? new Entities.Instance[0]).Select(s => new InstanceTreeItem
                        {
                            StudyInstanceUID = s.StudyInstanceUID,
                            SeriesInstanceUID = s.SeriesInstanceUID,
                            SOPInstanceUID = s.SOPInstanceUID,
                            PatientID = s.PatientID,
                            PatientName = s.PatientName,
                            InstanceNumber = s.InstanceNumber,
                            NumberOfFrames = s.NumberOfFrames
                        }).ToArray()
                    }).ToArray()
                }).ToArray()
            };
        }

        public SearchedItems<Entities.Series> SearchSeries(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            if (DIR == null)
            {
                return new SearchedItems<Entities.Series>(new Entities.Series[0], 0, offset, 0);
            }

            // Series are oldest first, the reverse of studies, and then ordered by the ToInt32
            // value of SeriesNumber rather than its text.
            var items =
                DIR.Series.OrderBy(s => s.SeriesDate)
                    .ThenBy(s => s.SeriesTime)
                    .ThenBy(s => s.SeriesNumber.ToInt32())
                    .Select(s => s.ToSeries())
                    .Where(s => Matches(s, query))
                    .ToArray();
            var page = items.Skip(offset).Take(limit).ToArray();

            return new SearchedItems<Entities.Series>(page, items.Length, offset, page.Length);
        }

        public Entities.Instance[] FindInstancesFromPatient(string id, params OrderBy[] orderBys)
        {
            // A study whose instance lookup returns null adds nothing. The order follows
            // FindStudiesFromPatientID.
            return FindStudiesFromPatientID(id).SelectMany(s => FindInstancesFromStudy(s.StudyInstanceUID) ?? new Entities.Instance[0]).ToArray();
        }
        public SearchedItems<Entities.Instance> SearchInstances(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            if (DIR == null)
            {
                return new SearchedItems<Entities.Instance>(new Entities.Instance[0], 0, offset, 0);
            }

            // No sort is applied: instances come in DIR.Studies order and then in the order
            // FindInstancesFromStudy returns them.
            var items = DIR.Studies.SelectMany(s => FindInstancesFromStudy(s.StudyInstanceUID)).Where(s => Matches(s, query)).ToArray();
            var page = items.Skip(offset).Take(limit).ToArray();

            return new SearchedItems<Entities.Instance>(page, items.Length, offset, page.Length);
        }

        public string[] AllModalities(bool inStudy)
        {
            if (DIR == null)
            {
                return new string[0];
            }

            // In study: the modality lists of the studies, e.g. "CT MR"; otherwise the single
            // modalities of the series.
            var values = inStudy ? DIR.Studies.Select(s => s.ToStudy(DIR.GetSeriesFromStudy(s.StudyInstanceUID).ToArray()).ModalitiesInStudy) : DIR.Series.Select(s => s.Modality);

            // Null and empty entries are dropped and duplicates removed before sorting. In-study
            // entries are whole lists, so studies "CT MR" and "CT" give two entries; the list is
            // not split.
            return values.Where(s => !string.IsNullOrEmpty(s)).Distinct().OrderBy(s => s).ToArray();
        }
        public string[] AllBodyParts(bool inStudy)
        {
            if (DIR == null)
            {
                return new string[0];
            }

            // The same rules as AllModalities, with body parts in place of modalities.
            var values = inStudy ? DIR.Studies.Select(s => s.ToStudy(DIR.GetSeriesFromStudy(s.StudyInstanceUID).ToArray()).BodyPartsInStudy) : DIR.Series.Select(s => s.BodyPartExamined);

            return values.Where(s => !string.IsNullOrEmpty(s)).Distinct().OrderBy(s => s).ToArray();
        }

        public int GetPatientAge(string studyDate, string patientBirthDate)
        {
            // Whole years from the birth date to the study date; -1 when either is not a date.
            Date study;
            Date birth;
            if (!Date.TryParse(studyDate, out study) || !Date.TryParse(patientBirthDate, out birth))
            {
                // -1 comes from either date failing to parse, whichever one it is.
                return -1;
            }

            // Year, Month and Day are text here and are parsed as they stand.
            var age = int.Parse(study.Year) - int.Parse(birth.Year);
            // Month and day are joined as text and read as one number. With two-digit parts, a
            // birthday 04-20 is 420 and a study on 03-15 is 315. Since 315 < 420, the birthday has
            // not come yet that year, so a year difference of 40 becomes an age of 39.
            if (int.Parse(study.Month + study.Day) < int.Parse(birth.Month + birth.Day))
            {
                age--;
            }

            return age;
        }

        public DateTime GetLastUpdate(string page)
        {
            // Every page reports the same time, ProductUpdateTime.
            return ProductUpdateTime;
        }
        public Task<bool> ImportAlready(Entities.Instance instance)
        {
            // True only when media is loaded and an image with this SOP instance UID is on it.
            // instance must not be null.
            return Task.FromResult(DIR != null && DIR.GetImage(instance.SOPInstanceUID) != null);
        }
        public ImportResult Import(string file, DBMethod method, string uploader, int? institution)
        {
            // Nothing is written to the media, so every import overload reports
            // CouldNotSaveFileMain. The overload with a name reports the name; the others report
            // the file path.
            return new ImportResult(ImportStatus.CouldNotSaveFileMain, file);
        }
        public ImportResult Import(string file, string name, DBMethod method, string uploader, int? institution)
        {
            return new ImportResult(ImportStatus.CouldNotSaveFileMain, name);
        }
        public ImportResult Import(string file, DBMethod method, string uploader, int? institution, bool delete)
        {
            return new ImportResult(ImportStatus.CouldNotSaveFileMain, file);
        }
        public string GetImportStatusMessage(ImportStatus status)
        {
            // The message is the enum name itself, for example "CouldNotSaveFileMain".
            return status.ToString();
        }
        public Stream RetryFileOpen(string file, int retry)
        {
            // Opened for reading only; a file still held by a writer is tried again, retry
            // attempts in all.
            for (var i = 1; ; i++)
            {
                try
                {
                    // FileShare.Read lets other readers in but fails with IOException while
                    // someone holds the file for writing. The caller owns the returned stream and
                    // must dispose it.
                    return new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                }
                catch (IOException) when (i < retry)
                {
                    // Each failed attempt except the last waits 100 ms, so retry 3 means up to
                    // three opens and 200 ms of waiting. FileNotFoundException and
                    // DirectoryNotFoundException derive from IOException, so a missing file is
                    // retried too. UnauthorizedAccessException is not, and is thrown at once.
                    System.Threading.Thread.Sleep(100);
                }
            }
        }
        public bool CopyMainFolder(string sourceFile, Entities.Instance instance, out string[] frames)
        {
            // An out parameter must be set before returning. Callers get null frames together with
            // false and must not use them.
            frames = null;
            return false;
        }

        public AutoDeleteSetting ToAutoDeleteSetting(string json)
        {
            // This only parses. Nothing is stored, and UpdateAutoDeleteSetting refuses any change.
            return JSON.Deserialize<AutoDeleteSetting>(json);
        }
        public bool LimitOverCXRAI()
        {
            // The media viewer has no CXRAI runs at all.
            return true;
        }
        public IEnumerable<StatisticalData> ModalityStatistics(QueryBase query, ChronoUnit unit)
        {
            // An empty sequence rather than null.
            return Enumerable.Empty<StatisticalData>();
        }
        public Dictionary<string, Config> AllConfigs(params OrderBy[] orderBys)
        {
            // A new empty dictionary on each call, never null.
            return new Dictionary<string, Config>();
        }
        public object GetErrorMessages()
        {
            // An empty array rather than null.
            return new object[0];
        }
        public string GetPDFCreatorTempPath()
        {
            // PDFs are created in the same folder as every other temporary file.
            return GetTempFolder();
        }

        /// <summary>
        /// Answers a query built by the web contracts (QueryCreator) in memory: a field names a
        /// property of the entity and is compared the way SQL Server compares it (text ignoring
        /// case, LIKE with % and _). A field the entity does not hold matches nothing; sub-queries
        /// ask tables the media does not have (shares, favorites), which are empty.
        /// </summary>
        private static bool Matches(object entity, QueryBase query)
        {
            // A null query, including a null member of an And or Or list, counts as a match.
            if (query == null)
            {
                return true;
            }

            if (query is AndQuery and)
            {
                // All is true for an empty list, so an AndQuery with no members matches
                // everything.
                return and.QueryList.All(s => Matches(entity, s));
            }

            if (query is OrQuery or)
            {
                // An OrQuery with no members matches. This keeps an empty group neutral, as an
                // empty AndQuery already is through All. Without the Count check, an empty OR
                // would filter out every entity.
                return or.QueryList.Count == 0 || or.QueryList.Any(s => Matches(entity, s));
            }

            if (query is InSubQuery inSub)
            {
                // Sub-queries read tables that are empty here, so IN, IN-text and EXISTS are all
                // false and only their NOT forms match.
                return inSub.IsNot;
            }

            if (query is InSubTextQuery inSubText)
            {
                return inSubText.IsNot;
            }

            if (query is ExistsSubTextQuery exists)
            {
                return exists.IsNot;
            }

            var field = query as FieldQueryBase;
            // Only the part after the last dot is used, so "S.PatientID" and "PatientID" both look
            // up PatientID. Type.GetProperty is case-sensitive, so the name must match the
            // property exactly.
            var property = field == null ? null : entity.GetType().GetProperty(field.FieldName.Split('.').Last());
            if (property == null)
            {
                // A missing property, or a query that is none of the kinds handled above, fails
                // even with IsNot set. So NOT IN on an unknown field matches nothing.
                return false;
            }

            var value = property.GetValue(entity);

            if (query is IsNullQuery isNull)
            {
                // IsNot flips the test: IS NULL is true for a null value, and IS NOT NULL for any
                // other value.
                return (value == null) != isNull.IsNot;
            }

            if (query is InQuery inQuery)
            {
                // Null Values counts as an empty list: IN () is false and NOT IN () is true. Each
                // entry is matched with Compare, so text matches ignore case.
                return (inQuery.Values ?? new object[0]).Any(s => Compare(value, s) == 0) != inQuery.IsNot;
            }

            if (query is BetweenQuery between)
            {
                // Both ends are inclusive. A null value is never inside the range, so it does
                // match NOT BETWEEN.
                return (value != null && Compare(value, between.Value1) >= 0 && Compare(value, between.Value2) <= 0) != between.IsNot;
            }

            var fieldQuery = query as FieldQuery;
            // A null value fails every operator below, NotEqual included. A query that is a
            // FieldQueryBase but not a FieldQuery also fails here.
            if (fieldQuery == null || value == null)
            {
                return false;
            }

            switch (fieldQuery.SqlOperator)
            {
                case SqlOperator.Equal:
                    // Equal goes through Compare, so "abc" equals "ABC", and 5 equals 5.0 when
                    // both are numbers.
                    return Compare(value, fieldQuery.Value) == 0;
                case SqlOperator.NotEqual:
                    return Compare(value, fieldQuery.Value) != 0;
                case SqlOperator.GreaterThan:
                    return Compare(value, fieldQuery.Value) > 0;
                case SqlOperator.GreaterThanOrEqual:
                    return Compare(value, fieldQuery.Value) >= 0;
                case SqlOperator.LessThan:
                    return Compare(value, fieldQuery.Value) < 0;
                case SqlOperator.LessThanOrEqual:
                    return Compare(value, fieldQuery.Value) <= 0;
                case SqlOperator.Like:
                case SqlOperator.StartWith:
                    // Regex.Escape leaves % and _ alone, so they are the only wildcards after
                    // escaping: % becomes .* and _ becomes one character. Everything else in the
                    // value is literal. For example, "A.B%" becomes ^A\.B.*$, so the dot only
                    // matches a dot. There is no way to write a literal % or _.
                    var pattern = "^" + Regex.Escape(Convert.ToString(fieldQuery.Value)).Replace("%", ".*").Replace("_", ".") + (fieldQuery.SqlOperator == SqlOperator.StartWith ? "" : "$");
                    // The value is compared as text (DateTime in the ToText layout), ignoring
                    // case. Singleline lets % run across line breaks. StartWith drops the closing
                    // $, so "AB" matches "ABC" while Like "AB" does not.
                    return Regex.IsMatch(ToText(value), pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
                case SqlOperator.Flags:
                    // Matches when any bit is shared. For example, 6 with flags 2 gives 6 & 2 = 2,
                    // a match, while flags 0 never match. Convert.ToInt64 throws FormatException
                    // for text that is not a number.
                    return (Convert.ToInt64(value) & Convert.ToInt64(fieldQuery.Value)) != 0;
                default:
                    // An operator not listed here matches nothing.
                    return false;
            }
        }
        private static int Compare(object value, object other)
        {
            if (value == null || other == null)
            {
                // Null sorts before any value, and two nulls are equal. This gives a total order
                // for the Between and range operators.
                return value == null && other == null ? 0 : (value == null ? -1 : 1);
            }

            // The numeric path needs the property value to be a non-text, non-DateTime
            // IConvertible and the query value to be anything but a string. A bool is
            // IConvertible, so true compares as 1 against a number 1, but not against the string
            // "1".
            if (!(value is string) && !(value is DateTime) && value is IConvertible && !(other is string))
            {
                return Convert.ToDouble(value).CompareTo(Convert.ToDouble(other));
            }

            // Text comparison is ordinal and ignores case, so numbers held as text order by
            // characters: "10" sorts before "9". The invariant culture keeps results the same on
            // every machine.
            return string.Compare(ToText(value), Convert.ToString(other, System.Globalization.CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
        }
        private static string ToText(object value)
        {
            if (value is DateTime dateTime)
            {
                // This is a fixed-width layout with the largest unit first, so ordinal text order
                // follows time order. Query text for a DateTime field must use the same layout to
                // compare as intended.
                return dateTime.ToString("yyyy/MM/dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            }

            return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        // ---- IDBHandler ----
        public bool AddAETitle(AETitle aetitle)
        {
            // From here on, each change stores nothing and returns false, 0 or null. Each lookup
            // returns null or an empty array. Each paged search returns no items, a total of 0 and
            // the caller's offset.
            return false;
        }
        public bool AddAccount(Account account, string password)
        {
            return false;
        }
        public int AddAnnotation(Annotation annotation)
        {
            return 0;
        }
        public int AddAssignment(Assignment assignment)
        {
            return 0;
        }
        public int AddAutoDeleteResult(AutoDeleteResult result)
        {
            return 0;
        }
        public void AddChangeEvent(Event ev)
        {
        }
        public ImportResult[] AddCloudSamples(string account)
        {
            return new ImportResult[0];
        }
        public int AddConnector(Connector connector)
        {
            return 0;
        }
        public CreditCard AddCreditCard(string subject, string name, string number, uint year, uint month, string cvc)
        {
            return null;
        }
        public Task<Guid> AddDocument(Document document, KeyImage[] keyImages)
        {
            return Task.FromResult(Guid.Empty);
        }
        public int AddDoseReport(DoseReport doseReport)
        {
            return 0;
        }
        public int AddFavorite(Favorite favorite)
        {
            return 0;
        }
        public bool AddInstance(Instance instance, DoseReport[] dose, params string[] ignoreProperties)
        {
            return false;
        }
        public int AddInstitution(Institution institution)
        {
            return 0;
        }
        public int AddKeyImage(KeyImage keyImage, UploadedFile file)
        {
            return 0;
        }
        public bool AddModalityWork(ModalityWork work)
        {
            return false;
        }
        public int AddOrder(Order order)
        {
            return 0;
        }
        public int AddPatientInformation(PatientInformation info)
        {
            return 0;
        }
        public int AddPrintSetting(PrintSetting setting)
        {
            return 0;
        }
        public int AddProvider(Provider provider)
        {
            return 0;
        }
        public int AddQuerySetting(QuerySetting setting)
        {
            return 0;
        }
        public int AddReport(Report report)
        {
            return 0;
        }
        public int AddRole(Role role)
        {
            return 0;
        }
        public int AddSendSetting(SendSetting setting)
        {
            return 0;
        }
        public int AddSharePatient(SharePatient sharePatient, string password)
        {
            return 0;
        }
        public int AddShareStudy(ShareStudy shareStudy, string password)
        {
            return 0;
        }
        public bool AddSurveyResponses(string name, string response)
        {
            return false;
        }
        public int AddTemplateFolder(TemplateFolder templateFolder)
        {
            return 0;
        }
        public int AddTemplateItem(TemplateItem templateItem)
        {
            return 0;
        }
        public int AddTrashDeleteResult(TrashDeleteResult result)
        {
            return 0;
        }
        public int AddUser(User user)
        {
            return 0;
        }
        public bool AddWindowSetting(WindowSetting setting)
        {
            return false;
        }
        public bool AdminPasswordIsDefault()
        {
            return false;
        }
        public AETitle[] AllAETitles(params OrderBy[] orderBys)
        {
            return new AETitle[0];
        }
        public string[] AllAETitlesInStudy()
        {
            return new string[0];
        }
        public string[] AllAETitlesInUser()
        {
            return new string[0];
        }
        public Event[] AllChangeEvent(string[] names, SortOrder order)
        {
            return new Event[0];
        }
        public Task<Connector[]> AllConnectors(params OrderBy[] orderBys)
        {
            // Task-returning members give an already completed task that is never null, so
            // awaiting them does not block.
            return Task.FromResult(new Connector[0]);
        }
        public Displays[] AllDisplays()
        {
            return new Displays[0];
        }
        public string[] AllInstitutionNamesInStudy()
        {
            return new string[0];
        }
        public Institution[] AllInstitutions(params OrderBy[] orderBys)
        {
            return new Institution[0];
        }
        public SearchedItems<ModalityWork> AllModalityWorks(int offset, int limit, params OrderBy[] orderBys)
        {
            return new SearchedItems<ModalityWork>(new ModalityWork[0], 0, offset, 0);
        }
        public string[] AllPerformingPhysicianNamesInStudy()
        {
            return new string[0];
        }
        public PrintSetting[] AllPrintSettings(params OrderBy[] orderBys)
        {
            return new PrintSetting[0];
        }
        public Provider[] AllProviders(int? connector, params OrderBy[] orderBys)
        {
            return new Provider[0];
        }
        public Provider[] AllProviders(params OrderBy[] orderBys)
        {
            return new Provider[0];
        }
        public QuerySetting[] AllQuerySettings(params OrderBy[] orderBys)
        {
            return new QuerySetting[0];
        }
        public string[] AllReferringPhysicianNamesInAccounts()
        {
            return new string[0];
        }
        public string[] AllReferringPhysicianNamesInStudy()
        {
            return new string[0];
        }
        public SearchedItems<Report> AllReports(int offset, int limit, params OrderBy[] orderBys)
        {
            return new SearchedItems<Report>(new Report[0], 0, offset, 0);
        }
        public Role[] AllRoles(params OrderBy[] orderBys)
        {
            return new Role[0];
        }
        public SendSetting[] AllSendSettings(params OrderBy[] orderBys)
        {
            return new SendSetting[0];
        }
        public SharePatient[] AllSharePatients(params OrderBy[] orderBys)
        {
            return new SharePatient[0];
        }
        public ShareStudy[] AllShareStudies(params OrderBy[] orderBys)
        {
            return new ShareStudy[0];
        }
        public Subscription[] AllSubscriptions()
        {
            return new Subscription[0];
        }
        public SearchedItems<TeleradiologyJob> AllTeleradiologyJobs(int offset, int limit, params OrderBy[] orderBys)
        {
            return new SearchedItems<TeleradiologyJob>(new TeleradiologyJob[0], 0, offset, 0);
        }
        public TeleradiologyJob[] AllTeleradiologyJobs(params OrderBy[] orderBys)
        {
            return new TeleradiologyJob[0];
        }
        public SearchedItems<TeleradiologyOrder> AllTeleradiologyOrders(int offset, int limit, params OrderBy[] orderBys)
        {
            return new SearchedItems<TeleradiologyOrder>(new TeleradiologyOrder[0], 0, offset, 0);
        }
        public TeleradiologyOrder[] AllTeleradiologyOrders(params OrderBy[] orderBys)
        {
            return new TeleradiologyOrder[0];
        }
        public SearchedItems<TeleradiologyStudy> AllTeleradiologyStudies(int offset, int limit, params OrderBy[] orderBys)
        {
            return new SearchedItems<TeleradiologyStudy>(new TeleradiologyStudy[0], 0, offset, 0);
        }
        public TeleradiologyStudy[] AllTeleradiologyStudies(params OrderBy[] orderBys)
        {
            return new TeleradiologyStudy[0];
        }
        public TrashInstance[] AllTrashInstances(params OrderBy[] orderBys)
        {
            return new TrashInstance[0];
        }
        public User[] AllUsers(params OrderBy[] orderBys)
        {
            return new User[0];
        }
        public WindowSetting[] AllWindowSettings(params OrderBy[] orderBys)
        {
            return new WindowSetting[0];
        }
        public bool ApplyReportStatus(Report report)
        {
            return false;
        }
        public Task<ImportResult> CXRAI(string file, int? signed, Instance instance, string id)
        {
            // Awaiting this gives null, not an ImportResult; callers must check for it.
            return Task.FromResult<ImportResult>(null);
        }
        public bool CancelSubscription()
        {
            return false;
        }
        public UID CreateNewUID(UIDName name)
        {
            return null;
        }
        public void CreatePatientInformations()
        {
        }
        public Subscription CreateSubscription(string cardId, string plan, int web, int storage, int share, string currency, string interval, bool sale)
        {
            return null;
        }
        public TrashSeries[] CreateTrashSeries(TrashInstance[] trashInstances)
        {
            return new TrashSeries[0];
        }
        public TrashStudy[] CreateTrashStudies(TrashInstance[] trashInstances)
        {
            return new TrashStudy[0];
        }
        public StudyTrashItem[] CreateTrashStudiesTree(TrashInstance[] trashInstances)
        {
            return new StudyTrashItem[0];
        }
        public bool DeleteAETitle(string title)
        {
            return false;
        }
        public bool DeleteAccount(string id)
        {
            return false;
        }
        public bool DeleteAnnotation(int no)
        {
            return false;
        }
        public bool DeleteAssignment(Assignment assignment)
        {
            return false;
        }
        public bool DeleteConnector(int no)
        {
            return false;
        }
        public bool DeleteCreditCard(string cardId)
        {
            return false;
        }
        public bool DeleteDisplay(string ip)
        {
            return false;
        }
        public bool DeleteDocument(Guid id)
        {
            return false;
        }
        public bool DeleteDoseReport(int no)
        {
            return false;
        }
        public bool DeleteFavorite(int no)
        {
            return false;
        }
        public bool DeleteInstitution(int no)
        {
            return false;
        }
        public bool DeleteKeyImage(int no)
        {
            return false;
        }
        public bool DeleteModalityWork(ModalityWork work)
        {
            return false;
        }
        public bool DeleteOrder(int no)
        {
            return false;
        }
        public bool DeletePatientInformation(int no)
        {
            return false;
        }
        public bool DeletePrintSetting(int no)
        {
            return false;
        }
        public bool DeleteProvider(int no)
        {
            return false;
        }
        public bool DeleteQuerySetting(int no)
        {
            return false;
        }
        public bool DeleteReport(int no)
        {
            return false;
        }
        public bool DeleteRole(int no)
        {
            return false;
        }
        public bool DeleteSendSetting(int no)
        {
            return false;
        }
        public bool DeleteServer()
        {
            return false;
        }
        public bool DeleteSharePatient(int no)
        {
            return false;
        }
        public bool DeleteShareStudy(int no)
        {
            return false;
        }
        public bool DeleteTemplateFolder(int no)
        {
            return false;
        }
        public bool DeleteTemplateItem(int no)
        {
            return false;
        }
        public bool DeleteUser(int no)
        {
            return false;
        }
        public bool DeleteWindowSetting(string id)
        {
            return false;
        }
        public int EditAnnotation(Annotation annotation)
        {
            return 0;
        }
        public bool EmptyTrashBox(TrashInstance[] instances, string account)
        {
            return false;
        }
        public AETitle FindAETitle(string title)
        {
            return null;
        }
        public Account[] FindAdminAccounts()
        {
            return new Account[0];
        }
        public Annotation FindAnnotation(int no)
        {
            return null;
        }
        public AnonymizedStudy[] FindAnonymizedStudies(params OrderBy[] orderBys)
        {
            return new AnonymizedStudy[0];
        }
        public Assignment FindAssignment(int no)
        {
            return null;
        }
        public Assignment FindAssignment(string study, string assigned)
        {
            return null;
        }
        public Assignment[] FindAssignmentsFromOrder(int no, params OrderBy[] orderBys)
        {
            return new Assignment[0];
        }
        public AuthConfig FindAuthConfig()
        {
            return null;
        }
        public AuthLockItem FindAuthLock(string ip)
        {
            return null;
        }
        public AutoDeleteResult FindAutoDeleteResult(int no)
        {
            return null;
        }
        public AutoDeleteResult[] FindAutoDeleteResults(string date)
        {
            return new AutoDeleteResult[0];
        }
        public AutoDeleteResult[] FindAutoDeleteResults(string startDate, string endDate)
        {
            return new AutoDeleteResult[0];
        }
        public AutoDeleteSetting FindAutoDeleteSetting()
        {
            return null;
        }
        public Event[] FindChangeEvent(string startDate, string endDate, string[] names, SortOrder order)
        {
            return new Event[0];
        }
        public Task<Connector> FindConnector(int no)
        {
            return Task.FromResult<Connector>(null);
        }
        public Displays FindDisplay(string ip)
        {
            return null;
        }
        public Document FindDocument(Guid id)
        {
            return null;
        }
        public Document[] FindDocumentsFromReport(int no, params OrderBy[] orderBys)
        {
            return new Document[0];
        }
        public DoseReport FindDoseReport(int no)
        {
            return null;
        }
        public DoseReport FindDoseReportFromSeries(string uid)
        {
            return null;
        }
        public DoseReport[] FindDoseReportsFromStudy(string uid, params OrderBy[] orderBys)
        {
            return new DoseReport[0];
        }
        public SharePatient FindEnableSharePatientsFromAccessKey(string accessKey, string patientID)
        {
            return null;
        }
        public SharePatient FindEnableSharePatientsFromTo(string account, int? role, int? institution, string patientID)
        {
            return null;
        }
        public ShareStudy FindEnableShareStudiesFromGuest(string studyInstanceUID)
        {
            return null;
        }
        public ShareStudy FindEnableShareStudiesFromTo(string account, int? role, int? institution, string studyInstanceUID)
        {
            return null;
        }
        public ShareStudy FindEnableShareStudyFromAccessKey(string accessKey, string studyInstanceUID)
        {
            return null;
        }
        public Favorite FindFavorite(int no)
        {
            return null;
        }
        public Favorite[] FindFavoritesFromAccount(string id, params OrderBy[] orderBys)
        {
            return new Favorite[0];
        }
        public Institution FindInstitution(int no)
        {
            return null;
        }
        public Institution FindInstitutionByName(string name)
        {
            return null;
        }
        public KeyImage FindKeyImage(int no)
        {
            return null;
        }
        public KeyImage[] FindKeyImagesFromDocument(Guid document, params OrderBy[] orderBys)
        {
            return new KeyImage[0];
        }
        public KeyImage[] FindKeyImagesFromStudy(string uid, params OrderBy[] orderBys)
        {
            return new KeyImage[0];
        }
        public ModalityWork FindModalityWork(string uid)
        {
            return null;
        }
        public Monitor FindMonitor(string id)
        {
            return null;
        }
        public Order FindOrder(int no)
        {
            return null;
        }
        public Order FindOrder(string study, string assigned)
        {
            return null;
        }
        public Order[] FindOrdersFromStudy(string uid, params OrderBy[] orderBys)
        {
            return new Order[0];
        }
        public Password FindPassword(string id)
        {
            return null;
        }
        public PasswordConfig FindPasswordConfig()
        {
            return null;
        }
        public PatientInformation FindPatientInformation(int no)
        {
            return null;
        }
        public PatientInformation[] FindPatientInformationsFromID(string id)
        {
            return new PatientInformation[0];
        }
        public PrintSetting FindPrintSetting(int no)
        {
            return null;
        }
        public PrintSetting[] FindPrintSettingsFromAccount(string account, params OrderBy[] orderBys)
        {
            return new PrintSetting[0];
        }
        public Provider FindProvider(int no)
        {
            return null;
        }
        public Provider[] FindProviderFromPort(int port, int? connector, params OrderBy[] orderBys)
        {
            return new Provider[0];
        }
        public Provider[] FindProviderFromPort(int port, params OrderBy[] orderBys)
        {
            return new Provider[0];
        }
        public QuerySetting FindQuerySetting(int no)
        {
            return null;
        }
        public QuerySetting[] FindQuerySettingsFromAccount(string account, params OrderBy[] orderBys)
        {
            return new QuerySetting[0];
        }
        public Report FindReport(int no)
        {
            return null;
        }
        public Report[] FindReportsFromStudy(string uid, params OrderBy[] orderBys)
        {
            return new Report[0];
        }
        public Role FindRole(int no)
        {
            return null;
        }
        public Role[] FindRolesByName(string name)
        {
            return new Role[0];
        }
        public SendSetting FindSendSetting(int no)
        {
            return null;
        }
        public SendSetting[] FindSendSettingsFromAccount(string account, params OrderBy[] orderBys)
        {
            return new SendSetting[0];
        }
        public SharePassword FindSharePassword(string accessKey)
        {
            return null;
        }
        public SharePatient FindSharePatient(int no)
        {
            return null;
        }
        public SharePatient FindSharePatientFromAccessKey(string accessKey)
        {
            return null;
        }
        public SharePatient[] FindSharePatientsFromPatient(string id, params OrderBy[] orderBys)
        {
            return new SharePatient[0];
        }
        public ShareStudy[] FindShareStudiesFromStudy(string uid, params OrderBy[] orderBys)
        {
            return new ShareStudy[0];
        }
        public ShareStudy FindShareStudy(int no)
        {
            return null;
        }
        public ShareStudy FindShareStudyFromAccessKey(string accessKey)
        {
            return null;
        }
        public Subscription FindSubscription()
        {
            return null;
        }
        public TemplateFolder FindTemplateFolder(int no)
        {
            return null;
        }
        public TemplateFolder[] FindTemplateFoldersFromParent(string account, int no, params OrderBy[] orderBys)
        {
            return new TemplateFolder[0];
        }
        public TemplateItem FindTemplateItem(int no)
        {
            return null;
        }
        public TemplateItem[] FindTemplateItemsFromParent(string account, int no, params OrderBy[] orderBys)
        {
            return new TemplateItem[0];
        }
        public TrashDeleteResult FindTrashDeleteResult(int no)
        {
            return null;
        }
        public TrashDeleteResult[] FindTrashDeleteResults(string date)
        {
            return new TrashDeleteResult[0];
        }
        public TrashDeleteResult[] FindTrashDeleteResults(string startDate, string endDate)
        {
            return new TrashDeleteResult[0];
        }
        public TrashInstance FindTrashInstance(long no)
        {
            return null;
        }
        public TrashInstance[] FindTrashInstances(long[] no, params OrderBy[] orderBys)
        {
            return new TrashInstance[0];
        }
        public User FindUser(int no)
        {
            return null;
        }
        public User[] FindUsersFromAETitle(int provider, ApplicationEntity aeTitle)
        {
            return new User[0];
        }
        public User[] FindUsersFromProvider(int provider, params OrderBy[] orderBys)
        {
            return new User[0];
        }
        public WindowSetting FindWindowSetting(string id)
        {
            return null;
        }
        public CXRAICount GetCXRAICount()
        {
            return null;
        }
        public CreditCard[] GetCreditCards()
        {
            return new CreditCard[0];
        }
        public Customer GetCustomer()
        {
            return null;
        }
        public string[] GetDefaultSpecificCharacterSets()
        {
            return new string[0];
        }
        public string[] GetDocumentTitles()
        {
            return new string[0];
        }
        public QueryBase GetExistsFavoriteSubQueryText(bool favorite, string account)
        {
            // Returns null. Since Matches treats a null query as a match, a null sub-query added
            // to an And or Or list makes that member true instead of narrowing the result.
            return null;
        }
        public QueryBase GetExistsSharedSubQueryText(bool shared)
        {
            return null;
        }
        public Task<string> GetFile(KeyImage image)
        {
            return Task.FromResult<string>(null);
        }
        public string GetNumberMD()
        {
            return null;
        }
        public string[] GetReportNames()
        {
            return new string[0];
        }
        public ShareCount GetShareCount()
        {
            return null;
        }
        public QueryBase[] GetShareInSubQueryText(string account, int role, int institution, string accessKey)
        {
            // An empty array, so there are no share sub-queries to combine.
            return new QueryBase[0];
        }
        public StatisticalData[] GetStatisticalAddedShare(string startDate, string endDate, ChronoUnit unit, SumOption sum)
        {
            return new StatisticalData[0];
        }
        public StatisticalData[] GetStatisticalAddedSize(string startDate, string endDate, ChronoUnit unit, SumOption sum)
        {
            return new StatisticalData[0];
        }
        public StatisticalData[] GetStatisticalCapacity(string startDate, string endDate, ChronoUnit unit, SumOption sum)
        {
            return new StatisticalData[0];
        }
        public StatisticalData[] GetStatisticalDeletedSize(string startDate, string endDate, ChronoUnit unit, SumOption sum)
        {
            return new StatisticalData[0];
        }
        public StatisticalData[] GetStatisticalWebConnections(string startDate, string endDate, ChronoUnit unit)
        {
            return new StatisticalData[0];
        }
        public string GetTasukyURL()
        {
            return null;
        }
        public AutoDeleteResult GetTodayAutoDeleteResult(string timeZone)
        {
            return null;
        }
        public LoginError[] MonthLoginErrors()
        {
            return new LoginError[0];
        }
        public bool ResetSettings(string account)
        {
            return false;
        }
        public RestoreStatus Restore(RestoreRequest request)
        {
            return null;
        }
        public Task<bool> ReturnTrashInstance(TrashInstance instance, string returnedBy)
        {
            return Task.FromResult(false);
        }
        public SearchedItems<AETitle> SearchAETitles(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            return new SearchedItems<AETitle>(new AETitle[0], 0, offset, 0);
        }
        public SearchedItems<Document> SearchDocuments(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            return new SearchedItems<Document>(new Document[0], 0, offset, 0);
        }
        public SearchedItems<Institution> SearchInstitutions(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            return new SearchedItems<Institution>(new Institution[0], 0, offset, 0);
        }
        public SearchedItems<KeyImage> SearchKeyImages(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            return new SearchedItems<KeyImage>(new KeyImage[0], 0, offset, 0);
        }
        public SearchedItems<ModalityWork> SearchModalityWorks(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            return new SearchedItems<ModalityWork>(new ModalityWork[0], 0, offset, 0);
        }
        public SearchedItems<PatientInformation> SearchPatientInformations(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            return new SearchedItems<PatientInformation>(new PatientInformation[0], 0, offset, 0);
        }
        public SearchedItems<PrintSetting> SearchPrintSettings(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            return new SearchedItems<PrintSetting>(new PrintSetting[0], 0, offset, 0);
        }
        public SearchedItems<Provider> SearchProviders(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            return new SearchedItems<Provider>(new Provider[0], 0, offset, 0);
        }
        public SearchedItems<QuerySetting> SearchQuerySettings(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            return new SearchedItems<QuerySetting>(new QuerySetting[0], 0, offset, 0);
        }
        public SearchedItems<Report> SearchReports(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            return new SearchedItems<Report>(new Report[0], 0, offset, 0);
        }
        public SearchedItems<Role> SearchRoles(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            return new SearchedItems<Role>(new Role[0], 0, offset, 0);
        }
        public SearchedItems<SendSetting> SearchSendSettings(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            return new SearchedItems<SendSetting>(new SendSetting[0], 0, offset, 0);
        }
        public SearchedItems<TeleradiologyJob> SearchTeleradiologyJobsFromInstances(int offset, int limit, QueryBase query, bool? isShared, bool? favorite, params OrderBy[] orderBys)
        {
            return new SearchedItems<TeleradiologyJob>(new TeleradiologyJob[0], 0, offset, 0);
        }
        public SearchedItems<TeleradiologyJob> SearchTeleradiologyJobsFromStudies(int offset, int limit, QueryBase query, bool? isShared, bool? favorite, params OrderBy[] orderBys)
        {
            return new SearchedItems<TeleradiologyJob>(new TeleradiologyJob[0], 0, offset, 0);
        }
        public SearchedItems<TeleradiologyOrder> SearchTeleradiologyOrdersFromInstances(int offset, int limit, QueryBase query, bool? isShared, bool? favorite, params OrderBy[] orderBys)
        {
            return new SearchedItems<TeleradiologyOrder>(new TeleradiologyOrder[0], 0, offset, 0);
        }
        public SearchedItems<TeleradiologyOrder> SearchTeleradiologyOrdersFromStudies(int offset, int limit, QueryBase query, bool? isShared, bool? favorite, params OrderBy[] orderBys)
        {
            return new SearchedItems<TeleradiologyOrder>(new TeleradiologyOrder[0], 0, offset, 0);
        }
        public SearchedItems<TeleradiologyStudy> SearchTeleradiologyStudiesFromInstances(int offset, int limit, QueryBase query, bool? isShared, bool? favorite, params OrderBy[] orderBys)
        {
            return new SearchedItems<TeleradiologyStudy>(new TeleradiologyStudy[0], 0, offset, 0);
        }
        public SearchedItems<TeleradiologyStudy> SearchTeleradiologyStudiesFromStudies(int offset, int limit, QueryBase query, bool? isShared, bool? favorite, params OrderBy[] orderBys)
        {
            return new SearchedItems<TeleradiologyStudy>(new TeleradiologyStudy[0], 0, offset, 0);
        }
        public SearchedItems<TemplateFolder> SearchTemplateFolders(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            return new SearchedItems<TemplateFolder>(new TemplateFolder[0], 0, offset, 0);
        }
        public SearchedItems<TemplateItem> SearchTemplateItems(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            return new SearchedItems<TemplateItem>(new TemplateItem[0], 0, offset, 0);
        }
        public SearchedItems<User> SearchUsers(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            return new SearchedItems<User>(new User[0], 0, offset, 0);
        }
        public bool SetDefaultCreditCard(string cardId)
        {
            return false;
        }
        public bool SetSubjectCreditCard(string cardId, string subject)
        {
            return false;
        }
        public string ToJpegLossLess(string file, string account)
        {
            return null;
        }
        public Task<string> ToJpegLossLessAsync(string file, string account)
        {
            return Task.FromResult<string>(null);
        }
        public bool UpdateAETitle(AETitle aetitle)
        {
            return false;
        }
        public bool UpdateAnnotation(Annotation annotation)
        {
            return false;
        }
        public bool UpdateAssignment(Assignment assignment)
        {
            return false;
        }
        public bool UpdateAuthConfig(AuthConfig config)
        {
            return false;
        }
        public bool UpdateAutoDeleteResult(AutoDeleteResult result)
        {
            return false;
        }
        public bool UpdateAutoDeleteSetting(AutoDeleteSetting settings)
        {
            return false;
        }
        public bool UpdateConnector(Connector connector)
        {
            return false;
        }
        public bool UpdateCustomer(Customer customer)
        {
            return false;
        }
        public bool UpdateDefaultSpecificCharacterSets(string characterSets)
        {
            return false;
        }
        public bool UpdateDisplay(string ip, Displays displays)
        {
            return false;
        }
        public bool UpdateDocument(Document document, KeyImage[] keyImages)
        {
            return false;
        }
        public bool UpdateDoseReport(DoseReport doseReport)
        {
            return false;
        }
        public bool UpdateFinalTeleradiology(Order order, Assignment assignment)
        {
            return false;
        }
        public bool UpdateInstitution(Institution institution)
        {
            return false;
        }
        public bool UpdateKeyImage(KeyImage keyImage, bool reCreate)
        {
            return false;
        }
        public bool UpdateLicensedTo(string name)
        {
            return false;
        }
        public bool UpdateModalityWork(ModalityWork work)
        {
            return false;
        }
        public bool UpdateOrder(Order order)
        {
            return false;
        }
        public bool UpdatePasswordConfig(PasswordConfig config)
        {
            return false;
        }
        public Patient UpdatePatient(string account, Patient patient)
        {
            // Returns null rather than the patient passed in; the patient is not changed.
            return null;
        }
        public bool UpdatePatientInformation(PatientInformation info)
        {
            return false;
        }
        public bool UpdatePrintSetting(PrintSetting setting)
        {
            return false;
        }
        public bool UpdateProvider(Provider provider)
        {
            return false;
        }
        public bool UpdateQuerySetting(QuerySetting setting)
        {
            return false;
        }
        public bool UpdateReport(Report report)
        {
            return false;
        }
        public bool UpdateRole(Role role)
        {
            return false;
        }
        public bool UpdateSendSetting(SendSetting setting)
        {
            return false;
        }
        public bool UpdateSharePatient(SharePatient sharePatient, string password)
        {
            return false;
        }
        public bool UpdateShareStudy(ShareStudy shareStudy, string password)
        {
            return false;
        }
        public bool UpdateStudyStatus(Study study, bool? isFavorite = null)
        {
            return false;
        }
        public Subscription UpdateSubscription(string cardId, string plan, int web, int storage, int share, string currency, string interval)
        {
            return null;
        }
        public bool UpdateTemplateFolder(TemplateFolder templateFolder)
        {
            return false;
        }
        public bool UpdateTemplateItem(TemplateItem templateItem)
        {
            return false;
        }
        public bool UpdateTrashDeleteResult(TrashDeleteResult result)
        {
            return false;
        }
        public bool UpdateTrashRetentionPeriod(int trashRetentionPeriod)
        {
            return false;
        }
        public bool UpdateUser(User user)
        {
            return false;
        }
        public bool UpdateWindowSetting(WindowSetting setting)
        {
            return false;
        }
        public bool UpsertMonitor(Monitor monitor)
        {
            return false;
        }
        public void WriteBarcodeMD(Stream output)
        {
        }

        // ---- IImporter ----
        public CreateStatus CreateSeries(Series series, Study study, string aeTitle, CreateSeriesRequest request)
        {
            // Creating and editing return a null status; nothing on the media changes.
            return null;
        }
        public string EditFromFile(string account, string file, string patientID, string patientName, string accessionNumber, string sourceAE, string institutionName, string patientBirthDate, string patientComments, string prefixPatientID, string prefixPatientName, string prefixPatientComments, string prefixAccessionNumber)
        {
            return null;
        }
        public EditStatus EditInstance(string account, Instance instance)
        {
            return null;
        }
        public EditStatus EditSeries(string account, Series series)
        {
            return null;
        }
        public EditStatus EditSeriesComplete(string account, Series series)
        {
            return null;
        }
        public EditStatus EditStudy(string account, Study study, string beforePatientID, string beforeStudyInstanceUID)
        {
            return null;
        }
        public TrashInstance[] FindTrashInstancesFromSeries(string uid)
        {
            return new TrashInstance[0];
        }
        public TrashInstance[] FindTrashInstancesFromStudy(string uid)
        {
            return new TrashInstance[0];
        }
        public Task FolderImport(string folder, DBMethod method, int? institution, bool delete, string lockName = "")
        {
            // Completes at once and leaves the folder as it is.
            return Task.CompletedTask;
        }

        // ---- IApiHandler ----
        public void Activate(string password)
        {
        }
        public bool AddConfig(Config config)
        {
            // Configs are neither stored nor found: AllConfigs is empty, FindConfig is null and
            // SearchConfigs returns no items, which keeps the three consistent.
            return false;
        }
        public Task<ConnectedUser[]> AllConnectedUsers()
        {
            return Task.FromResult(new ConnectedUser[0]);
        }
        public bool CancelCreate(string id)
        {
            return false;
        }
        public bool CancelDelete(string id)
        {
            return false;
        }
        public bool CancelEdit(string id)
        {
            return false;
        }
        public bool CancelExport(string id)
        {
            return false;
        }
        public bool CancelPrint(string id)
        {
            return false;
        }
        public bool CancelRestore(string id)
        {
            return false;
        }
        public bool CancelStorage(string id)
        {
            return false;
        }
        public bool CopyBackupFolders(string sourceFile, Instance instance, string[] frames)
        {
            return false;
        }
        public DeleteStatus Delete(string account, string[] instances, string[] series, string[] studies, string[] patients)
        {
            // Job-starting calls return a null status, so no job id ever exists, and every
            // Find…Status lookup below returns null as well.
            return null;
        }
        public bool DeleteConfig(string name)
        {
            return false;
        }
        public ExportStatus Export(Instance[] instances, ExportRequest request)
        {
            return null;
        }
        public Config FindConfig(string name)
        {
            return null;
        }
        public CreateStatus FindCreateStatus(string id)
        {
            return null;
        }
        public DeleteStatus FindDeleteStatus(string id)
        {
            return null;
        }
        public EditStatus FindEditStatus(string id)
        {
            return null;
        }
        public ExportStatus FindExportStatus(string id)
        {
            return null;
        }
        public PrintStatus FindPrintStatus(string id)
        {
            return null;
        }
        public RestoreStatus FindRestoreStatus(string id)
        {
            return null;
        }
        public StorageStatus FindStorageStatus(string id)
        {
            return null;
        }
        public string GetImageFileFormat(string file)
        {
            return null;
        }
        public ServerStatus GetServerStatus()
        {
            // Server status and service info are null here, so callers must allow for a missing
            // status.
            return null;
        }
        public ServiceInfo GetServiceInfo()
        {
            return null;
        }
        public string GetStaticImageFilePath(string name)
        {
            return null;
        }
        public Task<bool> GetTrashInstanceImage(string account, TrashInstance instance, Stream output)
        {
            // Returns false, and nothing is written to output.
            return Task.FromResult(false);
        }
        public PrintStatus Print(string viewId, string accout, PrintRequest request)
        {
            return null;
        }
        public SearchedItems<Config> SearchConfigs(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            return new SearchedItems<Config>(new Config[0], 0, offset, 0);
        }
        public bool SetStaticImageFilePath(string file, string name)
        {
            return false;
        }
        public StorageStatus Storage(Instance[] instances, SendSetting setting, string[] anonymizeColumns)
        {
            return null;
        }
        public bool UpdateConfig(Config config)
        {
            return false;
        }
    }
}
