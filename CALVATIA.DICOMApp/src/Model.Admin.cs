using CALVATIA.DICOM3;
using CALVATIA.DICOM3.Imaging;
using CALVATIA.DSP;
using CALVATIA.DSP.Entities;
using CALVATIA.DSP.Web;
using CALVATIA.ServiceModel;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using DateTime = System.DateTime;
using AuthConfig = CALVATIA.DSP.AuthConfig;
using PasswordConfig = CALVATIA.DSP.PasswordConfig;
using Product = CALVATIA.DSP.Entities.Product;

namespace CALVATIA.DICOMApp
{
    /// <summary>
    /// Interface members for DICOM nodes, settings lists, worklist, institutions, connectors, statistics, events.
    /// </summary>
    public partial class Model
    {
        #region Fields - Connected users

        /// <summary>
        /// "IPAddress,Account," to the time of the last API call or login (the key form that
        /// ConnectedUser(KeyValuePair) reads). Filled by AddChangeEvent, emptied by logouts.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> ConnectedUsers = new ConcurrentDictionary<string, DateTime>();

        /// <summary>
        /// A user with no call for this long no longer counts as connected.
        /// </summary>
        private static readonly TimeSpan ConnectedTimeout = TimeSpan.FromMinutes(20);

        #endregion

        #region Methods - AETitle

        public AETitle FindAETitle(string title)
        {
            // Each call opens its own connection; the using blocks dispose the model first and
            // then the connection, also when the call throws.
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (AETitleModel model = new AETitleModel(connection, null))
            {
                return model.Find(title);
            }
        }

        public AETitle[] AllAETitles(params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (AETitleModel model = new AETitleModel(connection, null))
            {
                return model.All(orderBys).ToArray();
            }
        }

        public SearchedItems<AETitle> SearchAETitles(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (AETitleModel model = new AETitleModel(connection, null))
            {
                return model.Search(offset, limit, query, orderBys);
            }
        }

        public bool AddAETitle(AETitle aetitle)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (AETitleModel model = new AETitleModel(connection, null))
            {
                return model.Add(aetitle);
            }
        }

        public bool UpdateAETitle(AETitle aetitle)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (AETitleModel model = new AETitleModel(connection, null))
            {
                return model.Update(aetitle);
            }
        }

        public bool DeleteAETitle(string title)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (AETitleModel model = new AETitleModel(connection, null))
            {
                return model.Delete(title);
            }
        }

        /// <summary>
        /// The distinct AE titles of the registered DICOM clients (Users).
        /// </summary>
        public string[] AllAETitlesInUser()
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (UserModel model = new UserModel(connection, null))
            {
                return model.GroupBy<string>("AETitle").ToArray();
            }
        }

        #endregion

        #region Methods - Provider (connector forms)

        /// <summary>
        /// The providers of one connector; with no connector, the providers that belong to none
        /// (the local ones).
        /// </summary>
        public Provider[] AllProviders(int? connector, params OrderBy[] orderBys)
        {
            SeedProvider();
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (ProviderModel model = new ProviderModel(connection, null))
            {
                return model.FindAll(ConnectorQuery(connector), orderBys).ToArray();
            }
        }

        public Provider[] FindProviderFromPort(int port, int? connector, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (ProviderModel model = new ProviderModel(connection, null))
            {
                var query = new AndQuery(new FieldQuery("Port", SqlOperator.Equal, port, DbType.Int32), ConnectorQuery(connector));
                return model.FindAll(query, orderBys).ToArray();
            }
        }

        private static QueryBase ConnectorQuery(int? connector)
        {
            if (connector.HasValue)
            {
                return new FieldQuery("Connector", SqlOperator.Equal, connector.Value, DbType.Int32);
            }
            // SQL never matches "= NULL", so "no connector" needs IS NULL. It selects the local
            // providers, not every provider.
            return new IsNullQuery("Connector");
        }

        #endregion

        #region Methods - PrintSetting

        public SearchedItems<PrintSetting> SearchPrintSettings(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (PrintSettingModel model = new PrintSettingModel(connection, null))
            {
                return model.Search(offset, limit, query, orderBys);
            }
        }

        public PrintSetting[] AllPrintSettings(params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (PrintSettingModel model = new PrintSettingModel(connection, null))
            {
                return model.All(orderBys).ToArray();
            }
        }

        public PrintSetting FindPrintSetting(int no)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (PrintSettingModel model = new PrintSettingModel(connection, null))
            {
                return model.Find(no);
            }
        }

        public PrintSetting[] FindPrintSettingsFromAccount(string account, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (PrintSettingModel model = new PrintSettingModel(connection, null))
            {
                return model.FindAll("Account", account, orderBys).ToArray();
            }
        }

        public int AddPrintSetting(PrintSetting setting)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (PrintSettingModel model = new PrintSettingModel(connection, null))
            {
                return model.AddAutoKeyEntity(setting);
            }
        }

        public bool UpdatePrintSetting(PrintSetting setting)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (PrintSettingModel model = new PrintSettingModel(connection, null))
            {
                return model.Update(setting);
            }
        }

        public bool DeletePrintSetting(int no)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (PrintSettingModel model = new PrintSettingModel(connection, null))
            {
                return model.Delete(no);
            }
        }

        #endregion

        #region Methods - QuerySetting

        public SearchedItems<QuerySetting> SearchQuerySettings(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (QuerySettingModel model = new QuerySettingModel(connection, null))
            {
                return model.Search(offset, limit, query, orderBys);
            }
        }

        public QuerySetting[] AllQuerySettings(params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (QuerySettingModel model = new QuerySettingModel(connection, null))
            {
                return model.All(orderBys).ToArray();
            }
        }

        public QuerySetting FindQuerySetting(int no)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (QuerySettingModel model = new QuerySettingModel(connection, null))
            {
                return model.Find(no);
            }
        }

        public QuerySetting[] FindQuerySettingsFromAccount(string account, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (QuerySettingModel model = new QuerySettingModel(connection, null))
            {
                return model.FindAll("Account", account, orderBys).ToArray();
            }
        }

        public int AddQuerySetting(QuerySetting setting)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (QuerySettingModel model = new QuerySettingModel(connection, null))
            {
                return model.AddAutoKeyEntity(setting);
            }
        }

        public bool UpdateQuerySetting(QuerySetting setting)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (QuerySettingModel model = new QuerySettingModel(connection, null))
            {
                return model.Update(setting);
            }
        }

        public bool DeleteQuerySetting(int no)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (QuerySettingModel model = new QuerySettingModel(connection, null))
            {
                return model.Delete(no);
            }
        }

        #endregion

        #region Methods - ModalityWork

        public SearchedItems<ModalityWork> AllModalityWorks(int offset, int limit, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (ModalityWorkModel model = new ModalityWorkModel(connection, null))
            {
                return model.All(offset, limit, orderBys);
            }
        }

        public ModalityWork FindModalityWork(string uid)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (ModalityWorkModel model = new ModalityWorkModel(connection, null))
            {
                return model.Find(uid);
            }
        }

        public bool AddModalityWork(ModalityWork work)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (ModalityWorkModel model = new ModalityWorkModel(connection, null))
            {
                // CreatedAt and UpdatedAt get the same instant.
                work.CreatedAt = DateTime.UtcNow;
                work.UpdatedAt = work.CreatedAt;
                return model.Add(work);
            }
        }

        /// <summary>
        /// Marks the entry deleted (DeletedAt, status Deleted) and keeps the row.
        /// </summary>
        public bool DeleteModalityWork(ModalityWork work)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (ModalityWorkModel model = new ModalityWorkModel(connection, null))
            {
                work.DeletedAt = DateTime.UtcNow;
                // UpdatedAt is the same instant as DeletedAt.
                work.UpdatedAt = work.DeletedAt.Value;
                return model.Update(work);
            }
        }

        #endregion

        #region Methods - Institution

        public Institution FindInstitutionByName(string name)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (InstitutionModel model = new InstitutionModel(connection, null))
            {
                // When names repeat, only the first match is returned.
                return ToTargets(model.FindAll("Name", name).FirstOrDefault());
            }
        }

        public Institution[] AllInstitutions(params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (InstitutionModel model = new InstitutionModel(connection, null))
            {
                return model.All(orderBys).Select(ToTargets).ToArray();
            }
        }

        public SearchedItems<Institution> SearchInstitutions(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (InstitutionModel model = new InstitutionModel(connection, null))
            {
                var items = model.Search(offset, limit, query, orderBys);
                foreach (var item in items.Items)
                {
                    // ToTargets fills each item in place; the returned reference is the same item.
                    ToTargets(item);
                }
                return items;
            }
        }

        public int AddInstitution(Institution institution)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (InstitutionModel model = new InstitutionModel(connection, null))
            {
                return model.AddAutoKeyEntity(ToTarget(institution));
            }
        }

        public bool UpdateInstitution(Institution institution)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (InstitutionModel model = new InstitutionModel(connection, null))
            {
                return model.Update(ToTarget(institution));
            }
        }

        public bool DeleteInstitution(int no)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (InstitutionModel model = new InstitutionModel(connection, null))
            {
                return model.Delete(no);
            }
        }

        /// <summary>
        /// Targets (what the contracts set and read) is kept in the Target column as JSON.
        /// </summary>
        private static Institution ToTarget(Institution institution)
        {
            // Changes and returns the same instance, so the caller's object also carries the new
            // Target.
            if (institution.Targets != null)
            {
                // With Targets null the Target column is left as it is, so an update without
                // Targets keeps the stored JSON.
                institution.Target = Jil.JSON.Serialize(institution.Targets);
            }
            return institution;
        }

        private static Institution ToTargets(Institution institution)
        {
            // A null institution, such as a name with no match, passes through as null.
            if (institution != null)
            {
                // After reading, Targets is never null: a missing or empty Target gives an empty
                // Targets.
                institution.Targets = string.IsNullOrEmpty(institution.Target) ? new Targets() : Jil.JSON.Deserialize<Targets>(institution.Target);
            }
            return institution;
        }

        #endregion

        #region Methods - Connector

        public Task<Connector[]> AllConnectors(params OrderBy[] orderBys)
        {
            // The query runs on a thread-pool thread; the connection is opened and disposed inside
            // that task.
            return Task.Run(() =>
            {
                using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
                using (ConnectorModel model = new ConnectorModel(connection, null))
                {
                    return model.All(orderBys).ToArray();
                }
            });
        }

        public Task<Connector> FindConnector(int no)
        {
            return Task.Run(() =>
            {
                using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
                using (ConnectorModel model = new ConnectorModel(connection, null))
                {
                    return model.Find(no);
                }
            });
        }

        /// <summary>
        /// A new connector gets the key it signs the Uploader calls with; it stays Unregistered
        /// until its first heartbeat.
        /// </summary>
        public int AddConnector(Connector connector)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (ConnectorModel model = new ConnectorModel(connection, null))
            {
                if (string.IsNullOrEmpty(connector.UploaderKey))
                {
                    // Format "N" gives 32 hex digits with no hyphens. A key the caller already set
                    // is kept.
                    connector.UploaderKey = Guid.NewGuid().ToString("N");
                }
                if (connector.PACS == null)
                {
                    // A missing PACS is stored as an empty string.
                    connector.PACS = "";
                }
                connector.UpdatedAt = DateTime.UtcNow;
                return model.AddAutoKeyEntity(connector);
            }
        }

        public bool UpdateConnector(Connector connector)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (ConnectorModel model = new ConnectorModel(connection, null))
            {
                return model.Update(connector);
            }
        }

        public bool DeleteConnector(int no)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (ConnectorModel model = new ConnectorModel(connection, null))
            {
                return model.Delete(no);
            }
        }

        /// <summary>
        /// A heartbeat of the connector with this (lower-cased) Id: its UpdatedAt becomes now, and
        /// an Unregistered connector becomes Enabled.
        /// </summary>
        public Task<bool> AliveConnector(string key)
        {
            return Task.Run(() =>
            {
                using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
                using (ConnectorModel model = new ConnectorModel(connection, null))
                {
                    // Only the lower-cased Id is compared, so a key with any upper-case letter
                    // matches no connector. Every connector is read to find it.
                    var connector = model.All().FirstOrDefault(c => c.Id.ToLower() == key);
                    if (connector == null)
                    {
                        return false;
                    }
                    // Only Unregistered changes. Any other status is kept, while UpdatedAt is
                    // still refreshed below.
                    if (connector.Status == ConnectorStatus.Unregistered)
                    {
                        connector.Status = ConnectorStatus.Enabled;
                    }
                    connector.UpdatedAt = DateTime.UtcNow;
                    return model.Update(connector);
                }
            });
        }

        #endregion

        #region Methods - Event

        /// <summary>
        /// Stores an event (API calls, logins, logouts) the web host reports, stamped now when it
        /// carries no time. API calls and logins also mark the caller connected; a logout ends
        /// that.
        /// </summary>
        public void AddChangeEvent(Event ev)
        {
            // Only an unset (default) time is replaced; a time the host sent is kept.
            if (ev.CreatedAt == default(DateTime))
            {
                ev.CreatedAt = DateTime.UtcNow;
            }
            // A missing account is stored as an empty string.
            if (ev.Account == null)
            {
                ev.Account = "";
            }
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (EventModel model = new EventModel(connection, null))
            {
                model.AddAutoKeyEntity(ev);
            }
            // Events without an account are stored but leave the connected list untouched.
            if (string.IsNullOrEmpty(ev.Account))
            {
                return;
            }
            // The trailing comma is part of the key form ConnectedUser reads; a key built without
            // it would not match the entry a login stored.
            string key = ev.IPAddress + "," + ev.Account + ",";
            // Only Logout, Login and API change the list; other events are stored only.
            if (ev.Name == "Logout")
            {
                ConnectedUsers.TryRemove(key, out DateTime removed);
            }
            else if (ev.Name == "Login" || ev.Name == "API")
            {
                // A later call for the same address and account overwrites the time, so each
                // caller holds one entry.
                ConnectedUsers[key] = ev.CreatedAt;
            }
        }

        public Event[] AllChangeEvent(string[] names, SortOrder order)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (EventModel model = new EventModel(connection, null))
            {
                // No breaks ties between events that share a CreatedAt, so the order is stable.
                return model.FindAll(new InQuery("Name", names, DbType.String), new OrderBy("CreatedAt", order), new OrderBy("No", order)).ToArray();
            }
        }

        /// <summary>
        /// Events of the named kinds from the start of startDate to the end of endDate (yyyyMMdd,
        /// UTC days as stored).
        /// </summary>
        public Event[] FindChangeEvent(string startDate, string endDate, string[] names, SortOrder order)
        {
            DateTime start, end;
            if (!TryParseDate(startDate, out start) || !TryParseDate(endDate, out end))
            {
                // A date that is not exactly yyyyMMdd gives null, not an empty array.
                return null;
            }
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (EventModel model = new EventModel(connection, null))
            {
                // end.AddDays(1).AddMilliseconds(-1) is the last millisecond of endDate, so
                // BETWEEN covers both whole days. 20240301 to 20240301 covers 2024-03-01
                // 00:00:00.000 to 23:59:59.999.
                var query = new AndQuery(new InQuery("Name", names, DbType.String), new BetweenQuery("CreatedAt", start, end.AddDays(1).AddMilliseconds(-1), DbType.DateTime));
                return model.FindAll(query, new OrderBy("CreatedAt", order), new OrderBy("No", order)).ToArray();
            }
        }

        private static bool TryParseDate(string value, out DateTime date)
        {
            // Exact format with the invariant culture: "20240301" parses, while "2024-03-01" and
            // "2024031" do not. The result has an unspecified Kind.
            return DateTime.TryParseExact(value, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        }

        #endregion

        #region Methods - Connected users, CXRAI count

        /// <summary>
        /// Callers seen (API call or login) within the timeout and not logged out since.
        /// </summary>
        public Task<ConnectedUser[]> AllConnectedUsers()
        {
            return Task.Run(() =>
            {
                // With the 20-minute timeout, a caller last seen at 10:00 UTC is still listed at
                // 10:20 and dropped after that.
                DateTime since = DateTime.UtcNow - ConnectedTimeout;
                var result = new List<ConnectedUser>();
                // A snapshot, so entries can be removed while iterating. Expired entries are
                // dropped here; nothing else removes them except a logout.
                foreach (var pair in ConnectedUsers.ToArray())
                {
                    if (pair.Value < since)
                    {
                        ConnectedUsers.TryRemove(pair.Key, out DateTime removed);
                        continue;
                    }
                    var user = new ConnectedUser(pair);
                    // Name stays null when no account has that name.
                    user.Name = FindAccount(user.Account)?.Name;
                    result.Add(user);
                }
                // Most recently seen first.
                return result.OrderByDescending(u => u.AccessedAt).ToArray();
            });
        }

        /// <summary>
        /// Today's (UTC) CXRAI runs, counted from the events named "CXRAI".
        /// </summary>
        public CXRAICount GetCXRAICount()
        {
            DateTime today = DateTime.UtcNow.Date;
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (EventModel model = new EventModel(connection, null))
            {
                // Today is the UTC day; the range ends at its last millisecond.
                return new CXRAICount { Date = today, Count = model.FindRange(CXRAIEventName, today, today.AddDays(1).AddMilliseconds(-1)).Count() };
            }
        }

        #endregion

        #region Methods - Statistics

        /// <summary>
        /// Logins (the "Login" events) per period.
        /// </summary>
        public StatisticalData[] GetStatisticalWebConnections(string startDate, string endDate, ChronoUnit unit)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (EventModel model = new EventModel(connection, null))
            {
                var name = new QueryParameter("Name", DbType.String, "Login");
                return Statistical(model, model.GetPluralizedName(), "CreatedAt", null, "Name=@Name", name, startDate, endDate, unit, SumOption.None, DateTime.UtcNow);
            }
        }

        /// <summary>
        /// Bytes of the instances stored per period (Instances.Created, the archive's local time).
        /// </summary>
        public StatisticalData[] GetStatisticalAddedSize(string startDate, string endDate, ChronoUnit unit, SumOption sum)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (InstanceModel model = new InstanceModel(connection, null))
            {
                // now is local time to match Created; the web and trash statistics use UTC.
                return Statistical(model, model.GetPluralizedName(), "Created", "FileSize", null, null, startDate, endDate, unit, sum, DateTime.Now);
            }
        }

        /// <summary>
        /// Bytes the archive holds at the end of each period: every instance stored up to then.
        /// Capacity is a running total by nature, so sum does not change it.
        /// </summary>
        public StatisticalData[] GetStatisticalCapacity(string startDate, string endDate, ChronoUnit unit, SumOption sum)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (InstanceModel model = new InstanceModel(connection, null))
            {
                // Always GrandTotal, whatever sum the caller passed, so each period shows
                // everything stored up to its end.
                return Statistical(model, model.GetPluralizedName(), "Created", "FileSize", null, null, startDate, endDate, unit, SumOption.GrandTotal, DateTime.Now);
            }
        }

        /// <summary>
        /// Bytes deleted for good from the trash box per period (TrashInstances.DeletedAt; the
        /// 1800-01-01 DeletedAt of the trash model marks rows not deleted yet).
        /// </summary>
        public StatisticalData[] GetStatisticalDeletedSize(string startDate, string endDate, ChronoUnit unit, SumOption sum)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (TrashInstanceModel model = new TrashInstanceModel(connection, null))
            {
                var floor = new QueryParameter("Floor", DbType.DateTime, new DateTime(1800, 1, 2));
                // A DeletedAt at the 1800-01-01 marker falls below this floor, so rows not yet
                // deleted add nothing.
                return Statistical(model, model.GetPluralizedName(), "DeletedAt", "FileSize", "DeletedAt>@Floor", floor, startDate, endDate, unit, sum, DateTime.UtcNow);
            }
        }

        /// <summary>
        /// Sums sizeColumn (or counts rows when it is null) per period of dateColumn, one item for
        /// every period from startDate to endDate (yyyyMMdd; an empty start means from the first
        /// row, an empty end up to now). Dates are "yyyy/MM/dd", "yyyy/MM", "yyyy" or
        /// "yyyy/MM/dd HH" by unit. sum: None gives each period's value, Total the running total
        /// from the start, GrandTotal the running total including everything before the start.
        /// A date that does not parse gives null.
        /// </summary>
        private static StatisticalData[] Statistical(DbModel model, string table, string dateColumn, string sizeColumn, string condition, QueryParameter parameter, string startDate, string endDate, ChronoUnit unit, SumOption sum, DateTime now)
        {
            DateTime start = DateTime.MinValue, end = DateTime.MaxValue;
            if (!string.IsNullOrEmpty(startDate) && !TryParseDate(startDate, out start))
            {
                return null;
            }
            if (!string.IsNullOrEmpty(endDate) && !TryParseDate(endDate, out end))
            {
                return null;
            }
            if (!string.IsNullOrEmpty(endDate))
            {
                // A given endDate is inclusive: its whole day is counted by moving end to the next
                // midnight and comparing with "<".
                end = end.AddDays(1);
            }

            var rows = model.DbExecute(cmd =>
            {
                // Rows without a date cannot be placed in a period and are left out.
                var conditions = new List<string> { dateColumn + " IS NOT NULL", dateColumn + "<@End" };
                // An open end is sent to the database as now plus 100 years instead of
                // DateTime.MaxValue, so rows dated up to then are counted.
                cmd.Parameters.Add(cmd.CreateParameter("End", DbType.DateTime, end == DateTime.MaxValue ? now.AddYears(100) : end));
                if (condition != null)
                {
                    conditions.Add(condition);
                    cmd.Parameters.Add(cmd.CreateParameter(parameter.Name, parameter.DbType, parameter.Value));
                }
                // Only None and Total filter on start in SQL. GrandTotal also fetches the rows
                // before start so that their sum can seed the running total.
                if (sum == SumOption.None || sum == SumOption.Total)
                {
                    conditions.Add(dateColumn + ">=@Start");
                    cmd.Parameters.Add(cmd.CreateParameter("Start", DbType.DateTime, start));
                }
                cmd.CommandText = "SELECT " + dateColumn + (sizeColumn == null ? "" : ", " + sizeColumn) + " FROM " + table + " WHERE " + string.Join(" AND ", conditions);
                // With no size column each row counts 1, so the same sums give row counts.
                return cmd.EnumerateRecords(r => Tuple.Create(r.GetDateTime(0), sizeColumn == null ? 1L : Convert.ToInt64(r.GetValue(1)))).ToList();
            }, "Statistical");

            // With None or Total every fetched row is at or after start, so before is 0. With an
            // open start (MinValue) nothing is earlier either.
            long before = rows.Where(r => r.Item1 < start).Sum(r => r.Item2);
            var inRange = rows.Where(r => r.Item1 >= start).ToList();
            // An open start begins at the earliest row's period rather than at MinValue, which
            // would loop over every period since year 1. With no rows there is no first period, so
            // the result is empty.
            if (start == DateTime.MinValue)
            {
                if (inRange.Count == 0)
                {
                    return new StatisticalData[0];
                }
                start = inRange.Min(r => r.Item1);
            }
            // An open end stops the loop at now, in the time basis the caller passed.
            if (end == DateTime.MaxValue)
            {
                end = now;
            }

            // The keys come from the same PeriodStart as the loop's period, so a row's period and
            // the loop's period compare equal.
            var values = inRange.GroupBy(r => PeriodStart(r.Item1, unit)).ToDictionary(g => g.Key, g => g.Sum(r => r.Item2));
            var result = new List<StatisticalData>();
            // GrandTotal begins at everything stored before the first period; Total begins at
            // zero. With before = 500 and period values 10 and 20, GrandTotal gives 510, 530 and
            // Total gives 10, 30.
            long total = sum == SumOption.GrandTotal ? before : 0;
            // One item per period from the period holding start up to the one holding end, empty
            // periods included. Monthly, 20240130 to 20240302 (end becomes 2024-03-03) gives
            // "2024/01", "2024/02" and "2024/03"; the period starting 2024-04-01 is not below end,
            // so the loop stops.
            for (DateTime period = PeriodStart(start, unit); period < end; period = NextPeriod(period, unit))
            {
                long value;
                // A period with no rows is not in the dictionary; TryGetValue then leaves value at
                // 0, so the period is reported as 0 and the running total carries over unchanged.
                values.TryGetValue(period, out value);
                total += value;
                result.Add(new StatisticalData { Date = PeriodName(period, unit), Count = sum == SumOption.None ? value : total });
            }
            return result.ToArray();
        }

        private static DateTime PeriodStart(DateTime date, ChronoUnit unit)
        {
            switch (unit)
            {
                case ChronoUnit.Hours: return new DateTime(date.Year, date.Month, date.Day, date.Hour, 0, 0);
                case ChronoUnit.Months: return new DateTime(date.Year, date.Month, 1);
                case ChronoUnit.Years: return new DateTime(date.Year, 1, 1);
                default: return date.Date;
            }
        }

        private static DateTime NextPeriod(DateTime period, ChronoUnit unit)
        {
            switch (unit)
            {
                case ChronoUnit.Hours: return period.AddHours(1);
                case ChronoUnit.Months: return period.AddMonths(1);
                case ChronoUnit.Years: return period.AddYears(1);
                default: return period.AddDays(1);
            }
        }

        private static string PeriodName(DateTime period, ChronoUnit unit)
        {
            switch (unit)
            {
                case ChronoUnit.Hours: return period.ToString("yyyy/MM/dd HH", CultureInfo.InvariantCulture);
                case ChronoUnit.Months: return period.ToString("yyyy/MM", CultureInfo.InvariantCulture);
                case ChronoUnit.Years: return period.ToString("yyyy", CultureInfo.InvariantCulture);
                default: return period.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Studies per StudyDate ("yyyy/MM/dd" as stored) matching query, merged into months or
        /// years by unit (hours are not in a study date: counted per day).
        /// </summary>
        public IEnumerable<StatisticalData> ModalityStatistics(QueryBase query, ChronoUnit unit)
        {
            StatisticalData[] days;
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (StudyModel model = new StudyModel(connection, null))
            {
                days = model.Statistics("StudyDate", "StudyInstanceUID", query).ToArray();
            }
            // A "yyyy/MM/dd" date cut to 4 characters gives "yyyy" and cut to 7 gives "yyyy/MM";
            // "2024/03/15" becomes "2024/03" for months. Dates no longer than length stay whole,
            // so days and hours keep each date.
            int length = unit == ChronoUnit.Years ? 4 : unit == ChronoUnit.Months ? 7 : int.MaxValue;
            return days.GroupBy(d => d.Date.Length > length ? d.Date.Substring(0, length) : d.Date)
                .Select(g => new StatisticalData { Date = g.Key, Count = g.Sum(d => d.Count) })
                .ToArray();
        }

        #endregion

        #region Methods - Settings, server

        /// <summary>
        /// DICOMApp keeps the default character sets in settings.json (GetDefaultSpecificCharacterSets
        /// reads them there); a backslash separates several values.
        /// </summary>
        public bool UpdateDefaultSpecificCharacterSets(string characterSets)
        {
            Settings settings = SettingsManager.Instance.GetSettings();
            // A backslash splits the values: "A\B" becomes two entries, and an empty or null
            // string becomes none.
            settings.DefaultSpecificCharacterSets = string.IsNullOrEmpty(characterSets) ? new string[0] : characterSets.Split('\\');
            // The whole settings object is read, changed and written back; the result is always
            // true.
            SettingsManager.Instance.SetSettings(settings);
            return true;
        }

        /// <summary>
        /// Deleting the server is a cloud job; DICOMApp runs on site and has no server
        /// registration to delete, so nothing is deleted.
        /// </summary>
        public bool DeleteServer()
        {
            return false;
        }

        #endregion
    }
}
