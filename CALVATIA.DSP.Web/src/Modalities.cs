/*
 * Serves two signed GET endpoints for modality data, each run through Run and each throwing
 * Unauthorized unless the caller holds a required permission. All returns the modality list from
 * ApiHandler. Statistics builds an optional filter from modality names and a study-date range,
 * parses a time unit, and passes both to ApiHandler.ModalityStatistics. Malformed dates or units
 * end the request with BadRequest.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using LightNode.Server;

namespace CALVATIA.DSP.Web
{
    public class Modalities : SignedApiContract
    {
        /// <summary>
        /// 등록된 모든 추출합니다.
        /// </summary>
        /// <returns></returns>
        [GetAttribute]
        public Task<string[]> All(bool? study)
        {
            return Run(() => {
                // Any one of the three permissions is enough; a missing study flag is treated as
                // false.
                if (HasPermission(PermissionNames.ViewAll) || HasPermission(PermissionNames.Modify) || HasPermission(PermissionNames.statistics))
                    return ApiHandler.AllModalities(study.HasValue ? study.Value : false);

                throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
            });
        }

        /// <summary>
        /// Modalities Summary 정보를 통해 Statistics 데이터 추출
        /// </summary>
        /// <param name="modality"></param>
        /// <param name="startStudyDate"></param>
        /// <param name="endStudyDate"></param>
        /// <param name="unit"></param>
        /// <returns></returns>
        [GetAttribute]
        public Task<StatisticalData[]> Statistics(string[] modality, string startStudyDate, string endStudyDate, string unit)
        {
            return Run(() => {
                if (!HasPermission(PermissionNames.statistics))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                // Modality 값 설정
                QueryBase query1 = null;
                
                // The modality filter is built only for a non-empty array, and QueryCreator also
                // receives the modalities that appear in studies.
                if (modality != null && modality.Length != 0)
                    query1 = QueryCreator.CreateModalities(ApiHandler.AllModalities(inStudy: true), modality);

                DateTime? sDate = null;
                DateTime? eDate = null;

                if (!string.IsNullOrEmpty(startStudyDate))
                {
                    string sd = startStudyDate;
                    // A ten-character input keeps characters 0-3, 5-6 and 8-9, so any separator at
                    // positions 4 and 7 is dropped and "yyyy-MM-dd" becomes "yyyyMMdd"; other
                    // lengths are parsed as given.
                    if (sd.Length == 10)
                        sd = sd.Substring(0, 4) + sd.Substring(5, 2) + sd.Substring(8, 2);

                    DateTime s;
                    // The pattern needs exactly eight digits; anything else becomes BadRequest
                    // instead of being ignored.
                    if (DateTime.TryParseExact(sd, "yyyyMMdd", null, DateTimeStyles.None, out s))
                        sDate = s;
                    else
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                if (!string.IsNullOrEmpty(endStudyDate))
                {
                    string ed = endStudyDate;
                    if (ed.Length == 10)
                        ed = ed.Substring(0, 4) + ed.Substring(5, 2) + ed.Substring(8, 2);

                    DateTime e;
                    if (DateTime.TryParseExact(ed, "yyyyMMdd", null, DateTimeStyles.None, out e))
                        eDate = e;
                    else
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                QueryBase query2 = null;
                // Both bounds are written back as invariant "yyyy/MM/dd" text and compared as
                // strings, so range matching depends on that fixed-width form.
                if (sDate.HasValue && eDate.HasValue)
                    query2 = new BetweenQuery("StudyDate", sDate.Value.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture), eDate.Value.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture), System.Data.DbType.String, false);
                else if (sDate.HasValue)
                    query2 = new FieldQuery("StudyDate", SqlOperator.GreaterThanOrEqual, sDate.Value.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture), System.Data.DbType.String);
                else if (eDate.HasValue)
                {
                    query2 = new FieldQuery("StudyDate", SqlOperator.LessThanOrEqual, eDate.Value.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture), System.Data.DbType.String);
                    // With only an end date, rows whose StudyDate is null also match; a
                    // start-date-only filter leaves them out.
                    query2 = new OrQuery(query2, new IsNullQuery("StudyDate"));
                }

                // With no modality filter the date query is used alone and may be null; with both
                // filters they are ANDed.
                QueryBase query = query1;
                if (query1 == null)
                    query = query2;
                else if (query1 != null && query2 != null)
                    query = new AndQuery(query1, query2);

                ChronoUnit u = ChronoUnit.Days;
                if (!string.IsNullOrEmpty(unit))
                {
                    ChronoUnit ut;
                    // Parsing ignores case, and a missing unit falls back to Days.
                    if (Enum.TryParse(unit, true, out ut))
                        u = ut;
                    else
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
                
                return ApiHandler.ModalityStatistics(query, u).ToArray();
            });
        }
    }
}
