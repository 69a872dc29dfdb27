/*
 * Serves one GET endpoint that returns auto-delete results for a single day or a date range, after
 * first checking the caller's permissions. Each parameter is validated before any lookup. Missing
 * dates or dates of the wrong size give 400, and so does a null result from a range lookup. The
 * permission check, the validation and the lookup all run inside the delegate passed to Run.
 */
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using LightNode.Server;
using System.Threading.Tasks;

namespace CALVATIA.DSP.Web
{
    public class AutoDelete : SignedApiContract
    {
        [Get]
        public Task<AutoDeleteResult[]> Results(string date, string startDate, string endDate)
        {
            return Run(() =>
            {
                // Either Admin or StatisticsView is enough.
                if (!HasPermission(PermissionNames.admin) && !HasPermission(PermissionNames.StatisticsView))
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.Unauthorized);

                // All three parameters must not be null or empty together; for example, date="",
                // startDate=null and endDate=null gives 400 before any branch runs.
                if (string.IsNullOrEmpty(date) && string.IsNullOrEmpty(startDate) && string.IsNullOrEmpty(endDate))
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);

                // A single date takes priority; startDate and endDate are ignored when date is
                // given. All dates must be exactly 8 characters, and no separators are removed
                // here, unlike Statistics.
                if (!string.IsNullOrEmpty(date))
                {
                    // Only the length is checked, so an 8-character value such as "2020/1/1"
                    // reaches the lookup unchanged.
                    if (date.Length != 8)
                        throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);

                    // Unlike the range branches, a null result is returned as is instead of giving
                    // 400.
                    return ApiHandler.FindAutoDeleteResults(date);
                }
                else if (!string.IsNullOrEmpty(startDate) && string.IsNullOrEmpty(endDate))
                {
                    if (startDate.Length != 8)
                        throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);

                    // An empty string marks the open end of the range.
                    var r = ApiHandler.FindAutoDeleteResults(startDate, string.Empty);
                    if (r == null)
                        throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);

                    return r;
                }
                else if (string.IsNullOrEmpty(startDate) && !string.IsNullOrEmpty(endDate))
                {
                    if (endDate.Length != 8)
                        throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);

                    // For an end-only range, an empty start string marks the open beginning.
                    var r = ApiHandler.FindAutoDeleteResults(string.Empty, endDate);
                    if (r == null)
                        throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);

                    return r;
                }
                else if (!string.IsNullOrEmpty(startDate) && !string.IsNullOrEmpty(endDate))
                {
                    // When both bounds are given, one bad bound rejects the whole request; for
                    // example, "20200101" with "2020-01-31" (10 characters) gives 400.
                    if (startDate.Length != 8 || endDate.Length != 8)
                        throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);

                    var r = ApiHandler.FindAutoDeleteResults(startDate, endDate);
                    // A null result for a full range gives 400, as in the one-sided branches.
                    if (r == null)
                        throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);

                    return r;
                }

                throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);
            });
        }
    }
}
