using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.IO;
using System.Text;
using Jil;
using CALVATIA.DCMApp;
using CALVATIA.DICOMApp;
using Microsoft.Practices.EnterpriseLibrary.SemanticLogging;
using Microsoft.Practices.EnterpriseLibrary.SemanticLogging.Formatters;
using Microsoft.Practices.EnterpriseLibrary.SemanticLogging.Sinks;

namespace CALVATIA.DICOMApp
{
    public class LogManager
    {
        public static readonly CALVATIA.DICOMApp.LogManager Instance = new CALVATIA.DICOMApp.LogManager();

        private EventListener _listner;

        protected LogManager()
        {
            this.FileName = "status.log";
        }

        public string FileName { get; set; }

        public bool Enabled
        {
            get { return _listner != null; }
        }

        public void EnableEvents()
        {
            string folderName = SettingsManager.Instance.GetOnlyLogFolderFromSettings();
            // With no folder configured, logging is not started and any running listener is left
            // as it was.
            if (string.IsNullOrEmpty(folderName) == true)
            {
                return;
            }

            if (!Directory.Exists(folderName))
            {
                Directory.CreateDirectory(folderName);
            }

            EventLevel level = SettingsManager.Instance.GetOnlyEventLevelFromSettings();

            string fileName = this.FileName;
            if (CALVATIA.IO.Path.IsNetworkDrive(folderName))
            {
                // On a network folder each server writes its own ServerId-prefixed file, so
                // servers sharing the folder never write to the same file.
                fileName = License.Instance.ServerId + "_" + this.FileName;
            }

            string fullPath = Path.Combine(folderName, fileName);

            // Calling again replaces the running listener, picking up new settings.
            if (_listner != null)
            {
                this.DisableEvents();
            }

            try
            {
                _listner = RollingFlatFileLog.CreateListener(fullPath, 8192, null, RollFileExistsBehavior.Increment,
                    RollInterval.None, new JsonEventTextFormatter(EventTextFormatting.Indented), 0, true);
                _listner.EnableEvents(DICOMAppEventSource.Source, level);
            }
            catch
            {
                // A listener created before EnableEvents failed is disposed, so Enabled reports
                // false after any failure.
                if (_listner != null)
                {
                    _listner.Dispose();
                }

                _listner = null;
                throw;
            }
        }

        

        /// <summary>
        /// Lazy iterator: the folder is read only on enumeration, and each file stays open while
        /// the caller iterates its entries.
        /// </summary>
        public IEnumerable<object> GetErrorMessages()
        {
            string folderName = SettingsManager.Instance.GetOnlyLogFolderFromSettings();
            if (string.IsNullOrEmpty(folderName) == true)
            {
                yield break;
            }

            // Matches server-prefixed names as well as the plain status.log.
            string searchPattern = "*status*.log";


            foreach (var fullPath1 in Directory.GetFiles(folderName, searchPattern))
            {
                // FileShare.ReadWrite lets this read a file that the active listener still holds
                // open for writing.
                using (FileStream fs = new FileStream(fullPath1, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    if (fs.Length < 1)
                    {
                        continue;
                    }

                    using (StreamReader sr = new StreamReader(fs, Encoding.UTF8))
                    {
                        string content = sr.ReadToEnd();

                        // Wrapping the content in brackets parses the comma-separated entries as
                        // one JSON array, so each logged event is yielded separately.
                        dynamic logContent = JSON.DeserializeDynamic("[" + content + "]");
                        if (logContent != null)
                        {
                            foreach (var item in logContent)
                            {
                                yield return item;
                            }
                        }
                    }
                }
            }
        }

        public void DisableEvents()
        {
            if (_listner == null)
            {
                return;
            }

            try
            {
                _listner.DisableEvents(DICOMAppEventSource.Source);
                _listner.Dispose();
                _listner = null;
            }
            catch
            {
                // Errors while closing are swallowed; the manager always ends up disabled.
                _listner = null;
            }
        }
    }
}
