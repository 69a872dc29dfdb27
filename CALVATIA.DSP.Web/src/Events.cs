/*
 * Serves change events filtered by event name to DeleteData holders, either as arrays or as a
 * downloadable JSON file. Each endpoint drops null or empty names and falls back to four default
 * names when none remain. It then chooses between a date-range query and an all-events query
 * depending on which dates are given.
 */
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using LightNode.Server;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace CALVATIA.DSP.Web
{
	public class Events : SignedApiContract
	{
		[GetAttribute]
		public Task<Event[]> All(string[] name)
		{
			return Run(() =>
			{
				if (!HasPermission(PermissionNames.DeleteData))
				{
					throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
				}

				// For example, name = ["", "Login"] becomes ["Login"], while null, [] or [""] all
				// fall back to the defaults below.
				List<string> names = new List<string>();
				if (name != null && name.Length > 0)
				{
					for (int i = 0; i < name.Length; i++)
					{
						var n = name[i];
						if (string.IsNullOrEmpty(n))
						{
							continue;
						}

						names.Add(n);
					}
				}
				// An empty filter means the four default kinds, not zero events.
				if (names.Count == 0)
				{
					names.Add("API");
					names.Add("Login");
					names.Add("Logout");
					names.Add("DICOM");
				}

				// Results come newest first.
				return ApiHandler.AllChangeEvent(names.ToArray(), SortOrder.DESC);
			});
		}

		[GetAttribute]
		public Task<Event[]> Find(string startDate, string endDate, string[] name)
		{
			return Run(() =>
			{
				if (!HasPermission(PermissionNames.DeleteData))
				{
					throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
				}

				List<string> names = new List<string>();
				if (name != null && name.Length > 0)
				{
					for (int i = 0; i < name.Length; i++)
					{
						var n = name[i];
						if (string.IsNullOrEmpty(n))
						{
							continue;
						}

						names.Add(n);
					}
				}
				if (names.Count == 0)
				{
					names.Add("API");
					names.Add("Login");
					names.Add("Logout");
					names.Add("DICOM");
				}

				// Both dates must be given together or both left out; a request with exactly one
				// date falls through to the 400 at the end. Only the length of each date is
				// checked here.
				if (!string.IsNullOrEmpty(startDate) && !string.IsNullOrEmpty(endDate))
				{
					if (startDate.Length != 8 || endDate.Length != 8)
					{
						throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
					}

					return ApiHandler.FindChangeEvent(startDate, endDate, names.ToArray(), SortOrder.DESC);
				}
				else if (string.IsNullOrEmpty(startDate) && string.IsNullOrEmpty(endDate))
				{
					return ApiHandler.AllChangeEvent(names.ToArray(), SortOrder.DESC);
				}

				throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
			});
		}

		/// <summary>
		/// Returns the same events as Find, but in ascending order and serialized to JSON. The JSON
		/// is written straight to the response under a file name rather than returned as a value.
		/// </summary>
		[GetAttribute]
		public Task JSON(string startDate, string endDate, string[] name)
		{
			return Run(async () =>
			{
				if (!HasPermission(PermissionNames.DeleteData))
				{
					throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
				}

				List<string> names = new List<string>();
				if (name != null && name.Length > 0)
				{
					for (int i = 0; i < name.Length; i++)
					{
						var n = name[i];
						if (string.IsNullOrEmpty(n))
						{
							continue;
						}

						names.Add(n);
					}
				}
				if (names.Count == 0)
				{
					names.Add("API");
					names.Add("Login");
					names.Add("Logout");
					names.Add("DICOM");
				}

				if (!string.IsNullOrEmpty(startDate) && !string.IsNullOrEmpty(endDate))
				{
					if (startDate.Length != 8 || endDate.Length != 8)
					{
						throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
					}

					var events = ApiHandler.FindChangeEvent(startDate, endDate, names.ToArray(), SortOrder.ASC);
					// Jil writes dates in ISO 8601 form, and the file name embeds both date
					// strings exactly as they were sent.
					Jil.Options options = new Jil.Options(dateFormat: Jil.DateTimeFormat.ISO8601);
					string json = Jil.JSON.Serialize(events, options);

					string outputFileName = $"api-events-logs_{startDate}_{endDate}.json";
					await WriteStreamToOwin(json, "application/json", outputFileName);
				}
				else if (string.IsNullOrEmpty(startDate) && string.IsNullOrEmpty(endDate))
				{
					var events = ApiHandler.AllChangeEvent(names.ToArray(), SortOrder.ASC);
					Jil.Options options = new Jil.Options(dateFormat: Jil.DateTimeFormat.ISO8601);
					string json = Jil.JSON.Serialize(events, options);

					// Without dates, the file name ends in "all" instead of the range.
					string outputFileName = $"api-events-logs_all.json";
					await WriteStreamToOwin(json, "application/json", outputFileName);
				}
				else
				{
					throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
				}
			});
		}
	}
}
