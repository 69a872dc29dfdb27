/*
 * Clears temporary data under the configured temp folder through one shared instance. A timer
 * fires every three minutes and stops itself, then draws a fresh id for that tick's log entries.
 * It removes stale view and export folders along with their status entries and runs the model's
 * scheduled deletes. It restarts only while StartTempClearTimer is in effect and
 * StopTempClearTimer has not been called since. TempFolderClear empties the temp folder on demand,
 * renaming each subfolder aside before deleting it in the background.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Timers;

namespace CALVATIA.DICOMApp
{
    public class TempCleaner
    {
        /// <summary>
        /// Single shared instance; the constructor is protected, so other code reaches the cleaner
        /// through this field.
        /// </summary>
        public static readonly TempCleaner Instance = new TempCleaner();

        private string _name;

        protected TempCleaner()
        {
            TempClearTimer = new Timer();
            TempClearTimer.Elapsed += Timer_Elapsed;
            // 180000 ms, so three minutes pass between the end of one cleanup pass and the next
            // tick.
            TempClearTimer.Interval = 180000; // 3분
        }

        private Timer TempClearTimer { get; }

        /// <summary>
        /// Records whether cleanup is wanted; Timer_Elapsed reads it to decide whether to restart
        /// the timer it stopped.
        /// </summary>
        public bool TempClearTimerRunning { get; private set; }

        public void StartTempClearTimer()
        {            
            // Calling start a second time does nothing.
            if (TempClearTimerRunning)
            {
                return;
            }
            
            if (!TempClearTimer.Enabled)
            {
                TempClearTimer.Start();
            }
            
            TempClearTimerRunning = true;
        }

        /// <summary>
        /// Set fresh on each tick; the overload of Error without an id logs under it, so all
        /// failures of one pass share an id.
        /// </summary>
        private string TimerId { get; set; }
        
        private string ClassName
        {
            get
            {
                // Resolved lazily from the runtime type, so a subclass logs under its own full
                // name.
                if (_name == null)
                {
                    _name = GetType().FullName;
                }
                return _name;
            }
        }

        /// <summary>
        /// Takes an explicit id, which TempFolderClear gets from its caller; the other overload
        /// uses the current tick's TimerId.
        /// </summary>
        private void Error(string id, string message, Exception ex, [CallerMemberName] string memberName = "")
        {
            DICOMAppEventSource.ServiceLogger.Error(id, ClassName, memberName, message, ex);
        }

        private void Error(string message, Exception ex, [CallerMemberName] string memberName = "")
        {
            DICOMAppEventSource.ServiceLogger.Error(TimerId, ClassName, memberName, message, ex);
        }
        
        /// <summary>
        /// Event raised when the timer interval elapses        
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event arguments</param>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {            
            // Stopping first keeps another tick from firing while this pass is still deleting; the
            // interval restarts only after the pass finishes.
            TempClearTimer.Stop();
            TimerId = Guid.NewGuid().ToString();
            
            // Each step catches and logs its own exceptions, so a failure in one does not skip the
            // next.
            DeleteTempExports();
            DeleteTempViews();
            RunScheduledDeletes();

            // If StopTempClearTimer ran during the pass, the flag is false and the timer stays
            // stopped.
            if (TempClearTimerRunning)
            {
                TempClearTimer.Start();
            }
        }
        
        public void StopTempClearTimer()
        {
            TempClearTimer.Stop();            
            TempClearTimerRunning = false;
        }

        /// <summary>
        /// The auto delete and the trash expiry (Model.RunScheduledDeletes) ride on this timer.
        /// </summary>
        private void RunScheduledDeletes()
        {
            try
            {
                // A new Model is built on each tick, carrying that tick's id.
                new Model(TimerId).RunScheduledDeletes();
            }
            catch (Exception ex)
            {
                Error("Failed to run the scheduled deletes.", ex);
            }
        }

        private void DeleteTempViews()
        {
            try
            {
                var temp = SettingsManager.Instance.GetSettings().TempFolder;
                if (!Directory.Exists(temp))
                {
                    return;
                }
                
                // ToArray takes a snapshot, so DeleteTempView can remove entries from the
                // collection while this loop runs.
                foreach (var viewStatus in Resources.ViewStatuses.ToArray())
                {
                    if (viewStatus.Value == null)
                    {
                        DeleteTempView(viewStatus.Key, temp);
                        continue;
                    }

                    // A view expires 10 minutes after its Timestamp: one stamped 10:00 is removed
                    // on the first tick after 10:10. Entries with no status are removed at once.
                    if (viewStatus.Value.Timestamp.AddMinutes(10) < DateTime.Now)
                    {
                        DeleteTempView(viewStatus.Key, temp);
                        continue;
                    }
                }
            }
            catch (Exception ex)
            {
                Error("Failed to delete temp view.", ex);
            }
        }

        private void DeleteTempView(string key, string temp)
        {
            try
            {
                // An empty key would make Path.Combine return the temp folder itself, and the
                // recursive delete below would wipe the whole folder, so such entries are skipped.
                if (string.IsNullOrEmpty(key))
                {
                    return;
                }
                
                // The status entry is removed first. If the folder delete then throws, the entry
                // is already gone, and later ticks no longer pick this folder up.
                Resources.ViewStatuses.TryRemove(key, out _);

                var directoryInfo = new DirectoryInfo(Path.Combine(temp, key));
                if (directoryInfo.Exists)
                {
                    directoryInfo.Delete(true);
                }
            }
            catch (Exception ex)
            {
                Error("Failed to delete temp view", ex);
            }
        }
        
        private void DeleteTempExports()
        {
            try
            {
                var temp = SettingsManager.Instance.GetSettings().TempFolder;
                if (!Directory.Exists(temp))
                {
                    return;
                }
                
                // Same snapshot approach as for views, so DeleteTempExport can remove entries
                // during the loop.
                foreach (var exportStatus in Resources.ExportStatuses.ToArray())
                {
                    if (exportStatus.Value == null)
                    {
                        DeleteTempExport(exportStatus.Key, temp);
                        continue;
                    }

                    // An export expires three hours after its last UpdatedAt: one updated at 09:00
                    // is removed on the first tick after 12:00.
                    if (exportStatus.Value.UpdatedAt.AddHours(3) < DateTime.Now)
                    {
                        DeleteTempExport(exportStatus.Key, temp);
                        continue;
                    }
                }
            }
            catch (Exception ex)
            {
                Error("Failed to delete temp export.", ex);
            }
        }
        
        private void DeleteTempExport(string key, string temp)
        {
            try
            {
                // Same guard as for views: an empty key would target the temp folder itself.
                if (string.IsNullOrEmpty(key))
                {
                    return;
                }
                
                Resources.ExportStatuses.TryRemove(key, out _);

                var directoryInfo = new DirectoryInfo(Path.Combine(temp, key));
                if (directoryInfo.Exists)
                {
                    directoryInfo.Delete(true);
                }
            }
            catch (Exception ex)
            {
                Error("Failed to delete temp export.", ex);
            }
        }

        /// <summary>
        /// Retries with a new random name until it finds one that no directory under the parent
        /// uses.
        /// </summary>
        private string GetRandomPath(string parent)
        {
            var path = Path.Combine(parent, Path.GetRandomFileName());
            if (Directory.Exists(path))
            {
                return GetRandomPath(parent);
            }
            return path;
        }

        public void TempFolderClear(string id)
        {            
            // Unlike the timer passes, this ignores status entries and clears every subfolder; if
            // the folder is missing, it is created instead.
            var temp = new DirectoryInfo(SettingsManager.Instance.GetSettings().TempFolder);
            if (temp.Exists)
            {
                var subdirs = temp.GetDirectories();
                foreach (var subdir in subdirs)
                {
                    // Two subfolders, matched without regard to case, are kept.
                    if (subdir.Name.ToLower() == "network" || subdir.Name.ToLower() == "sonicdicom_media_guest")
                    {
                        continue;
                    }

                    // Renaming to a fresh random name frees the subfolder's original name at once,
                    // so the slow recursive delete can run in the background.
                    var moveTarget = GetRandomPath(temp.FullName);
                    try
                    {
                        subdir.MoveTo(moveTarget);
                    }
                    catch (Exception ex)
                    {
                        // A subfolder that cannot be moved is logged and left in place rather than
                        // deleted.
                        Error(id, "Failed to move temp.", ex);
                        continue;
                    }

                    // The delete runs without being awaited: TempFolderClear returns at once, and
                    // failures show only in the log under the caller's id.
                    Task.Run(() =>
                    {
                        if (!subdir.Exists)
                        {
                            return;
                        }

                        try
                        {
                            subdir.Delete(true);
                        }
                        catch (Exception ex)
                        {
                            Error(id, "Failed to delete temp.", ex);
                        }
                    });
                }
            }
            else
            {
                temp.Create();
            }
        }
    }
}
