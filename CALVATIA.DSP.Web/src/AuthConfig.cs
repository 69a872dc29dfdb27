/*
 * Reads and partially updates the stored login lockout settings (interval, threshold, lock time)
 * through the signed API, and both calls require DeleteData or return 401. Update loads the
 * current config, validates and overwrites only the values sent, then saves it in one call.
 */
using CALVATIA.DSP.Entities;
using LightNode.Server;
using System.Net;
using System.Threading.Tasks;

namespace CALVATIA.DSP.Web
{
	public class AuthConfig : SignedApiContract
	{
		[GetAttribute]
		public Task<DSP.AuthConfig> Find()
		{
			return Run(() =>
			{
				if (!HasPermission(PermissionNames.DeleteData))
				{
					throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
				}

				return ApiHandler.FindAuthConfig();
			});
		}

		/// <summary>
		/// Each value sent must fall within its range or the whole update is rejected and nothing
		/// is saved.
		/// </summary>
		[PatchAttribute]
		public Task Update(int? interval, int? threshold, int? lockTime)
		{
			return Run(() =>
			{
				if (!HasPermission(PermissionNames.DeleteData))
				{
					throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
				}

				var config = ApiHandler.FindAuthConfig();
				// When nothing is stored yet, a new DSP.AuthConfig is used, so fields not sent
				// keep its defaults.
				if (config == null)
				{
					config = new DSP.AuthConfig();
				}

				if (interval.HasValue)
				{
					// The interval is 1 to 30, the threshold 3 to 10, and the lock time 30 to 3600
					// inclusive.
					if (interval.Value < 1 || interval.Value > 30)
					{
						throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
					}

					config.Interval = interval.Value;
				}

				if (threshold.HasValue)
				{
					if (threshold.Value < 3 || threshold.Value > 10)
					{
						throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
					}

					config.Threshold = threshold.Value;
				}

				if (lockTime.HasValue)
				{
					if (lockTime.Value < 30 || lockTime.Value > 3600)
					{
						throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
					}

					config.LockTime = lockTime.Value;
				}

				// The handler's false result is turned into a 500, and nothing is persisted before
				// this line.
				if (!ApiHandler.UpdateAuthConfig(config))
				{
					throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
				}
			});
		}
	}
}
