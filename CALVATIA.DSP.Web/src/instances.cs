using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CALVATIA.DSP.Web
{
    using CALVATIA.DSP.Entities;
    using CALVATIA.ServiceModel;
    using LightNode.Core;
    using LightNode.Server;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Threading.Tasks;

    /// <summary>
    /// For accounts without view-all rights, most endpoints here look up the instance's study and
    /// ask CanSeeStudy. A denied study answers 404, the same as an unknown instance, so the caller
    /// cannot tell the two apart.
    /// </summary>
    public class Instances : SignedApiContract
    {
        [Post]
        public Task<ImportResult> CXRAI(string uid, string id)
        {
            return Run(async () =>
            {
                if (!this.HasPermission(PermissionNames.IncomingUpload))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }

                // The feature is available only when this executable exists on the server. Without
                // it the request answers 403 before any input is checked.
                var cxrai = System.IO.File.Exists(@"C:\konicaminolta\CXRAI\bin\CXRAI64.exe");
                if (!cxrai)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Forbidden); // 기능 없음
                }

                if (string.IsNullOrEmpty(uid))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest); // 요청값이 올바르지 않음
                }

                // For a "m.." prefix, everything up to and including the first dot after the
                // prefix is dropped. "m..abc.1.2.3" becomes "1.2.3". With no further dot, IndexOf
                // returns -1, so "m..123" becomes "123". The length guard keeps Substring(0, 3)
                // from throwing on uids shorter than three characters.
                var oid = uid;
                if (uid.Length > 2 && uid.Substring(0, 3) == "m..")
                {
                    var l = uid.Substring(3);
                    oid = l.Substring(l.IndexOf('.') + 1);
                }

                var f = ApiHandler.FindInstance(oid);
                if (f == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound); // 요청한 내용을 찾을수가 없음
                }

                if (!this.CanViewAll())
                {
                    var study = ApiHandler.FindStudy(f.StudyInstanceUID);
                    var me = this.GetSignedAccount();
                    if (!this.ApiHandler.CanSeeStudy(me, SignedRole, SignedInstitution, study, GuestAccessKey))
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.NotFound); // 요청한 내용을 찾을수가 없음
                    }
                }


                var path = await this.ApiHandler.GetFile(f);

                if (string.IsNullOrEmpty(path))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound); // 요청한 내용을 찾을수가 없음
                }

                // A path that resolves but has no file behind it answers 500, not 404.
                if (!new FileInfo(path).Exists)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError); // 요청한 내용을 찾을수가 없음
                }

                // The run limit is checked last, after the instance, access and file have all been
                // confirmed. Going over the limit answers 402.
                if (ApiHandler.LimitOverCXRAI())
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.PaymentRequired); // 실행 횟수 오버
                }

                return await this.ApiHandler.CXRAI(path, SignedInstitution.No, f, SignedId);
            });
        }

        [Post]
        public Task<ImportResult[]> Import()
        {
            return Run(
                async () =>
                {
                    if (!this.HasPermission(PermissionNames.IncomingUpload))
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                    }

                    // Only the first Content-Type value is inspected. It must contain
                    // multipart/form-data, compared case-insensitively.
                    var headers = Environment["owin.RequestHeaders"] as IDictionary<string, string[]>;
                    if (headers["Content-Type"] == null || headers["Content-Type"].Length == 0 ||
                        !headers["Content-Type"][0].ToLower().Contains("multipart/form-data"))
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest); // 요청값이 올바르지 않음    
                    }

                    var requestStream = Environment["owin.RequestBody"] as Stream;
                    if (requestStream == null)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                        // 요청값이 올바르지 않음    
                    }

                    // A seekable body is rewound so parsing starts at byte 0. A non-seekable body
                    // is parsed from wherever it currently stands.
                    if (requestStream.CanSeek)
                    {
                        requestStream.Position = 0;
                    }

                    var content = new StreamContent(requestStream);

                    var uploadFolder = Path.Combine(this.ApiHandler.GetAccountTempFolder(SignedId), "Import");
                    uploadFolder.CreateDirectoryIfNotExists();

                    // ReadAsMultipartAsync needs the boundary parameter from the request's
                    // Content-Type, so the header is copied onto the StreamContent.
                    content.Headers.Add("Content-Type", headers["Content-Type"][0]);
                    // The provider writes each file part into the account's Import temp folder and
                    // collects the non-file fields in FormData.
                    var provider = new MultipartFormDataStreamProvider(uploadFolder);
                    await content.ReadAsMultipartAsync(provider);
                    List<ImportResult> result = new List<ImportResult>();

                    // FormData returns null for a field that was not sent. An empty string means
                    // the field was sent empty, and it still triggers the edit step below. Every
                    // field is appended to the log text.
                    var patientID = provider.FormData["PatientID"];
                    var log = "PatientID:" + patientID + System.Environment.NewLine;
                    var patientName = provider.FormData["PatientName"];
                    log += "PatientName:" + patientName + System.Environment.NewLine;
                    var patientBirthDate = provider.FormData["PatientBirthDate"];
                    log += "PatientBirthDate:" + patientBirthDate + System.Environment.NewLine;
                    var accessionNumber = provider.FormData["AccessionNumber"];
                    log += "AccessionNumber:" + accessionNumber + System.Environment.NewLine;
                    var patientComments = provider.FormData["PatientComments"];
                    log += "PatientComments:" + patientComments + System.Environment.NewLine;
                    var aeTitle = provider.FormData["AETitle"];
                    log += "AETitle:" + aeTitle + System.Environment.NewLine;
                    var uploader = provider.FormData["Uploader"];
                    log += "Uploader:" + uploader + System.Environment.NewLine;

                    var prefixPatientID = provider.FormData["PrefixPatientID"];
                    log += "PrefixPatientID:" + prefixPatientID + System.Environment.NewLine;

                    var prefixPatientName = provider.FormData["PrefixPatientName"];
                    log += "PrefixPatientName:" + prefixPatientName + System.Environment.NewLine;

                    var prefixPatientComments = provider.FormData["PrefixPatientComments"];
                    log += "PrefixPatientComments:" + prefixPatientComments + System.Environment.NewLine;

                    var prefixAccessionNumber = provider.FormData["PrefixAccessionNumber"];
                    log += "PrefixAccessionNumber:" + prefixAccessionNumber + System.Environment.NewLine;

                    // The Uploader form field only reaches the log. The value used for conversion
                    // and import is always the signed-in account id.
                    var me = GetSignedAccount();
                    uploader = me.Id;


                    var institutionName = provider.FormData["InstitutionName"];
                    log += "InstitutionName:" + institutionName + System.Environment.NewLine;

                    foreach (var file in provider.FileData)
                    {
                        var filePath = file.LocalFileName;
                        log += "File:" + file.Headers.ContentDisposition.FileName + System.Environment.NewLine;
                        // When conversion produces a new file, the original temp file is removed.
                        // A failed delete is only logged and does not stop the import.
                        var newFilePath = await ApiHandler.ToJpegLossLessAsync(filePath, uploader);
                        if (newFilePath != filePath)
                        {
                            try
                            {
                                File.Delete(filePath);
                            }
                            catch(Exception ex)
                            {
                                Error("FailedImportDeleteTempFile2: " + filePath, ex);
                            }
                            filePath = newFilePath;
                        }

                        // The edit step runs only when at least one of these fields was sent. An
                        // empty result records InvalidUIDError for that file and skips the import.
                        // After a successful edit, only the edited copy is imported.
                        if (prefixPatientID != null || prefixPatientName != null || prefixPatientComments != null || prefixAccessionNumber != null ||
                            patientComments != null || patientID != null || patientName != null || accessionNumber != null || aeTitle != null || institutionName != null || patientBirthDate != null)
                        {
                            newFilePath = ApiHandler.EditFromFile(SignedId, filePath, patientID, patientName, accessionNumber, aeTitle, institutionName, patientBirthDate,
                                patientComments,
                                prefixPatientID, prefixPatientName, prefixPatientComments, prefixAccessionNumber);
                            if (string.IsNullOrEmpty(newFilePath))
                            {
                                result.Add(new ImportResult(ImportStatus.InvalidUIDError, file.Headers.ContentDisposition.FileName));
                                continue;
                            }

                            File.Delete(filePath);
                            filePath = newFilePath;    
                        }

                        var r = DBMethod.OtherServer;

                        // Failed imports are still added to the results, so the array holds one
                        // entry per processed file, in upload order. A BackupErrorException is
                        // unpacked so each inner exception is logged separately.
                        var u = ApiHandler.Import(filePath, file.Headers.ContentDisposition.FileName, r, uploader, this.SignedInstitution?.No);
                        if (u.Status != ImportStatus.Success)
                        {
                            var msg = "FailedToSaveData: " + ApiHandler.GetImportStatusMessage(u.Status);
                            if (u.Exception != null)
                            {
                                if (u.Exception is BackupErrorException be)
                                {
                                    foreach (var ex in be.Exceptions)
                                    {
                                        Error(msg, ex);
                                    }
                                }
                                else
                                {
                                    Error(msg, u.Exception);
                                }
                            }
                            else
                            {
                                Warning(msg);
                            }
                        }

                        result.Add(u);

                        // The imported temp file is removed whatever the import status was. A
                        // failed delete is only logged.
                        try
                        {
                            File.Delete(filePath);
                        }
                        catch (Exception ex)
                        {
                            Error("FailedImportDeleteTempFile1: " + filePath, ex);
                        }
                    }

                    // The collected field log is appended to the request's event content when one
                    // is present.
                    if (Environment.ContainsKey("APIEvent"))
                    {
                        if (Environment["APIEvent"] is Event ev)
                        {
                            ev.Content = ev.Content + System.Environment.NewLine + log;
                        }
                    }

                    return result.ToArray();
                }
             );
        }

        [Get]
        public Task<ElementItem[]> MetaData(string uid)
        {
            return Run(
                async () =>
                {
                    // The fixed guest id bypasses the UserSearch permission. The study check below
                    // still applies to it.
                    if (SignedId != "sonicdicom_media_guest" && !HasPermission(PermissionNames.UserSearch))
                    {
                        throw new ReturnStatusCodeException(System.Net.HttpStatusCode.Unauthorized);
                    }

                    if (string.IsNullOrEmpty(uid))
                    {
                        throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);
                    }

                    var oid = uid;
                    if (uid.Length > 2 && uid.Substring(0, 3) == "m..") 
                    {
                        var l = uid.Substring(3);
                        oid = l.Substring(l.IndexOf('.') + 1);
                    }

                    // Only restricted accounts get an existence check here. For view-all accounts
                    // a missing instance shows up as a null result from GetMetaData, which also
                    // answers 404.
                    if (!this.CanViewAll())
                    {
                        var i = ApiHandler.FindInstance(oid);
                        if (i == null)
                        {
                            throw new ReturnStatusCodeException(HttpStatusCode.NotFound); // 요청한 내용을 찾을수가 없음
                        }
                        var study = ApiHandler.FindStudy(i.StudyInstanceUID);
                        var me = this.GetSignedAccount();
                        if (!this.ApiHandler.CanSeeStudy(me, this.SignedRole, this.SignedInstitution, study, GuestAccessKey))
                        {
                            throw new ReturnStatusCodeException(HttpStatusCode.NotFound); // 요청한 내용을 찾을수가 없음
                        }
                    }

                    var result = await ApiHandler.GetMetaData(oid);
                    if (result == null)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.NotFound); // 요청한 내용을 찾을수가 없음
                    }

                    return result;
                }
            );
        }

        [Get]
        public Task Download(string uid)
        {
            return Run(
                async () =>
                {
                    if (!this.HasPermission(PermissionNames.UseDownload))
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized); // 파일 다운로드 기능 사용 권한 설정되어 있지 않음
                    }

                    if (string.IsNullOrEmpty(uid))
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest); // 요청값이 올바르지 않음
                    }

                    var oid = uid;
                    if (uid.Length > 2 && uid.Substring(0, 3) == "m..") 
                    {
                        var l = uid.Substring(3);
                        oid = l.Substring(l.IndexOf('.') + 1);
                    }

                    var f = ApiHandler.FindInstance(oid);
                    if (f == null)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.NotFound); // 요청한 내용을 찾을수가 없음
                    }

                    if (!this.CanViewAll())
                    {
                        var study = ApiHandler.FindStudy(f.StudyInstanceUID);
                        var me = this.GetSignedAccount();
                        if (!this.ApiHandler.CanSeeStudy(me, SignedRole, SignedInstitution, study, GuestAccessKey))
                        {
                            throw new ReturnStatusCodeException(HttpStatusCode.NotFound); // 요청한 내용을 찾을수가 없음
                        }
                    }

                    var path = await this.ApiHandler.GetFile(f);

                    if (string.IsNullOrEmpty(path))
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.NotFound); // 요청한 내용을 찾을수가 없음
                    }

                    // An existing file is streamed to the response. A path with no file behind it
                    // answers 500.
                    var file = new FileInfo(path);
                    if (file.Exists)
                    {
                        await WriteFileToOwin(file);
                        return;
                    }

                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError); // 요청한 내용을 찾을수가 없음
                }
            );
        }

        [Get]
        public Task<SearchedItems<Instance>> Search(int offset, int limit,
            string studyInstanceUID, string seriesInstanceUID, string sopInstanceUID, string patientID,
            string accessionNumber, string instanceNumber, string aetitle,
            string referringphysicianname, string performingPhysicianName, string method, string[] orderby)
        {
            return this.Run(
                () =>
                {
                    var queries = new List<QueryBase>();
                    queries.AddIfNotNull(QueryCreator.Create("StudyInstanceUID", studyInstanceUID));
                    queries.AddIfNotNull(QueryCreator.Create("SeriesInstanceUID", seriesInstanceUID));
                    queries.AddIfNotNull(QueryCreator.Create("SOPInstanceUID", sopInstanceUID));
                    queries.AddIfNotNull(QueryCreator.Create("PatientID", patientID));
                    queries.AddIfNotNull(QueryCreator.Create("AccessionNumber", accessionNumber));
                    queries.AddIfNotNull(QueryCreator.Create("InstanceNumber", instanceNumber));
                    queries.AddIfNotNull(QueryCreator.Create("Method", method));
                    queries.AddIfNotNull(QueryCreator.Create("AETitle", aetitle));
                    queries.AddIfNotNull(QueryCreator.Create("PerformingPhysicianName", performingPhysicianName));
                    // Restricted accounts always get the share filter, so their query list is
                    // never empty. The referring physician filter is honoured only for view-all
                    // accounts and ignored for everyone else.
                    if (!this.CanViewAll())
                    {
                        var me = this.GetSignedAccount();
                        queries.Add(QueryCreator.CreateFilter(me, SignedRole, SignedInstitution, ApiHandler.GetShareInSubQueryText(SignedId,SignedRole.No,SignedInstitution.No, GuestAccessKey)));
                    }
                    else
                    {
                        queries.AddIfNotNull(QueryCreator.Create("ReferringPhysicianName", referringphysicianname));
                    }

                    // This is reachable only for view-all accounts that gave no filter. They get
                    // an empty page with total 0 instead of every instance.
                    if (queries.Count == 0)
                    {
                        return new SearchedItems<Instance>(new Instance[0], 0, offset, 0);
                    }

                    return ApiHandler.SearchInstances(offset, limit, new AndQuery(queries.ToArray()), QueryCreator.CreateOrderBy(orderby));
                }
                );
        }

        [Get]
        public Task<Instance> Find(string uid)
        {
            return this.Run(
                () =>
                {
                    if (string.IsNullOrEmpty(uid))
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest); // 요청값이 올바르지 않음
                    }

                    // Unlike the other endpoints, the uid is used as given, with no "m.." prefix
                    // handling.
                    var r = ApiHandler.FindInstance(uid);
                    if (r == null)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                    }
                    // The patient name is blanked on the returned object for teleradiology
                    // accounts, before the access check runs.
                    if (this.IsTeleradiologyCompany || this.IsTeleradiologyRadiologist)
                    {
                        r.PatientName = "";
                    }
                    if (!this.CanViewAll())
                    {
                        var study = ApiHandler.FindStudy(r.StudyInstanceUID);
                        var me = this.GetSignedAccount();
                        if (!this.ApiHandler.CanSeeStudy(me, SignedRole, SignedInstitution, study, GuestAccessKey))
                        {
                            throw new ReturnStatusCodeException(HttpStatusCode.NotFound); // 요청한 내용을 찾을수가 없음
                        }
                    }

                    return r;
                }
                );
        }

        [Get]
        public Task<Instance[]> FromStudy(string uid, string[] orderby)
        {
            return this.Run(
                () =>
                {
                    if (string.IsNullOrEmpty(uid))
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    }
                    var is1 = ApiHandler.FindInstancesFromStudy(uid, QueryCreator.CreateOrderBy(orderby));
                    if (this.IsTeleradiologyCompany || this.IsTeleradiologyRadiologist)
                    {
                        foreach (var itm in is1)
                        {
                            itm.PatientName = "";
                        }
                    }
                    if (!this.CanViewAll())
                    {
                        var study = ApiHandler.FindStudy(uid);

                        var me = this.GetSignedAccount();
                        // A denied study yields an empty array here, not 404.
                        return this.ApiHandler.CanSeeStudy(me, SignedRole, SignedInstitution, study, GuestAccessKey) ? is1 : new Instance[0];
                    }

                    return is1;
                }
            );
        }

        [Get]
        public Task<Instance[]> FromSeries(string uid, string[] orderby)
        {
            return this.Run(
                () =>
                {
                    if (string.IsNullOrEmpty(uid))
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    }

                    var is1 = ApiHandler.FindInstancesFromSeries(uid, QueryCreator.CreateOrderBy(orderby));
                    if (this.IsTeleradiologyCompany || this.IsTeleradiologyRadiologist)
                    {
                        foreach (var itm in is1)
                        {
                            itm.PatientName = "";
                        }
                    }
                    if (!this.CanViewAll())
                    {
                        // An empty series is returned without a study lookup. Otherwise the whole
                        // array is judged by the study of its first element.
                        if (is1.Length == 0)
                        {
                            return is1;
                        }

                        var study = ApiHandler.FindStudy(is1[0].StudyInstanceUID);
                        var me = this.GetSignedAccount();
                        return this.ApiHandler.CanSeeStudy(me, SignedRole, SignedInstitution, study, GuestAccessKey) ? is1 : new Instance[0];
                    }

                    return is1;
                }
            );
        }


        [Get]
        public Task<Instance[]> CoronalFromSeries(string id, string uid)
        {
            return this.Run(
                async () =>
                {
                    if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(uid))
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest); // 요청값이 올바르지 않음
                    }

                    // The handler receives the signed id. The only adjustment made here is
                    // blanking patient names for teleradiology accounts.
                    var instances = await this.ApiHandler.FindCoronalInstancesFromSeries(SignedId, id, uid);
                    if (this.IsTeleradiologyCompany || this.IsTeleradiologyRadiologist)
                    {
                        foreach (var itm in instances)
                        {
                            itm.PatientName = "";
                        }
                    }
                    return instances;
                }
            );
        }

        [Get]
        public Task<Instance[]> SagittalFromSeries(string id, string uid)
        {
            return this.Run(
                async () =>
                {
                    if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(uid))
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest); // 요청값이 올바르지 않음
                    }

                    var instances = await this.ApiHandler.FindSagittalInstancesFromSeries(SignedId, id, uid);
                    if (this.IsTeleradiologyCompany || this.IsTeleradiologyRadiologist)
                    {
                        foreach (var itm in instances)
                        {
                            itm.PatientName = "";
                        }
                    }
                    return instances;
                }
            );
        }

        [Get]
        public Task Thumbnail(string uid)
        {
            return Run(
                async () =>
                {
                    if (string.IsNullOrEmpty(uid))
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest); // 요청값이 올바르지 않음
                    }

                    var instance = ApiHandler.FindInstance(uid);
                    if (instance is null)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                    }
                    if (!this.CanViewAll())
                    {
                        var study = ApiHandler.FindStudy(instance.StudyInstanceUID);
                        var me = this.GetSignedAccount();
                        if (!this.ApiHandler.CanSeeStudy(me, this.SignedRole, this.SignedInstitution, study, this.GuestAccessKey))
                        {
                            throw new ReturnStatusCodeException(HttpStatusCode.NotFound); // 요청한 내용을 찾을수가 없음
                        }
                    }

                    MemoryStream memory = new MemoryStream();
                    // Any exception is caught inside the delegate and returned as a value, so the
                    // code below decides the response. The double await unwraps first the task
                    // returned by StartNewSta, then the task of the async delegate.
                    Exception ex = await await Task.Factory.StartNewSta(async () =>
                    {
                        Exception e = null;
                        try
                        {
                            if(!await ApiHandler.GetInstanceImage(this.SignedId, instance, memory))
                            {
                                throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
                            }
                        }
                        catch(Exception ex2)
                        {
                            e = ex2;
                        }
                        return e;
                    });
                    // A non-zero position means image bytes were written, and it is reset to 0
                    // before streaming as JPEG. An empty stream with no error answers 500. A
                    // captured error, including the 500 thrown when rendering reports failure, is
                    // rethrown.
                    if(memory.Position != 0 && ex == null)
                    {
                        memory.Position = 0;
                        await WriteStreamToOwin(memory, "image/jpeg", "");
                    }
                    else
                    {
                        memory.Dispose();
                        memory = null;
                        if (ex != null)
                        {
                            throw ex;
                        }
                        throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
                    }
                    return;
                }
            );
        }
    }
}
