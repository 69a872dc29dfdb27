/*
 * Reads and partly updates the automatic deletion setting, for DeleteData holders only. Update
 * loads the stored setting, or starts from a new one when none exists. It then overwrites only the
 * fields the request supplied and saves the whole object back, so parameters that were left out
 * keep their stored values.
 */
using CALVATIA.DSP.Entities;
using LightNode.Server;
using System.Net;
using System.Threading.Tasks;

namespace CALVATIA.DSP.Web
{
	public class AutoDeleteSettings : SignedApiContract
	{
		[GetAttribute]
		public Task<AutoDeleteSetting> Find()
		{
			return Run(() =>
			{
				if (!HasPermission(PermissionNames.DeleteData))
				{
					throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
				}

				return ApiHandler.FindAutoDeleteSetting();
			});
		}

		[PatchAttribute]
		public Task Update(bool? enabled, int? lifetime, long? capacity, int? numberOfStudies, int? hour, string lifetimeColumn, string capacityColumn, bool? deleteNow, string numberOfStudiesColumn)
		{
			return Run(() =>
			{
				if (!HasPermission(PermissionNames.DeleteData))
				{
					throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
				}

				// A missing setting is not an error: the first PATCH creates it from the type's
				// defaults plus whatever fields were sent.
				var setting = ApiHandler.FindAutoDeleteSetting();
				if (setting == null)
				{
					setting = new AutoDeleteSetting();
				}

				if (lifetime.HasValue)
				{
					setting.Lifetime = lifetime.Value;
				}

				if (capacity.HasValue)
				{
					setting.Capacity = capacity.Value;
				}

				if (numberOfStudies.HasValue)
				{
					setting.NumberOfStudies = numberOfStudies.Value;
				}

				if (hour.HasValue)
				{
					// Hour must be 0 to 23. For example, 24 is rejected with 400 before the save,
					// so fields already assigned above are not stored either.
					if (hour.Value < 0 || hour.Value > 23)
					{
						throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
					}

					setting.Hour = hour.Value;
				}

				if (deleteNow.HasValue)
				{
					setting.DeleteNow = deleteNow.Value;
				}

				if (enabled.HasValue)
				{
					setting.Enabled = enabled.Value;
				}

				if (capacityColumn != null)
				{
					setting.CapacityColumn = capacityColumn;
				}

				if (lifetimeColumn != null)
				{
					setting.LifetimeColumn = lifetimeColumn;
				}
				if (numberOfStudiesColumn != null)
                {
					setting.NumberOfStudiesColumn = numberOfStudiesColumn;
                }

				// A false return from the handler becomes a 500; on success the PATCH returns no
				// body.
				if (!ApiHandler.UpdateAutoDeleteSetting(setting))
				{
					throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
				}
			});
		}
	}
}
