/*
 * Returns trash deletion results for a single date or for a date range open at either end, to
 * callers holding DeleteData or CleanUpData. The parameters are checked in order: date wins over
 * the range, then start only, then end only, then both.
 */
using CALVATIA.DICOM3.IO;
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using LightNode.Core;
using LightNode.Server;
using System.Net;
using System.Threading.Tasks;

namespace CALVATIA.DSP.Web
{
	public class TrashDelete : SignedApiContract
	{
		[GetAttribute]
		public Task<TrashDeleteResult[]> Results(string date, string startDate, string endDate)
		{
			return Run(() =>
			{
				if (!HasPermission(PermissionNames.DeleteData) && !HasPermission(PermissionNames.CleanUpData))
				{
					throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
				}

				// At least one of the three must be given; with all of them absent the request is
				// a 400.
				if (string.IsNullOrEmpty(date) && string.IsNullOrEmpty(startDate) && string.IsNullOrEmpty(endDate))
				{
					throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
				}

				// When date is given, startDate and endDate are ignored, so date plus startDate
				// queries date alone.
				if (!string.IsNullOrEmpty(date))
				{
					if (date.Length != 8)
					{
						throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
					}

					return ApiHandler.FindTrashDeleteResults(date);
				}

				if (!string.IsNullOrEmpty(startDate) && string.IsNullOrEmpty(endDate))
				{
					if (startDate.Length != 8)
					{
						throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
					}

					// The missing end is passed as an empty string to the two-argument overload,
					// and a null result becomes 400 rather than 500.
					var result = ApiHandler.FindTrashDeleteResults(startDate, "");
					if (result == null)
					{
						throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
					}

					return result;
				}

				if (string.IsNullOrEmpty(startDate) && !string.IsNullOrEmpty(endDate))
				{
					if (endDate.Length != 8)
					{
						throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
					}

					var result = ApiHandler.FindTrashDeleteResults("", endDate);
					if (result == null)
					{
						throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
					}

					return result;
				}

				// With both ends given, both lengths are checked, so one eight-character date
				// paired with any other date is still a 400.
				if (!string.IsNullOrEmpty(startDate) && !string.IsNullOrEmpty(endDate))
				{
					if (startDate.Length != 8 || endDate.Length != 8)
					{
						throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
					}

					var result = ApiHandler.FindTrashDeleteResults(startDate, endDate);
					if (result == null)
					{
						throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
					}

					return result;
				}

				throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
			});
		}
	}
}
