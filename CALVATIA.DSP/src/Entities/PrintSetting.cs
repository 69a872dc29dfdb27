/*
 * Stored print target settings: port, calling and called AE titles, IP address, name and account.
 * The rows are keyed by the integer No, which KeyFeildName names for generic entity code.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Net;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using CALVATIA.ServiceModel;

namespace CALVATIA.DSP.Entities {
	public class PrintSetting : IUniqueEntity<int> {
        /// <summary>
        /// This is excluded from serialization and database mapping. Its text must equal the key
        /// property's name.
        /// </summary>
        [IgnoreDataMember]
        [NotMapped]
        public string KeyFeildName => "No";

        public int GetKey() {
            return No;
        }

        /// <summary>
        /// int.Parse throws FormatException on non-numeric text, OverflowException outside the int
        /// range, and ArgumentNullException on null. Callers passing a raw key string get these
        /// exceptions rather than a default value.
        /// </summary>
        public int ToKey(string value) {
            return int.Parse(value);
        }

        public PrintSetting() { }
		public PrintSetting(int no) {
            No = no;
        }

        /// <summary>
        /// No is get-only and, unlike the other fields, not Addable or Editable. It is fixed by the
        /// int constructor and stays 0 when the parameterless constructor is used.
        /// </summary>
        [Searchable]
		public int No {
            get;
        }

        [Addable]
        [Editable]
        [Searchable]
        public int Port {
            get;
            set;
        }

        [Addable]
        [Editable]
        [Searchable]
        public string CallingAETitle {
            get;
            set;
        }

        [Addable]
        [Editable]
        [Searchable]
        public string CalledAETitle {
            get;
            set;
        }

        [Addable]
        [Editable]
        [Searchable]
        public string IPAddress {
            get;
            set;
        }

        [Addable]
        [Editable]
        [Searchable]
        public string Name {
            get;
            set;
        }

        [Addable]
        [Editable]
        [Searchable]
        public string Account {
            get;
            set;
        }
    }
}
