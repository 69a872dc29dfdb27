/*
 * Handles web API calls that edit a series and its dose report, report the edit status, and cancel
 * an edit. Request loads the series and its study and checks visibility. It applies only the
 * parameters that were supplied and differ from the stored values, and records in needToEdit
 * whether any series field changed. When dlp or ctdivol is given, it finds or creates the matching
 * dose report and deletes, adds or updates it. If only the dose report changed, it returns
 * ApiHandler.EditSeriesComplete; otherwise it hands the edited series to ApiHandler.EditSeries.
 * Find and Cancel look up the edit status by lowercased id.
 */
using System.Linq;
using System.Security.Cryptography;
using System;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;
using Jil;
using LightNode.Server;

using CALVATIA.DSP;
using CALVATIA.DSP.Entities;

namespace CALVATIA.DSP.Web
{
	public class EditSeries : CALVATIA.DSP.Web.SignedApiContract
	{
	
		/// <summary>
		/// A null parameter leaves that field unchanged; an empty seriesNumber clears the number,
		/// while empty text fields are stored as empty strings.
		/// </summary>
		[LightNode.Server.Post]
		public Task<CALVATIA.DSP.Entities.EditStatus> Request(string uid, string seriesNumber, string bodyPartExamined, string seriesDescription, string modality, string dlp, string ctdivol)
		{
			return Run<CALVATIA.DSP.Entities.EditStatus>(() =>
			{
				if (!HasPermission(CALVATIA.DSP.Entities.PermissionNames.EditStudyData))
					throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);


				if (String.IsNullOrEmpty(uid))
					throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

				var series = ApiHandler.FindSeries(uid);
				if (series == null)
					throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

				var study = ApiHandler.FindStudy(series.StudyInstanceUID);

				var account = GetSignedAccount();
				if (!ApiHandler.CanSeeStudy(account, SignedRole, SignedInstitution, study, GuestAccessKey))
					throw new ReturnStatusCodeException(HttpStatusCode.NotFound);


				// Set only when a series field actually changes; it chooses between EditSeries and
				// EditSeriesComplete at the end.
				bool needToEdit = false;
				// Saved before any change, because study-level dose reports are matched by the
				// number the series had before the edit.
				var originalSeriesNumber = series.SeriesNumber;

				if (seriesNumber != null)
				{
					if (seriesNumber == "")
					{
						if (seriesNumber != null)
						{
							series.SeriesNumber = null;
							needToEdit = true;
						}
					}
					else
					{
						int intTmp;
						// A non-integer number fails with 400; an equal one, e.g. "5" when 5 is
						// stored, changes nothing.
						if (!Int32.TryParse(seriesNumber, out intTmp))
							throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

						if (series.SeriesNumber != intTmp)
						{
							series.SeriesNumber = intTmp;
							needToEdit = true;
						}
					}
				}

				if (bodyPartExamined != null)
				{
					if (series.BodyPartExamined != bodyPartExamined)
					{
						// Changing a text field sets the field and needToEdit.
						needToEdit = true;
						series.BodyPartExamined = bodyPartExamined;
					}
				}
				if (seriesDescription != null)
				{
					if (series.SeriesDescription != seriesDescription)
					{
						needToEdit = true;
						series.SeriesDescription = seriesDescription;
					}
				}
				if (modality != null)
				{
					if (series.Modality != modality)
					{
						needToEdit = true;
						series.Modality = modality;
					}
				}


				if (dlp != null || ctdivol != null)
				{
					// Lookup order: the report linked to this series, then a study report with the
					// original series number, then a new report whose No of 0 marks it as not yet
					// stored.
					var doseReport = ApiHandler.FindDoseReportFromSeries(series.SeriesInstanceUID);
					if (doseReport == null)
					{
						var doseReports = ApiHandler.FindDoseReportsFromStudy(series.StudyInstanceUID);
						if (doseReports != null && doseReports.Length > 0)
						{
							doseReport = doseReports.Where(d => d.SeriesNumber == originalSeriesNumber).FirstOrDefault();
						}

						if (doseReport == null)
						{
							doseReport = new CALVATIA.DSP.Entities.DoseReport();
						}
					}

					// The links are overwritten with the current series values, so a renumbered
					// series carries its new number into the report.
					doseReport.StudyInstanceUID = series.StudyInstanceUID;
					doseReport.SeriesInstanceUID = series.SeriesInstanceUID;
					doseReport.SeriesNumber = series.SeriesNumber;

					// An empty string in either value means delete; for example, dlp "" with a
					// stored report No 7 deletes report 7. A report that was never stored is left
					// alone and control falls through to EditSeries.
					if (dlp == "" || ctdivol == "")
					{
						if (doseReport.No > 0)
						{
							if (!ApiHandler.DeleteDoseReport(doseReport.No))
								throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);

							if (!needToEdit)
								return ApiHandler.EditSeriesComplete(SignedId, series);
						}
					}
					else
					{
						// A null or empty value keeps the report's existing figure, so dlp "12.5"
						// with ctdivol null changes only DLP.
						if (!String.IsNullOrEmpty(dlp))
						{
							double doubleTmp;
							if (!double.TryParse(dlp, out doubleTmp))
								throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
							else
								doseReport.DLP = doubleTmp;
						}

						if (!String.IsNullOrEmpty(ctdivol))
						{
							double doubleTmp;
							if (!double.TryParse(ctdivol, out doubleTmp))
								throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
							else
								doseReport.CTDIvol = doubleTmp;
						}

						// A result below 1 from AddDoseReport is treated as a failed insert.
						if (doseReport.No == 0)
						{
							if (ApiHandler.AddDoseReport(doseReport) < 1)
								throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);

							if (!needToEdit)
								return ApiHandler.EditSeriesComplete(SignedId, series);
						}
						else
						{
							if (!ApiHandler.UpdateDoseReport(doseReport))
								throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);

							if (!needToEdit)
								return ApiHandler.EditSeriesComplete(SignedId, series);
						}
					}
				}

				// Reached when a series field changed or no dose parameters were given; it is also
				// reached when a delete was asked for but no stored report existed.
				return ApiHandler.EditSeries(SignedId, series);
			});
		}
	
		[LightNode.Server.Get]
		public Task<CALVATIA.DSP.Entities.EditStatus> Find(string id)
		{
			return Run<CALVATIA.DSP.Entities.EditStatus>(() =>
			{
				if (!HasPermission(CALVATIA.DSP.Entities.PermissionNames.EditStudyData))
					throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);


				if (String.IsNullOrEmpty(id))
					throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);


				var editStatus = ApiHandler.FindEditStatus(id.ToLower());
				if (editStatus == null)
					throw new ReturnStatusCodeException(HttpStatusCode.NotFound);


				return editStatus;
			});
		}

		/// <summary>
		/// An unknown id gives 404 before cancelling is tried; a false result from CancelEdit gives
		/// 400.
		/// </summary>
		[LightNode.Server.Delete]
		public Task Cancel(string id)
		{
			return Run(() =>
			{
				if (!HasPermission(CALVATIA.DSP.Entities.PermissionNames.EditStudyData))
					throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);


				if (String.IsNullOrEmpty(id))
					throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

				var editStatus = ApiHandler.FindEditStatus(id.ToLower());
				if (editStatus == null)
					throw new ReturnStatusCodeException(HttpStatusCode.NotFound);


				if (!ApiHandler.CancelEdit(id))
					throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
			});
		}

	}

}
