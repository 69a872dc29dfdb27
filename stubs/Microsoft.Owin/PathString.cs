// Stand-in for Katana's PathString (Microsoft.Owin): the unescaped request path; callers read Value.
namespace Microsoft.Owin
{
    public struct PathString
    {
        public PathString(string value)
        {
            Value = value ?? "";
        }

        public string Value { get; }
    }
}
