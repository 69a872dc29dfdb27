/*
 * Lists the login errors from MonthLoginErrors, but only to callers holding DeleteData; anyone
 * else gets 401 before the handler is queried.
 */
using CALVATIA.DSP.Entities;
using LightNode.Server;
using System.Net;
using System.Threading.Tasks;

namespace CALVATIA.DSP.Web
{
	public class AuthLocked : SignedApiContract
	{
		[GetAttribute]
		public Task<LoginError[]> Month()
		{
			return Run(() =>
			{
				if (!HasPermission(PermissionNames.DeleteData))
				{
					throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
				}

				return ApiHandler.MonthLoginErrors();
			});
		}
	}
}
