/*
 * Administers connectors through listing, lookup, creation, update and deletion. Each action
 * checks the admin permission before any other check. Creation and update keep connector Ids
 * lower-case and unique by comparing them against the full list from ApiHandler.AllConnectors, and
 * creation can generate an eight-character Id. Find and Create pass the connector through
 * WithActivationKey, which attaches a key built from the current request's scheme, host and path
 * base.
 */
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using LightNode.Server;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace CALVATIA.DSP.Web
{
    public class Connectors : SignedApiContract
    {
        [Get]
        public Task<Connector[]> All(string[] orderby)
        {
            return Run(async () =>
            {
                // QueryCreator.CreateOrderBy turns the sort keys in orderby into a query before
                // the connectors are fetched.
                if (HasPermission(PermissionNames.admin))
                    return (await ApiHandler.AllConnectors(QueryCreator.CreateOrderBy(orderby))).ToArray();
                else
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.Unauthorized);
            });
        }

        [Get]
        public Task<Connector> Find(int? no)
        {
            return Run(async () =>
            {
                if (!HasPermission(PermissionNames.admin))
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.Unauthorized);

                // A missing number, or one below 1, is rejected with 400 before the store is
                // queried. A number that matches no connector gives 404.
                if (!no.HasValue || no < 1)
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);

                var r = await ApiHandler.FindConnector(no.Value);
                if (r == null)
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.NotFound);

                return WithActivationKey(r);
            });
        }

        /// <summary>
        /// Takes the first eight hex digits of a new GUID in its 32-digit "N" form. If any existing
        /// connector already has that Id, it recurses with a fresh GUID until the value is unused.
        /// </summary>
        string GetNewID(Connector[] connectors)
        {
            var nid = Guid.NewGuid();
            string id = nid.ToString("N").Substring(0, 8).ToLower();

            foreach (var con in connectors)
            {
                if(con.Id == id)
                {
                    return GetNewID(connectors);
                }
            }

            return id;
        }

        /// <summary>
        /// The access key the connector reads beside its exe: 32 characters, then Base64 of the
        /// ConnectorInfo JSON naming this server's URL (scheme, Host, path above "api/").
        /// </summary>
        Connector WithActivationKey(Connector connector)
        {
            string pathBase = Environment["owin.RequestPathBase"].ToString();
            // LastIndexOf keeps the path base up to and including its last slash, so "/app/api"
            // yields "/app/". A path base without any slash contributes nothing, because the index
            // -1 plus 1 gives a length of 0. UploaderKey and ConnectorID travel inside the key
            // along with the URL.
            var info = new ConnectorInfo { URL = Environment["owin.RequestScheme"] + "://" + Host + pathBase.Substring(0, pathBase.LastIndexOf('/') + 1), UploaderKey = connector.UploaderKey, ConnectorID = connector.Id };
            // The 32-character prefix is a fresh GUID on every call. Repeated Find requests
            // therefore return keys whose prefix differs, while the Base64 part stays the same for
            // an unchanged connector.
            connector.ActivationKey = Guid.NewGuid().ToString("N") + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(Jil.JSON.Serialize(info)));
            return connector;
        }

        [Post]
        public Task<Connector> Create(string id, string name, int? institution)
        {
            return Run(async () =>
            {
                if (!HasPermission(PermissionNames.admin))
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.Unauthorized);

                if(string.IsNullOrEmpty(name))
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);

                string newId = id;
                // The list is read once and serves both for generating an unused Id and for the
                // conflict check below.
                var cons = (await ApiHandler.AllConnectors()).ToArray();
                if (string.IsNullOrEmpty(id))
                {
                    newId = GetNewID(cons);
                }

                // A caller-supplied Id is lower-cased here, so the uniqueness loop compares the
                // lower-case value against the stored Ids.
                var newConnector = new Connector() { Id = newId.ToLower(), Name = name };
                if(institution.HasValue)
                {
                    // An institution number that finds nothing yields 400. This check runs before
                    // the conflict check, so such a request gets 400 rather than 409.
                    var ins = ApiHandler.FindInstitution(institution.Value);

                    if (ins == null)
                        throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);

                    newConnector.Institution = institution.Value;
                }

                foreach(var con in cons)
                {
                    if(con.Id == newConnector.Id)
                    {
                        throw new ReturnStatusCodeException(System.Net.HttpStatusCode.Conflict);
                    }
                }
                                
                // AddConnector returns the new connector's number, and a value below 1 is treated
                // as failure (500). Otherwise the stored record is read back and returned with its
                // activation key.
                var c = ApiHandler.AddConnector(newConnector);

                if (c < 1)
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.InternalServerError);

                return WithActivationKey(await ApiHandler.FindConnector(c));
            });
        }

        [Patch]
        public Task Update(int? no, string name, string id, int? institution)
        {
            return Run(async () =>
            {
                if (!HasPermission(PermissionNames.admin))
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.Unauthorized);

                if (!no.HasValue)
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);

                var already = await ApiHandler.FindConnector(no.Value);

                if (already == null)
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.NotFound);

                // For name and id, null leaves the field unchanged, while an empty string is
                // rejected with 400.
                if (name != null)
                {
                    if (name == string.Empty)
                        throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);
                    already.Name = name;
                }
                if (id != null)
                {
                    if (id == string.Empty)
                        throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);

                    var cons = (await ApiHandler.AllConnectors()).ToArray();
                    foreach (var con in cons)
                    {
                        // The loop skips the connector with the same No, so setting a connector's
                        // Id to its current value is not a conflict. The comparison uses the
                        // lower-cased id.
                        if (con.No != already.No && con.Id == id.ToLower())
                        {
                            throw new ReturnStatusCodeException(System.Net.HttpStatusCode.Conflict);
                        }
                    }

                    already.Id = id.ToLower();
                }
                if(institution != null)
                {
                    var ins = ApiHandler.FindInstitution(institution.Value);

                    if (ins == null)
                        throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);

                    already.Institution = institution.Value;
                }

                // All accepted changes are written in one UpdateConnector call. A false result
                // becomes 400, and success returns no body.
                var c = ApiHandler.UpdateConnector(already);

                if (!c)
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);

            });
        }

        [Delete]
        public Task Delete(int? no)
        {
            return Run(async () =>
            {
                if (!HasPermission(PermissionNames.admin))
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.Unauthorized);

                if (!no.HasValue || no.Value < 1)
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);

                // Existence is checked first, so a missing connector answers 404 instead of the
                // 400 used when DeleteConnector returns false.
                var current = await ApiHandler.FindConnector(no.Value);
                if (current == null)
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.NotFound);

                var c = ApiHandler.DeleteConnector(no.Value);

                if (!c)
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);
            });
        }
    }
}
