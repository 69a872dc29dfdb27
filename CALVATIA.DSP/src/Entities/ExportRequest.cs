/*
 * Export options for an account: export and pack type, ISO volume label, whether to attach a
 * viewer, and the output file name.
 */
namespace CALVATIA.DSP.Entities {
    public class ExportRequest {
        /// <summary>
        /// All members are settable, and the parameterless constructor leaves strings null and
        /// AttachViewer false.
        /// </summary>
        public ExportRequest() { }

        public ExportType ExportType {
            get;
            set;
        }

        public PackType PackType {
            get;
            set;
        }

        public string Account {
            get;
            set;
        }

        public string IsoVolumeLabel {
            get;
            set;
        }

        public bool AttachViewer {
            get;
            set;
        }

        public string FileName {
            get;
            set;
        }
    }
}
