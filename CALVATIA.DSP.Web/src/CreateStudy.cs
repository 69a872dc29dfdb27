/*
 * Exposes REST endpoints to upload files as a new study holding one series, to read the progress
 * of such an upload, and to cancel it. Request reads the raw multipart body from the OWIN
 * environment and writes its file parts into an Import folder under the account's temp folder. It
 * then reads the form fields, appends them to an attached API event, and validates them. Finally
 * it builds a Study and a Series with freshly created UIDs and hands them, with the file list, to
 * ApiHandler.CreateSeries, whose status it returns. Find and Cancel look the status up by
 * lower-cased id.
 */
using CALVATIA.DICOM3;
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using LightNode.Server;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO;

namespace CALVATIA.DSP.Web {
  public class CreateStudy : SignedApiContract {
    #region REST
    [Delete]
    public async Task Cancel(string id) => await Run(() => {
      if(!this.HasPermission(PermissionNames.ImportStudy)) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
      if(String.IsNullOrEmpty(id)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
      // Existence is checked with the lower-cased id, while CancelCreate receives the id exactly
      // as sent.
      if(ApiHandler.FindCreateStatus(id.ToLower()) == null) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
      // A status that exists but cannot be cancelled yields BadRequest, so the caller can tell it
      // apart from NotFound.
      if(!ApiHandler.CancelCreate(id)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
    });

    [Get]
    public async Task<CreateStatus> Find(string id) => await Run(() => {
      if(!this.HasPermission(PermissionNames.ImportStudy)) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
      if(String.IsNullOrEmpty(id)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
      var status = ApiHandler.FindCreateStatus(id.ToLower());
      if(status == null) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
      return status;
    });

    [Post]
    public async Task<CreateStatus> Request() => await Run(async () => {
      if(!this.HasPermission(PermissionNames.ImportStudy)) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
      IDictionary<string, string[]> headers = this.Environment["owin.RequestHeaders"] as IDictionary<string, string[]>;
      // Only the first Content-Type value is inspected, case-insensitively, so a value such as
      // "multipart/form-data; boundary=xyz" passes.
      if(headers["Content-Type"] == null || headers["Content-Type"].Length == 0 || !headers["Content-Type"][0].ToLower().Contains("multipart/form-data")) {
        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
      }
      Stream requestStream = this.Environment["owin.RequestBody"] as Stream;
      if(requestStream == null) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
      // Rewinding a seekable body lets the multipart parser see it from the start even if it was
      // read before.
      if(requestStream.CanSeek) requestStream.Position = 0;
      StreamContent content = new StreamContent(requestStream);
      string tmp = Path.Combine(ApiHandler.GetAccountTempFolder(SignedId), "Import");
      // The provider writes file parts straight into this folder, so it must exist before the body
      // is read.
      tmp.CreateDirectoryIfNotExists();
      // The parser takes the part boundary from this header, so the original Content-Type must be
      // copied onto the wrapping content.
      content.Headers.Add("Content-Type", headers["Content-Type"][0]);
      // File parts land on disk as temp files listed in FileData, and plain fields are kept in
      // FormData.
      MultipartFormDataStreamProvider provider = await content.ReadAsMultipartAsync(new MultipartFormDataStreamProvider(tmp));

      // Collects "Name:value" lines, one per field, for the event log; a field that was not sent
      // appears with an empty value.
      string param = "";

      // A missing form field comes back as null, which the checks below treat as "not supplied",
      // unlike an empty string.
      string PatientID = provider.FormData["PatientID"];
      param += "PatientID:" + PatientID + System.Environment.NewLine;
      string PatientName = provider.FormData["PatientName"];
      param += "PatientName:" + PatientName + System.Environment.NewLine;
      string PatientSex = provider.FormData["PatientSex"];
      param += "PatientSex:" + PatientSex + System.Environment.NewLine;
      string PatientAge = provider.FormData["PatientAge"];
      param += "PatientAge:" + PatientAge + System.Environment.NewLine;
      string PatientBirthDate = provider.FormData["PatientBirthDate"];
      param += "PatientBirthDate:" + PatientBirthDate + System.Environment.NewLine;
      string PatientComments = provider.FormData["PatientComments"];
      param += "PatientComments:" + PatientComments + System.Environment.NewLine;
      string StudyID = provider.FormData["StudyID"];
      param += "StudyID:" + StudyID + System.Environment.NewLine;
      string StudyDescription = provider.FormData["StudyDescription"];
      param += "StudyDescription:" + StudyDescription + System.Environment.NewLine;
      string AccessionNumber = provider.FormData["AccessionNumber"];
      param += "AccessionNumber:" + AccessionNumber + System.Environment.NewLine;
      string StudyDate = provider.FormData["StudyDate"];
      param += "StudyDate:" + StudyDate + System.Environment.NewLine;
      string StudyTime = provider.FormData["StudyTime"];
      param += "StudyTime:" + StudyTime + System.Environment.NewLine;
      string AETitle = provider.FormData["AETitle"];
      param += "AETitle:" + AETitle + System.Environment.NewLine;
      string PerformingPhysicianName = provider.FormData["PerformingPhysicianName"];
      param += "PerformingPhysicianName:" + PerformingPhysicianName + System.Environment.NewLine;
      string ReferringPhysicianName = provider.FormData["ReferringPhysicianName"];
      param += "ReferringPhysicianName:" + ReferringPhysicianName + System.Environment.NewLine;
      string InstitutionName = provider.FormData["InstitutionName"];
      param += "InstitutionName:" + InstitutionName + System.Environment.NewLine;
      string Modality = provider.FormData["Modality"];
      param += "Modality:" + Modality + System.Environment.NewLine;
      string SeriesDescription = provider.FormData["SeriesDescription"];
      param += "SeriesDescription:" + SeriesDescription + System.Environment.NewLine;
      string SeriesNumber = provider.FormData["SeriesNumber"];
      param += "SeriesNumber:" + SeriesNumber + System.Environment.NewLine;
      string BodyPartExamined = provider.FormData["BodyPartExamined"];
      param += "BodyPartExamined:" + BodyPartExamined + System.Environment.NewLine;
      string SeriesDate = provider.FormData["SeriesDate"];
      param += "SeriesDate:" + SeriesDate + System.Environment.NewLine;
      string SeriesTime = provider.FormData["SeriesTime"];
      param += "SeriesTime:" + SeriesTime + System.Environment.NewLine;
      // The fields are logged before any validation, so rejected requests still leave their input
      // on the event.
      if(this.Environment.ContainsKey("APIEvent")) {
        Event evt = this.Environment["APIEvent"] as Event;
        if(evt != null) {
          evt.Content = evt.Content + System.Environment.NewLine + param;
        }
      }
      // Cleared so the second log block holds only the uploaded file names.
      param = "";

      // Only PatientID and PatientName are mandatory, and an empty string still counts as present.
      if(PatientID == null || PatientName == null) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
      // Optional dates and times are validated only when non-empty; the parsed value is discarded
      // and the raw string is stored.
      if(PatientBirthDate != null && PatientBirthDate != "") {
        Date date;
        if(!Date.TryParse(PatientBirthDate, out date)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
      }
      // Sex must be exactly "O", "F" or "M", case-sensitive, or be absent or empty.
      if(PatientSex != null && PatientSex != "" && PatientSex != "O" && PatientSex != "F" && PatientSex != "M") throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
      if(StudyDate != null && StudyDate != "") {
        Date date;
        if(!Date.TryParse(StudyDate, out date)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
      }
      if(StudyTime != null && StudyTime != "") {
        Time time = default(Time);
        if(!Time.TryParse(StudyTime, out time)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
      }
      // Each request gets a new study UID, so uploading the same patient twice creates two
      // separate studies.
      var uid = ApiHandler.CreateNewUID(UIDName.Study).ToString();
      var study = new Study();
      study.StudyInstanceUID = uid;
      study.AccessionNumber = AccessionNumber;
      study.AETitle = AETitle;
      study.InstitutionName = InstitutionName;
      study.PatientAge = PatientAge;
      study.PatientBirthDate = PatientBirthDate;
      study.PatientComments = PatientComments;
      study.PatientID = PatientID ?? throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
      study.PatientName = PatientName ?? throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
      study.PatientSex = PatientSex;
      study.PerformingPhysicianName = PerformingPhysicianName;
      study.ReferringPhysicianName = ReferringPhysicianName;
      study.StudyDate = StudyDate;
      study.StudyTime = StudyTime;
      study.StudyDescription = StudyDescription;
      study.StudyID = StudyID;
      // An absent SeriesDate inherits the study's date, an empty one stays empty without a check,
      // and any other value must parse.
      if(SeriesDate == null) SeriesDate = study.StudyDate;
      else if(SeriesDate != "") {
        Date date;
        if(!Date.TryParse(SeriesDate, out date)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
      }
      // SeriesTime follows the same rule, falling back to StudyTime when absent.
      if(SeriesTime == null) SeriesTime = study.StudyTime;
      else if(SeriesTime != "") {
        Time time = default(Time);
        if(!Time.TryParse(SeriesTime, out time)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
      }
      // An absent modality becomes "OT", but an empty string is kept as it is.
      if(Modality == null) Modality = "OT";
      int? sn = null;
      int isn;
      // A non-numeric series number such as "abc" is not rejected; the series just gets no number.
      if(SeriesNumber != null && SeriesNumber != "" && Int32.TryParse(SeriesNumber, out isn)) {
        sn = isn;
      }
      // The series is tied to the new study through its StudyInstanceUID and carries the same
      // PatientID.
      var seriesUid = ApiHandler.CreateNewUID(UIDName.Series).ToString();
      var series = new Series();
      series.SeriesInstanceUID = seriesUid;
      series.StudyInstanceUID = study.StudyInstanceUID;
      series.SeriesTime = SeriesTime;
      series.SeriesDate = SeriesDate;
      series.Modality = Modality;
      series.BodyPartExamined = BodyPartExamined;
      series.PatientID = study.PatientID;
      series.SeriesDescription = SeriesDescription;
      series.SeriesNumber = sn;
      
      var additionFiles = new List<UploadedFile>();
      foreach(var file in provider.FileData) {
        // Pairs the temp path on disk with the file name the client gave in the part's
        // Content-Disposition header.
        additionFiles.Add(new UploadedFile(file.LocalFileName, file.Headers.ContentDisposition.FileName));
        param += "File:" + file.Headers.ContentDisposition.FileName + System.Environment.NewLine;
      }

      if(this.Environment.ContainsKey("APIEvent")) {
        Event evt = this.Environment["APIEvent"] as Event;
        if(evt != null) {
          evt.Content = evt.Content + System.Environment.NewLine + param;
        }
      }
      // At least one file is required; this check follows the file-name logging, so that log
      // happens even for rejected requests.
      if(additionFiles.Count == 0) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
      var request = new CreateSeriesRequest();
      request.Files = additionFiles.ToArray();
      Account account = this.GetSignedAccount();
      // The signed account's Id goes on the request, and AETitle is passed to CreateSeries
      // separately as well as on the study.
      request.Account = account.Id;
      return ApiHandler.CreateSeries(series, study, AETitle, request);
    });
    #endregion
  }
}
