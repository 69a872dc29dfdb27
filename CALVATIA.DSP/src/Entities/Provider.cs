/*
 * Stored configuration of a listening provider: name, AE title, port, anonymity flags, optional
 * connector and institution. Entity code addresses it by the integer No.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Net;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using CALVATIA.ServiceModel;

namespace CALVATIA.DSP.Entities {
	public class Provider : IMember, IUniqueEntity<int> {
        /// <summary>
        /// This is excluded from serialization and mapping, and it names No as the key property.
        /// </summary>
        [IgnoreDataMember]
        [NotMapped]
        public string KeyFeildName => "No";

        public int GetKey() {
            return No;
        }

        /// <summary>
        /// int.Parse throws on null, non-numeric or out-of-range text instead of returning a
        /// fallback key.
        /// </summary>
        public int ToKey(string value) {
            return int.Parse(value);
        }

        public Provider() { }
		public Provider(int no) {
            No = no;
        }

        /// <summary>
        /// No has no setter and no Addable or Editable attribute. Only the int constructor assigns
        /// it, and it is otherwise 0.
        /// </summary>
        [Searchable]
		public int No {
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
		public string AETitle {
            get;
            set;
        }

        /// <summary>
        /// This is computed, not stored or serialized. It always returns the text of IPAddress.Any,
        /// the unspecified IPv4 address, whatever else is configured.
        /// </summary>
        [NotMapped]
        [IgnoreDataMember]
		public string IPAddress => System.Net.IPAddress.Any.ToString();

        [Addable]
		[Editable]
        [Searchable]
		public int Port {
            get;
            set;
        }

        /// <summary>
        /// NotMapped and IgnoreDataMember keep this value in memory only, so it is neither
        /// persisted nor sent to clients.
        /// </summary>
        [NotMapped]
		[IgnoreDataMember]
		public string SpoofingAETitle {
            get;
            set;
        }

        [Addable]
		[Editable]
		public bool IsAnonymous {
            get;
            set;
        }

        [Addable]
        [Editable]
        public bool AllowAnonymousUsers {
            get;
            set;
        }

        /// <summary>
        /// Nullable, so a provider can exist with no connector assigned.
        /// </summary>
        [Addable]
		[Editable]
        [Searchable]
		public int? Connector {
            get;
            set;
        }

        [Addable]
		[Editable]
		public int Institution {
            get;
            set;
        }
	}
}
