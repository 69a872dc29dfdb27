/*
 * Holds one connected client's IP address, account, last access time and name. It can be built
 * from the parts directly or from a key/value pair whose key is comma-separated text.
 */
using System;
using System.Collections.Generic;
using CALVATIA.ServiceModel;

namespace CALVATIA.DSP.Entities {
    public class ConnectedUser {
        public ConnectedUser() { }
        public ConnectedUser(string ip, string account, DateTime lastAccess) {
            IPAddress = ip;
            AccessedAt = lastAccess;
            Account = account;
		}
        /// <summary>
        /// The key is split on commas, and IPAddress and Account come from the first two tokens
        /// only when there are at least three tokens. For example, "a,b,c" gives IPAddress "a" and
        /// Account "b", while "a,b" leaves both null. AccessedAt is always taken from the value,
        /// and no constructor sets Name.
        /// </summary>
        public ConnectedUser(KeyValuePair<string, DateTime> pair) {
            var tokens = pair.Key.Split(',');
            if(tokens.Length > 2) {
                IPAddress = tokens[0];
                Account = tokens[1];
            }
            AccessedAt = pair.Value;
        }

        public string Account {
            get;
            set;
        }

        public string IPAddress {
            get;
            set;
        }

        public DateTime AccessedAt {
            get;
            set;
        }

        public string Name {
            get;
            set;
        }
    }
}
