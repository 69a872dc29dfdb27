/*
 * Exposes LightNode HTTP actions for listing, finding, creating, changing and removing User
 * records, each tied to a provider number and described by a DICOM AE title, an IP address and a
 * port. Every action runs its body inside the inherited Run helper and checks a permission first.
 * Every rejection is reported by throwing ReturnStatusCodeException with an HTTP status rather
 * than by returning an error value. Reads accept either the ManageConnection or the View
 * permission, while Create, Update and Delete need ManageConnection. All storage and lookups go
 * through ApiHandler, and the create and update paths validate their input before they call the
 * store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using CALVATIA.DICOM3;
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using LightNode.Server;

namespace CALVATIA.DSP.Web
{
    public class Users : SignedApiContract
    {
        /// <summary>
        /// Builds one filter for each argument supplied and joins them with AndQuery, so a user
        /// must match every given field; results are paged by offset and limit and sorted by the
        /// orderby names converted through QueryCreator.CreateOrderBy.
        /// </summary>
        [GetAttribute]
        public async Task<SearchedItems<User>> Search(int offset, int limit, string aeTitle, string name, int? no, int? port, string ipAddress, int? provider, string[] orderby)
        {
            return await Run(() =>
            {
                if(!HasPermission(PermissionNames.ManageConnection) && !HasPermission(PermissionNames.View))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }

                List<QueryBase> queryies = new List<QueryBase>();

                // AddIfNotNull drops any filter that Create returns as null, so arguments left out
                // add no condition; for example, giving only aeTitle and port yields a two-term
                // AND query.
                queryies.AddIfNotNull(QueryCreator.Create("AETitle", aeTitle));
                queryies.AddIfNotNull(QueryCreator.Create("Name", name));
                queryies.AddIfNotNull(QueryCreator.Create("No", no));
                queryies.AddIfNotNull(QueryCreator.Create("Provider", provider));
                queryies.AddIfNotNull(QueryCreator.Create("IPAddress", ipAddress));
                queryies.AddIfNotNull(QueryCreator.Create("Port", port));

                // A search with no filter at all is refused with 404 instead of returning every
                // user; All is the action for the unfiltered listing.
                if(queryies.Count == 0)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                return ApiHandler.SearchUsers(offset, limit, new AndQuery(queryies.ToArray()), QueryCreator.CreateOrderBy(orderby));
            });
        }

        /// <summary>
        /// Unfiltered listing sorted by orderby; it is the only action here that passes true as the
        /// second argument to Run.
        /// </summary>
        [GetAttribute]
        public async Task<User[]> All(string[] orderby)
        {
            return await Run(() =>
            {
                if(!HasPermission(PermissionNames.ManageConnection) && !HasPermission(PermissionNames.View))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }

                return ApiHandler.AllUsers(QueryCreator.CreateOrderBy(orderby));
            }, true);
        }

        [GetAttribute]
        public async Task<User> Find(int? no)
        {
            return await Run(() =>
            {
                if(!HasPermission(PermissionNames.ManageConnection) && !HasPermission(PermissionNames.View))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }

                // A missing number or one below 1 is rejected with 400 before any lookup happens;
                // a valid number that has no record gives 404.
                if(!no.HasValue || no.Value < 1)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                User user = ApiHandler.FindUser(no.Value);

                if(user == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                return user;
            });
        }

        [GetAttribute]
        public async Task<string[]> AETitles()
        {
            return await Run(() =>
            {
                if(!HasPermission(PermissionNames.ManageConnection) && !HasPermission(PermissionNames.View))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }

                // Uses the same read permission rule as the other query actions; the titles come
                // straight from AllAETitlesInUser.
                return ApiHandler.AllAETitlesInUser();
            });
        }

        [GetAttribute]
        public async Task<User[]> FromProvider(int? no, string[] orderby)
        {
            return await Run(() =>
            {
                if(!HasPermission(PermissionNames.ManageConnection) && !HasPermission(PermissionNames.View))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }

                if(!no.HasValue || no.Value < 1)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                // Checking the provider first means an unknown provider number gives 404 rather
                // than an empty array.
                if(ApiHandler.FindProvider(no.Value) == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                return ApiHandler.FindUsersFromProvider(no.Value, QueryCreator.CreateOrderBy(orderby));
            });
        }

        [PostAttribute]
        public async Task<User> Create(int? provider, string name, string aeTitle, string ipAddress, int? port)
        {
            return await Run(() =>
            {
                if(!HasPermission(PermissionNames.ManageConnection))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }

                if(!provider.HasValue || provider.Value < 1)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                if(String.IsNullOrEmpty(name) || String.IsNullOrEmpty(aeTitle) || String.IsNullOrEmpty(ipAddress))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                if(!port.HasValue || port.Value < 1)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                // An unknown provider is treated as a bad request here (400), whereas FromProvider
                // answers 404 for the same case.
                if(ApiHandler.FindProvider(provider.Value) == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                ApplicationEntity ae;

                if(!ApplicationEntity.TryParse(aeTitle, out ae))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                // An AE title must be unique within one provider; the same title may still exist
                // under a different provider.
                User[] users = ApiHandler.FindUsersFromAETitle(provider.Value, ae);

                if(users != null && users.Length > 0)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                string[] s2 = ipAddress.Split(new char[] {'.'}, StringSplitOptions.RemoveEmptyEntries);

                if(s2.Length != 4)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                // ipvalue is overwritten for each part and only serves the range check; the
                // address is stored exactly as the caller wrote it.
                uint ipvalue = 0;

                foreach(string item in s2)
                {
                    if(item.Length > 3)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    }

                    if(!uint.TryParse(item, out ipvalue))
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    }

                    if(ipvalue > 255)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    }
                }

                // The user is built with number 0; from here on the code uses the number that
                // AddUser returns.
                User user = new User(0, provider.Value);

                user.AETitle = aeTitle;
                user.IPAddress = ipAddress;
                user.Port = port.Value;
                user.Name = name;

                int t = ApiHandler.AddUser(user);

                // AddUser returning -1 is reported as 403, and any other value below 1 as 500. A
                // positive result is the new user's number, and the user is read back by that
                // number so the caller gets the stored record.
                if(t == -1)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Forbidden);
                }

                if(t < 1)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
                }

                return ApiHandler.FindUser(t);
            });
        }

        [PatchAttribute]
        public async Task Update(int? no, string name, string aeTitle, string ipAddress, int? port, int? provider)
        {
            await Run(() =>
            {
                if(!HasPermission(PermissionNames.ManageConnection))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }

                if(!no.HasValue)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                User already = ApiHandler.FindUser(no.Value);

                if(already == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                // Uniqueness is checked only when the title actually changes, so resending the
                // current title does not clash with the user itself; the check runs against the
                // user's current provider.
                if(!String.IsNullOrEmpty(aeTitle) && already.AETitle != aeTitle)
                {
                    ApplicationEntity ae;

                    if(!ApplicationEntity.TryParse(aeTitle, out ae))
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    }

                    User[] users = ApiHandler.FindUsersFromAETitle(already.Provider, ae);

                    if(users != null && users.Length > 0)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    }

                    already.AETitle = aeTitle;
                }

                // A port below 1 is rejected, and any other port that is given replaces the stored
                // one.
                if(port.HasValue && port.Value < 1)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
                else if(port.HasValue)
                {
                    already.Port = port.Value;
                }

                if(!String.IsNullOrEmpty(ipAddress))
                {
                    // Uses the same IPv4 rule as Create: four non-empty dotted parts, each of at
                    // most three characters and a value of at most 255.
                    string[] s2 = ipAddress.Split(new char[] {'.'}, StringSplitOptions.RemoveEmptyEntries);

                    if(s2.Length != 4)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    }

                    uint ipvalue = 0;

                    foreach(string item in s2)
                    {
                        if(item.Length > 3)
                        {
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                        }

                        if(!uint.TryParse(item, out ipvalue))
                        {
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                        }

                        if(ipvalue > 255)
                        {
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                        }
                    }

                    already.IPAddress = ipAddress;
                }

                if(!String.IsNullOrEmpty(name))
                {
                    already.Name = name;
                }

                // To move the user to another provider, both providers must exist and must agree
                // on having a Connector value (both set or both unset). The target must also have
                // no user with this AE title, which by now is the new title if one was given. For
                // example, moving from a provider that has a Connector to one without gives 400.
                if(provider.HasValue && provider.Value != already.Provider)
                {
                    Provider np = ApiHandler.FindProvider(provider.Value);

                    if(np == null)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    }

                    Provider op = ApiHandler.FindProvider(already.Provider);

                    if(op == null)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    }

                    if((op.Connector.HasValue && !np.Connector.HasValue) || (!op.Connector.HasValue && np.Connector.HasValue))
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    }

                    User user = ApiHandler.FindUsersFromProvider(provider.Value).FirstOrDefault(u => u.AETitle == already.AETitle);

                    // A title clash here answers 409, whereas AE title clashes in Create and in
                    // the title change above answer 400.
                    if(user != null)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.Conflict);
                    }

                    // The provider is passed only through the User constructor, so the code builds
                    // a copy that keeps the same number, uses the new provider and carries the
                    // other fields over.
                    User moved = new User(already.No, provider.Value);

                    moved.AETitle = already.AETitle;
                    moved.IPAddress = already.IPAddress;
                    moved.IsAnonymous = already.IsAnonymous;
                    moved.Name = already.Name;
                    moved.Port = already.Port;

                    already = moved;
                }

                // UpdateUser returning false is reported as 400.
                if(!ApiHandler.UpdateUser(already))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
            });
        }

        [DeleteAttribute]
        public async Task Delete(int? no)
        {
            await Run(() =>
            {
                if(!HasPermission(PermissionNames.ManageConnection))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }

                // A missing number or one below 1 gives 400, an unknown user gives 404, and a
                // failed delete gives 400, checked in that order.
                if(!no.HasValue || no.Value < 1)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                if(ApiHandler.FindUser(no.Value) == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                if(!ApiHandler.DeleteUser(no.Value))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
            });
        }
    }
}
