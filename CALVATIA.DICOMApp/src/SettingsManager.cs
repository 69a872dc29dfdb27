/*
 * Loads service settings from settings.json in the startup folder, taken from the DICOMApp
 * service's ImagePath registry value or else the running assembly's folder. GetSettings
 * deserializes the file with Jil, replaces blank or out-of-range values with defaults, and creates
 * any missing main, log and temp folders. It caches the result until the file's last write time
 * changes, and builds defaults when there is no file. The two GetOnly methods each read one value
 * without touching the cache, and SetSettings writes a Settings object over the file.
 */
using System;
using Jil;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using System.Diagnostics.Tracing;

namespace CALVATIA.DICOMApp
{
    /// <summary>
    /// Plain data shape read from and written to settings.json; the parameterless constructor
    /// leaves strings and arrays null, and GetSettings fills them afterwards.
    /// </summary>
    public class Settings
    {
        public Settings() {}
        /// <summary>
        /// Short form used when there is no file, giving empty backup folder and character set
        /// arrays.
        /// </summary>
        public Settings(String mainFolder, String logFolder, String tempFolder, int httpPort, EventLevel eventLevel)
            : this(mainFolder, logFolder, tempFolder, new String[0], new String[0], httpPort, eventLevel) { }
        public Settings(String mainFolder, String logFolder, String tempFolder, string[] backupFolders, string[] defaultSpecificCharacterSets, int httpPort, EventLevel eventLevel)
        {
            this.MainFolder = mainFolder;

            this.BackupFolders = backupFolders;
            this.DefaultSpecificCharacterSets = defaultSpecificCharacterSets;

            this.TempFolder = tempFolder;
            this.LogFolder = logFolder;

            // DatabaseHost is not a parameter, so every constructed instance starts with
            // localhost, and Database is left unset.
            this.DatabaseHost = "localhost";
            this.HTTPPort = httpPort;

            this.EventLevel = eventLevel;
        }

        public String MainFolder { get; set; }
        public String[] BackupFolders { get; set; }
        public String[] DefaultSpecificCharacterSets { get; set; }
        public String TempFolder { get; set; }
        public String LogFolder { get; set; }

        public DSP.Database Database { get; set; }
        public String DatabaseHost { get; set; }

        public int HTTPPort { get; set; }

        public EventLevel EventLevel { get; set; }
    }

    public class SettingsManager
    {
        #region Singleton
        protected SettingsManager()
        {
            // StartupPath must be set first, because the log and main folder defaults are built
            // under it; the temp default goes under the system temp path instead.
            this.StartupPath = this.GetImagePath();
            this.DefaultLogFolder = Path.Combine(this.StartupPath, "Log");
            this.DefaultMainFolder = Path.Combine(this.StartupPath, "Data");
            this.DefaultTempFolder = Path.Combine(Path.GetTempPath(), "DICOM");

            // Port 80 and Warning are the fallbacks used when the file is absent or holds an
            // invalid value.
            DefaultHTTPPort = 80;
            DefaultEventLevel = EventLevel.Warning;

        }

        /// <summary>
        /// Reads the service key under HKLM. ImagePath is a command line that may contain
        /// %VARIABLES% and quotes, so variables are expanded and quotes removed before
        /// GetDirectoryName; for example, "C:\Program Files\App\DICOMApp.exe" in quotes gives
        /// C:\Program Files\App. A missing key or an empty value falls back to the executing
        /// assembly's folder.
        /// </summary>
        private String GetImagePath()
        {
            using (RegistryKey registry = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\DICOMApp"))
            {
                if (registry != null)
                {
                    var value = registry.GetValue("ImagePath", "").ToString();
                    if (!String.IsNullOrEmpty(value))
                        return Path.GetDirectoryName(Environment.ExpandEnvironmentVariables(value).Replace("\"", ""));
                }
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }
        }




        /// <summary>
        /// Created at type initialization before first use, so the registry lookup runs once per
        /// process.
        /// </summary>
        public readonly static SettingsManager Instance = new SettingsManager();
        #endregion


        public String StartupPath { get; }
        public int DefaultHTTPPort { get; }
        public String DefaultLogFolder { get; }
        public String DefaultMainFolder { get; }
        public String DefaultTempFolder { get; }
        public EventLevel DefaultEventLevel { get; }

        /// <summary>
        /// A missing file gives Log under the startup path; a file with an empty LogFolder gives
        /// the same, and the folder is created if absent.
        /// </summary>
        public string GetOnlyLogFolderFromSettings()
        {
            FileInfo fileInfo = new FileInfo(Path.Combine(StartupPath, "settings.json"));
            if (fileInfo.Exists == false) return DefaultLogFolder;

            using (FileStream fileStream = fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.Read))
            using (StreamReader streamReader = new StreamReader(fileStream))
            {
                var settings = Jil.JSON.Deserialize<Settings>(streamReader);
                if (String.IsNullOrEmpty(settings.LogFolder))
                    settings.LogFolder = DefaultLogFolder;
                if (Directory.Exists(settings.LogFolder) == false)
                    Directory.CreateDirectory(settings.LogFolder);

                return settings.LogFolder;
            }
        }
        public EventLevel GetOnlyEventLevelFromSettings()
        {
            FileInfo fileInfo = new FileInfo(Path.Combine(StartupPath, "settings.json"));
            if (fileInfo.Exists == false) return DefaultEventLevel;

            using (FileStream fileStream = fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.Read))
            using (StreamReader streamReader = new StreamReader(fileStream))
            {
                var settings = Jil.JSON.Deserialize<Settings>(streamReader);
                // EventLevel.LogAlways is 0, so a file with no EventLevel property also ends up as
                // Warning, as does any number outside the enum.
                if (Enum.IsDefined(typeof(EventLevel), settings.EventLevel) == false || settings.EventLevel == EventLevel.LogAlways)
                    settings.EventLevel = DefaultEventLevel;

                return settings.EventLevel;
            }
        }


        private Settings _settings;
        private DateTime _readTime;
        public Settings GetSettings()
        {
            FileInfo fileInfo = new FileInfo(Path.Combine(StartupPath, "settings.json"));
            if (fileInfo.Exists)
            {
                // A cache hit needs both an earlier read and an unchanged LastWriteTime; rewriting
                // the file gives it a new time, so it is read again.
                if (this._settings != null && this._readTime == fileInfo.LastWriteTime)
                    return this._settings;
                using (FileStream fileStream = fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.Read))
                using (StreamReader streamReader = new StreamReader(fileStream))
                {
                    var settings = Jil.JSON.Deserialize<Settings>(streamReader);
                    if (String.IsNullOrEmpty(settings.MainFolder))
                        settings.MainFolder = DefaultMainFolder;
                    if (Directory.Exists(settings.MainFolder) == false)
                        Directory.CreateDirectory(settings.MainFolder);

                    if (String.IsNullOrEmpty(settings.LogFolder))
                        settings.LogFolder = DefaultLogFolder;
                    if (Directory.Exists(settings.LogFolder) == false)
                        Directory.CreateDirectory(settings.LogFolder);

                    if (String.IsNullOrEmpty(settings.TempFolder))
                        settings.TempFolder = DefaultTempFolder;
                    if (Directory.Exists(settings.TempFolder) == false)
                        Directory.CreateDirectory(settings.TempFolder);

                    // Accepts 1 to 65534; 0, negatives and 65535 fall back to port 80, as does a
                    // file with no HTTPPort, since the int then stays 0.
                    if (settings.HTTPPort < 1 || 65534 < settings.HTTPPort)
                        settings.HTTPPort = DefaultHTTPPort;

                    if (String.IsNullOrEmpty(settings.DatabaseHost))
                        settings.DatabaseHost = "localhost";

                    // As in the constructor: a file without them gives empty arrays, not null.
                    if (settings.BackupFolders == null)
                        settings.BackupFolders = new String[0];
                    if (settings.DefaultSpecificCharacterSets == null)
                        settings.DefaultSpecificCharacterSets = new String[0];

                    if (Enum.IsDefined(typeof(EventLevel), settings.EventLevel) == false || settings.EventLevel == EventLevel.LogAlways)
                        settings.EventLevel = DefaultEventLevel;

                    // Cached together with the write time checked above, so the next call can
                    // compare against it.
                    this._settings = settings;
                    this._readTime = fileInfo.LastWriteTime;

                    return this._settings;
                }
            }

            // No file: default folders are created on disk, but nothing is cached or written, so
            // every call repeats this until a file exists.
            if (Directory.Exists(DefaultMainFolder) == false)
                Directory.CreateDirectory(DefaultMainFolder);
            if (Directory.Exists(DefaultLogFolder) == false)
                Directory.CreateDirectory(DefaultLogFolder);
            if (Directory.Exists(DefaultTempFolder) == false)
                Directory.CreateDirectory(DefaultTempFolder);
            return new Settings(DefaultMainFolder, DefaultLogFolder, DefaultTempFolder, DefaultHTTPPort, DefaultEventLevel);
        }
        /// <summary>
        /// Writes the current effective settings, which also creates settings.json from defaults
        /// when it is missing.
        /// </summary>
        public void SetSettings()
        {
            Settings settings = this.GetSettings();
            // FileMode.Create truncates an existing file; the cache is not touched here, but the
            // new LastWriteTime makes the next GetSettings read the file again.
            using (FileStream fileStream = new FileStream(Path.Combine(this.StartupPath, "settings.json"), FileMode.Create, FileAccess.Write))
            using (StreamWriter stream = new StreamWriter(fileStream))
                Jil.JSON.Serialize(settings, stream);
        }
        /// <summary>
        /// Writes the given object as it is, with no defaulting; GetSettings normalizes the values
        /// the next time it reads them.
        /// </summary>
        public void SetSettings(Settings settings)
        {
            using (FileStream fileStream = new FileStream(Path.Combine(this.StartupPath, "settings.json"), FileMode.Create, FileAccess.Write))
            using (StreamWriter stream = new StreamWriter(fileStream))
                Jil.JSON.Serialize(settings, stream);
        }
    }

}
