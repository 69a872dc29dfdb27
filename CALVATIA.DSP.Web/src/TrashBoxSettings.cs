/*
 * Reads and sets the trash retention period for DeleteData holders. On read the value is wrapped
 * in a TrashBoxSetting; on write it is stored directly through the handler.
 */
using CALVATIA.DSP.Entities;
using LightNode.Server;
using System.Net;
using System.Threading.Tasks;

namespace CALVATIA.DSP.Web
{
	public class TrashBoxSettings : SignedApiContract
	{
		[GetAttribute]
		public Task<TrashBoxSetting> Find()
		{
			return Run(() =>
			{
				if (!HasPermission(PermissionNames.DeleteData))
				{
					throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
				}

				return new TrashBoxSetting
				{
					TrashRetentionPeriod = ApiHandler.GetTrashRetentionPeriod(),
				};
			});
		}

		[PatchAttribute]
		public Task Update(int trashRetentionPeriod)
		{
			return Run(() =>
			{
				if (!HasPermission(PermissionNames.DeleteData))
				{
					throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
				}

				// Zero is accepted and negative values get 400. Unlike the other PATCH endpoints,
				// this value is required rather than nullable.
				if (trashRetentionPeriod < 0)
				{
					throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
				}

				if (!ApiHandler.UpdateTrashRetentionPeriod(trashRetentionPeriod))
				{
					throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
				}
			});
		}
	}
}
