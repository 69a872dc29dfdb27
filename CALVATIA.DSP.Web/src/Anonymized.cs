/*
 * Gives callers with Modify permission the list of anonymized studies from
 * ApiHandler.FindAnonymizedStudies. The list comes either as an array or as a CSV download. The
 * CSV path walks a fixed list of columns in order and reads each study's value through a
 * reflection table keyed by lowercased property name. It quotes every value, builds the whole file
 * in memory, and writes it out as text/csv named anonymized-id.csv.
 */
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using LightNode.Server;

using System.Collections.Generic;

namespace CALVATIA.DSP.Web
{
    public class Anonymized : SignedApiContract
    {
        /// <summary>
        /// 등록된 환자의 익명 ID를 모두 출력
        /// </summary>
        /// <returns>환자의 익명 ID</returns>
        [GetAttribute]
        public Task<AnonymizedStudy[]> All()
        {
            return Run(() =>
            {
                if (!HasPermission(PermissionNames.Modify))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                return ApiHandler.FindAnonymizedStudies();
            });
        }

        private static readonly Type StudyType = typeof(AnonymizedStudy);
        /// <summary>
        /// Maps lowercased column names to AnonymizedStudy properties, built once for the type, so
        /// CSV can read values by name. A column in cols with no entry here would throw
        /// KeyNotFoundException at the lookup.
        /// </summary>
        private static readonly Dictionary<string, PropertyInfo> PropertyNames = new Dictionary<string, PropertyInfo>()
        {
            { "Id".ToLower(), StudyType.GetProperty("Id") },
            { "StudyInstanceUID".ToLower(), StudyType.GetProperty("StudyInstanceUID") },
            { "PatientID".ToLower(), StudyType.GetProperty("PatientID") },
            { "PatientBirthDate".ToLower(), StudyType.GetProperty("PatientBirthDate") },
            { "StudyDate".ToLower(), StudyType.GetProperty("StudyDate") },
            { "CreatedAt".ToLower(), StudyType.GetProperty("CreatedAt") }
        };

        [GetAttribute]
        public Task CSV()
        {
            return Run(async () =>
            {
                if (!HasPermission(PermissionNames.Modify))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                var data = ApiHandler.FindAnonymizedStudies();

                // cols and titles are parallel: the title at each index heads the column read from
                // the property at the same index. Reordering one array means reordering the other.
                var cols = new string[] { "Id", "PatientID", "PatientBirthDate", "StudyDate", "StudyInstanceUID", "CreatedAt" };
                var titles = new string[] { "Anonymized ID", "Patient ID", "Birth Date", "Study Date", "Study Instance UID", "Created At" };

                var sb = new StringBuilder();
                // start marks the first cell of a row, which is written without a leading comma.
                bool start = true;
                string cell = "";

                if (titles != null && titles.Length > 0)
                {
                    foreach (var r in titles)
                    {
                        // Each title is wrapped in double quotes with inner quotes doubled, so a
                        // title containing a comma or a quote stays a single field.
                        cell = "\"" + r.Replace("\"", "\"\"") + "\"";
                        if (start)
                            sb.Append(cell);
                        else
                            sb.Append(",").Append(cell);
                        start = false;
                    }

                    // Rows end with CRLF. The header is written even when no studies exist, which
                    // gives a header-only file.
                    sb.Append("\r\n");
                }

                // A null or empty study array skips the body entirely.
                if (cols != null && cols.Length > 0 && data != null && data.Length > 0)
                {
                    foreach (var study in data)
                    {
                        start = true;
                        cell = "";
                        var d = "";

                        foreach (var c in cols)
                        {
                            cell = "";
                            d = c.ToLower();

                            // CreatedAt is written as yyyy-MM-dd HH:mm:ss with a literal Z inside
                            // the quotes. A null value leaves the cell empty, without the pair of
                            // quotes that other null columns get.
                            if (d == "CreatedAt".ToLower())
                            {
                                var da = PropertyNames[d].GetValue(study);
                                if (da != null)
                                    cell = "\"" + ((DateTime)da).ToString("yyyy-MM-dd HH:mm:ss") + "Z\"";
                            }
                            else
                            {
                                // Other columns use the value's ToString text, quoted with inner
                                // quotes doubled. A null value becomes an empty quoted field.
                                var da = PropertyNames[d].GetValue(study);
                                if (da == null)
                                    cell = "\"\"";
                                else
                                    cell = "\"" + da.ToString().Replace("\"", "\"\"") + "\"";
                            }

                            if (start)
                                sb.Append(cell);
                            else
                                sb.Append(",").Append(cell);
                            start = false;
                        }
                        
                        sb.Append("\r\n");
                    }
                }

                await WriteStreamToOwin(sb.ToString(), "text/csv", $"anonymized-id.csv");
            });
        }
    }
}
