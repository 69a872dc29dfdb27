/*
 * Exposes signed HTTP endpoints that read and edit an account's settings, which are kept as one
 * JSON string on the account. Each endpoint runs its body through Run and resolves the account
 * through GetAccount, which checks the caller against the requested id. Failures are signalled by
 * throwing ReturnStatusCodeException with a status code. The keyed endpoints parse the string into
 * DynamicJson and hand a dot-separated key such as "a.b.c" to a recursive helper. The helper peels
 * off one segment per call and descends into the matching member. Edits then write the tree back
 * as a string and save it with UpdateAccount, whose false result becomes 400.
 */
namespace CALVATIA.DSP.Web
{
    using LightNode.Server;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Threading.Tasks;
    using CALVATIA.DSP.Entities;
    using Jil;

    public class Settings : SignedApiContract
    {
        /// <summary>
        /// This is a read-only lookup, so besides the caller's own account and admin access it also
        /// reaches the account with id "0". The raw settings string is wrapped in AccountSettings
        /// as it is.
        /// </summary>
        [Get]
        public Task<AccountSettings> Find(string id)
        {
            return Run(() => new AccountSettings(GetAccount(id, false).Settings));
        }

        /// <summary>
        /// Overwrites the whole settings string with value exactly as sent, without parsing it
        /// here. Null gives 400, while an empty string is stored.
        /// </summary>
        [Put]
        public Task ReplaceAll(string id, string value)
        {
            return Run(() =>
            {
                var account = GetAccount(id, true);

                account.Settings = value ?? throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                if (!this.ApiHandler.UpdateAccount(account, null))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
            });
        }

        /// <summary>
        /// Answers with no body: completing normally means the key path exists. An empty settings
        /// string or any undefined segment gives 404; a malformed key gives 400 from IsDefined.
        /// </summary>
        [Get]
        public Task Contains(string id, string key)
        {
            return Run(() =>
            {
                var settings = GetAccount(id, false).Settings;
                if (String.IsNullOrEmpty(settings))
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                if (!IsDefined(DynamicJson.Parse(settings), key))
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
            });
        }

        /// <summary>
        /// Unlike Contains, an undefined segment here comes back as 400 from GetValue; only an
        /// empty settings string gives 404.
        /// </summary>
        [Get]
        public Task<dynamic> Value(string id, string key)
        {
            return Run(() =>
            {
                var settings = GetAccount(id, false).Settings;
                if (String.IsNullOrEmpty(settings))
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                return GetValue(DynamicJson.Parse(settings), key);
            });
        }

        /// <summary>
        /// An account without settings starts from an empty object, so the first Add on it can
        /// target the root by passing an empty key.
        /// </summary>
        [Post]
        public Task Add(string id, string key, string value)
        {
            return Run(() =>
            {
                var account = GetAccount(id, true);

                var data = new DynamicJson();

                var settings = account.Settings;
                if (!String.IsNullOrEmpty(settings))
                    data = DynamicJson.Parse(settings);

                // value must itself be JSON text. It is parsed before insertion, and an empty
                // value is rejected before any parsing of it.
                if (String.IsNullOrEmpty(value))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                dynamic val = DynamicJson.Parse(value);

                AddInternal(data, key, val);
                account.Settings = data.ToString();

                if (!this.ApiHandler.UpdateAccount(account, null))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
            });
        }

        /// <summary>
        /// Unlike Add, there is no empty starting object here: an account with no settings gives
        /// 404.
        /// </summary>
        [Put]
        public Task Replace(string id, string key, string value)
        {
            return Run(() =>
            {
                var account = GetAccount(id, true);

                var settings = account.Settings;
                if (String.IsNullOrEmpty(settings))
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                if (String.IsNullOrEmpty(value))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                dynamic data = DynamicJson.Parse(settings);
                dynamic val = DynamicJson.Parse(value);

                ReplaceInternal(data, key, val);
                // The cast to object makes the call use the type's ToString override instead of
                // binding ToString as a dynamic member call.
                account.Settings = ((object)data).ToString();

                if (!this.ApiHandler.UpdateAccount(account, null))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
            });
        }

        [Delete]
        public Task Remove(string id, string key)
        {
            return Run(() =>
            {
                var account = GetAccount(id, true);

                var settings = account.Settings;
                if (String.IsNullOrEmpty(settings))
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                dynamic data = DynamicJson.Parse(settings);

                RemoveInternal(data, key);
                account.Settings = ((object)data).ToString();
                if (!this.ApiHandler.UpdateAccount(account, null))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
            });
        }

        /// <summary>
        /// The requested id is matched against the signed caller case-insensitively, and on a match
        /// the signed account itself is returned without a lookup. Otherwise admins may load any
        /// account, and anyone may read, but not edit, the account with id "0". Every other
        /// mismatch is 401, and an id that finds no account is 404.
        /// </summary>
        private Account GetAccount(string id, bool edit)
        {
            if (string.IsNullOrEmpty(id))
                throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            var userInfo = GetSignedAccount();
            if (userInfo.Id.ToLower() != id.ToLower())
            {
                if (HasPermission(PermissionNames.admin))
                    userInfo = this.ApiHandler.FindAccount(id);
                else if (id == "0" && !edit)
                    userInfo = this.ApiHandler.FindAccount(id);
                else
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
            }

            if (userInfo == null)
                throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

            return userInfo;
        }

        /// <summary>
        /// Walks the key one segment at a time, and every segment, the last included, must already
        /// be defined or the call gives 400; an empty key adds to the current object. For key
        /// "a.b", the first call takes name "a", checks it and recurses into data["a"] with "b".
        /// That call requires "b" to be defined, turns a null "b" into an empty object, rejects a
        /// non-object "b" with 400, and adds value into it.
        /// </summary>
        private void AddInternal(dynamic data, string key, dynamic value)
        {
            var name = "";
            if (!string.IsNullOrEmpty(key))
                name = key;

            var dotindex = string.IsNullOrEmpty(key) ? -1 : key.IndexOf('.');
            if (dotindex > -1)
                name = key.Substring(0, dotindex);

            var exist = true;
            if (!string.IsNullOrEmpty(name))
                exist = data.IsDefined(name);

            if (!exist)
                throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            if (dotindex < 0)
            {
                var obj = data;
                if (!string.IsNullOrEmpty(name))
                {
                    obj = data[name];

                    if (obj == null)
                        data[name] = new DynamicJson();

                    obj = data[name];
                    if (obj as DynamicJson == null)
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                obj.Add(value);
            }
            else
            {
                // Takes everything after the first dot. For "a.b.c", dotindex is 1, so this is
                // Substring(2, 5 - 1 - 1) = "b.c".
                var newkey = key.Substring(dotindex + 1, key.Length - dotindex - 1);
                this.AddInternal(data[name], newkey, value);
            }
        }

        /// <summary>
        /// Intermediate segments must exist, but the last one need not. When the value's first
        /// member holds an object, the last segment is reset to a fresh empty object if it is
        /// missing, null or not an object, and then receives that object through Replace.
        /// </summary>
        private void ReplaceInternal(dynamic data, string key, dynamic value)
        {
            if (data == null || string.IsNullOrWhiteSpace(key))
                throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            var name = key;

            var dotindex = key.IndexOf('.');
            if (dotindex > -1)
                name = key.Substring(0, dotindex);

            if (string.IsNullOrWhiteSpace(name))
                throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            // With no dot, dotindex is -1 and cannot equal key.Length - 1, since the key is
            // non-blank here. Together with the blank-name check, this rejects ".a", "a." and
            // "a..b". The last splits into "a" and ".b", whose empty leading segment fails on the
            // next call.
            if (dotindex == key.Length - 1) // . is last char
                throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            var exist = data.IsDefined(name);

            if (dotindex < 0)
            {
                // The parsed value is read through its first member, and the item held there is
                // what gets written.
                var firstname = value.GetFirstName();
                var item = value[firstname];
                if (item is DynamicJson)
                {
                    if (!exist || data[name] == null || !(data[name] is DynamicJson))
                        data[name] = new DynamicJson();

                    data[name].Replace(item);
                }
                else
                {
                    data[firstname] = item;
                }
            }
            else
            {
                if (!exist)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                var newkey = key.Substring(dotindex + 1, key.Length - dotindex - 1);
                this.ReplaceInternal(data[name], newkey, value);
            }
        }

        /// <summary>
        /// Only the parent segments are checked for existence. The last segment is passed to Delete
        /// whether or not it is defined, so removing "a.x" from {"a":{}} reaches Delete rather than
        /// giving 400.
        /// </summary>
        private void RemoveInternal(dynamic data, string key)
        {
            if (data == null || string.IsNullOrWhiteSpace(key))
                throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            var name = key;

            var dotindex = key.IndexOf('.');
            if (dotindex > -1)
                name = key.Substring(0, dotindex);

            if (string.IsNullOrWhiteSpace(name))
                throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            if (dotindex == key.Length - 1) // . is last char
                throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            var exist = data.IsDefined(name);

            if (dotindex < 0)
            {
                data.Delete(name);
            }
            else
            {
                if (!exist)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                var newkey = key.Substring(dotindex + 1, key.Length - dotindex - 1);
                this.RemoveInternal(data[name], newkey);
            }
        }

        /// <summary>
        /// Stops at the first undefined segment and returns false, so it returns true only when
        /// every segment down to the last is defined. The (bool) casts convert the dynamic result
        /// of IsDefined to the method's return type.
        /// </summary>
        private bool IsDefined(dynamic data, string key)
        {
            if (data == null || string.IsNullOrWhiteSpace(key))
                throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            var name = key;

            var dotindex = key.IndexOf('.');
            if (dotindex > -1)
                name = key.Substring(0, dotindex);

            if (string.IsNullOrWhiteSpace(name))
                throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            if (dotindex == key.Length - 1) // . is last char
                throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);


            var val = data.IsDefined(name);
            if (dotindex < 0)
            {
                return (bool)val;
            }
            else
            {
                if (!val)
                    return (bool)val;

                var newkey = key.Substring(dotindex + 1, key.Length - dotindex - 1);
                return IsDefined(data[name], newkey);
            }
        }

        /// <summary>
        /// Returns a one-entry dictionary keyed by the key's last segment, not the full path. For
        /// settings {"a":{"b":1}} and key "a.b", the recursion reaches data {"b":1} and returns
        /// {"b": 1}. A nested object is turned into a dictionary through ToDictionary, and other
        /// values are stored as they are.
        /// </summary>
        private dynamic GetValue(dynamic data, string key)
        {
            if (data == null || string.IsNullOrWhiteSpace(key))
                throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            var name = key;

            var dotindex = key.IndexOf('.');
            if (dotindex > -1)
                name = key.Substring(0, dotindex);

            if (string.IsNullOrWhiteSpace(name))
                throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            if (dotindex == key.Length - 1) // . is last char
                throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            var val = data.IsDefined(name);

            // Any undefined segment is 400 here, the same status a malformed key gets.
            if (!val)
                throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            if (dotindex < 0)
            {
                var resval = new Dictionary<string, dynamic>(1);

                if (data[name] is DynamicJson)
                    resval.Add(name, data[name].ToDictionary());
                else
                    resval.Add(name, data[name]);

                return resval;
            }
            else
            {
                var newkey = key.Substring(dotindex + 1, key.Length - dotindex - 1);
                return GetValue(data[name], newkey);
            }
        }
    }
}
