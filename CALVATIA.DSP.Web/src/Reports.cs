using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using LightNode.Server;
using System.Net;
using System.Threading.Tasks;
using System.Collections.Generic;
using Jil;

namespace CALVATIA.DSP.Web
{
    public class Reports : SignedApiContract
    {
        [GetAttribute]
        public Task<SearchedItems<Report>> Search(int offset, int limit, string studyInstanceUID, int? no, string name, int? status, string[] orderby)
        {
            return Run(() =>
            {
                var queries = new List<QueryBase>();
                queries.AddIfNotNull(QueryCreator.Create("StudyInstanceUID", studyInstanceUID));
                queries.AddIfNotNull(QueryCreator.Create("No", no));
                queries.AddIfNotNull(QueryCreator.Create("Name", name));
                queries.AddIfNotNull(QueryCreator.Create("Status", status));
                // With no filter supplied, all reports are listed instead of running a search with
                // an empty AndQuery; only filters for which QueryCreator yields a query are kept.
                if (queries.Count == 0)
                    return ApiHandler.AllReports(offset, limit, QueryCreator.CreateOrderBy(orderby));

                return ApiHandler.SearchReports(offset, limit, new AndQuery(queries.ToArray()), QueryCreator.CreateOrderBy(orderby));
            });
        }

        [GetAttribute]
        public Task<string[]> Names()
        {
            return Run(() =>
            {
                return ApiHandler.GetReportNames();
            });
        }

        [GetAttribute]
        public Task<Report> Find(int? no)
        {
            return Run(() =>
            {
                // A missing number or one below 1 is rejected before any lookup.
                if (!no.HasValue || no.Value < 1)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                var ret = ApiHandler.FindReport(no.Value);
                if (ret == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                return ret;
            });
        }

        [GetAttribute]
        public Task<Report[]> FromStudy(string uid)
        {
            return Run(() =>
            {
                if (string.IsNullOrEmpty(uid))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                if (ApiHandler.FindStudy(uid) == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                return ApiHandler.FindReportsFromStudy(uid);
            });
        }

        [PostAttribute]
        public Task<Report> Create(string uid, string name)
        {
            return Run(() =>
            {
                // Either Home or ReportArchive is enough to create a report.
                if (!HasPermission(PermissionNames.Home) && !HasPermission(PermissionNames.ReportArchive))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                if (string.IsNullOrEmpty(uid))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // An unknown study is reported as 400 here, whereas FromStudy reports it as 404.
                if (ApiHandler.FindStudy(uid) == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // If the study already has any report, the first one is returned unchanged and the
                // name argument is ignored, so repeated calls never create a second report for the
                // same study.
                var findReports = ApiHandler.FindReportsFromStudy(uid);
                if (findReports != null && findReports.Length != 0)
                    return findReports[0];

                var report = new Report();
                report.StudyInstanceUID = uid;
                if (name != null)
                    report.Name = name;

                var no = ApiHandler.AddReport(report);
                // AddReport yields the new report number, and a value below 1 means nothing was
                // stored; the report is re-read so the response carries the stored values.
                if (no < 1)
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);

                return ApiHandler.FindReport(no);
            });
        }

        [PatchAttribute]
        public Task Update(int? no, string name, ReportStatus? status)
        {
            return Run(() =>
            {
                if (!HasPermission(PermissionNames.Home) && !HasPermission(PermissionNames.ReportArchive))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                if (!no.HasValue || no.Value < 1)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                var report = ApiHandler.FindReport(no.Value);
                if (report == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                // Only supplied fields change; null leaves the stored value, but an empty name is
                // written as given.
                if (status.HasValue)
                    report.Status = status.Value;

                if (name != null)
                    report.Name = name;

                if (!ApiHandler.UpdateReport(report))
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
            });
        }

        [PostAttribute]
        public Task ApplyStatuses(int? no, string password)
        {
            return Run(() =>
            {
                if (password != "<service-password>")
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                // Only ReportArchive is accepted here, while Create and Update also accept Home.
                if (!HasPermission(PermissionNames.ReportArchive))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                // With a number, the status is applied to that one report; without one, it is
                // applied to every report.
                if (no.HasValue)
                {
                    if (no.Value < 1)
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                    var report = ApiHandler.FindReport(no.Value);
                    if (report == null)
                        throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                    if (!ApiHandler.ApplyReportStatus(report))
                        throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
                }
                else
                {
                    var items = ApiHandler.AllReports(0, -1).Items;
                    if (items != null)
                    {
                        foreach (var report in items)
                        {
                            // The loop stops at the first failure with 500; reports handled before
                            // it keep their applied status.
                            if (!ApiHandler.ApplyReportStatus(report))
                                throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
                        }
                    }
                }
            });
        }
    }
}
