/*
 * Serves connection statistics and the list and count of connected users over HTTP GET. Each
 * method hands its body to Run and refuses a request by throwing a LightNode
 * ReturnStatusCodeException that carries the status code. Statistics checks permission first, then
 * the unit, then the date bounds. It reduces the bounds to eight characters and passes them to
 * ApiHandler.GetStatisticalWebConnections, with an empty string for a missing bound.
 */
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using LightNode.Server;
using System;
using System.Threading.Tasks;

namespace CALVATIA.DSP.Web
{
    public class Connected : SignedApiContract
    {
        [Get]
        public Task<StatisticalData[]> Statistics(string startDate, string endDate, string unit)
        {
            return Run(() =>
            {
                // The permission check comes first, so a caller without StatisticsView gets 401
                // even when the other parameters are malformed.
                if (!HasPermission(PermissionNames.StatisticsView))
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.Unauthorized);

                // Days is used when unit is null or empty. Otherwise the name is matched to
                // ChronoUnit ignoring case; a numeric string also parses, as Enum.TryParse allows.
                // Any unknown name yields 400.
                var u = ChronoUnit.Days;
                if (!string.IsNullOrEmpty(unit))
                {
                    ChronoUnit tmp;
                    if (Enum.TryParse(unit, true, out tmp))
                        u = tmp;
                    else
                        throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);
                }

                if (!string.IsNullOrEmpty(startDate) && string.IsNullOrEmpty(endDate))
                {
                    string tmp = startDate;
                    // A ten-character bound loses the characters at positions 4 and 7, whatever
                    // they are, so "1234-56-78" becomes "12345678". Input of any other length is
                    // kept as it is and must already be eight characters.
                    if (startDate.Length == 10)
                        tmp = tmp.Substring(0, 4) + tmp.Substring(5, 2) + tmp.Substring(8, 2);

                    if (tmp.Length != 8)
                        throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);

                    // An empty string is passed for the end bound, and a null result from the
                    // handler is turned into 400.
                    var sd = ApiHandler.GetStatisticalWebConnections(tmp, string.Empty, u);
                    if (sd == null)
                        throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);

                    return sd;
                }
                else if (string.IsNullOrEmpty(startDate) && !string.IsNullOrEmpty(endDate))
                {
                    string tmp = endDate;
                    if (endDate.Length == 10)
                        tmp = tmp.Substring(0, 4) + tmp.Substring(5, 2) + tmp.Substring(8, 2);

                    if (tmp.Length != 8)
                        throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);

                    var sd = ApiHandler.GetStatisticalWebConnections(string.Empty, tmp, u);
                    if (sd == null)
                        throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);

                    return sd;
                }
                else if (!string.IsNullOrEmpty(startDate) && !string.IsNullOrEmpty(endDate))
                {
                    // Each bound is reduced on its own, so one may arrive with ten characters and
                    // the other with eight. If either ends at a length other than eight, the
                    // request is rejected.
                    var tmpStart = startDate;
                    var tmpEnd = endDate;
                    if (startDate.Length == 10)
                        tmpStart = startDate.Substring(0, 4) + startDate.Substring(5, 2) + startDate.Substring(8, 2);
                    if (endDate.Length == 10)
                        tmpEnd = endDate.Substring(0, 4) + endDate.Substring(5, 2) + endDate.Substring(8, 2);

                    if (tmpStart.Length != 8 || tmpEnd.Length != 8)
                        throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);

                    var sd = ApiHandler.GetStatisticalWebConnections(tmpStart, tmpEnd, u);
                    if (sd == null)
                        throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);

                    return sd;
                }

                // Reached only when both bounds are null or empty, so a query with no bounds is
                // refused with 400.
                throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);
            });
        }

        [Get]
        public Task<ConnectedUser[]> Users()
        {
            return Run(() =>
            {
                // Either admin or ConnectorConfig is enough; a caller with neither gets 401.
                if (HasPermission(PermissionNames.admin) || HasPermission(PermissionNames.ConnectorConfig))
                    return ApiHandler.AllConnectedUsers();
                else
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.Unauthorized);
            }, true);
        }

        [Get]
        public Task<int> Count()
        {
            // Counts the entries of ApiHandler.AllConnectedUsers; no permission is checked here.
            return Run(async () => (await ApiHandler.AllConnectedUsers()).Length, true);
        }
    }
}
