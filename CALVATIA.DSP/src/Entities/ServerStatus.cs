using System.Diagnostics.Tracing;

namespace CALVATIA.DSP.Entities
{
    public class ServerStatus
    {
        public FolderStatus MainFolderStatus { get; set; }

        public FolderStatus[] BackupFolderStatuses { get; set; }

        public DatabaseStatus DatabaseStatus { get; set; }

        public FolderStatus LogFolderStatus { get; set; }

        public EventLevel LogLevel { get; set; }

        public WebServerStatus WebServerStatus { get; set; }

        public DefaultSpecificCharacterSets DefaultSpecificCharacterSets { get; set; }

        public string TimeZone { get; set; }

        public string Region { get; set; }

        /// <summary>
        /// The licence server id of the host program (DICOMApp's License.ServerId).
        /// </summary>
        public string ServerId { get; set; }

        /// <summary>
        /// The host program's licence status (DICOMApp's CALVATIA.DICOMApp.LicenseStatus); typed
        /// object because that type lives in the host's own assembly.
        /// </summary>
        public object LicenseStatus { get; set; }
    }

    public class DefaultSpecificCharacterSets
    {
        public string Name { get; set; }

        public string[] SpecificCharacterSets { get; set; }
    }

    public class WebServerStatus
    {
        /// <summary>
        /// Port prefers HTTP whenever HTTPUse is true, whatever HTTPSUse holds.
        /// </summary>
        public int Port
        {
            // With HTTPUse true and default ports this gives 80; with HTTPUse false it gives
            // HTTPSPort, 443 by default.
            get
            {
                if (this.HTTPUse)
                    return this.HTTPPort;
                else
                    return this.HTTPSPort;
            }
        }

        public bool HTTPSUse { get; set; }

        /// <summary>
        /// HTTP is on by default on port 80, with HTTPS off on port 443.
        /// </summary>
        public bool HTTPUse { get; set; } = true;

        public int HTTPPort { get; set; } = 80;

        public int HTTPSPort { get; set; } = 443;
    }
}
