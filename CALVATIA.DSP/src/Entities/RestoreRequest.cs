/*
 * Asks to restore the listed trashed instances for an account.
 */
namespace CALVATIA.DSP.Entities {
    public class RestoreRequest {
        public RestoreRequest() { }

        public string Account {
            get;
            set;
        }

        public TrashInstance[] Instances {
            get;
            set;
        }
    }
}
