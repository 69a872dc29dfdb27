/*
 * Serves HTTP endpoints to search, read, create, update and delete send settings. Each setting
 * holds a called and a calling AE title, an IPv4 address, a port, a name and an owning account.
 * Every method runs its work inside Run from the base contract: it checks the caller's permissions
 * first, then validates the arguments. Each rejected case becomes a ReturnStatusCodeException
 * carrying an HTTP status. Storage and lookup go through ApiHandler, and Create and Update write
 * the signed-in account's id onto the setting they store.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Collections.Generic;
using System.Threading.Tasks;

using LightNode.Server;
using CALVATIA.ServiceModel;
using CALVATIA.DSP.Entities;
using CALVATIA.DICOM3;

namespace CALVATIA.DSP.Web
{
    /// <summary>
    /// Each public method is one endpoint, and the attribute above it sets its verb. All of them
    /// follow the same order: permission check, then argument validation, then one or two
    /// ApiHandler calls.
    /// </summary>
    public class SendSettings : SignedApiContract
    {
        /// <summary>
        /// Combines the given filters with AND, so a setting matches only when it satisfies every
        /// filter passed. offset and limit page the result, and orderby sets its order.
        /// </summary>
        [Get]
        public Task<SearchedItems<SendSetting>> Search(int offset, int limit, string calledAETitle = null, string name = null, int? no = null, int? port = null, string ipAddress = null, string account = null, string callingAETitle = null, string[] orderby = null)
        {
            return Run<SearchedItems<SendSetting>>(() =>
            {
                // Unlike All, Find and FromAccount, this search does not accept the Law permission
                // on its own.
                if (!HasPermission(PermissionNames.Enhance) && !HasPermission(PermissionNames.DICOMSendManagement))
                {
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.Unauthorized); // hasn't 拡張 or DICOM送信設定管理 permission
                }

                var queries = new List<ServiceModel.QueryBase>();
                queries.AddIfNotNull(QueryCreator.Create("CalledAETitle", calledAETitle));
                queries.AddIfNotNull(QueryCreator.Create("Name", name));
                queries.AddIfNotNull(QueryCreator.Create("No", no));
                queries.AddIfNotNull(QueryCreator.Create("Account", account));
                queries.AddIfNotNull(QueryCreator.Create("CallingAETitle", callingAETitle));
                queries.AddIfNotNull(QueryCreator.Create("IPAddress", ipAddress));
                queries.AddIfNotNull(QueryCreator.Create("Port", port));

                // When none of the filter arguments produced a query, the call fails with NotFound
                // instead of searching with an empty condition. All is the endpoint that takes no
                // filters.
                if (queries.Count == 0)
                {
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.NotFound); // couldn't create any query
                }

                // offset and limit are not checked here and go to ApiHandler as given.
                return ApiHandler.SearchSendSettings(offset, limit, new ServiceModel.AndQuery(queries.ToArray()), QueryCreator.CreateOrderBy(orderby));
            });
        }

        [Get]
        public Task<SendSetting[]> All(string[] orderby = null)
        {
            return Run(() =>
            {
                // Reading the full list accepts any one of three permissions, a wider set than
                // Search accepts.
                if (!HasPermission(PermissionNames.Enhance) && !HasPermission(PermissionNames.DICOMSendManagement) && !HasPermission(PermissionNames.Law))
                {
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.Unauthorized); // hasn't 拡張 or DICOM送信設定管理 or 法令文 permission
                }

                return ApiHandler.AllSendSettings(QueryCreator.CreateOrderBy(orderby));
            });
        }

        [Get]
        public Task<SendSetting> Find(int? no)
        {
            return Run(() =>
            {
                if (!HasPermission(PermissionNames.Enhance) && !HasPermission(PermissionNames.DICOMSendManagement) && !HasPermission(PermissionNames.Law))
                {
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.Unauthorized); // hasn't 拡張 or DICOM送信設定管理 or 法令文 permission
                }

                // A number such as 0 or -3 is rejected before any lookup takes place.
                if (!no.HasValue || no.Value < 1)
                {
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest); // no is missing or invalid
                }

                var item = ApiHandler.FindSendSetting(no.Value);
                if (item == null)
                {
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.NotFound); // couldn't find sendsetting which has no
                }

                return item;
            });
        }

        [Get]
        public Task<SendSetting[]> FromAccount(string id, string[] orderby = null)
        {
            return Run(() =>
            {
                if (!HasPermission(PermissionNames.Enhance) && !HasPermission(PermissionNames.DICOMSendManagement) && !HasPermission(PermissionNames.Law))
                {
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.Unauthorized); // hasn't 拡張 or DICOM送信設定管理 or 法令文 permission
                }

                if (string.IsNullOrEmpty(id))
                {
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest); // id is missing
                }
                else
                {
                    // Checking the account first means an unknown id yields NotFound, whatever the
                    // settings query would return for it.
                    if (ApiHandler.FindAccount(id) == null)
                    {
                        throw new ReturnStatusCodeException(System.Net.HttpStatusCode.NotFound); // couldn't find account which has id
                    }
                }

                // orderby passes through QueryCreator.CreateOrderBy, just as in Search and All.
                return ApiHandler.FindSendSettingsFromAccount(id, QueryCreator.CreateOrderBy(orderby));
            });
        }

        [Post]
        public Task<SendSetting> Create(string name, string calledAETitle, string ipAddress, string callingAETitle, int? port)
        {
            return Run(() =>
            {
                // Creating, updating and deleting each check only the Enhance permission.
                if (!HasPermission(PermissionNames.Enhance))
                {
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.Unauthorized); // hasn't 拡張 permission
                }

                // An empty string counts as missing, the same as null.
                if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(calledAETitle) || string.IsNullOrEmpty(ipAddress) || string.IsNullOrEmpty(callingAETitle))
                {
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest); // name or calledaetitle or ipaddress or callingaetitle is missing
                }

                // A port of 0 or below is rejected, as is a missing one.
                if (!port.HasValue || port.Value < 1)
                {
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest); // port is missing or invalid
                }

                // Check CalledAETitle is vaild AE Title or not
                    ApplicationEntity ae;
                    // ae serves only as the out target; only whether the parse succeeded matters,
                    // and the parsed value is discarded.
                    if (!ApplicationEntity.TryParse(calledAETitle, out ae))
                {
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest); // serverae title is invalid
                }

                // Check CallingAETitle is vaild AE Title or not
                if (!ApplicationEntity.TryParse(callingAETitle, out ae))
                {
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest); // clientae title is invalid
                }

                string[] ss = ipAddress.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                if (ss.Length != 4) // invalid ip address
                {
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest); // invalid ip address
                }

                uint temp = 0;
                // Each part must be at most three characters, parse as an unsigned integer, and be
                // no more than 255. For example, "300" passes the length check but fails the range
                // check, and "1234" fails on length.
                foreach (var s in ss)
                {
                    if (s.Length > 3) // invalid ip address
                    {
                        throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest); // invalid ip address
                    }

                    if (!uint.TryParse(s, out temp)) // invalid ip address
                    {
                        throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest); // invalid ip address
                    }

                    if (temp > 255) // invalid ip address
                    {
                        throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest); // invalid ip address
                    }
                }

                // The setting is built only after every check has passed, so a rejected request
                // never reaches AddSendSetting.
                var item = new SendSetting();
                item.CalledAETitle = calledAETitle;
                item.CallingAETitle = callingAETitle;
                item.IPAddress = ipAddress;
                item.Port = port.Value;
                item.Name = name;

                // The owner comes from the signed-in caller, not from a parameter.
                item.Account = GetSignedAccount().Id;

                // A result of -1 is handled as its own case with Forbidden. Any other value below
                // 1 is treated as a failed insert.
                int item_no = ApiHandler.AddSendSetting(item);
                if (item_no == -1)
                {
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.Forbidden); // 作成制限回数を超えたため
                }
                if (item_no < 1)
                {
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.InternalServerError); // fail to create item
                }

                // Reading the stored item back means the response carries what was actually saved,
                // including its assigned number.
                return ApiHandler.FindSendSetting(item_no);
            });
        }

        [Patch]
        public Task Update(int? no, string name = null, string calledAETitle = null, string callingAETitle = null, string ipAddress = null, int? port = null)
        {
            return Run(() =>
            {
                if (!HasPermission(PermissionNames.Enhance))
                {
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.Unauthorized); // hasn't 拡張 permission
                }

                // Unlike Find and Delete, a number below 1 is not rejected here; it goes straight
                // to the lookup.
                if (!no.HasValue)
                {
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest); // no is missing
                }

                var item = ApiHandler.FindSendSetting(no.Value);
                if (item == null)
                {
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.NotFound); // couldn't find send setting which has no
                }

                // A null port leaves the stored port unchanged, while zero or a negative value is
                // rejected.
                if (port.HasValue && port.Value < 1)
                {
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest); // port is invalid
                }
                else if (port.HasValue)
                {
                    item.Port = port.Value;
                }

                // Null or empty leaves the name unchanged, so this endpoint cannot clear a field.
                // The same applies to the AE titles and the address below.
                if (!string.IsNullOrEmpty(name))
                {
                    item.Name = name;
                }

                if (!string.IsNullOrEmpty(calledAETitle))
                {
                    ApplicationEntity ae;
                    // The title is validated before it is assigned, the same check Create uses.
                    if (!ApplicationEntity.TryParse(calledAETitle, out ae))
                    {
                        throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest); // calledAETitle is invalid ae title
                    }
                    
                    item.CalledAETitle = calledAETitle;
                }

                if (!string.IsNullOrEmpty(callingAETitle))
                {
                    ApplicationEntity ae;
                    if (!ApplicationEntity.TryParse(callingAETitle, out ae))
                    {
                        throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest); // callingAETitle is invalid ae title
                    }

                    item.CallingAETitle = callingAETitle;
                }

                if (!string.IsNullOrEmpty(ipAddress))
                {
                    // This applies the same four-part IPv4 check as Create, but only when an
                    // address is supplied.
                    string[] ss = ipAddress.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                    if (ss.Length != 4) // invalid ip address
                    {
                        throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest); // invalid ip address
                    }

                    uint temp = 0;
                    foreach (var s in ss)
                    {
                        if (s.Length > 3) // invalid ip address
                        {
                            throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest); // invalid ip address
                        }

                        if (!uint.TryParse(s, out temp)) // invalid ip address
                        {
                            throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest); // invalid ip address
                        }

                        if (temp > 255) // invalid ip address
                        {
                            throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest); // invalid ip address
                        }
                    }

                    item.IPAddress = ipAddress;
                }

                // The account is replaced with the caller's id on every update, even when no other
                // field changed.
                item.Account = GetSignedAccount().Id;

                // A failed update is reported as BadRequest, not as a server error.
                if (!ApiHandler.UpdateSendSetting(item))
                {
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest); // couldn't update send setting
                }
            });
        }

        [Delete]
        public Task Delete(int? no)
        {
            return Run(() =>
            {
                if (!HasPermission(PermissionNames.Enhance))
                {
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.Unauthorized); // hasn't 拡張 permission
                }

                if (!no.HasValue || no.Value < 1)
                {
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest); // no is missing or invalid
                }

                // Looking the setting up first separates the two failures: a missing number gives
                // NotFound, and a delete that fails on an existing setting gives BadRequest.
                if (ApiHandler.FindSendSetting(no.Value) == null)
                {
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.NotFound); // couldn't find sendsetting which has no
                }

                if (!ApiHandler.DeleteSendSetting(no.Value))
                {
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest); // couldn't delete sendsetting which has no
                }
            });
        }
    }
}
