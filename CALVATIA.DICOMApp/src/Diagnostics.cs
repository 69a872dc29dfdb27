// CALVATIA.Diagnostics: the logger marker and the two string helpers that DICOMAppEventSource uses.
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace CALVATIA.Diagnostics
{
    /// <summary>
    /// Marks a class as a logger of the product.
    /// </summary>
    public interface ILogger
    {
    }

    public static class DiagnosticsExtensions
    {
        /// <summary>
        /// Trims every line of a multi-line text (e.g. a stack trace), drops empty lines and joins
        /// the rest with new lines. Null gives "".
        /// </summary>
        public static string ToMultiLineTrim(this string self)
        {
            if (self == null) return "";
            var lines = self.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None)
                            .Select(l => l.Trim())
                            .Where(l => l.Length > 0);
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// The [Description] text of an enum value, or its name when it has none.
        /// </summary>
        public static string ToDescription(this Enum self)
        {
            FieldInfo field = self.GetType().GetField(self.ToString());
            if (field == null) return self.ToString();
            var attribute = field.GetCustomAttribute<DescriptionAttribute>();
            return attribute == null ? self.ToString() : attribute.Description;
        }
    }
}

namespace CALVATIA.DCMApp
{
    // Imported by License.cs and LogManager.cs; no type of it is used.
}

namespace CALVATIA.DICOMApp.Apis
{
    // Imported by ServerManager.cs; no type of it is used.
}
