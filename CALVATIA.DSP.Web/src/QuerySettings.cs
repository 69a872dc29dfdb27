/*
 * Exposes query settings as signed HTTP endpoints to search, list, look up, create, partly update
 * and delete them; each setting holds a name, called and calling application-entity titles, an
 * IPv4 address, a port and an owning account. Every endpoint wraps its body in Run and checks
 * permission before any argument, then reports each refusal by throwing a
 * ReturnStatusCodeException that carries an HTTP status. All storage and lookup goes through
 * ApiHandler, so this class only validates input, builds query objects and maps results to
 * statuses. Reads accept broader permissions than writes, and Create, Update and Delete require
 * the account administrator permission.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using LightNode.Server;
using CALVATIA.DSP.Entities;
using CALVATIA.DICOM3;
using CALVATIA.ServiceModel;

namespace CALVATIA.DSP.Web
{
    public class QuerySettings : SignedApiContract
    {
        /// <summary>
        /// Filtered, paged search over settings; unlike the other reads it does not accept the
        /// QuerySettingsEmbedded permission.
        /// </summary>
        [Get]
        public Task<SearchedItems<QuerySetting>> Search(int offset, int limit, string calledAETitle, string name, int? no, int? port, string ipAddress, string account, string callingAETitle, string[] orderby)
        {
            return Run(() => {
                if (!HasPermission(PermissionNames.AccountAdministrator) && !HasPermission(PermissionNames.QuerySettings))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                // One condition per supplied filter, later combined with AndQuery, so a match must
                // satisfy every given field at once.
                var queryables = new System.Collections.Generic.List<QueryBase>();
                queryables.AddIfNotNull(QueryCreator.Create("CalledAETitle", calledAETitle));
                queryables.AddIfNotNull(QueryCreator.Create("Name", name));
                queryables.AddIfNotNull(QueryCreator.Create("No", no));
                queryables.AddIfNotNull(QueryCreator.Create("Account", account));
                queryables.AddIfNotNull(QueryCreator.Create("CallingAETitle", callingAETitle));
                queryables.AddIfNotNull(QueryCreator.Create("IPAddress", ipAddress));
                queryables.AddIfNotNull(QueryCreator.Create("Port", port));

                // With no condition at all the request is refused with NotFound rather than being
                // passed on as an unfiltered search.
                if (queryables.Count == 0)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                return ApiHandler.SearchQuerySettings(offset, limit, new AndQuery(queryables.ToArray()), QueryCreator.CreateOrderBy(orderby));
            });
        }

        /// <summary>
        /// Returns every setting in the requested order, without paging or filtering.
        /// </summary>
        [Get]
        public Task<QuerySetting[]> All(string[] orderby)
        {
            return Run(() => {
                if (!HasPermission(PermissionNames.AccountAdministrator) && !HasPermission(PermissionNames.QuerySettings) && !HasPermission(PermissionNames.QuerySettingsEmbedded))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                return ApiHandler.AllQuerySettings(QueryCreator.CreateOrderBy(orderby));
            });
        }

        [Get]
        public Task<QuerySetting> Find(int? no)
        {
            return Run(() => {
                if (!HasPermission(PermissionNames.AccountAdministrator) && !HasPermission(PermissionNames.QuerySettings) && !HasPermission(PermissionNames.QuerySettingsEmbedded))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                // Numbers below 1 are rejected before any lookup; for example, no=0 gives
                // BadRequest while no=5 with no stored setting gives NotFound.
                if (!no.HasValue || no.Value < 1)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                var o = ApiHandler.FindQuerySetting(no.Value);

                if (o == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                return o;
            });
        }

        [Get]
        public Task<QuerySetting[]> FromAccount(string id, string[] orderby)
        {
            return Run(() => {
                if (!HasPermission(PermissionNames.AccountAdministrator) && !HasPermission(PermissionNames.QuerySettings) && !HasPermission(PermissionNames.QuerySettingsEmbedded))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                if (string.IsNullOrEmpty(id))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // The account must exist, so an unknown id is answered with NotFound before the
                // settings lookup for that account runs.
                if (ApiHandler.FindAccount(id) == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                return ApiHandler.FindQuerySettingsFromAccount(id, QueryCreator.CreateOrderBy(orderby));
            });
        }
        
        [Post]
        public Task<QuerySetting> Create(string name, string calledAETitle, string ipAddress, string callingAETitle, int? port)
        {
            return Run(() => {
                if (!HasPermission(PermissionNames.AccountAdministrator))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                
                // All four strings are mandatory on creation, while Update treats each of them as
                // optional.
                if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(calledAETitle) || string.IsNullOrEmpty(ipAddress) || string.IsNullOrEmpty(callingAETitle))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                if (!port.HasValue || port.Value < 1)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // Both titles must parse as application entities; the parsed value is discarded
                // and the original string is stored.
                if (!ApplicationEntity.TryParse(calledAETitle, out _))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                if (!ApplicationEntity.TryParse(callingAETitle, out _))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // Empty pieces are dropped by the split, so only the non-empty dot-separated
                // pieces are counted, and exactly four are required.
                var ipvalues = ipAddress.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);

                if (ipvalues.Length != 4)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                uint value = 0;

                foreach (var item in ipvalues)
                {
                    // Checking length before parsing rejects over-long pieces such as "0010" even
                    // though their numeric value would be in range.
                    if (item.Length > 3)
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                    if (!uint.TryParse(item, out value))
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                    if (value > 255)
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                var setting = new QuerySetting
                {
                    CalledAETitle = calledAETitle,
                    CallingAETitle = callingAETitle,
                    IPAddress = ipAddress,
                    Port = port.Value,
                    Name = name
                };
                
                // The new setting is owned by whichever account is signed in, not by an account
                // named in the request.
                var signedAccount = GetSignedAccount();

                setting.Account = signedAccount.Id;

                var result = ApiHandler.AddQuerySetting(setting);

                // The add result is treated as a code: -1 becomes Forbidden, other values below 1
                // become InternalServerError, and anything else is used as the new setting's
                // number.
                if (result == -1)
                    throw new ReturnStatusCodeException(HttpStatusCode.Forbidden);

                if (result < 1)
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);

                // The stored record is read back by its new number so the response reflects what
                // ApiHandler saved.
                return ApiHandler.FindQuerySetting(result);
            });
        }

        /// <summary>
        /// Partial update: a null or empty argument leaves that field unchanged, and only supplied
        /// values are validated and applied.
        /// </summary>
        [Patch]
        public Task Update(int? no, string name, string calledAETitle, string callingAETitle, string ipAddress, int? port)
        {
            return Run(() => {
                if (!HasPermission(PermissionNames.AccountAdministrator))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                
                // Only presence is checked here; a number with no stored setting yields NotFound
                // on the next step.
                if (!no.HasValue)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                var setting = ApiHandler.FindQuerySetting(no.Value);

                if (setting == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                // A port of 0 or below is rejected, while an omitted port keeps the current one.
                if (port.HasValue && port.Value < 1)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                if (port.HasValue)
                    setting.Port = port.Value;

                if (!string.IsNullOrEmpty(name))
                    setting.Name = name;

                // Fields are assigned on the fetched object as each passes, but nothing is saved
                // until every check has succeeded and UpdateQuerySetting runs at the end.
                if (!string.IsNullOrEmpty(calledAETitle))
                {
                    if (!ApplicationEntity.TryParse(calledAETitle, out _))
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                    setting.CalledAETitle = calledAETitle;
                }

                if (!string.IsNullOrEmpty(callingAETitle))
                {
                    if (!ApplicationEntity.TryParse(callingAETitle, out _))
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                    setting.CallingAETitle = callingAETitle;
                }

                // Same four-piece, at most three digits, at most 255 check as Create, applied only
                // when a new address is supplied.
                if (!string.IsNullOrEmpty(ipAddress))
                {
                    var ipvalues = ipAddress.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);

                    if (ipvalues.Length != 4)
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                    uint value = 0;

                    foreach (var item in ipvalues)
                    {
                        if (item.Length > 3)
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                        if (!uint.TryParse(item, out value))
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                        if (value > 255)
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    }

                    setting.IPAddress = ipAddress;
                }

                // Every update reassigns ownership to the signed-in account, even when no other
                // field changed.
                var signedAccount = GetSignedAccount();

                setting.Account = signedAccount.Id;

                // A false result from the store is reported as BadRequest rather than as a server
                // error.
                if(!ApiHandler.UpdateQuerySetting(setting))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
            });
        }

        [Delete]
        public Task Delete(int? no)
        {
            return Run(() => {
                if (!HasPermission(PermissionNames.AccountAdministrator))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                
                // Rejects a missing number or one below 1 before touching storage.
                if (!no.HasValue || no.Value < 1)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // The existence check separates an unknown setting (NotFound) from a delete the
                // store refuses (BadRequest).
                if (ApiHandler.FindQuerySetting(no.Value) == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                if (!ApiHandler.DeleteQuerySetting(no.Value))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
            });
        }
    }
}
