/*
 * Pairs a file path with the result codes from creating it, and can also hold the thread doing the
 * work.
 */
using System.Runtime.Serialization;

namespace CALVATIA.DSP.Entities {
    public class CreateResult {
        public CreateResult() { }

        public CreateResult(string file) {
            File = file;
        }

        public CreateResult(string file, CreateResultCode[] codes) {
            File = file;
            Codes = codes;
        }

        public string File {
            get;
            set;
        }

        public CreateResultCode[] Codes {
            get;
            set;
        }

        /// <summary>
        /// IgnoreDataMember keeps the worker thread out of data-contract serialization, so the
        /// thread never travels with the result.
        /// </summary>
        [IgnoreDataMember]
        public System.Threading.Thread Thread {
            get;
            set;
        }
    }
}
