// Stand-in for Jil's Options and DateTimeFormat (Jil JSON library), written from the project's callers:
// `Options.ISO8601` and `new Options(dateFormat: DateTimeFormat.ISO8601)`.
namespace Jil
{
    /// <summary>How DateTime values are written.</summary>
    public enum DateTimeFormat
    {
        /// <summary>ISO 8601 text, e.g. "2020-01-02T03:04:05Z".</summary>
        ISO8601
    }

    public class Options
    {
        public static readonly Options ISO8601 = new Options(dateFormat: DateTimeFormat.ISO8601);

        public Options(DateTimeFormat dateFormat)
        {
            DateFormat = dateFormat;
        }

        public DateTimeFormat DateFormat { get; }
    }
}
