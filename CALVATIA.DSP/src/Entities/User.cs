/*
 * Stored user record belonging to a provider, with name, IP address, AE title and port, keyed by
 * the integer No. It implements IMember, as Provider does.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Net;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using CALVATIA.ServiceModel;

namespace CALVATIA.DSP.Entities {
	public class User : IMember, IUniqueEntity<int> {
        /// <summary>
        /// This is excluded from serialization and mapping, and it points generic entity code to No
        /// as the key.
        /// </summary>
        [IgnoreDataMember]
        [NotMapped]
        public string KeyFeildName => "No";

        public int GetKey() {
            return No;
        }

        /// <summary>
        /// int.Parse throws on null, non-numeric or out-of-range text.
        /// </summary>
        public int ToKey(string value) {
            return int.Parse(value);
        }

        public User() { }
		/// <summary>
		/// This is the only place that assigns No and Provider, since both are get-only. The
		/// parameterless constructor leaves both at 0.
		/// </summary>
		public User(int no, int provider) {
            No = no;
            Provider = provider;
		}

        [Searchable]
		public int No {
            get;
        }

        /// <summary>
        /// Although marked Addable and Editable, Provider has no setter, so its value comes only
        /// from the constructor.
        /// </summary>
        [Addable]
		[Editable]
        [Searchable]
		public int Provider {
            get;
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
		public string IPAddress {
            get;
            set;
        }

        [Addable]
		[Editable]
        [Searchable]
		public string AETitle {
            get;
            set;
        }

        [Addable]
		[Editable]
        [Searchable]
		public int Port {
            get;
            set;
        }

        /// <summary>
        /// This is neither persisted nor serialized, so it lives only in memory and is false unless
        /// set.
        /// </summary>
        [IgnoreDataMember]
		[NotMapped]
		public bool IsAnonymous {
            get;
            set;
        }
	}
}
