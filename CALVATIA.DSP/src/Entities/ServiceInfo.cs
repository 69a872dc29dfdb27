/*
 * Reports the service's license id together with license and database status.
 */
using System.Collections.Concurrent;

namespace CALVATIA.DSP.Entities {
    public class ServiceInfo {
        public string LicenseId {
            get;
            set;
        }

        public LicenseStatus LicenseStatus {
            get;
            set;
        }

        public DatabaseStatus DatabaseStatus {
            get;
            set;
        }

        public ServiceInfo() { }
    }
}
