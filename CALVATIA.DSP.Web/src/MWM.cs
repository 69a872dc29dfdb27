using CALVATIA.DICOM3;
using CALVATIA.DICOM3.Imaging;
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using LightNode.Server;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace CALVATIA.DSP.Web
{
    /// <summary>
    /// Modality Work Manager
    /// </summary>
    public class MWM : SignedApiContract
    {
        /// <summary>
        /// Character filters used to classify search words. A word with none of the excluded
        /// characters is letters only, digits and slashes only, or digits, dots and colons only. An
        /// empty word passes all three.
        /// </summary>
        private static readonly Regex NotModality = new Regex("[^a-zA-Z]");
        private static readonly Regex NotDate = new Regex("[^0-9\\/]");
        private static readonly Regex NotTime = new Regex("[^0-9\\.:]");

        /// <summary>
        /// Modality Work 리스트를 가져옴
        /// </summary>
        /// <param name="offset">건너 뛸 갯수</param>
        /// <param name="limit">가져올 갯수</param>
        /// <param name="studyInstanceUID">Study Untance UID</param>
        /// <param name="patientID">Patient ID</param>
        /// <param name="patientName">Patient 이름</param>
        /// <param name="patientBirthDate">Patient 생년월일</param>
        /// <param name="patientComments">환자 특이 사항</param>
        /// <param name="patientAge">환자 나이</param>
        /// <param name="studyID">Study ID</param>
        /// <param name="studyDescription">Study 설명</param>
        /// <param name="accessionNumber">Invoice Number</param>
        /// <param name="reportStatus">리포트 상태</param>
        /// <param name="aetitle">AE Title</param>
        /// <param name="patientSex">환자 성별</param>
        /// <param name="orderby">정렬</param>
        /// <param name="studyDate">Study 날짜</param>
        /// <param name="studyTime">Study 시간</param>
        /// <param name="status">상태</param>
        /// <param name="modality">Modality</param>
        /// <param name="word">검색어 입력</param>
        [GetAttribute]
        public Task<SearchedItems<ModalityWork>> Search(
            int offset,
            int limit,
            string[] studyInstanceUID,
            string[] patientID,
            string patientName,
            string patientBirthDate,
            string patientComments,
            string patientAge,
            string studyID,
            string studyDescription,
            string studyDate,
            string studyTime,
            string accessionNumber,
            ReportStatus[] reportStatus,
            string[] aetitle,
            string[] orderby,
            string[] patientSex,
            string[] status,
            string[] modality,
            string[] word)
        {
            return Run(() =>
            {
                // Searching, creating, updating and deleting work entries all need the work list
                // permission.
                if (!HasPermission(PermissionNames.WorkListsManupulation))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                List<QueryBase> querys = new List<QueryBase>();
                querys.AddIfNotNull(QueryCreator.Create("PatientName", patientName));
                List<string> suids = new List<string>();
                if (studyInstanceUID != null && studyInstanceUID.Length > 0)
                    suids.AddRange(studyInstanceUID);

                List<string> pids = new List<string>();
                if (patientID != null && patientID.Length > 0)
                    pids.AddRange(patientID);

                // Each search word becomes one OR group across many text fields. The groups are
                // ANDed together, so every word must match somewhere. Each group is tagged with
                // the word's 1-based position, so words ["ct", "kim"] give 1 and 2.
                if (word != null && word.Length > 0)
                {
                    for (int i = 0; i < word.Length; i++)
                    {
                        List<QueryBase> wordquery = new List<QueryBase>();
                        wordquery.Add(QueryCreator.Create("PatientID", "**%" + word[i] + "%", i + 1));
                        wordquery.Add(QueryCreator.Create("PatientName", "**%" + word[i] + "%", i + 1));
                        wordquery.Add(QueryCreator.Create("StudyDescription", "**%" + word[i] + "%", i + 1));
                        wordquery.Add(QueryCreator.Create("StudyID", "**%" + word[i] + "%", i + 1));
                        wordquery.Add(QueryCreator.Create("PatientComments", "**%" + word[i] + "%", i + 1));
                        wordquery.Add(QueryCreator.Create("PatientAge", "**%" + word[i] + "%", i + 1));
                        wordquery.Add(QueryCreator.Create("InstitutionName", "**%" + word[i] + "%", i + 1));
                        wordquery.Add(QueryCreator.Create("AccessionNumber", "**%" + word[i] + "%", i + 1));
                        wordquery.Add(QueryCreator.Create("BodyPartExamined", "**%" + word[i] + "%", i + 1));
                        wordquery.Add(QueryCreator.Create("SeriesDescription", "**%" + word[i] + "%", i + 1));
                        // A single character may be a sex code, so it is also compared exactly
                        // against PatientSex.
                        if (word[i].Length == 1)
                            wordquery.Add(QueryCreator.Create("PatientSex", word[i], i + 1));
                        if (!NotModality.IsMatch(word[i]))
                        {
                            // A two-letter word is matched exactly as a modality code. Longer
                            // all-letter words are matched in the same loose form as the text
                            // fields.
                            if (word[i].Length == 2)
                                wordquery.Add(QueryCreator.Create("Modality", word[i], i + 1));
                            else
                                wordquery.Add(QueryCreator.Create("Modality", "**%" + word[i] + "%", i + 1));
                        }
                        if (!NotDate.IsMatch(word[i]))
                        {
                            // A ten-character word of digits and slashes, laid out as yyyy/MM/dd,
                            // is compared exactly against both dates. Words of any other length
                            // match loosely.
                            if (word[i].Length == 10)
                            {
                                wordquery.Add(QueryCreator.Create("PatientBirthDate", word[i], i + 1));
                                wordquery.Add(QueryCreator.Create("StudyDate", word[i], i + 1));
                            }
                            else
                            {
                                wordquery.Add(QueryCreator.Create("PatientBirthDate", "**%" + word[i] + "%", i + 1));
                                wordquery.Add(QueryCreator.Create("StudyDate", "**%" + word[i] + "%", i + 1));
                            }
                        }
                        if (!NotTime.IsMatch(word[i]))
                            wordquery.Add(QueryCreator.Create("StudyTime", "**%" + word[i] + "%", i + 1));
                        querys.Add(new OrQuery(wordquery.ToArray()));
                    }
                }

                querys.AddIfNotNull(QueryCreator.Create("StudyInstanceUID", suids.ToArray()));
                // The PatientID and Modality filters receive the number of search words, or 0 when
                // no words were given.
                querys.AddIfNotNull(QueryCreator.Create("PatientID", pids.ToArray(), word?.Length ?? 0));
                querys.AddIfNotNull(QueryCreator.Create("PatientName", patientName));
                querys.AddIfNotNull(QueryCreator.Create("StudyDescription", studyDescription));
                querys.AddIfNotNull(QueryCreator.Create("StudyID", studyID));
                querys.AddIfNotNull(QueryCreator.Create("PatientAge", patientAge));
                querys.AddIfNotNull(QueryCreator.Create("PatientComments", patientComments));
                // The study date filter is built with the time zone supplied by ApiHandler.
                querys.AddIfNotNull(QueryCreator.Create("StudyDate", studyDate, ApiHandler.GetTimeZone()));
                querys.AddIfNotNull(QueryCreator.Create("StudyTime", studyTime));
                querys.AddIfNotNull(QueryCreator.Create("AccessionNumber", accessionNumber));
                querys.AddIfNotNull(QueryCreator.Create("PatientBirthDate", patientBirthDate));
                querys.AddIfNotNull(QueryCreator.Create("PatientSex", patientSex));
                querys.AddIfNotNull(QueryCreator.Create("AETitle", aetitle));

                if (reportStatus != null && reportStatus.Length > 0)
                {
                    // Report statuses are filtered by their integer enum values.
                    var report = reportStatus.Select((s) => { return (int)s; }).ToArray();
                    querys.AddIfNotNull(QueryCreator.Create("ReportStatus", report));
                }

                // Status names are matched with case ignored, and null or unknown names are
                // skipped. One recognized name is added as it is, and several are ORed together.
                // If none is recognized, the default DeletedAt filter applies, as if no status had
                // been sent.
                if (status != null && status.Length > 0)
                {
                    List<QueryBase> statuss = new List<QueryBase>();
                    foreach (string v in status)
                    {

                        if (v != null)
                        {
                            string value = v.ToLower();
                            switch (value)
                            {
                                // "none" requires Disabled to be non-zero. Every state except
                                // "deleted" uses the DeletedAt flag false, the same as the default
                                // filter.
                                case "none":
                                    IsNullQuery nullq = new IsNullQuery("DeletedAt", false);
                                    FieldQuery disabledq = new FieldQuery("Disabled", SqlOperator.NotEqual, 0);
                                    statuss.Add(new AndQuery(nullq, disabledq));
                                    break;
                                case "deleted":
                                    statuss.Add(new IsNullQuery("DeletedAt", true));
                                    break;
                                // "ready", "inprogress" and "completed" all require Disabled equal
                                // to 0. They differ only in the SendAt and ReceivedAt flags:
                                // false/false, true/false, and ReceivedAt true with SendAt
                                // ignored.
                                case "ready":
                                    disabledq = new FieldQuery("Disabled", SqlOperator.Equal, 0);
                                    IsNullQuery sendq = new IsNullQuery("SendAt", false);
                                    IsNullQuery receiveq = new IsNullQuery("ReceivedAt", false);
                                    statuss.Add(new AndQuery(new IsNullQuery("DeletedAt", false), disabledq, sendq, receiveq));
                                    break;
                                case "inprogress":
                                    disabledq = new FieldQuery("Disabled", SqlOperator.Equal, 0);
                                    sendq = new IsNullQuery("SendAt", true);
                                    receiveq = new IsNullQuery("ReceivedAt", false);
                                    statuss.Add(new AndQuery(new IsNullQuery("DeletedAt", false), disabledq, sendq, receiveq));
                                    break;
                                case "completed":
                                    disabledq = new FieldQuery("Disabled", SqlOperator.Equal, 0);
                                    receiveq = new IsNullQuery("ReceivedAt", true);
                                    statuss.Add(new AndQuery(new IsNullQuery("DeletedAt", false), disabledq, receiveq));
                                    break;
                            }
                        }
                    }

                    if (statuss.Count == 1)
                        querys.Add(statuss[0]);
                    else if (statuss.Count > 1)
                        querys.Add(new OrQuery(statuss.ToArray()));
                    else
                        querys.Add(new IsNullQuery("DeletedAt", false));
                }
                else
                {
                    querys.Add(new IsNullQuery("DeletedAt", false));
                }

                querys.AddIfNotNull(QueryCreator.Create("Modality", modality, word?.Length ?? 0));

                return ApiHandler.SearchModalityWorks(offset, limit, new AndQuery(querys.ToArray()), QueryCreator.CreateOrderBy(orderby));
            });
        }

        /// <summary>
        /// Modality Work를 새로 만듦
        /// </summary>
        /// <param name="patientID">Patient ID</param>
        /// <param name="patientName">Patient 이름</param>
        /// <param name="patientBirthDate">Patient 생년월일</param>
        /// <param name="patientComments">Patient 특이사항</param>
        /// <param name="patientAge">Patient 나이</param>
        /// <param name="studyID">Study ID</param>
        /// <param name="studyDescription">Study 설명</param>
        /// <param name="accessionNumber">Invoice Number</param>
        /// <param name="patientSex">Patient 성별</param>
        /// <param name="studyDate">Study 날짜</param>
        /// <param name="modality">Modality</param>
        /// <param name="aetitle">AE Title</param>
        [PostAttribute]
        public Task<ModalityWork> Create(
            string patientID,
            string patientName,
            string patientBirthDate,
            string patientComments,
            string patientAge,
            string studyID,
            string studyDescription,
            string accessionNumber,
            string patientSex,
            string studyDate,
            string modality,
            string aetitle)
        {
            return Run(() =>
            {
                if (!HasPermission(PermissionNames.WorkListsManupulation))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                // Patient ID and modality are required, and every other field is optional.
                if (string.IsNullOrEmpty(patientID))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                if (string.IsNullOrEmpty(modality))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // The new UID serves both as the record key and as the key used to read the record
                // back.
                UID uid = ApiHandler.CreateNewUID(UIDName.ModalityWork);
                ModalityWork mwork = new ModalityWork(uid.ToString());
                mwork.PatientID = patientID;
                mwork.Modality = modality;

                // A null field keeps the default. A date sent as "" stores an empty date. Any
                // other date must parse and is stored in slash form.
                if (patientName != null)
                    mwork.PatientName = patientName;
                if (patientBirthDate != null)
                {
                    if (patientBirthDate == "")
                    {
                        mwork.PatientBirthDate = "";
                    }
                    else
                    {
                        Date birth;
                        if (!Date.TryParse(patientBirthDate, out birth))
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                        mwork.PatientBirthDate = birth.ToSlashDateString();
                    }
                }

                if (patientComments != null)
                    mwork.PatientComments = patientComments;
                if (patientAge != null)
                    mwork.PatientAge = patientAge;
                if (studyID != null)
                    mwork.StudyID = studyID;
                if (studyDescription != null)
                    mwork.StudyDescription = studyDescription;
                if (accessionNumber != null)
                    mwork.AccessionNumber = accessionNumber;
                if (patientSex != null)
                    mwork.PatientSex = patientSex;
                if (aetitle != null)
                    mwork.AETitle = aetitle;
                if (studyDate != null)
                {
                    if (studyDate == "")
                    {
                        mwork.StudyDate = "";
                    }
                    else
                    {
                        Date study;
                        if (!Date.TryParse(studyDate, out study))
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                        mwork.StudyDate = study.ToSlashDateString();
                    }
                }

                Account acc = GetSignedAccount();
                // The work entry is recorded under the signed account.
                mwork.Account = acc.Id;
                // The default character sets are joined with a backslash, the DICOM separator for
                // multiple values.
                mwork.SpecificCharacterSet = string.Join("\\", ApiHandler.GetDefaultSpecificCharacterSets());
                if (!ApiHandler.AddModalityWork(mwork))
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);

                // The returned entry is the one read back from the store under the new UID.
                return ApiHandler.FindModalityWork(uid.ToString());
            });
        }

        /// <summary>
        /// Modality Work를 수정함
        /// </summary>
        /// <param name="uid">Modality Work의 UID</param>
        /// <param name="patientID">Patient ID</param>
        /// <param name="patientName">Patient 이름</param>
        /// <param name="patientBirthDate">Patient 생년월일</param>
        /// <param name="patientComments">환자 특이 사항</param>
        /// <param name="patientAge">환자 나이</param>
        /// <param name="studyID">Study ID</param>
        /// <param name="studyDescription">Study 설명</param>
        /// <param name="accessionNumber">Invoice Number</param>
        /// <param name="patientSex">환자 성별</param>
        /// <param name="studyDate">Study 날짜</param>
        /// <param name="isDisabled">사용 불가능한 상태인지 여부</param>
        /// <param name="modality">Modality</param>
        /// <param name="aetitle">AE Title</param>
        [PatchAttribute]
        public Task Update(
            string uid,
            string patientID,
            string patientName,
            string patientBirthDate,
            string patientComments,
            string patientAge,
            string studyID,
            string studyDescription,
            string accessionNumber,
            string patientSex,
            string studyDate,
            string isDisabled,
            string modality,
            string aetitle)
        {
            return Run(() =>
            {
                if (!HasPermission(PermissionNames.WorkListsManupulation))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                if (string.IsNullOrEmpty(uid))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);



                ModalityWork mwork = ApiHandler.FindModalityWork(uid);
                if (mwork == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                // Only fields sent as non-null change, and "" clears a date. The record's account
                // is replaced by the caller's.
                if (patientID != null)
                    mwork.PatientID = patientID;

                if (patientName != null)
                    mwork.PatientName = patientName;
                if (patientBirthDate != null)
                {
                    if (patientBirthDate == "")
                    {
                        mwork.PatientBirthDate = "";
                    }
                    else
                    {
                        Date birth;
                        if (!Date.TryParse(patientBirthDate, out birth))
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                        mwork.PatientBirthDate = birth.ToSlashDateString();
                    }
                }
                // isDisabled accepts only "true" or "false", with case ignored. Any other value
                // fails with 400 before UpdateModalityWork is reached.
                if (isDisabled != null)
                {
                    if (isDisabled.ToLower() == "true")
                        mwork.IsDisabled = true;
                    else if (isDisabled.ToLower() == "false")
                        mwork.IsDisabled = false;
                    else
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                if (patientComments != null)
                    mwork.PatientComments = patientComments;
                if (patientAge != null)
                    mwork.PatientAge = patientAge;
                if (studyID != null)
                    mwork.StudyID = studyID;
                if (studyDescription != null)
                    mwork.StudyDescription = studyDescription;
                if (accessionNumber != null)
                    mwork.AccessionNumber = accessionNumber;
                if (patientSex != null)
                    mwork.PatientSex = patientSex;
                if (aetitle != null)
                    mwork.AETitle = aetitle;
                if (studyDate != null)
                {
                    if (studyDate == "")
                    {
                        mwork.StudyDate = "";
                    }
                    else
                    {
                        Date study;
                        if (!Date.TryParse(studyDate, out study))
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                        mwork.StudyDate = study.ToSlashDateString();
                    }
                }
                if (modality != null)
                    mwork.Modality = modality;

                Account acc = GetSignedAccount();
                mwork.Account = acc.Id;
                if (!ApiHandler.UpdateModalityWork(mwork))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
            });
        }

        /// <summary>
        /// Modality Work를 삭제함
        /// </summary>
        /// <param name="uid">Modality Work의 UID</param>
        [DeleteAttribute]
        public Task Delete(string uid)
        {
            return Run(() =>
            {
                if (!HasPermission(PermissionNames.WorkListsManupulation))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                if (string.IsNullOrEmpty(uid))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // Looking the entry up first lets a missing UID answer 404 rather than a failed
                // delete.
                ModalityWork mwork = ApiHandler.FindModalityWork(uid);
                if (mwork == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                if (!ApiHandler.DeleteModalityWork(mwork))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
            });
        }
    }
}
