/*
 * A named display window setting with up to four string values and an update time, stored as a
 * unique entity keyed by its Id string. GetKey and ToKey expose that key, and KeyFeildName names
 * it.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;
using CALVATIA.ServiceModel;

namespace CALVATIA.DSP.Entities {
    public class WindowSetting : IUniqueEntity<string> {
        /// <summary>
        /// Excluded from serialization and database mapping, its text must equal the key property's
        /// name.
        /// </summary>
        [IgnoreDataMember]
        [NotMapped]
        public string KeyFeildName => "Id";

        public string GetKey() {
            return Id;
        }

        /// <summary>
        /// String keys need no parsing, so the value is returned as given.
        /// </summary>
        public string ToKey(string value) {
            return value;
        }

        public WindowSetting() { }
        public WindowSetting(string id) {
            Id = id;
        }

        /// <summary>
        /// Id is Addable but get-only. It is set only by the string constructor and is null after
        /// the parameterless one.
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

        /// <summary>
        /// Value2, Value3 and Value4 can be added and edited but are never serialized, so only
        /// Value reaches clients.
        /// </summary>
        [Addable]
        [Editable]
        [IgnoreDataMember]
        public string Value2 {
            get;
            set;
        }

        [Addable]
        [Editable]
        [IgnoreDataMember]
        public string Value3 {
            get;
            set;
        }
        [Addable]
        [Editable]
        [IgnoreDataMember]
        public string Value4 {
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
