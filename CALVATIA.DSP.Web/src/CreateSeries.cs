/*
 * Handles web API calls that create a new series under an existing study from a multipart upload,
 * report the status of that creation, and cancel it. Request checks the upload permission and the
 * multipart content type, writes the uploaded file parts to a per-account temporary "Create"
 * folder, and reads the series fields from the form data. It adds those fields and the file names
 * to the request's API event when one is present. It then checks that the study exists and is
 * visible to the caller, and passes the series, study, AE title and file list to
 * ApiHandler.CreateSeries. Find and Cancel need the same permission and return 404 when no create
 * status matches the lowercased id.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Collections;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;
using Jil;
using LightNode.Server;

using System.Dynamic;
using System.IO.Ports;
using System.Windows;

using CALVATIA.DICOM3;
using CALVATIA.DICOM3.Imaging;

using CALVATIA.DSP;
using CALVATIA.DSP.Entities;

namespace CALVATIA.DSP.Web
{
	public class CreateSeries : CALVATIA.DSP.Web.SignedApiContract
	{
	
		/// <summary>
		/// Accepts a multipart POST and returns the create status from ApiHandler.CreateSeries;
		/// each rejection is raised as a ReturnStatusCodeException carrying the HTTP status.
		/// </summary>
		[LightNode.Server.Post]
		public Task<CALVATIA.DSP.Entities.CreateStatus> Request()
		{
			return Run<CALVATIA.DSP.Entities.CreateStatus>(async () =>
			{
				// The permission check runs before the body is touched, so an unauthorized call
				// never writes files to the temp folder.
				if (!HasPermission(CALVATIA.DSP.Entities.PermissionNames.UploadNewData))
					throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);


				var headers = Environment["owin.RequestHeaders"] as IDictionary<string, string[]>;
				// Only the first Content-Type value is checked, case-insensitively, so
				// "Multipart/Form-Data; boundary=..." passes.
				if (!headers.ContainsKey("Content-Type") || headers["Content-Type"] == null || headers["Content-Type"].Length == 0 || !headers["Content-Type"][0].ToLower().Contains("multipart/form-data"))
					throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);


				var body = Environment["owin.RequestBody"] as Stream;
				if (body == null)
					throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

				// Rewinding lets parsing start at the first byte even if earlier pipeline code has
				// already read a seekable body.
				if (body.CanSeek)
					body.Position = 0;


				var content = new StreamContent(body);
				var resultDir = Path.Combine(ApiHandler.GetAccountTempFolder(SignedId), "Create");
				StringExtensions.CreateDirectoryIfNotExists(resultDir);

				// StreamContent does not carry the request headers, so the Content-Type with its
				// boundary is copied over; without it ReadAsMultipartAsync cannot split the parts.
				content.Headers.Add("Content-Type", headers["Content-Type"][0]);
				// The provider writes each file part to disk under resultDir and collects the
				// plain form fields into FormData.
				var provider = new MultipartFormDataStreamProvider(resultDir);
				var result = await content.ReadAsMultipartAsync(provider);


				// A field missing from the form reads as null here, which later code treats
				// differently from an empty string.
				String StudyInstanceUID = result.FormData["StudyInstanceUID"];
				String AETitle = result.FormData["AETitle"];
				String Modality = result.FormData["Modality"];
				String SeriesDescription = result.FormData["SeriesDescription"];
				String SeriesNumber = result.FormData["SeriesNumber"];
				String BodyPartExamined = result.FormData["BodyPartExamined"];
				String SeriesDate = result.FormData["SeriesDate"];
				String SeriesTime = result.FormData["SeriesTime"];

				// The log text is built before any validation, so rejected requests still record
				// the fields they sent.
				String str = @"StudyInstanceUID:" + StudyInstanceUID + System.Environment.NewLine;
				str += @"AETitle:" + AETitle + System.Environment.NewLine;
				str += @"Modality:" + Modality + System.Environment.NewLine;
				str += @"SeriesDescription:" + SeriesDescription + System.Environment.NewLine;
				str += @"SeriesNumber:" + SeriesNumber + System.Environment.NewLine;
				str += @"BodyPartExamined:" + BodyPartExamined + System.Environment.NewLine;
				str += @"SeriesDate:" + SeriesDate + System.Environment.NewLine;
				str += @"SeriesTime:" + SeriesTime + System.Environment.NewLine;


				if (this.Environment.ContainsKey("APIEvent"))
				{
					var apiEvent = this.Environment["APIEvent"] as CALVATIA.DSP.Entities.Event;
					if (apiEvent != null)
					{
						apiEvent.Content += System.Environment.NewLine + str;
					}
				}


				if (String.IsNullOrEmpty(StudyInstanceUID))
					throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

				var study = ApiHandler.FindStudy(StudyInstanceUID);
				if (study == null)
					throw new ReturnStatusCodeException(HttpStatusCode.NotFound);


				var account = GetSignedAccount();
				if (!ApiHandler.CanSeeStudy(account, SignedRole, SignedInstitution, study, GuestAccessKey))
					throw new ReturnStatusCodeException(HttpStatusCode.NotFound);


				// An absent date takes the study's date, an empty string is kept as empty, and any
				// other value must parse as a DICOM date or the call fails with 400; the raw
				// string, not the parsed value, is stored.
				if (SeriesDate == null)
					SeriesDate = study.StudyDate;
				else if (SeriesDate != "" && !CALVATIA.DICOM3.Date.TryParse(SeriesDate, out CALVATIA.DICOM3.Date dateTemp))
					throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

				CALVATIA.DICOM3.Time timeTemp = default(CALVATIA.DICOM3.Time);
				if (SeriesTime == null)
					SeriesTime = study.StudyTime;
				else if (SeriesTime != "" && !CALVATIA.DICOM3.Time.TryParse(SeriesTime, out timeTemp))
					throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

				// Only an absent modality becomes "OT"; an empty string is stored as sent.
				if (Modality == null)
					Modality = "OT";

				// A series number that does not parse leaves the number unset instead of failing,
				// e.g. "abc" gives null and "3" gives 3.
				int? sn = null;
				if (!String.IsNullOrEmpty(SeriesNumber) && int.TryParse(SeriesNumber, out int intTmp))
					sn = intTmp;


				var seriesInstanceUID = ApiHandler.CreateNewUID(UIDName.Series).ToString();
				var series = new CALVATIA.DSP.Entities.Series();
				series.SeriesInstanceUID = seriesInstanceUID;
				series.StudyInstanceUID = study.StudyInstanceUID;
				series.SeriesTime = SeriesTime;
				series.SeriesDate = SeriesDate;
				series.Modality = Modality;
				series.BodyPartExamined = BodyPartExamined;
				// The patient ID comes from the study, not from the form.
				series.PatientID = study.PatientID;
				series.SeriesDescription = SeriesDescription;
				series.SeriesNumber = sn;


				var files = new List<CALVATIA.DSP.Entities.UploadedFile>();
				str = "";
				foreach (var fileData in provider.FileData)
				{
					// Each file part pairs its temporary path on disk with the file name the
					// client supplied.
					files.Add(new CALVATIA.DSP.Entities.UploadedFile(fileData.LocalFileName, fileData.Headers.ContentDisposition.FileName));
					str += @"File:" + fileData.Headers.ContentDisposition.FileName + System.Environment.NewLine;
				}

				if (this.Environment.ContainsKey("APIEvent"))
				{
					var apiEvent = this.Environment["APIEvent"] as CALVATIA.DSP.Entities.Event;
					if (apiEvent != null)
					{
						apiEvent.Content += System.Environment.NewLine + str;
					}
				}



				// This check comes after the event logging, so a request with no files still
				// records its fields before failing with 400.
				if (files.Count == 0)
					throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

				var request = new CALVATIA.DSP.Entities.CreateSeriesRequest();
				request.Files = files.ToArray();
				request.Account = SignedId;

				return ApiHandler.CreateSeries(series, study, AETitle, request);
			});
		}


		[LightNode.Server.Get]
		public Task<CALVATIA.DSP.Entities.CreateStatus> Find(string id)
		{
			return Run<CALVATIA.DSP.Entities.CreateStatus>(() =>
			{
				if (!HasPermission(CALVATIA.DSP.Entities.PermissionNames.UploadNewData))
					throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);


				if (String.IsNullOrEmpty(id))
					throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);


				// The id is lowercased before lookup, so "ABC" and "abc" find the same status.
				var createStatus = ApiHandler.FindCreateStatus(id.ToLower());
				if (createStatus == null)
					throw new ReturnStatusCodeException(HttpStatusCode.NotFound);


				return createStatus;
			});
		}

		/// <summary>
		/// An unknown id gives 404 before cancelling is tried; a false result from CancelCreate
		/// gives 400.
		/// </summary>
		[LightNode.Server.Delete]
		public Task Cancel(string id)
		{
			return Run(() =>
			{
				if (!HasPermission(CALVATIA.DSP.Entities.PermissionNames.UploadNewData))
					throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);


				if (String.IsNullOrEmpty(id))
					throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

				var createStatus = ApiHandler.FindCreateStatus(id.ToLower());
				if (createStatus == null)
					throw new ReturnStatusCodeException(HttpStatusCode.NotFound);


				if (!ApiHandler.CancelCreate(id))
					throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);				
			});
		}
	}

}
