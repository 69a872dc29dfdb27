using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using LightNode.Server;

namespace CALVATIA.DSP.Web
{
    /// <summary>
    /// Study endpoints: search, CSV export, name lists, lookups by key or ID, and an update of
    /// report status, note and favorite flag.
    /// </summary>
    public class Studies : SignedApiContract
    {
        /// <summary>
        /// Each pattern matches any character outside its allowed set, so !IsMatch(word) means the
        /// word holds only letters, only digits and slashes, or only digits, dots and colons.
        /// </summary>
        private static readonly Regex NotModality = new Regex("[^a-zA-Z]");
        private static readonly Regex NotDate = new Regex("[^0-9\\/]");
        private static readonly Regex NotTime = new Regex("[^0-9\\.:]");

        [GetAttribute]
        public Task<SearchedItems<Study>> Search(
            int offset, int limit,
            string[] studyInstanceUID, string[] seriesInstanceUID, string[] sopInstanceUID, string[] patientID, string patientName, string patientBirthDate, string patientComments, string patientAge,
            string studyID, string studyDescription, string studyDate, string studyTime, string accessionNumber,
            string[] institutionName, string bodypartExamined, string seriesDescription, string seriesDate, string seriesTime, string seriesNumber,
            string[] aetitle, string[] referringPhysicianName, string[] performingPhysicianName, string updatedat, string[] orderby, string[] patientSex, string method,
            ReportStatus[] reportStatus, string isshared, string isfavorite, string sharestudy, string sharepatient, string accesskey, string note,
            string[] modality, string[] institution, string[] word)
        {
            return Run(() =>
            {
                // In teleradiology mode only the role numbered 1 may search. Every other role gets
                // 401 here, even with read permissions.
                if (ApiHandler.IsTeleradiology && this.SignedRole.No != 1) throw new ReturnStatusCodeException(System.Net.HttpStatusCode.Unauthorized);

                return this.SearchInternal(offset, limit, studyInstanceUID, seriesInstanceUID, sopInstanceUID, patientID, patientName, patientBirthDate, patientComments, patientAge, studyID, studyDescription, studyDate, studyTime, accessionNumber,
                institutionName, bodypartExamined, seriesDescription, seriesDate, seriesTime, seriesNumber, aetitle, referringPhysicianName, performingPhysicianName, updatedat, orderby, patientSex, method, reportStatus, isshared, isfavorite, sharestudy, sharepatient, accesskey, note, modality, institution, word);
            });
        }

        /// <summary>
        /// Builds one AND of filters from the supplied parameters and picks the study-level or
        /// instance-level search. A parameter whose query comes back null adds nothing, because
        /// every result passes through AddIfNotNull.
        /// </summary>
        private SearchedItems<Study> SearchInternal(
            int offset, int limit,
            string[] studyInstanceUID, string[] seriesInstanceUID, string[] sopInstanceUID, string[] patientID, string patientName, string patientBirthDate, string patientComments, string patientAge,
            string studyID, string studyDescription, string studyDate, string studyTime, string accessionNumber,
            string[] institutionName, string bodypartExamined, string seriesDescription, string seriesDate, string seriesTime, string seriesNumber,
            string[] aetitle, string[] referringPhysicianName, string[] performingPhysicianName, string updatedat, string[] orderby, string[] patientSex, string method,
            ReportStatus[] reportStatus, string isshared, string isfavorite, string sharestudy, string sharepatient, string accesskey, string note,
            string[] modality, string[] institution, string[] word)
        {
            // This signed id skips every filter argument and the visibility filter. Only offset,
            // limit and orderby apply to it.
            if (base.SignedId == "sonicdicom_media_guest")
            {
                return this.ApiHandler.AllStudies(offset, limit, QueryCreator.CreateOrderBy(orderby));
            }

            var queries = new List<QueryBase>();

            // Each of these series- or instance-level fields switches the final search to
            // SearchStudiesFromInstances. It also changes how modality and the visibility filter
            // are built further down.
            var useInstancesTable = false;
            var query = QueryCreator.Create<string>("SeriesDescription", seriesDescription);
            if (query != null) useInstancesTable = true;
            queries.AddIfNotNull(query);

            query = QueryCreator.Create<string>("SeriesInstanceUID", seriesInstanceUID);
            if (query != null) useInstancesTable = true;
            queries.AddIfNotNull(query);

            query = QueryCreator.Create<string>("SOPInstanceUID", sopInstanceUID);
            if (query != null) useInstancesTable = true;
            queries.AddIfNotNull(query);

            query = QueryCreator.Create<string>("SeriesDate", seriesDate);
            if (query != null) useInstancesTable = true;
            queries.AddIfNotNull(query);

            query = QueryCreator.Create<string>("SeriesTime", seriesTime);
            if (query != null) useInstancesTable = true;
            queries.AddIfNotNull(query);

            query = QueryCreator.Create<string>("BodyPartExamined", bodypartExamined);
            if (query != null) useInstancesTable = true;
            queries.AddIfNotNull(query);

            query = QueryCreator.Create<string>("Method", method);
            if (query != null) useInstancesTable = true;
            queries.AddIfNotNull(query);

            query = QueryCreator.Create<string>("SeriesNumber", seriesNumber);
            if (query != null) useInstancesTable = true;
            queries.AddIfNotNull(query);

            
            // The request arrays are copied into new lists so the access-key and share lookups
            // below can append to them.
            var studyInstanceUIDs = new List<string>();
            if (studyInstanceUID != null && studyInstanceUID.Length != 0) studyInstanceUIDs.AddRange(studyInstanceUID);

            var patientIDs = new List<string>();
            if (patientID != null && patientID.Length != 0) patientIDs.AddRange(patientID);


            // A study share is tried before a patient share. A key matching neither returns an
            // empty page with total 0, instead of dropping the key and searching everything.
            if (!string.IsNullOrEmpty(accesskey))
            {
                // accesskey
                var shareStudy = this.ApiHandler.FindShareStudyFromAccessKey(accesskey);
                if (shareStudy == null)
                {
                    var sharePatient = this.ApiHandler.FindSharePatientFromAccessKey(accesskey);
                    if (sharePatient == null)
                    {
                        return new SearchedItems<Study>(new Study[] { }, 0, offset, 0);
                    }
                    patientIDs.Add(sharePatient.PatientID);
                }
                else
                {
                    studyInstanceUIDs.Add(shareStudy.StudyInstanceUID);
                }
            }

            int sid; // sharestudy
            // A non-numeric sharestudy is ignored. A numeric id with no share row ends the search
            // with an empty result.
            if (!string.IsNullOrEmpty(sharestudy) && Int32.TryParse(sharestudy, out sid))
            {
                var shareStudy = this.ApiHandler.FindShareStudy(sid);
                if (shareStudy == null)
                {
                    return new SearchedItems<Study>(new Study[] { }, 0, offset, 0);
                }
                studyInstanceUIDs.Add(shareStudy.StudyInstanceUID);
            }

            int pid; // SharePatient
            // The same rule applies to sharepatient: a non-numeric value is ignored, and an
            // unknown id yields an empty result.
            if (!string.IsNullOrEmpty(sharepatient) && Int32.TryParse(sharepatient, out pid))
            {
                var sharePatient = this.ApiHandler.FindSharePatient(pid);
                if (sharePatient == null)
                {
                    return new SearchedItems<Study>(new Study[] { }, 0, offset, 0);
                }
                patientIDs.Add(sharePatient.PatientID);
            }

            // Each word becomes one OR across many fields, and the final AndQuery joins the words,
            // so every word must match some field. The leaves of each word carry its 1-based
            // position i + 1.
            if (word != null && word.Length != 0)
            {
                for (var i = 0; i < word.Length; i++)
                {
                    var leafList = new List<QueryBase>();
                    // Free-text fields always get the wrapped form "**%" + word + "%".
                    leafList.Add(QueryCreator.Create("PatientID", "**%" + word[i] + "%", i + 1, false));
                    leafList.Add(QueryCreator.Create("PatientName", "**%" + word[i] + "%", i + 1, false));
                    leafList.Add(QueryCreator.Create("StudyDescription", "**%" + word[i] + "%", i + 1, false));
                    leafList.Add(QueryCreator.Create("StudyID", "**%" + word[i] + "%", i + 1, false));
                    leafList.Add(QueryCreator.Create("PatientComments", "**%" + word[i] + "%", i + 1, false));
                    leafList.Add(QueryCreator.Create("PatientAge", "**%" + word[i] + "%", i + 1, false));
                    leafList.Add(QueryCreator.Create("InstitutionName", "**%" + word[i] + "%", i + 1, false));
                    leafList.Add(QueryCreator.Create("AccessionNumber", "**%" + word[i] + "%", i + 1, false));
                    leafList.Add(QueryCreator.Create("BodyPartExamined", "**%" + word[i] + "%", i + 1, false));
                    leafList.Add(QueryCreator.Create("SeriesDescription", "**%" + word[i] + "%", i + 1, false));

                    // Only a single-character word is also compared to PatientSex, and it is
                    // passed as-is rather than wrapped.
                    if (word[i].Length == 1) // PatientSex
                    {
                        leafList.Add(QueryCreator.Create("PatientSex", word[i], i + 1, false));
                    }

                    // A letters-only word is tried as Modality. Exactly two letters pass as-is;
                    // any other length uses the wrapped form.
                    if (!NotModality.IsMatch(word[i])) // Modality
                    {
                        if (word[i].Length == 2)
                        {
                            leafList.Add(QueryCreator.Create("Modality", word[i], i + 1, false));
                        }
                        else
                        {
                            leafList.Add(QueryCreator.Create("Modality", "**%" + word[i] + "%", i + 1, false));
                        }
                    }

                    // A digits-and-slashes word of exactly 10 characters is passed as-is to the
                    // three date fields. Any other length uses the wrapped form.
                    if (!NotDate.IsMatch(word[i]))
                    {
                        if (word[i].Length == 10)
                        {
                            leafList.Add(QueryCreator.Create("PatientBirthDate", word[i], i + 1, false));
                            leafList.Add(QueryCreator.Create("StudyDate", word[i], i + 1, false));
                            leafList.Add(QueryCreator.Create("SeriesDate", word[i], i + 1, false));
                        }
                        else
                        {
                            leafList.Add(QueryCreator.Create("PatientBirthDate", "**%" + word[i] + "%", i + 1, false));
                            leafList.Add(QueryCreator.Create("StudyDate", "**%" + word[i] + "%", i + 1, false));
                            leafList.Add(QueryCreator.Create("SeriesDate", "**%" + word[i] + "%", i + 1, false));
                        }
                    }

                    // A word of only digits, dots and colons is tried against study and series
                    // time, always wrapped.
                    if (!NotTime.IsMatch(word[i]))
                    {
                        leafList.Add(QueryCreator.Create("StudyTime", "**%" + word[i] + "%", i + 1, false));
                        leafList.Add(QueryCreator.Create("SeriesTime", "**%" + word[i] + "%", i + 1, false));
                    }

                    queries.Add(new OrQuery(leafList.ToArray()));
                }

                // The word ORs include SeriesDescription, SeriesDate and SeriesTime, so any word
                // forces the instances-table search.
                useInstancesTable = true;
            }

            // The request UIDs and IDs are merged here with those added by the access-key and
            // share lookups.
            queries.AddIfNotNull(QueryCreator.Create("StudyInstanceUID", studyInstanceUIDs.ToArray()));
            // PatientID and Modality also receive the word count, which is 0 when word is null.
            queries.AddIfNotNull(QueryCreator.Create("PatientID", patientIDs.ToArray(), word?.Length ?? 0));
            queries.AddIfNotNull(QueryCreator.Create("PatientName", patientName));
            queries.AddIfNotNull(QueryCreator.Create("StudyDescription", studyDescription));
            queries.AddIfNotNull(QueryCreator.Create("StudyID", studyID));
            queries.AddIfNotNull(QueryCreator.Create("PatientAge", patientAge));
            queries.AddIfNotNull(QueryCreator.Create("PatientComments", patientComments));
            // StudyDate is the only parameter built with the server time zone.
            queries.AddIfNotNull(QueryCreator.Create("StudyDate", studyDate, this.ApiHandler.GetTimeZone()));
            queries.AddIfNotNull(QueryCreator.Create("StudyTime", studyTime));
            queries.AddIfNotNull(QueryCreator.Create("AccessionNumber", accessionNumber));
            queries.AddIfNotNull(QueryCreator.Create("InstitutionName", institutionName));
            queries.AddIfNotNull(QueryCreator.Create("Note", note));            
            queries.AddIfNotNull(QueryCreator.Create("Institution", institution));

            var signedAccount = this.GetSignedAccount();
            var signedRole = this.SignedRole;
            var signedInstitution = this.SignedInstitution;
            var guestAccessKey = this.GuestAccessKey;

            // The visibility filter is added only for accounts that cannot view all. On the
            // studies-table path it also gets the modality and body-part lists; on the instances
            // path it does not.
            if (!this.CanViewAll())
            {
                if (!useInstancesTable)
                {
                    queries.AddIfNotNull(QueryCreator.CreateFilter(signedAccount, signedRole, signedInstitution,
                      this.ApiHandler.AllModalities(true), this.ApiHandler.AllBodyParts(true), this.ApiHandler.GetShareInSubQueryText(this.SignedId, signedRole.No, signedInstitution.No, guestAccessKey)));
                }
                else
                {
                    queries.AddIfNotNull(QueryCreator.CreateFilter(signedAccount, signedRole, signedInstitution,
                        this.ApiHandler.GetShareInSubQueryText(this.SignedId, signedRole.No, signedInstitution.No, guestAccessKey)));
                }
            }
            queries.AddIfNotNull(QueryCreator.Create("ReferringPhysicianName", referringPhysicianName));
            queries.AddIfNotNull(QueryCreator.Create("PatientBirthDate", patientBirthDate));
            queries.AddIfNotNull(QueryCreator.Create("PatientSex", patientSex));
            queries.AddIfNotNull(QueryCreator.Create("AETitle", aetitle));
            queries.AddIfNotNull(QueryCreator.Create("PerformingPhysicianName", performingPhysicianName));
            queries.AddIfNotNull(QueryCreator.Create("UpdatedAt", updatedat));


            // Only "true" or "false", in any letter case, adds the shared subquery. Any other
            // value is ignored, and isShared stays null for the search call.
            bool? isShared = null;
            if (!string.IsNullOrEmpty(isshared))
            {
                if (isshared.ToLower() == "true" || isshared.ToLower() == "false")
                {
                    isShared = isshared.ToLower() == "true" ? true : false;
                    queries.Add(this.ApiHandler.GetExistsSharedSubQueryText(isShared.Value));
                }
            }


            // The same rule applies to isfavorite. The favorite subquery is bound to the Id of the
            // signed account.
            bool? isFavorite = null;
            if (!string.IsNullOrEmpty(isfavorite))
            {
                if (isfavorite.ToLower() == "true" || isfavorite.ToLower() == "false")
                {
                    isFavorite = isfavorite.ToLower() == "true" ? true : false;
                    queries.Add(this.ApiHandler.GetExistsFavoriteSubQueryText(isFavorite.Value, signedAccount.Id));
                }
            }

            if (reportStatus != null && reportStatus.Length != 0)
            {
                // ReportStatus values are sent as their integer codes.
                var rs = reportStatus.Select(s => (int)s).ToArray();
                queries.AddIfNotNull(QueryCreator.Create("ReportStatus", rs));
            }

            // On the studies-table path, modality is built against the modality list. On the
            // instances path it is passed directly, together with the word count.
            if (!useInstancesTable)
            {
                if (modality != null && modality.Length != 0)
                {
                    queries.AddIfNotNull(QueryCreator.CreateModalities(this.ApiHandler.AllModalities(true), modality));
                }
            }
            else
            {
                queries.AddIfNotNull(QueryCreator.Create("Modality", modality, word?.Length ?? 0));
            }

            // With no filters at all, the search falls back to the plain listing, and orderby
            // still applies.
            if (queries.Count == 0) return this.ApiHandler.AllStudies(offset, limit, QueryCreator.CreateOrderBy(orderby));

            // isShared and isFavorite are passed again, next to the subqueries already added
            // above.
            if (!useInstancesTable)
            {
                return this.ApiHandler.SearchStudiesFromStudies(offset, limit, new AndQuery(queries.ToArray()), isShared, isFavorite, QueryCreator.CreateOrderBy(orderby));
            }
            else
            {
                return this.ApiHandler.SearchStudiesFromInstances(offset, limit, new AndQuery(queries.ToArray()), isShared, isFavorite, QueryCreator.CreateOrderBy(orderby));
            }
        }

        /// <summary>
        /// Keys are lower-cased so CSV column names match in any case. StudyDateTime maps to null
        /// and must never reach GetValue; the CSV writer builds it from StudyDate and StudyTime.
        /// </summary>
        static readonly Type StudyType = typeof(Study);
        static readonly Dictionary<string, PropertyInfo> PropertyNames = new Dictionary<string, PropertyInfo>
        {
            {"StudyInstanceUID".ToLower(), StudyType.GetProperty("StudyInstanceUID") },
            {"PatientID".ToLower(), StudyType.GetProperty("PatientID")},
            {"PatientName".ToLower(), StudyType.GetProperty("PatientName") },
            {"PerformingPhysicianName".ToLower(), StudyType.GetProperty("PerformingPhysicianName") },
            {"ReferringPhysicianName".ToLower(), StudyType.GetProperty("ReferringPhysicianName") },
            {"PatientComments".ToLower(), StudyType.GetProperty("PatientComments") },
            {"PatientBirthDate".ToLower(), StudyType.GetProperty("PatientBirthDate") },
            {"PatientSex".ToLower(), StudyType.GetProperty("PatientSex") },
            {"PatientAge".ToLower(), StudyType.GetProperty("PatientAge") },
            {"StudyDescription".ToLower(), StudyType.GetProperty("StudyDescription") },
            {"StudyID".ToLower(), StudyType.GetProperty("StudyID") },
            {"StudyDate".ToLower(), StudyType.GetProperty("StudyDate") },
            {"StudyTime".ToLower(), StudyType.GetProperty("StudyTime") },
            {"StudyDateTime".ToLower(), null },
            {"AccessionNumber".ToLower(), StudyType.GetProperty("AccessionNumber") },
            {"InstitutionName".ToLower(), StudyType.GetProperty("InstitutionName") },
            {"ModalitiesInStudy".ToLower(), StudyType.GetProperty("ModalitiesInStudy") },
            {"BodyPartsInStudy".ToLower(), StudyType.GetProperty("BodyPartsInStudy") },
            {"NumberOfStudyRelatedSeries".ToLower(), StudyType.GetProperty("NumberOfStudyRelatedSeries") },
            {"NumberOfStudyRelatedInstances".ToLower(), StudyType.GetProperty("NumberOfStudyRelatedInstances") },
            {"UpdatedAt".ToLower(), StudyType.GetProperty("UpdatedAt") },
            {"AETitle".ToLower(), StudyType.GetProperty("AETitle") },
            {"ReportStatus".ToLower(), StudyType.GetProperty("ReportStatus") },
            {"FileSize".ToLower(), StudyType.GetProperty("FileSize") },
            {"Uploader".ToLower(), StudyType.GetProperty("Uploader") },
            {"CTDIvols".ToLower(), StudyType.GetProperty("CTDIvols") },
            {"TotalDLP".ToLower(), StudyType.GetProperty("TotalDLP") },
            {"Note".ToLower(), StudyType.GetProperty("Note") },
            {"IsShared".ToLower(), StudyType.GetProperty("IsShared") },
            {"IsFavorite".ToLower(), StudyType.GetProperty("IsFavorite") }
        };
        /// <summary>
        /// Exports the result of the same search as CSV. The columns are validated before any
        /// search runs.
        /// </summary>
        [GetAttribute]
        public Task CSV(
            string[] studyInstanceUID, string[] seriesInstanceUID, string[] sopInstanceUID, string[] patientID, string patientName, string patientBirthDate, string patientComments, string patientAge,
            string studyID, string studyDescription, string studyDate, string studyTime, string accessionNumber,
            string[] institutionName, string bodypartExamined, string seriesDescription, string seriesDate, string seriesTime, string seriesNumber,
            string[] aetitle, string[] referringPhysicianName, string[] performingPhysicianName, string updatedat, string[] orderby, string[] patientSex, string method,
            ReportStatus[] reportStatus, string isshared, string isfavorite, string sharestudy, string sharepatient, string accesskey, string note,
            string[] modality, string[] institution, string[] word, string[] column, string[] header, string fileName)
        {
            return Run(async () =>
            {
                // Export needs StudyExport, checked before the columns or the search.
                if (!this.HasPermission(PermissionNames.StudyExport))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }


                // Every requested column must be non-empty and a known key; otherwise the request
                // gets 400.
                foreach (var item in column)
                {
                    if (item == null || item.Length == 0) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    if (!PropertyNames.ContainsKey(item.ToLower())) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                // Offset and limit are both -1 here, not values taken from the request.
                var searchedStudies = SearchInternal(-1, -1, studyInstanceUID, seriesInstanceUID, sopInstanceUID, patientID, patientName, patientBirthDate, patientComments, patientAge, studyID, studyDescription, studyDate, studyTime, accessionNumber,
               institutionName, bodypartExamined, seriesDescription, seriesDate, seriesTime, seriesNumber, aetitle, referringPhysicianName, performingPhysicianName, updatedat, orderby, patientSex, method, reportStatus, isshared, isfavorite, sharestudy, sharepatient, accesskey, note, modality, institution, word);

                var sb = new StringBuilder();

                var first = true;
                var header2 = "";
                // The header row is written only when header values are given. Each value is
                // quoted with inner quotes doubled, so a"b becomes "a""b".
                if (header != null && header.Length != 0)
                {
                    foreach (var item in header)
                    {
                        header2 = "\"" + item.Replace("\"", "\"\"") + "\"";
                        if (first) sb.Append(header2);
                        else sb.Append(",").Append(header2);

                        first = false;
                    }
                    sb.Append("\r\n");
                }

                // Rows are written only when there are both columns and results. Otherwise the
                // body holds at most the header line.
                if (column != null && column.Length != 0 && searchedStudies != null && searchedStudies.Items != null && searchedStudies.Items.Length != 0)
                {
                    foreach (var item in searchedStudies.Items)
                    {
                        // Reset for each row so the first field has no leading comma.
                        first = true;

                        var key = "";
                        foreach (var column1 in column)
                        {
                            header2 = "";
                            key = column1.ToLower();
                            // StudyDateTime joins date and time with one space. If only one of
                            // them is set, it is used alone. If both are null, the field stays
                            // empty with no quotes.
                            if (key == "StudyDateTime".ToLower())
                            {
                                var studyDate = PropertyNames["StudyDate".ToLower()].GetValue(item);
                                var studyTime = PropertyNames["StudyTime".ToLower()].GetValue(item);

                                if (studyDate == null && studyTime != null)
                                {
                                    header2 = "\"" + studyTime.ToString().Replace("\"", "\"\"") + "\"";
                                }
                                else if (studyDate != null && studyTime == null)
                                {
                                    header2 = "\"" + studyDate.ToString().Replace("\"", "\"\"") + "\"";
                                }
                                else if (studyDate != null && studyTime != null)
                                {
                                    header2 = "\"" + studyDate.ToString().Replace("\"", "\"\"") + " " + studyTime.ToString().Replace("\"", "\"\"") + "\"";
                                }
                            }
                            else if (key == "UpdatedAt".ToLower())
                            {
                                // UpdatedAt uses a fixed 24-hour format, so 2:05:09 pm prints as
                                // 14:05:09. A null value gives an unquoted empty field, unlike
                                // other columns, which write "".
                                var a1 = PropertyNames[key].GetValue(item);
                                if (a1 != null)
                                {
                                    header2 = "\"" + ((DateTime)a1).ToString("yyyy-MM-dd HH:mm:ss") + "\"";
                                }
                            }
                            else
                            {
                                // Other columns use the ToString of the value, and null becomes an
                                // empty quoted field.
                                var a1 = PropertyNames[key].GetValue(item);
                                if (a1 == null)
                                {
                                    header2 = "\"\"";
                                }
                                else
                                {
                                    header2 = "\"" + a1.ToString().Replace("\"", "\"\"") + "\"";
                                }
                            }
                            
                            if (first) sb.Append(header2);
                            else sb.Append(",").Append(header2);

                            first = false;
                        }
                        // Every row, including the header, ends with CRLF.
                        sb.Append("\r\n");
                    }
                }

                // The whole file is built in memory and written once, as text/csv with the given
                // file name.
                await this.WriteStreamToOwin(sb.ToString(), "text/csv", fileName);
            });
        }

        [GetAttribute]
        public Task<string[]> PerformingPhysicianNames()
        {
            return Run(() =>
            {
                return this.ApiHandler.AllPerformingPhysicianNamesInStudy();
            });
        }

        [GetAttribute]
        public Task<string[]> ReferringPhysicianNames()
        {
            return Run(() =>
            {
                var signedAccount = this.GetSignedAccount();
                var names = this.ApiHandler.AllReferringPhysicianNamesInStudy();
                
                // An account with a referring physician name sees only that name, and only if some
                // study carries it. Otherwise it gets an empty list, never the full list.
                if (signedAccount.ReferringPhysicianName != null && signedAccount.ReferringPhysicianName.Length > 0)
                {
                    if (names.Contains(signedAccount.ReferringPhysicianName))
                    {
                        return new string[] { signedAccount.ReferringPhysicianName };
                    }
                    return new string[] {  };
                }
                return names;
            });
        }

        [GetAttribute]
        public Task<string[]> AETitles()
        {
            return Run(() =>
            {
                return this.ApiHandler.AllAETitlesInStudy();
            });
        }

        [GetAttribute]
        public Task<string[]> InstitutionNames()
        {
            return Run(() =>
            {
                return this.ApiHandler.AllInstitutionNamesInStudy();
            });
        }

        [GetAttribute]
        public Task<Study> Find(string uid)
        {
            return Run(() =>
            {
                // An empty uid is 400, and a missing study is 404.
                if (string.IsNullOrEmpty(uid)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                var study = this.ApiHandler.FindStudy(uid);
                if (study == null) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                var signedAccount = this.GetSignedAccount();
                var signedRole = this.SignedRole;
                var signedInstitution = this.SignedInstitution;
                var guestAccessKey = this.GuestAccessKey;

                // A study the account may not see also returns 404, the same as a missing one.
                // This signed id skips the check.
                if (this.SignedId != "sonicdicom_media_guest" && !this.ApiHandler.CanSeeStudy(signedAccount, signedRole, signedInstitution, study, guestAccessKey))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                return study;
            });
        }

        [GetAttribute]
        public Task<Study[]> FromAccessKey(string accessKey)
        {
            return Run(() =>
            {
                if (accessKey == null) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                var studies = new Study[] { };
                // A study share wins over a patient share. A patient share returns every study of
                // that patient.
                var shareStudy = this.ApiHandler.FindShareStudyFromAccessKey(accessKey);
                if (shareStudy == null)
                {
                    var sharePatient = this.ApiHandler.FindSharePatientFromAccessKey(accessKey);
                    if (sharePatient == null)
                    {
                        return studies;
                    }
                    studies = this.ApiHandler.FindStudiesFromPatientID(sharePatient.PatientID);
                }
                else
                {
                    studies = new Study[] { shareStudy.Study };
                }

                if (studies.Length == 0) return studies;

                // Teleradiology callers get PatientName blanked on the returned study objects
                // themselves, before the visibility filter.
                if (this.IsTeleradiologyCompany || this.IsTeleradiologyRadiologist)
                {
                    foreach (var item in studies) item.PatientName = "";
                }

                // Accounts that cannot view all get only the studies CanSeeStudy allows; the
                // others are dropped with no error.
                if (!this.CanViewAll())
                {
                    List<Study> results = new List<Study>();

                    var signedAccount = this.GetSignedAccount();
                    var signedRole = this.SignedRole;
                    var signedInstitution = this.SignedInstitution;
                    var guestAccessKey = this.GuestAccessKey;
                    foreach (var item in studies)
                    {
                        
                        if (this.ApiHandler.CanSeeStudy(signedAccount, signedRole, signedInstitution, item, guestAccessKey))
                        {
                            results.Add(item);
                        }
                    }

                    return results.ToArray();
                }

                return studies;
            });
        }

        [GetAttribute]
        public Task<Study[]> FromPatientID(string id)
        {
            return Run(() =>
            {
                if (id == null) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // Looks up by the raw ID directly. FromPatient instead builds the ID through
                // QueryCreator, as the search does.
                var studies = this.ApiHandler.FindStudiesFromPatientID(id);
                if (studies.Length == 0) return studies;

                if (this.IsTeleradiologyCompany || this.IsTeleradiologyRadiologist)
                {
                    foreach (var item in studies) item.PatientName = "";
                }

                if (!this.CanViewAll())
                {
                    List<Study> results = new List<Study>();

                    var signedAccount = this.GetSignedAccount();
                    var signedRole = this.SignedRole;
                    var signedInstitution = this.SignedInstitution;
                    var guestAccessKey = this.GuestAccessKey;
                    foreach (var item in studies)
                    {
                        
                        if (this.ApiHandler.CanSeeStudy(signedAccount, signedRole, signedInstitution, item, guestAccessKey))
                        {
                            results.Add(item);
                        }
                    }

                    return results.ToArray();
                }

                return studies;
            });
        }

        [GetAttribute]
        public Task<Study[]> FromPatient(string id)
        {
            return Run(() =>
            {
                if (id == null) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // Unlike FromPatientID, the ID goes through the same QueryCreator call used for
                // the PatientID search filter.
                var query = QueryCreator.Create("PatientID", id);
                var studies = this.ApiHandler.FindStudiesFromPatientIDQuery(query);
                if (studies.Length == 0) return studies;

                if (this.IsTeleradiologyCompany || this.IsTeleradiologyRadiologist)
                {
                    foreach (var item in studies) item.PatientName = "";
                }

                if (!this.CanViewAll())
                {
                    List<Study> results = new List<Study>();

                    var signedAccount = this.GetSignedAccount();
                    var signedRole = this.SignedRole;
                    var signedInstitution = this.SignedInstitution;
                    var guestAccessKey = this.GuestAccessKey;
                    foreach (var item in studies)
                    {
                        
                        if (this.ApiHandler.CanSeeStudy(signedAccount, signedRole, signedInstitution, item, guestAccessKey))
                        {
                            results.Add(item);
                        }
                    }

                    return results.ToArray();
                }

                return studies;
            });
        }

        [GetAttribute]
        public Task<Study[]> FromAccessionNumber(string number)
        {
            return Run(() =>
            {
                if (number == null) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // There is no early return on zero results here; the blanking and filter loops
                // simply do nothing.
                var studies = this.ApiHandler.FindStudiesFromAccessionNumber(number);
                if (this.IsTeleradiologyCompany || this.IsTeleradiologyRadiologist)
                {
                    foreach (var item in studies) item.PatientName = "";
                }

                if (!this.CanViewAll())
                {
                    List<Study> results = new List<Study>();

                    var signedAccount = this.GetSignedAccount();
                    var signedRole = this.SignedRole;
                    var signedInstitution = this.SignedInstitution;
                    var guestAccessKey = this.GuestAccessKey;
                    foreach (var item in studies)
                    {
                        
                        if (this.ApiHandler.CanSeeStudy(signedAccount, signedRole, signedInstitution, item, guestAccessKey))
                        {
                            results.Add(item);
                        }
                    }

                    return results.ToArray();
                }

                return studies;
            });
        }

        [PostAttribute]
        public Task<ImportResult[]> AddSamples()
        {
            return Run(() =>
            {
                // Importing samples needs StudyUpload and passes the signed id along.
                if (!this.HasPermission(PermissionNames.StudyUpload)) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                return this.ApiHandler.AddCloudSamples(this.SignedId);
            });
        }

        /// <summary>
        /// Only supplied fields change: a null status or note leaves it as it is, while an empty
        /// note is stored as empty. An isfavorite other than true or false is passed on as null.
        /// </summary>
        [PatchAttribute]
        public Task Update(string uid, ReportStatus? status, string note, string isfavorite)
        {
            return Run(() =>
            {
                if (string.IsNullOrEmpty(uid)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                var study = this.ApiHandler.FindStudy(uid);
                if (study == null) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                // The same visibility rule as Find applies: a study the account may not see
                // returns 404, and this signed id skips the check.
                if (this.SignedId != "sonicdicom_media_guest" && !this.ApiHandler.CanSeeStudy(this.GetSignedAccount(), this.SignedRole, this.SignedInstitution, study, this.GuestAccessKey))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                if (status != null) study.ReportStatus = status.Value;
                if (note != null) study.Note = note;

                bool? isFavorite = null;
                if (isfavorite != null)
                {
                    if (isfavorite.ToLower() == "true" || isfavorite.ToLower() == "false")
                    {
                        isFavorite = isfavorite.ToLower() == "true" ? true : false;
                    }
                }

                // A false result from the update becomes 500.
                if (!this.ApiHandler.UpdateStudyStatus(study, isFavorite))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
                }
            });
        }
    }
}
