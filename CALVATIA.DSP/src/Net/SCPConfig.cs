/*
 * Plain settable settings for a service-class provider: temp folder, provider, implementation UID
 * and version name, logger and id, with no defaults or checks.
 */
using CALVATIA.DICOM3;
using CALVATIA.DSP.Entities;

namespace CALVATIA.DSP.Net
{
    public class SCPConfig
    {
        public SCPConfig() : base()
        {

        }

        public string TempFolder { get; set; }
        public Provider Provider { get; set; }
        public UID ImplementationClassUID { get; set; }
        public string ImplementationVersionName { get; set; }
        public IDICOMServerLogger Logger { get; set; }

        public string Id { get; set; }
    }
}
