/*
 * Exposes three signed GET searches over teleradiology data: studies for an institution, orders
 * for a company, and jobs for a radiologist. Each endpoint first checks that the teleradiology
 * feature is on and that the signed teleradiology role matches its own role. It then passes its
 * filters to SearchInternal, which turns them into a flat array of query conditions. A null array
 * ends the search with an empty page, and an empty array lists everything. Otherwise the
 * conditions are ANDed, and the isSeries flag picks a study-level or an instance-level search in
 * ApiHandler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using LightNode.Server;

namespace CALVATIA.DSP.Web
{
    /// <summary>
    /// Holds the role-gated teleradiology search endpoints. All three share one query builder, and
    /// the signed identity comes from the SignedApiContract base (SignedRole, SignedInstitution,
    /// GetSignedAccount, CanViewAll).
    /// </summary>
    public class Teleradiology : SignedApiContract
    {
        /// <summary>
        /// Matches any character that is not an ASCII letter. A search word with no match here is
        /// all letters, so it is also tried as a modality.
        /// </summary>
        private static readonly Regex NotModality = new Regex(@"[^a-zA-Z]");
        /// <summary>
        /// Matches any character other than a digit or '/'. A word with no match here is also tried
        /// against the three date columns.
        /// </summary>
        private static readonly Regex NotDate = new Regex(@"[^0-9\/]");
        /// <summary>
        /// Matches any character other than a digit, '.' or ':'. A word with no match here is also
        /// tried against study and series time.
        /// </summary>
        private static readonly Regex NotTime = new Regex(@"[^0-9\.:]");

        /// <summary>
        /// Lists teleradiology studies for a signed institution. It returns a page of SearchedItems
        /// built from offset and limit, sorted by the orderby fields.
        /// </summary>
        [GetAttribute]
        public Task<SearchedItems<TeleradiologyStudy>> Search(int offset, int limit, string[] studyInstanceUID = null, string[] seriesInstanceUID = null, string[] sopInstanceUID = null, string[] patientID = null, string patientName = null, string patientBirthDate = null, string patientComments = null, string patientAge = null, string studyID = null, string studyDescription = null, string studyDate = null, string studyTime = null, string accessionNumber = null, string[] institutionName = null, string bodypartExamined = null, string seriesDescription = null, string seriesDate = null, string seriesTime = null, string seriesNumber = null, string[] aetitle = null, string[] referringPhysicianName = null, string[] performingPhysicianName = null, string updatedat = null, string[] orderby = null, string[] patientSex = null, string method = null, string isshared = null, string isfavorite = null, string sharestudy = null, string sharepatient = null, string accesskey = null, string note = null, string orderedAt = null, string orderedBy = null, string patientInformation = null, TeleradiologyPriority[] priority = null, TeleradiologyStatus[] readingStatus = null, string studyInformation = null, string[] modality = null, string[] word = null)
        {
            return Run(() =>
            {
                // If the feature is off, the endpoint answers 404, so the route behaves as if it
                // did not exist.
                if (!ApiHandler.IsTeleradiology) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                // Both a missing role and any role other than "institution" (compared
                // case-insensitively) answer 401.
                var role = SignedRole.Teleradiology;
                if (String.IsNullOrEmpty(role)) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                if (role.ToLower() != "institution") throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                var results = default(SearchedItems<TeleradiologyStudy>);
                var isSeries = false;
                var isShared = default(Boolean?);
                var isFavorite = default(Boolean?);

                // Order, assignment, reading-time, institution and report-status filters are
                // passed as null, so none of them can narrow a study search.
                var queries = SearchInternal(offset, limit, studyInstanceUID, seriesInstanceUID, sopInstanceUID, patientID, patientName, patientBirthDate, patientComments, patientAge, studyID, studyDescription, studyDate, studyTime, accessionNumber, institutionName, bodypartExamined, seriesDescription, seriesDate, seriesTime, seriesNumber, aetitle, referringPhysicianName, performingPhysicianName, updatedat, orderby, patientSex, method, null, isshared, isfavorite, sharestudy, sharepatient, accesskey, note, null, null, null, null, null, null, orderedAt, orderedBy, patientInformation, priority, null, readingStatus, studyInformation, modality, null, word, out isSeries, out isShared, out isFavorite);

                // Null means an access key or share id did not resolve, and the caller gets an
                // empty page at the requested offset. An empty array means no condition was
                // produced, so every study is listed.
                if (queries == null) return new SearchedItems<TeleradiologyStudy>(new TeleradiologyStudy[0], 0, offset, 0);
                else if (queries.Length == 0) results = ApiHandler.AllTeleradiologyStudies(offset, limit, QueryCreator.CreateOrderBy(orderby));
                else
                {
                    // isSeries is true once any series or instance field, or any free-text word,
                    // was used. Those conditions need instance-level rows, so the FromInstances
                    // variant runs instead.
                    if (!isSeries) results = ApiHandler.SearchTeleradiologyStudiesFromStudies(offset, limit, new AndQuery(queries), isShared, isFavorite, QueryCreator.CreateOrderBy(orderby)); // 스터디만 조회
                    else results = ApiHandler.SearchTeleradiologyStudiesFromInstances(offset, limit, new AndQuery(queries), isShared, isFavorite, QueryCreator.CreateOrderBy(orderby)); // 시리즈 포함
                }

                return results;
            });
        }

        /// <summary>
        /// Lists teleradiology orders for a signed company account. It uses the same paging,
        /// sorting and empty-page rules as Search.
        /// </summary>
        [GetAttribute]
        public Task<SearchedItems<TeleradiologyOrder>> Ordered(int offset, int limit, string[] studyInstanceUID = null, string[] seriesInstanceUID = null, string[] sopInstanceUID = null, string[] patientID = null, string patientName = null, string patientBirthDate = null, string patientComments = null, string patientAge = null, string studyID = null, string studyDescription = null, string studyDate = null, string studyTime = null, string accessionNumber = null, string[] institutionName = null, string bodypartExamined = null, string seriesDescription = null, string seriesDate = null, string seriesTime = null, string seriesNumber = null, string[] aetitle = null, string[] referringPhysicianName = null, string[] performingPhysicianName = null, string updatedat = null, string[] orderby = null, string[] patientSex = null, string method = null, string isshared = null, string isfavorite = null, string sharestudy = null, string sharepatient = null, string accesskey = null, string note = null, string assignedAt = null, string assignedBy = null, string assignedTo = null, string assignmentComments = null, string assignmentNo = null, string expiresAt = null, string orderedAt = null, string orderedBy = null, string patientInformation = null, TeleradiologyPriority[] priority = null, string readAt = null, TeleradiologyStatus[] readingStatus = null, string studyInformation = null, string[] modality = null, string[] institution = null, string[] word = null)
        {
            return Run(() =>
            {
                if (!ApiHandler.IsTeleradiology) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                var role = SignedRole.Teleradiology;
                if (String.IsNullOrEmpty(role)) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                // Only the "company" role passes, compared case-insensitively. Every other role,
                // or none, gets 401.
                if (role.ToLower() != "company") throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                var results = default(SearchedItems<TeleradiologyOrder>);
                var isSeries = false;
                var isShared = default(Boolean?);
                var isFavorite = default(Boolean?);

                // This endpoint also forwards the assignment, expiry, reading-time and institution
                // filters, which Search passes as null.
                var queries = SearchInternal(offset, limit, studyInstanceUID, seriesInstanceUID, sopInstanceUID, patientID, null, patientBirthDate, patientComments, patientAge, studyID, studyDescription, studyDate, studyTime, accessionNumber, institutionName, bodypartExamined, seriesDescription, seriesDate, seriesTime, seriesNumber, aetitle, referringPhysicianName, performingPhysicianName, updatedat, orderby, patientSex, method, null, isshared, isfavorite, sharestudy, sharepatient, accesskey, note, assignedAt, assignedBy, assignedTo, assignmentComments, assignmentNo, expiresAt, orderedAt, orderedBy, patientInformation, priority, readAt, readingStatus, studyInformation, modality, institution, word, out isSeries, out isShared, out isFavorite);

                // An unresolved share or access key gives an empty page. With no conditions the
                // endpoint lists all orders, and otherwise the isSeries flag chooses the study or
                // the instance query.
                if (queries == null) return new SearchedItems<TeleradiologyOrder>(new TeleradiologyOrder[0], 0, offset, 0);
                else if (queries.Length == 0) results = ApiHandler.AllTeleradiologyOrders(offset, limit, QueryCreator.CreateOrderBy(orderby));
                else
                {
                    if (!isSeries) results = ApiHandler.SearchTeleradiologyOrdersFromStudies(offset, limit, new AndQuery(queries), isShared, isFavorite, QueryCreator.CreateOrderBy(orderby)); // 스터디만 조회
                    else results = ApiHandler.SearchTeleradiologyOrdersFromInstances(offset, limit, new AndQuery(queries), isShared, isFavorite, QueryCreator.CreateOrderBy(orderby)); // 시리즈 포함
                }

                return results;
            });
        }

        /// <summary>
        /// Lists teleradiology jobs assigned to radiologists. It has no institution-name, AE title,
        /// ordered-by or institution filters, but it adds reportStatus.
        /// </summary>
        [GetAttribute]
        public Task<SearchedItems<TeleradiologyJob>> Assigned(int offset, int limit, string[] studyInstanceUID = null, string[] seriesInstanceUID = null, string[] sopInstanceUID = null, string[] patientID = null, string patientBirthDate = null, string patientComments = null, string patientAge = null, string studyID = null, string studyDescription = null, string studyDate = null, string studyTime = null, string accessionNumber = null, string bodypartExamined = null, string seriesDescription = null, string seriesDate = null, string seriesTime = null, string seriesNumber = null, string[] referringPhysicianName = null, string[] performingPhysicianName = null, string updatedat = null, string[] orderby = null, string[] patientSex = null, string method = null, ReportStatus[] reportStatus = null, string isshared = null, string isfavorite = null, string sharestudy = null, string sharepatient = null, string accesskey = null, string note = null, string assignedAt = null, string assignedBy = null, string assignedTo = null, string assignmentComments = null, string assignmentNo = null, string expiresAt = null, string orderedAt = null, string patientInformation = null, TeleradiologyPriority[] priority = null, string readAt = null, TeleradiologyStatus[] readingStatus = null, string studyInformation = null, string[] modality = null, string[] word = null)
        {
            return Run(() =>
            {
                if (!ApiHandler.IsTeleradiology) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                var role = SignedRole.Teleradiology;
                if (String.IsNullOrEmpty(role)) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                // Only the "radiologist" role passes, compared case-insensitively.
                if (role.ToLower() != "radiologist") throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                var results = default(SearchedItems<TeleradiologyJob>);
                var isSeries = false;
                var isShared = default(Boolean?);
                var isFavorite = default(Boolean?);

                // Institution name, AE title, ordered-by and institution are passed as null, and
                // reportStatus is forwarded. So this is the only caller whose searches can filter
                // on ReportStatus.
                var queries = SearchInternal(offset, limit, studyInstanceUID, seriesInstanceUID, sopInstanceUID, patientID, null, patientBirthDate, patientComments, patientAge, studyID, studyDescription, studyDate, studyTime, accessionNumber, null, bodypartExamined, seriesDescription, seriesDate, seriesTime, seriesNumber, null, referringPhysicianName, performingPhysicianName, updatedat, orderby, patientSex, method, reportStatus, isshared, isfavorite, sharestudy, sharepatient, accesskey, note, assignedAt, assignedBy, assignedTo, assignmentComments, assignmentNo, expiresAt, orderedAt, null, patientInformation, priority, readAt, readingStatus, studyInformation, modality, null, word, out isSeries, out isShared, out isFavorite);

                // Applies the same three-way outcome as the other endpoints, this time over jobs.
                if (queries == null) return new SearchedItems<TeleradiologyJob>(new TeleradiologyJob[0], 0, offset, 0);
                else if (queries.Length == 0) results = ApiHandler.AllTeleradiologyJobs(offset, limit, QueryCreator.CreateOrderBy(orderby));
                else
                {
                    if (!isSeries) results = ApiHandler.SearchTeleradiologyJobsFromStudies(offset, limit, new AndQuery(queries), isShared, isFavorite, QueryCreator.CreateOrderBy(orderby)); // 스터디만 조회
                    else results = ApiHandler.SearchTeleradiologyJobsFromInstances(offset, limit, new AndQuery(queries), isShared, isFavorite, QueryCreator.CreateOrderBy(orderby)); // 시리즈 포함
                }

                return results;
            });
        }

        /// <summary>
        /// Turns the request filters into QueryBase conditions that the caller ANDs together. It
        /// returns null when an access key or share id cannot be found. Through the out parameters
        /// it reports whether instance-level data is needed and the parsed shared and favorite
        /// flags.
        /// </summary>
        private QueryBase[] SearchInternal(int offset, int limit, string[] studyInstanceUID, string[] seriesInstanceUID, string[] sopInstanceUID, string[] patientID, string patientName, string patientBirthDate, string patientComments, string patientAge, string studyID, string studyDescription, string studyDate, string studyTime, string accessionNumber, string[] institutionName, string bodypartExamined, string seriesDescription, string seriesDate, string seriesTime, string seriesNumber, string[] aetitle, string[] referringPhysicianName, string[] performingPhysicianName, string updatedat, string[] orderby, string[] patientSex, string method, ReportStatus[] reportStatus, string isshared, string isfavorite, string sharestudy, string sharepatient, string accesskey, string note, string assignedAt, string assignedBy, string assignedTo, string assignmentComments, string assignmentNo, string expiresAt, string orderedAt, string orderedBy, string patientInformation, TeleradiologyPriority[] priority, string readAt, TeleradiologyStatus[] readingStatus, string studyInformation, string[] modality, string[] institution, string[] word, out Boolean isSeries, out Boolean? isShared, out Boolean? isFavorite)
        {
            var queries = new List<QueryBase>();
            // The out values start out as "study level, no shared or favorite filter". Each one
            // changes only when a matching input is present and valid.
            isSeries = false;
            isShared = null;
            isFavorite = null;

            #region isSeries

            // Every field in this region lives at series or instance level. A non-null condition
            // both adds the filter and sets isSeries, so the search must join instance rows. These
            // checks rely on Create returning null when there is no value.
            var seriesQuery = QueryCreator.Create<string>("SeriesDescription", seriesDescription);
            if (seriesQuery != null) isSeries = true;
            queries.AddIfNotNull(seriesQuery);

            seriesQuery = QueryCreator.Create<string>("SeriesInstanceUID", seriesInstanceUID);
            if (seriesQuery != null) isSeries = true;
            queries.AddIfNotNull(seriesQuery);

            seriesQuery = QueryCreator.Create<string>("SOPInstanceUID", sopInstanceUID);
            if (seriesQuery != null) isSeries = true;
            queries.AddIfNotNull(seriesQuery);

            seriesQuery = QueryCreator.Create<string>("SeriesDate", seriesDate);
            if (seriesQuery != null) isSeries = true;
            queries.AddIfNotNull(seriesQuery);

            seriesQuery = QueryCreator.Create<string>("SeriesTime", seriesTime);
            if (seriesQuery != null) isSeries = true;
            queries.AddIfNotNull(seriesQuery);

            seriesQuery = QueryCreator.Create<string>("BodyPartExamined", bodypartExamined);
            if (seriesQuery != null) isSeries = true;
            queries.AddIfNotNull(seriesQuery);

            seriesQuery = QueryCreator.Create<string>("Method", method);
            if (seriesQuery != null) isSeries = true;
            queries.AddIfNotNull(seriesQuery);

            seriesQuery = QueryCreator.Create<string>("SeriesNumber", seriesNumber);
            if (seriesQuery != null) isSeries = true;
            queries.AddIfNotNull(seriesQuery);

            #endregion

            #region Share Study 처리

            // The caller's study UIDs and patient IDs are copied into lists first, so that
            // access-key and share lookups can append to them. The combined lists become one
            // StudyInstanceUID condition and one PatientID condition further down.
            var studyInstanceUIDList = new List<String>();
            if (studyInstanceUID != null && studyInstanceUID.Length > 0) studyInstanceUIDList.AddRange(studyInstanceUID);
            var patientIDList = new List<String>();
            if (patientID != null && patientID.Length > 0) patientIDList.AddRange(patientID);

            // An access key is tried first as a shared study and then as a shared patient. The
            // first match adds its UID or patient ID, and when neither matches the method returns
            // null.
            if (!String.IsNullOrEmpty(accesskey))
            {
                var shareStudy = ApiHandler.FindShareStudyFromAccessKey(accesskey);
                if (shareStudy == null)
                {
                    var sharePatient = ApiHandler.FindSharePatientFromAccessKey(accesskey);
                    if (sharePatient == null)
                    {
                        return null;
                    }
                    else
                    {
                        patientIDList.Add(sharePatient.PatientID);
                    }
                }
                else
                {
                    studyInstanceUIDList.Add(shareStudy.StudyInstanceUID);
                }
            }

            Int32 sharestudyParseResult;
            // A sharestudy value that is not an integer is skipped without error. Only a
            // well-formed id that finds no share gives null.
            if (!String.IsNullOrEmpty(sharestudy) && Int32.TryParse(sharestudy, out sharestudyParseResult))
            {
                var shareStudy = ApiHandler.FindShareStudy(sharestudyParseResult);
                if (shareStudy == null)
                {
                    return null;
                }
                studyInstanceUIDList.Add(shareStudy.StudyInstanceUID);
            }

            Int32 sharepatientParseResult;
            if (!String.IsNullOrEmpty(sharepatient) && Int32.TryParse(sharepatient, out sharepatientParseResult))
            {
                var sharePatient = ApiHandler.FindSharePatient(sharepatientParseResult);
                // As with sharestudy, an unknown share patient id ends the search with an empty
                // page.
                if (sharePatient == null)
                {
                    return null;
                }
                patientIDList.Add(sharePatient.PatientID);
            }

            #endregion

            #region word 검색 처리

            // Each word becomes one OR group over many columns. Because the caller ANDs all
            // conditions, every word must match at least one column of the same result.
            if (word != null && word.Length > 0)
            {
                for (var i = 0; i < word.Length; i++)
                {
                    // The third argument to Create is the word's 1-based position, i + 1, so the
                    // first word passes 1 and the second passes 2.
                    var wordQueries = new List<QueryBase>();

                    // These ten text columns are always searched, with the word wrapped as "**%" +
                    // word + "%" and not used bare.
                    wordQueries.Add(QueryCreator.Create<string>("PatientID", "**%" + word[i] + "%", (i + 1)));
                    wordQueries.Add(QueryCreator.Create<string>("PatientName", "**%" + word[i] + "%", (i + 1)));
                    wordQueries.Add(QueryCreator.Create<string>("StudyDescription", "**%" + word[i] + "%", (i + 1)));
                    wordQueries.Add(QueryCreator.Create<string>("StudyID", "**%" + word[i] + "%", (i + 1)));
                    wordQueries.Add(QueryCreator.Create<string>("PatientComments", "**%" + word[i] + "%", (i + 1)));
                    wordQueries.Add(QueryCreator.Create<string>("PatientAge", "**%" + word[i] + "%", (i + 1)));
                    wordQueries.Add(QueryCreator.Create<string>("InstitutionName", "**%" + word[i] + "%", (i + 1)));
                    wordQueries.Add(QueryCreator.Create<string>("AccessionNumber", "**%" + word[i] + "%", (i + 1)));
                    wordQueries.Add(QueryCreator.Create<string>("BodyPartExamined", "**%" + word[i] + "%", (i + 1)));
                    wordQueries.Add(QueryCreator.Create<string>("SeriesDescription", "**%" + word[i] + "%", (i + 1)));
                    // A one-character word is also compared bare with PatientSex. For example "M"
                    // adds PatientSex = "M", and since it is all letters it is also tried as a
                    // wrapped modality.
                    if (word[i].Length == 1) wordQueries.Add(QueryCreator.Create<string>("PatientSex", word[i], (i + 1)));
                    // All-letter words are tried as a modality. A two-letter word such as "CT" is
                    // compared bare, and any other length uses the wrapped pattern.
                    if (!NotModality.IsMatch(word[i]))
                    {
                        if (word[i].Length == 2) wordQueries.Add(QueryCreator.Create<string>("Modality", word[i], (i + 1)));
                        else wordQueries.Add(QueryCreator.Create<string>("Modality", "**%" + word[i] + "%", (i + 1)));
                    }
                    // Words made only of digits and slashes are tried against the three date
                    // columns. A 10-character word is compared bare, and a shorter or longer one
                    // such as "12/3" uses the wrapped pattern.
                    if (!NotDate.IsMatch(word[i]))
                    {
                        if (word[i].Length == 10)
                        {
                            wordQueries.Add(QueryCreator.Create<string>("PatientBirthDate", word[i], (i + 1)));
                            wordQueries.Add(QueryCreator.Create<string>("StudyDate", word[i], (i + 1)));
                            wordQueries.Add(QueryCreator.Create<string>("SeriesDate", word[i], (i + 1)));
                        }
                        else
                        {
                            wordQueries.Add(QueryCreator.Create<string>("PatientBirthDate", "**%" + word[i] + "%", (i + 1)));
                            wordQueries.Add(QueryCreator.Create<string>("StudyDate", "**%" + word[i] + "%", (i + 1)));
                            wordQueries.Add(QueryCreator.Create<string>("SeriesDate", "**%" + word[i] + "%", (i + 1)));
                        }
                    }
                    // Words made only of digits, dots and colons are also tried against study and
                    // series time. A word like "12" therefore lands in the date group and the time
                    // group, but never in modality.
                    if (!NotTime.IsMatch(word[i]))
                    {
                        wordQueries.Add(QueryCreator.Create<string>("StudyTime", "**%" + word[i] + "%", (i + 1)));
                        wordQueries.Add(QueryCreator.Create<string>("SeriesTime", "**%" + word[i] + "%", (i + 1)));
                    }
                    // Each word's alternatives go in as a single OrQuery. With two words, the
                    // outer AND receives two OR groups.
                    queries.Add(new OrQuery(wordQueries.ToArray()));
                }

                // Word groups touch series columns such as SeriesDescription, SeriesDate and
                // SeriesTime, so any word forces the instance-level search.
                isSeries = true;
            }

            #endregion

            #region 검색 쿼리 처리

            // Empty lists give no condition, and the share and access-key additions are merged
            // with any UIDs or IDs the caller gave.
            queries.AddIfNotNull(QueryCreator.Create<string>("StudyInstanceUID", studyInstanceUIDList.ToArray()));
            // The PatientID condition gets the word count as its third argument. With no words,
            // word?.Length ?? 0 makes that argument 0.
            queries.AddIfNotNull(QueryCreator.Create<string>("PatientID", patientIDList.ToArray(), word?.Length ?? 0));

            queries.AddIfNotNull(QueryCreator.Create<string>("PatientName", patientName));
            queries.AddIfNotNull(QueryCreator.Create<string>("StudyDescription", studyDescription));
            queries.AddIfNotNull(QueryCreator.Create<string>("StudyID", studyID));
            queries.AddIfNotNull(QueryCreator.Create<string>("PatientAge", patientAge));
            queries.AddIfNotNull(QueryCreator.Create<string>("PatientComments", patientComments));
            queries.AddIfNotNull(QueryCreator.Create<string>("StudyDate", studyDate));
            queries.AddIfNotNull(QueryCreator.Create<string>("StudyTime", studyTime));
            queries.AddIfNotNull(QueryCreator.Create<string>("AccessionNumber", accessionNumber));
            queries.AddIfNotNull(QueryCreator.Create<string>("InstitutionName", institutionName));
            queries.AddIfNotNull(QueryCreator.Create<string>("Note", note));
            queries.AddIfNotNull(QueryCreator.Create<string>("Institution", institution));

            // The account is fetched once here and used again below as the owner id for the
            // favorite subquery.
            var signedAccount = GetSignedAccount();
            // An account that cannot view everything gets an access filter built from its account,
            // role, institution and share subquery. An account that can view everything gets no
            // such filter, and only then is referringPhysicianName applied.
            if (!CanViewAll())
            {
                // The study-level filter also takes the full modality and body-part lists. The
                // instance-level variant is called without them.
                if (!isSeries) queries.AddIfNotNull(QueryCreator.CreateFilter(signedAccount, SignedRole, SignedInstitution, ApiHandler.AllModalities(true), ApiHandler.AllBodyParts(true), ApiHandler.GetShareInSubQueryText(SignedId, SignedRole.No, SignedInstitution.No, GuestAccessKey)));
                else queries.AddIfNotNull(QueryCreator.CreateFilter(signedAccount, SignedRole, SignedInstitution, ApiHandler.GetShareInSubQueryText(SignedId, SignedRole.No, SignedInstitution.No, GuestAccessKey)));
            }
            else queries.AddIfNotNull(QueryCreator.Create<string>("ReferringPhysicianName", referringPhysicianName));

            queries.AddIfNotNull(QueryCreator.Create<string>("PatientBirthDate", patientBirthDate));
            queries.AddIfNotNull(QueryCreator.Create<string>("PatientSex", patientSex));
            queries.AddIfNotNull(QueryCreator.Create<string>("AETitle", aetitle));
            queries.AddIfNotNull(QueryCreator.Create<string>("PerformingPhysicianName", performingPhysicianName));
            queries.AddIfNotNull(QueryCreator.Create<string>("UpdatedAt", updatedat));

            // Assignment columns are qualified with the PACS-prefixed assignment table name, while
            // AssignedTo and ExpiresAt are left unqualified.
            var assignmentTableName = EntityDbModel<Assignment, Int32>.GetPluralizedNameWithPrefix(ApiHandler.PACS);
            queries.AddIfNotNull(QueryCreator.Create<string>(assignmentTableName + ".CreatedAt", assignedAt));
            queries.AddIfNotNull(QueryCreator.Create<string>(assignmentTableName + ".Account", assignedBy));
            queries.AddIfNotNull(QueryCreator.Create<string>("AssignedTo", assignedTo));
            queries.AddIfNotNull(QueryCreator.Create<string>(assignmentTableName + ".Comments", assignmentComments));
            queries.AddIfNotNull(QueryCreator.Create<string>(assignmentTableName + ".No", assignmentNo));
            queries.AddIfNotNull(QueryCreator.Create<string>("ExpiresAt", expiresAt));

            // Order columns, including Status and Priority below, are qualified with the
            // PACS-prefixed order table name.
            var orderTableName = EntityDbModel<Order, Int32>.GetPluralizedNameWithPrefix(ApiHandler.PACS);
            queries.AddIfNotNull(QueryCreator.Create<string>(orderTableName + ".OrderedAt", orderedAt));
            queries.AddIfNotNull(QueryCreator.Create<string>(orderTableName + ".Account", orderedBy));
            queries.AddIfNotNull(QueryCreator.Create<string>("PatientInformation", patientInformation));
            queries.AddIfNotNull(QueryCreator.Create<string>("ReadAt", readAt));
            queries.AddIfNotNull(QueryCreator.Create<string>("StudyInformation", studyInformation));

            // Reading statuses and priorities are sent as their integer enum values, and an empty
            // array adds nothing.
            if (readingStatus != null && readingStatus.Length > 0)
            {
                var readingStatusValue = readingStatus.Select(s => (Int32)s).ToArray();
                queries.AddIfNotNull(QueryCreator.Create<Int32>(orderTableName + ".Status", readingStatusValue));
            }

            if (priority != null && priority.Length > 0)
            {
                var priorityValue = priority.Select(s => (Int32)s).ToArray();
                queries.AddIfNotNull(QueryCreator.Create<Int32>(orderTableName + ".Priority", priorityValue));
            }

            // Only "true" or "false", in any case, are accepted. Any other text leaves isShared
            // null and adds no shared-existence subquery.
            if (!String.IsNullOrEmpty(isshared))
            {
                if (isshared.ToLower() == "true" || isshared.ToLower() == "false")
                {
                    isShared = isshared.ToLower() == "true";
                    queries.Add(ApiHandler.GetExistsSharedSubQueryText(isShared.Value));
                }
            }
            // Favorites follow the same parsing rule, and the subquery is tied to the signed
            // account's id.
            if (!String.IsNullOrEmpty(isfavorite))
            {
                if (isfavorite.ToLower() == "true" || isfavorite.ToLower() == "false")
                {
                    isFavorite = isfavorite.ToLower() == "true";
                    queries.Add(ApiHandler.GetExistsFavoriteSubQueryText(isFavorite.Value, signedAccount.Id));
                }
            }

            // Report statuses are turned into integers like the other enum filters. Only Assigned
            // passes a non-null array.
            if (reportStatus != null && reportStatus.Length > 0)
            {
                var reportStatusValue = reportStatus.Select(s => (Int32)s).ToArray();
                queries.AddIfNotNull(QueryCreator.Create<Int32>("ReportStatus", reportStatusValue));
            }

            // At study level a non-empty modality list is checked against the full modality list
            // through CreateModalities. At instance level it is a plain Modality condition that
            // takes the word count like PatientID.
            if (!isSeries)
            {
                if (modality != null && modality.Length > 0) queries.AddIfNotNull(QueryCreator.CreateModalities(ApiHandler.AllModalities(true), modality));
            }
            else queries.AddIfNotNull(QueryCreator.Create<string>("Modality", modality, word?.Length ?? 0));

            #endregion

            // An empty result tells the caller to list everything, so every filter above must add
            // nothing when its input is absent.
            return queries.ToArray();
        }
    }
}
