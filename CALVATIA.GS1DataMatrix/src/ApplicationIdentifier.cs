namespace CALVATIA.GS1DataMatrix
{
	/// <summary>
	/// One GS1 Application Identifier: its code, the pattern its element string (code followed by
	/// data) must match, and whether a following field needs an FNC1 separator.
	/// </summary>
	internal sealed class ApplicationIdentifier
	{
		public ApplicationIdentifier(string ai, string regularExpression, bool fnc1Required)
		{
			Ai = ai;
			RegularExpression = regularExpression;
			Fnc1Required = fnc1Required;
		}

		public string Ai { get; }

		public string RegularExpression { get; }

		public bool Fnc1Required { get; }
	}
}
