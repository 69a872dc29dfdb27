/*
 * Serves added-size statistics. It checks the caller's permission first, then parses the optional
 * unit and sum options and brings whichever start and end dates were given to the eight-character
 * yyyyMMdd form. The result comes from ApiHandler.GetStatisticalAddedSize, which gets an empty
 * string for any date that was left out. A caller without statistics permission gets Unauthorized.
 * Every rejected input, and a null result from the handler, is thrown as BadRequest.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using LightNode.Server;

namespace CALVATIA.DSP.Web
{
    public class AddedSize : SignedApiContract
    {
        /// <summary>
        /// 증분용량 통계를 조회합니다.
        /// </summary>
        /// <param name="startDate">yyyy-MM-dd 또는 yyyyMMdd</param>
        /// <param name="endDate">yyyy-MM-dd 또는 yyyyMMdd</param>
        /// <param name="unit">day, month, year</param>
        /// <returns></returns>
        [GetAttribute]
        public Task<StatisticalData[]> Statistics(string startDate, string endDate, string unit, string sum)
        {
            return Run(() => {
                // The permission check comes before any input parsing, so a caller without the
                // statistics permission gets Unauthorized even when the other parameters are
                // malformed.
                if (!HasPermission(PermissionNames.statistics))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                // Days is used when unit is null or empty. Any other text is parsed
                // case-insensitively against ChronoUnit names, so "DAYS" and "days" both match,
                // and text matching no name is rejected with BadRequest.
                var u = ChronoUnit.Days;
                if (!string.IsNullOrEmpty(unit))
                {
                    ChronoUnit ut;
                    if (Enum.TryParse(unit, true, out ut))
                        u = ut;
                    else
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                // None is used when sum is omitted. A supplied value follows the same
                // case-insensitive parse-or-reject rule as unit.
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
                    // A ten-character value is treated as yyyy-MM-dd. Characters 0–3, 5–6 and 8–9
                    // are kept and whatever sits at positions 4 and 7 is dropped, giving yyyyMMdd.
                    // Values of any other length pass through unchanged.
                    if (startDate.Length == 10)
                        sd = sd.Substring(0, 4)
                            + sd.Substring(5, 2)
                            + sd.Substring(8, 2);

                    // Only the length is checked, so any eight characters reach the handler. A
                    // nine-character input is left alone by the step above and is rejected here.
                    if (sd.Length != 8)
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    
                    // Start-only request: the end date is sent as an empty string.
                    var data = ApiHandler.GetStatisticalAddedSize(sd, "", u, sumOption);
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

                    // End-only request: the start date is sent as an empty string.
                    var data = ApiHandler.GetStatisticalAddedSize("", ed, u, sumOption);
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

                    // Both dates are normalized before a single length check, so a bad value on
                    // either side rejects the request. The order of start and end is not compared
                    // here.
                    if (sd.Length != 8 || ed.Length != 8)
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                    var data = ApiHandler.GetStatisticalAddedSize(sd, ed, u, sumOption);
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
