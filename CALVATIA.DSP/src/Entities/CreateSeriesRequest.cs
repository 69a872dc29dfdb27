/*
 * Request to create a series for an account from a set of uploaded files.
 */
namespace CALVATIA.DSP.Entities {
    public class CreateSeriesRequest {
        public CreateSeriesRequest() { }

        /// <summary>
        /// The property has no setter and always reports Series.
        /// </summary>
        public CreateType CreateType {
            get {
                return CreateType.Series;
            }
        }

        public string Account {
            get;
            set;
        }

        public UploadedFile[] Files {
            get;
            set;
        }
    }
}
