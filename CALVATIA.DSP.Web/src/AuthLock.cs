/*
 * Returns the authentication lock record for the calling IP address; unlike the other endpoints
 * here it checks no permission.
 */
using CALVATIA.DSP.Entities;
using LightNode.Core;
using LightNode.Server;
using System.Threading.Tasks;

namespace CALVATIA.DSP.Web
{
	public class AuthLock : ApiContractBase
	{
		[GetAttribute]
		public Task<AuthLockItem> Find()
		{
			return Run(() =>
			{
				return ApiHandler.FindAuthLock(IPAddress);
			});
		}

		protected override string GetConnectionKey()
		{
			return "";
		}
	}
}
