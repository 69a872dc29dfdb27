/*
 * Maps a fixed list of readable character set names to DICOM Specific Character Set codes, and
 * lets a DeleteData holder choose the default one by name. Update walks GetNames, and on the first
 * exact match it converts the name with GetCode and passes the resulting code to the handler.
 */
using CALVATIA.DICOM3;
using CALVATIA.DSP.Entities;
using LightNode.Server;
using System.Collections.Generic;
using System.Net;
using System.Security.Policy;
using System.Threading.Tasks;

namespace CALVATIA.DSP.Web
{
	public static class SpecificCharacterSetNames
	{
		/// <summary>
		/// Yields the fourteen accepted names in a fixed order; Update accepts only names produced
		/// here.
		/// </summary>
		public static IEnumerable<string> GetNames()
		{
			yield return ASCII;
			yield return LatinAlphabetNo1;
			yield return LatinAlphabetNo2;
			yield return LatinAlphabetNo3;
			yield return LatinAlphabetNo4;
			yield return Turkish;
			yield return Greek;
			yield return Cyrillic;
			yield return Hebrew;
			yield return Arabic;
			yield return Thai;
			yield return Japanese;
			yield return Chinese;
			yield return Korean;
		}

		/// <summary>
		/// Compares the name exactly and case-sensitively; any name outside the list falls to the
		/// default branch.
		/// </summary>
		public static string GetCode(string name)
		{
            switch (name)
            {
				case ASCII:
					return "ISO 2022 IR 6";
				case LatinAlphabetNo1:
					return "ISO 2022 IR 100";
				case LatinAlphabetNo2:
					return "ISO 2022 IR 101";
				case LatinAlphabetNo3:
					return "ISO 2022 IR 109";
				case LatinAlphabetNo4:
					return "ISO 2022 IR 110";
				case Turkish:
					return "ISO 2022 IR 148";
				case Greek:
					return "ISO 2022 IR 126";
				case Cyrillic:
					return "ISO 2022 IR 144";
				case Hebrew:
					return "ISO 2022 IR 138";
				case Arabic:
					return "ISO 2022 IR 127";
				case Thai:
					return "ISO 2022 IR 166";
				case Japanese:
					// Japanese yields two defined terms joined by a backslash, which is the DICOM
					// separator between the values of a multi-valued element.
					return "ISO 2022 IR 13" + @"\" + "ISO 2022 IR 87";
				case Chinese:
					return "GB18030";
				case Korean:
					return "ISO 2022 IR 149";
				default:
					return "";
			}
		}
		/// <summary>
		/// The names are constants so that they can serve as case labels in GetCode's switch.
		/// </summary>
		public const string ASCII = "ASCII";
		public const string LatinAlphabetNo1 = "Latin Alphabet No. 1";
		public const string LatinAlphabetNo2 = "Latin Alphabet No. 2";
		public const string LatinAlphabetNo3 = "Latin Alphabet No. 3";
		public const string LatinAlphabetNo4 = "Latin Alphabet No. 4";
		public const string Turkish = "Turkish";
		public const string Greek = "Greek";
		public const string Cyrillic = "Cyrillic";
		public const string Hebrew = "Hebrew";
		public const string Arabic = "Arabic";
		public const string Thai = "Thai";
		public const string Japanese = "Japanese";
		public const string Chinese = "Chinese";
		public const string Korean = "Korean";
	}

	public class DefaultSpecificCharacterSetsSettings : SignedApiContract
	{
		[PatchAttribute]
		public Task Update(string name)
		{
			return Run(() =>
			{
				if (!HasPermission(PermissionNames.DeleteData))
				{
					throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
				}

				// A null or empty name is rejected with 400. A non-empty name that matches no
				// entry ends the loop with neither an update nor an error.
				if (string.IsNullOrEmpty(name))
				{
					throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
				}

				foreach (var _name in SpecificCharacterSetNames.GetNames())
				{
					if (_name == name)
					{
						var code = SpecificCharacterSetNames.GetCode(_name);
						if (!ApiHandler.UpdateDefaultSpecificCharacterSets(code))
						{
							throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
						}
						// Returning here stops the loop at the first match, so the handler is
						// called at most once.
						return;
					}
				}
			});
		}
	}
}
