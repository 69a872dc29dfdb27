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
    /// Interface members for DICOM nodes, settings lists, worklist, institutions, connectors, statistics, events (issue model-admin).
    /// </summary>
    public partial class Model
    {
        public Task<bool> AliveConnector(string key)
        {
            throw new NotImplementedException();
        }

        public Task<ConnectedUser[]> AllConnectedUsers()
        {
            throw new NotImplementedException();
        }

        public bool AddAETitle(AETitle aetitle)
        {
            throw new NotImplementedException();
        }

        public void AddChangeEvent(Event ev)
        {
            throw new NotImplementedException();
        }

        public int AddConnector(Connector connector)
        {
            throw new NotImplementedException();
        }

        public int AddInstitution(Institution institution)
        {
            throw new NotImplementedException();
        }

        public bool AddModalityWork(ModalityWork work)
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

        public AETitle[] AllAETitles(params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public string[] AllAETitlesInUser()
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

        public Institution[] AllInstitutions(params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public SearchedItems<ModalityWork> AllModalityWorks(int offset, int limit, params OrderBy[] orderBys)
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

        public bool DeleteAETitle(string title)
        {
            throw new NotImplementedException();
        }

        public bool DeleteConnector(int no)
        {
            throw new NotImplementedException();
        }

        public bool DeleteInstitution(int no)
        {
            throw new NotImplementedException();
        }

        public bool DeleteModalityWork(ModalityWork work)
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

        public bool DeleteServer()
        {
            throw new NotImplementedException();
        }

        public AETitle FindAETitle(string title)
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

        public Institution FindInstitutionByName(string name)
        {
            throw new NotImplementedException();
        }

        public ModalityWork FindModalityWork(string uid)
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

        public CXRAICount GetCXRAICount()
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

        public System.Collections.Generic.IEnumerable<StatisticalData> ModalityStatistics(QueryBase query, ChronoUnit unit)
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

        public SearchedItems<PrintSetting> SearchPrintSettings(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public SearchedItems<QuerySetting> SearchQuerySettings(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public bool UpdateAETitle(AETitle aetitle)
        {
            throw new NotImplementedException();
        }

        public bool UpdateConnector(Connector connector)
        {
            throw new NotImplementedException();
        }

        public bool UpdateDefaultSpecificCharacterSets(string characterSets)
        {
            throw new NotImplementedException();
        }

        public bool UpdateInstitution(Institution institution)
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
    }
}
