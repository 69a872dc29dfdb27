/*
 * Describes one uploaded file: its local and original names, its format, and the image and DICOM
 * file names derived from it.
 */
namespace CALVATIA.DSP.Entities {
    public class UploadedFile {
        public UploadedFile() { }

        /// <summary>
        /// The two-name constructor leaves FileFormat and both name arrays null until they are set.
        /// </summary>
        public UploadedFile(string localFileName, string fileName) {
            LocalFileName = localFileName;
            FileName = fileName;
        }

        public string LocalFileName {
            get;
            set;
        }

        public string FileName {
            get;
            set;
        }

        public string FileFormat {
            get;
            set;
        }

        public string[] ImageFileNames {
            get;
            set;
        }

        public string[] DICOMFileNames {
            get;
            set;
        }
    }
}
