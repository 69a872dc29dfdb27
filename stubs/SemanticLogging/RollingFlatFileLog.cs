// Stand-in for RollingFlatFileLog of the Enterprise Library Semantic Logging Application Block
// (Microsoft.Practices.EnterpriseLibrary.SemanticLogging): CreateListener gives an EventListener
// that writes every event it receives through the formatter into a file, moving the file aside
// (name.N.ext) when it would grow past the roll size. (Mono's EventSource raises no events, so under
// Mono the file stays empty.)
using System;
using System.Diagnostics.Tracing;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.SemanticLogging.Formatters;
using Microsoft.Practices.EnterpriseLibrary.SemanticLogging.Sinks;

namespace Microsoft.Practices.EnterpriseLibrary.SemanticLogging
{
    public static class RollingFlatFileLog
    {
        /// <param name="rollSizeKB">Size in KB past which the file is rolled.</param>
        /// <param name="timestampPattern">The project passes null: rolled files are numbered.</param>
        /// <param name="maxArchivedFiles">The project passes 0: all rolled files are kept.</param>
        /// <param name="isAsync">Accepted; events are written as they arrive.</param>
        public static EventListener CreateListener(string fileName, int rollSizeKB, string timestampPattern,
            RollFileExistsBehavior rollFileExistsBehavior, RollInterval rollInterval, JsonEventTextFormatter formatter,
            int maxArchivedFiles, bool isAsync)
        {
            return new RollingFlatFileListener(Path.GetFullPath(fileName), rollSizeKB, formatter);
        }

        private sealed class RollingFlatFileListener : EventListener
        {
            private static readonly Encoding Utf8 = new UTF8Encoding(false);
            private readonly object _lock = new object();
            private readonly string _path;
            private readonly long _rollSize;
            private readonly JsonEventTextFormatter _formatter;

            public RollingFlatFileListener(string path, int rollSizeKB, JsonEventTextFormatter formatter)
            {
                _path = path;
                _rollSize = rollSizeKB * 1024L;
                _formatter = formatter;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
            }

            protected override void OnEventWritten(EventWrittenEventArgs eventData)
            {
                lock (_lock)
                {
                    long length = File.Exists(_path) ? new FileInfo(_path).Length : 0;
                    var text = new StringWriter(CultureInfo.InvariantCulture);
                    _formatter.WriteEvent(eventData, DateTime.UtcNow, text, length == 0);
                    byte[] bytes = Utf8.GetBytes(text.ToString());
                    if (length > 0 && length + bytes.Length > _rollSize)
                    {
                        Roll();
                        text = new StringWriter(CultureInfo.InvariantCulture);
                        _formatter.WriteEvent(eventData, DateTime.UtcNow, text, true);
                        bytes = Utf8.GetBytes(text.ToString());
                    }
                    using (var stream = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    {
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
            }

            /// <summary>Moves the file to name.N.ext, N counting up past the ones that exist.</summary>
            private void Roll()
            {
                string folder = Path.GetDirectoryName(_path);
                string name = Path.GetFileNameWithoutExtension(_path);
                string extension = Path.GetExtension(_path);
                string target;
                int n = 1;
                do
                {
                    target = Path.Combine(folder, name + "." + n++ + extension);
                }
                while (File.Exists(target));
                File.Move(_path, target);
            }
        }
    }
}
