/*
 * Serves capacity statistics. After the permission check it parses the optional unit and sum
 * values, brings the supplied dates to yyyyMMdd, and calls ApiHandler.GetStatisticalCapacity. A
 * missing date is sent as an empty string. A caller without statistics permission gets
 * Unauthorized. An unparsable option, a date of the wrong length, both dates missing, or a null
 * result all end in BadRequest.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using LightNode.Server;

namespace CALVATIA.DSP.Web
{
    public class Capacity : SignedApiContract
    {
        /// <summary>
        /// 용량 통계 추출
        /// </summary>
        /// <param name="startDate">yyyy-MM-dd or yyyyMMdd</param>
        /// <param name="endDate">yyyy-MM-dd or yyyyMMdd</param>
        /// <param name="unit">day, month, year</param>
        /// <returns></returns>
        [GetAttribute]
        public Task<StatisticalData[]> Statistics(string startDate, string endDate, string unit, string sum)
        {
            return Run(() => {
                // Authorization is checked first, ahead of any parameter validation.
                if (!HasPermission(PermissionNames.statistics))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                // With no unit the statistics are per day. A given unit must match a ChronoUnit
                // name, ignoring case, or the request fails with BadRequest.
                var u = ChronoUnit.Days;
                if (!string.IsNullOrEmpty(unit))
                {
                    ChronoUnit ut;
                    if (Enum.TryParse(unit, true, out ut))
                        u = ut;
                    else
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                // An empty sum means SumOption.None. Any other text must name a SumOption member,
                // ignoring case.
                var sumOption = SumOption.None;
                if (!string.IsNullOrEmpty(sum))
                {
                    SumOption so;
                    if (Enum.TryParse(sum, true, out so))
                        sumOption = so;
                    else
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                // 형식을 맞춰서 입력
                if (!string.IsNullOrEmpty(startDate) && string.IsNullOrEmpty(endDate))
                {
                    var sd = startDate;
                    // Ten characters are read as yyyy-MM-dd: the year, month and day slices are
                    // joined and the two separator positions are discarded. An input that is
                    // already eight characters is left alone.
                    if (startDate.Length == 10)
                        sd = sd.Substring(0, 4)
                            + sd.Substring(5, 2)
                            + sd.Substring(8, 2);

                    // Length is the only check. Eight characters that are not digits still go to
                    // the handler.
                    if (sd.Length != 8)
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                    // 용량 통계 추출
                    var data = ApiHandler.GetStatisticalCapacity(sd, "", u, sumOption);
                    // A null from the handler is reported as BadRequest, not as an empty result.
                    if (data == null)
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    else
                        return data;
                }
                else if (string.IsNullOrEmpty(startDate) && !string.IsNullOrEmpty(endDate))
                {
                    // Only an end date was given, so the handler receives an empty start.
                    var ed = endDate;
                    if (endDate.Length == 10)
                        ed = ed.Substring(0, 4)
                            + ed.Substring(5, 2)
                            + ed.Substring(8, 2);

                    if (ed.Length != 8)
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                    // 용량 통계 추출
                    var data = ApiHandler.GetStatisticalCapacity("", ed, u, sumOption);
                    if (data == null)
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    else
                        return data;
                }
                else if (!string.IsNullOrEmpty(startDate) && !string.IsNullOrEmpty(endDate))
                {
                    // Both dates are converted first, and then checked together below.
                    var sd = startDate;
                    if (startDate.Length == 10)
                        sd = sd.Substring(0, 4)
                            + sd.Substring(5, 2)
                            + sd.Substring(8, 2);

                    var ed = endDate;
                    if (endDate.Length == 10)
                        ed = ed.Substring(0, 4)
                            + ed.Substring(5, 2)
                            + ed.Substring(8, 2);

                    // Either date having a length other than eight fails the request. Start and
                    // end are not compared with each other.
                    if (sd.Length != 8 || ed.Length != 8)
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                    // 용량 통계 추출
                    var data = ApiHandler.GetStatisticalCapacity(sd, ed, u, sumOption);
                    if (data == null)
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    else
                        return data;
                }
                else // Invalid Input
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
            });
        }
    }
}
