/*
 * A named string value with an update time, stored as a unique entity keyed by its Id string.
 * KeyFeildName tells generic code which property holds the key, and GetKey and ToKey give and
 * parse that key.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;
using CALVATIA.ServiceModel;

namespace CALVATIA.DSP.Entities {
    public class Monitor : IUniqueEntity<string> {
        /// <summary>
        /// This is kept out of both serialization and database mapping. Its text must match the
        /// name of the key property.
        /// </summary>
        [IgnoreDataMember]
        [NotMapped]
        public string KeyFeildName => "Id";

        public string GetKey() {
            return Id;
        }

        /// <summary>
        /// Keys are plain strings, so parsing returns the input unchanged.
        /// </summary>
        public string ToKey(string value) {
            return value;
        }

        public Monitor() { }
        public Monitor(string id) {
            Id = id;
        }

        /// <summary>
        /// Id carries Addable but has no setter, so it can only be set through the string
        /// constructor. The parameterless constructor leaves it null.
        /// </summary>
        [Addable]
        [Searchable]
        public string Id {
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
        public string Value {
            get;
            set;
        }

        [Addable]
        [Editable]
        public DateTime UpdatedAt {
            get;
            set;
        }
    }
}
