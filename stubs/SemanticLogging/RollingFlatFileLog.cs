// Stand-in for RollingFlatFileLog of the Enterprise Library Semantic Logging Application Block
// (Microsoft.Practices.EnterpriseLibrary.SemanticLogging): CreateListener gives an EventListener
// that writes every event it receives through the formatter into a file, moving the file aside
// when it would grow past the roll size. (Mono's EventSource raises no events, so under Mono the
// file stays empty.)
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
        /// <param name="rollSizeKB">Size in KB past which the file is rolled; 0 never rolls.</param>
        /// <param name="timestampPattern">DateTime format for the rolled file's name, or null for a sequence number.</param>
        /// <param name="maxArchivedFiles">Rolled files to keep; 0 keeps all.</param>
        /// <param name="isAsync">Accepted; events are written as they arrive.</param>
        public static EventListener CreateListener(string fileName, int rollSizeKB, string timestampPattern,
            RollFileExistsBehavior rollFileExistsBehavior, RollInterval rollInterval, IEventTextFormatter formatter,
            int maxArchivedFiles, bool isAsync)
        {
            if (string.IsNullOrEmpty(fileName)) throw new ArgumentNullException(nameof(fileName));
            if (formatter == null) throw new ArgumentNullException(nameof(formatter));
            return new RollingFlatFileListener(Path.GetFullPath(fileName), rollSizeKB, timestampPattern, formatter, maxArchivedFiles);
        }

        private sealed class RollingFlatFileListener : EventListener
        {
            private static readonly Encoding Utf8 = new UTF8Encoding(false);
            private readonly object _lock = new object();
            private readonly string _path;
            private readonly long _rollSize;
            private readonly string _timestampPattern;
            private readonly IEventTextFormatter _formatter;
            private readonly int _maxArchivedFiles;

            public RollingFlatFileListener(string path, int rollSizeKB, string timestampPattern, IEventTextFormatter formatter, int maxArchivedFiles)
            {
                _path = path;
                _rollSize = rollSizeKB * 1024L;
                _timestampPattern = timestampPattern;
                _formatter = formatter;
                _maxArchivedFiles = maxArchivedFiles;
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
                    if (_rollSize > 0 && length > 0 && length + bytes.Length > _rollSize)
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

            /// <summary>Moves the file to name.N.ext (or name.timestamp.ext), N counting up past the ones that exist.</summary>
            private void Roll()
            {
                string folder = Path.GetDirectoryName(_path);
                string name = Path.GetFileNameWithoutExtension(_path);
                string extension = Path.GetExtension(_path);
                string stem = _timestampPattern == null ? name : name + "." + DateTime.Now.ToString(_timestampPattern, CultureInfo.InvariantCulture);
                string target = _timestampPattern == null ? null : Path.Combine(folder, stem + extension);
                for (int n = 1; target == null || File.Exists(target); n++)
                {
                    target = Path.Combine(folder, stem + "." + n + extension);
                }
                File.Move(_path, target);

                if (_maxArchivedFiles > 0)
                {
                    var archives = new DirectoryInfo(folder).GetFiles(name + ".*" + extension);
                    Array.Sort(archives, (a, b) => a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc));
                    for (int i = 0; i < archives.Length - _maxArchivedFiles; i++) archives[i].Delete();
                }
            }
        }
    }
}
