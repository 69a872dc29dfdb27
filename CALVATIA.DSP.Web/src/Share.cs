/*
 * Serves added-share statistics, following the same steps as the other size statistics. It checks
 * the statistics permission, parses the unit (default Days) and the sum option (default None),
 * brings the given dates to yyyyMMdd, and passes them to ApiHandler.GetStatisticalAddedShare with
 * an empty string for any missing side. Failed parsing, wrong-length dates, neither date given, or
 * a null handler result all lead to BadRequest.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using LightNode.Server;

namespace CALVATIA.DSP.Web
{
    public class Share : SignedApiContract
    {
        /// <summary>
        /// 공유 증분 통계를 조회합니다.
        /// </summary>
        /// <param name="startDate">yyyy-MM-dd 또는 yyyyMMdd</param>
        /// <param name="endDate">yyyy-MM-dd 또는 yyyyMMdd</param>
        /// <param name="unit">day, month, year</param>
        /// <returns></returns>
        [GetAttribute]
        public Task<StatisticalData[]> Statistics(string startDate, string endDate, string unit, string sum)
        {
            return Run(() =>
            {
                // Unauthorized is raised before any parameter is looked at.
                if (!HasPermission(PermissionNames.statistics))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                // Unit parsing ignores case. Text that does not match a ChronoUnit member is a
                // BadRequest, while an absent unit falls back to Days.
                var u = ChronoUnit.Days;
                if (!string.IsNullOrEmpty(unit))
                {
                    ChronoUnit ut;
                    if (Enum.TryParse(unit, true, out ut))
                        u = ut;
                    else
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                // Sum parsing follows the same rule, falling back to SumOption.None.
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
                    // A ten-character yyyy-MM-dd value keeps positions 0–3, 5–6 and 8–9, giving
                    // yyyyMMdd. The characters at positions 4 and 7 are dropped whatever they are.
                    if (startDate.Length == 10)
                        sd = sd.Substring(0, 4)
                            + sd.Substring(5, 2)
                            + sd.Substring(8, 2);

                    // Anything not exactly eight characters after conversion is refused. Its
                    // content is not checked.
                    if (sd.Length != 8)
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                    // Open-ended range: only the start bound is sent.
                    var data = ApiHandler.GetStatisticalAddedShare(sd, "", u, sumOption);

                    if (data == null)
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    else
                        return data;
                }
                else if (string.IsNullOrEmpty(startDate) && !string.IsNullOrEmpty(endDate))
                {
                    var ed = endDate;
                    if (endDate.Length == 10)
                        ed = ed.Substring(0, 4)
                            + ed.Substring(5, 2)
                            + ed.Substring(8, 2);

                    if (ed.Length != 8)
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                    // Open-ended range: only the end bound is sent.
                    var data = ApiHandler.GetStatisticalAddedShare("", ed, u, sumOption);

                    if (data == null)
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    else
                        return data;
                }
                else if (!string.IsNullOrEmpty(startDate) && !string.IsNullOrEmpty(endDate))
                {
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

                    // Both bounds must come out at eight characters. Their order is not checked.
                    if (sd.Length != 8 || ed.Length != 8)
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                    var data = ApiHandler.GetStatisticalAddedShare(sd, ed, u, sumOption);

                    // A null result is treated as bad input and reported as BadRequest.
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
