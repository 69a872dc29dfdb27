using System;
using System.Collections.Generic;
using System.Linq;

namespace CALVATIA.GS1DataMatrix
{
	internal static partial class Gs1Encoder
	{
		// GS1 character set 82, used by the alphanumeric ("X") fields.
		private const string X = "[!\"%-?A-Z_a-z]";

		static Gs1Encoder()
		{
			var list = new List<ApplicationIdentifier>
			{
				// Element strings of predefined length (GS1 General Specifications): no FNC1 follows them.
				Fixed("00", @"\d{18}"),
				Fixed("01", @"\d{14}"),
				Fixed("02", @"\d{14}"),
				Fixed("11", @"\d{6}"),
				Fixed("12", @"\d{6}"),
				Fixed("13", @"\d{6}"),
				Fixed("15", @"\d{6}"),
				Fixed("16", @"\d{6}"),
				Fixed("17", @"\d{6}"),
				Fixed("20", @"\d{2}"),
				// Variable length, or fixed length outside the predefined prefixes: FNC1 follows them.
				Variable("10", X + "{1,20}"),
				Variable("21", X + "{1,20}"),
				Variable("22", X + "{1,20}"),
				Variable("235", X + "{1,28}"),
				Variable("240", X + "{1,30}"),
				Variable("241", X + "{1,30}"),
				Variable("242", @"\d{1,6}"),
				Variable("243", X + "{1,20}"),
				Variable("250", X + "{1,30}"),
				Variable("251", X + "{1,30}"),
				Variable("253", @"\d{13}" + X + "{0,17}"),
				Variable("254", X + "{1,20}"),
				Variable("255", @"\d{13}\d{0,12}"),
				Variable("30", @"\d{1,8}"),
				Variable("37", @"\d{1,8}"),
				Variable("400", X + "{1,30}"),
				Variable("401", X + "{1,30}"),
				Variable("402", @"\d{17}"),
				Variable("403", X + "{1,30}"),
				Variable("420", X + "{1,20}"),
				Variable("421", @"\d{3}" + X + "{1,9}"),
				Variable("422", @"\d{3}"),
				Variable("7003", @"\d{10}"),
				Variable("8020", X + "{1,25}"),
				Variable("90", X + "{1,30}"),
			};
			// Logistic and trade measures (31nn to 36nn): four-digit code, the last digit giving the
			// decimal point position, and six digits; of predefined length.
			for (var ai = 3100; ai <= 3699; ai++)
				list.Add(Fixed(ai.ToString(), @"\d{6}"));
			// Global Location Numbers (410 to 417): thirteen digits, of predefined length.
			for (var ai = 410; ai <= 417; ai++)
				list.Add(Fixed(ai.ToString(), @"\d{13}"));
			// Company internal information (91 to 99).
			for (var ai = 91; ai <= 99; ai++)
				list.Add(Variable(ai.ToString(), X + "{1,90}"));

			ApplicationIdentifiers = list.ToArray();
			RegularExpressionLookup = new Lazy<IReadOnlyDictionary<string, string>>(
				() => ApplicationIdentifiers.ToDictionary(a => a.Ai, a => a.RegularExpression));
			Fnc1RequiredLookup = new Lazy<IReadOnlyDictionary<string, bool>>(
				() => ApplicationIdentifiers.ToDictionary(a => a.Ai, a => a.Fnc1Required));
		}

		private static ApplicationIdentifier Fixed(string ai, string data)
		{
			return new ApplicationIdentifier(ai, "^" + ai + data + "$", false);
		}

		private static ApplicationIdentifier Variable(string ai, string data)
		{
			return new ApplicationIdentifier(ai, "^" + ai + data + "$", true);
		}
	}
}
