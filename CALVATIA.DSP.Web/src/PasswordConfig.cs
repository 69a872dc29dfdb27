/*
 * Exposes the password rules. Find checks no permission, while Update requires DeleteData and
 * follows the load-or-create, overwrite-supplied-fields, save pattern, so parameters that were
 * left out keep their stored values.
 */
using CALVATIA.DSP.Entities;
using LightNode.Server;
using System.Net;
using System.Threading.Tasks;

namespace CALVATIA.DSP.Web
{
	public class PasswordConfig : SignedApiContract
	{
		[GetAttribute]
		public Task<DSP.PasswordConfig> Find()
		{
			return Run(() =>
			{
				return ApiHandler.FindPasswordConfig();
			});
		}

		[PatchAttribute]
		public Task Update(int? minimumPasswordLength, bool? containsNumber, bool? containsLowercaseLetter, bool? containsUppercaseLetter, bool? containsSymbol)
		{
			return Run(() =>
			{
				if (!HasPermission(PermissionNames.DeleteData))
				{
					throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
				}

				var config = ApiHandler.FindPasswordConfig();
				if (config == null)
				{
					config = new DSP.PasswordConfig();
				}

				if (minimumPasswordLength.HasValue)
				{
					config.MinimumPasswordLength = minimumPasswordLength.Value;
				}

				// Each flag is applied on its own, so a PATCH with only containsSymbol=true leaves
				// the other rules unchanged.
				if (containsNumber.HasValue)
				{
					config.ContainsNumber = containsNumber.Value;
				}

				if (containsLowercaseLetter.HasValue)
				{
					config.ContainsLowercaseLetter = containsLowercaseLetter.Value;
				}

				if (containsUppercaseLetter.HasValue)
				{
					config.ContainsUppercaseLetter = containsUppercaseLetter.Value;
				}

				if (containsSymbol.HasValue)
				{
					config.ContainsSymbol = containsSymbol.Value;
				}

				// A handler failure is reported as 500.
				if (!ApiHandler.UpdatePasswordConfig(config))
				{
					throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
				}
			});
		}
	}
}
