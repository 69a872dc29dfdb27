/*
 * Exposes HTTP endpoints to search, list, fetch, create, update and delete print setting records.
 * Every endpoint runs its work inside Run and checks the caller's permissions before reading any
 * input. Bad input, missing records and store failures are turned into HTTP status codes by
 * throwing ReturnStatusCodeException. Storage goes through ApiHandler. Create and Update share the
 * same checks for AE titles and dotted IPv4 addresses, and both record the signed-in account's Id
 * on the setting.
 */
using CALVATIA.DICOM3;
using CALVATIA.DSP.Entities;
using LightNode.Server;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace CALVATIA.DSP.Web
{
    public class PrintSettings : SignedApiContract
    {
        [Get]
        public Task<ServiceModel.SearchedItems<Entities.PrintSetting>> Search(int offset, int limit, string calledAETitle, string name, int? no, int? port, string ipAddress, string account, string callingAETitle, string[] orderby)
        {
            return Run(() =>
            {
                if(!HasPermission(PermissionNames.Administrator) && !HasPermission(PermissionNames.NETSupervisor))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                // Each filter argument becomes at most one query; AddIfNotNull leaves out any
                // filter for which QueryCreator returns null.
                var queries = new List<ServiceModel.QueryBase>();
                queries.AddIfNotNull(QueryCreator.Create(nameof(Entities.PrintSetting.CalledAETitle), calledAETitle));
                queries.AddIfNotNull(QueryCreator.Create(nameof(Entities.PrintSetting.Name), name));
                queries.AddIfNotNull(QueryCreator.Create(nameof(Entities.PrintSetting.No), no));
                queries.AddIfNotNull(QueryCreator.Create(nameof(Entities.PrintSetting.Account), account));
                queries.AddIfNotNull(QueryCreator.Create(nameof(Entities.PrintSetting.CallingAETitle), callingAETitle));
                queries.AddIfNotNull(QueryCreator.Create(nameof(Entities.PrintSetting.IPAddress), ipAddress));
                queries.AddIfNotNull(QueryCreator.Create(nameof(Entities.PrintSetting.Port), port));

                // A search with no filters at all returns 404 instead of every record; unfiltered
                // listing is served by All.
                if(queries.Count == 0)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                
                // The filters are joined with AND, so a record must match every filter given;
                // offset and limit then page the matches.
                return ApiHandler.SearchPrintSettings(offset, limit, new ServiceModel.AndQuery(queries.ToArray()), QueryCreator.CreateOrderBy(orderby));
            });
        }

        [Get]
        public Task<Entities.PrintSetting[]> All(string[] orderby)
        {
            return Run(() =>
            {
                if(!HasPermission(PermissionNames.Administrator) && !HasPermission(PermissionNames.NETSupervisor) && !HasPermission(PermissionNames.User))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                // Administrator, NETSupervisor and User may all list every print setting, ordered
                // by the optional orderby keys.
                return ApiHandler.AllPrintSettings(QueryCreator.CreateOrderBy(orderby));
            });
        }

        [Get]
        public Task<Entities.PrintSetting> Find(int? no)
        {
            return Run(() =>
            {
                if(!HasPermission(PermissionNames.Administrator) && !HasPermission(PermissionNames.NETSupervisor) && !HasPermission(PermissionNames.User))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                // Numbers below 1 are rejected with 400 before any lookup, so no=0 gives
                // BadRequest rather than NotFound.
                if(!no.HasValue || no.Value < 1)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                var temp = ApiHandler.FindPrintSetting(no.Value);
                if(temp == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                return temp;
            });
        }

        [Get]
        public Task<Entities.PrintSetting[]> FromAccount(string id, string[] orderby)
        {
            return Run(() =>
            {
                if(!HasPermission(PermissionNames.Administrator) && !HasPermission(PermissionNames.NETSupervisor) && !HasPermission(PermissionNames.User))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                if(string.IsNullOrEmpty(id))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // The account's existence is checked first, so an unknown id yields 404 instead of
                // an empty array.
                if(ApiHandler.FindAccount(id) == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                return ApiHandler.FindPrintSettingsFromAccount(id, QueryCreator.CreateOrderBy(orderby));
            });
        }

        [Post]
        public Task<Entities.PrintSetting> Create(string name, string calledAETitle, string ipAddress, string callingAETitle, int? port)
        {
            return Run(() =>
            {
                if(!HasPermission(PermissionNames.Administrator))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                // Name, both AE titles and the IP address are all required on create; null or
                // empty gives 400.
                if(string.IsNullOrEmpty(name) || string.IsNullOrEmpty(calledAETitle) || string.IsNullOrEmpty(ipAddress) || string.IsNullOrEmpty(callingAETitle))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // Only the lower bound is checked: port 0 is rejected, while a large value such as
                // 70000 passes this step.
                if(!port.HasValue || port < 1)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // The parsed entity is thrown away; only whether the title parses matters.
                if(!ApplicationEntity.TryParse(calledAETitle, out var temp))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                if(!ApplicationEntity.TryParse(callingAETitle, out temp))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                var tempip = ipAddress.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                if(tempip.Length != 4)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                uint number = 0;
                foreach(var item in tempip)
                {
                    // Parts longer than three characters are rejected before parsing, so "0001"
                    // fails even though its value is small.
                    if(item.Length > 3)
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                    if(!uint.TryParse(item, out number))
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                    if(number > 255)
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                var info = new Entities.PrintSetting();
                info.CalledAETitle = calledAETitle;
                info.CallingAETitle = callingAETitle;
                info.IPAddress = ipAddress;
                info.Port = port.Value;
                info.Name = name;
                // The owning account is always taken from the signed-in caller, never from a
                // request argument.
                var account = GetSignedAccount();
                info.Account = account.Id;
                var result = ApiHandler.AddPrintSetting(info);
                
                // AddPrintSetting reports a refusal as -1, which is mapped to 403; any other
                // result below 1 is treated as a store failure and mapped to 500.
                if(result == -1)
                    throw new ReturnStatusCodeException(HttpStatusCode.Forbidden);

                if(result < 1)
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);

                // The new record is read back by the returned number, so the response shows the
                // stored values.
                return ApiHandler.FindPrintSetting(result);
            });
        }

        [Patch]
        public Task Update(int? no, string name, string calledAETitle, string callingAETitle, string ipAddress, int? port)
        {
            return Run(() =>
            {
                if(!HasPermission(PermissionNames.Administrator))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                // Unlike Find and Delete, numbers below 1 are not rejected here; the lookup below
                // turns them into 404 if no record has them.
                if(!no.HasValue)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                var info = ApiHandler.FindPrintSetting(no.Value);
                if(info == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                // Port is checked before any field is changed. Because nothing is saved until
                // UpdatePrintSetting, a later 400 leaves the stored record unchanged.
                if(port.HasValue && port.Value < 1)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                if(port.HasValue)
                    info.Port = port.Value;

                // Null or empty arguments keep the existing values, which lets callers send only
                // the fields they want to change.
                if(!string.IsNullOrEmpty(name))
                    info.Name = name;

                if(!string.IsNullOrEmpty(calledAETitle))
                {
                    // The new title is only assigned after it parses, so an invalid title never
                    // reaches the record.
                    if(!ApplicationEntity.TryParse(calledAETitle, out var temp))
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    info.CalledAETitle = calledAETitle;
                }

                if(!string.IsNullOrEmpty(callingAETitle))
                {
                    if(!ApplicationEntity.TryParse(callingAETitle, out var temp))
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    info.CallingAETitle = callingAETitle;
                }

                if(!string.IsNullOrEmpty(ipAddress))
                {
                    // Applies the same four-part address check as Create: at most three characters
                    // per part and a value of at most 255.
                    var tempip = ipAddress.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                    if(tempip.Length != 4)
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                    uint number = 0;
                    foreach(var item in tempip)
                    {
                        if(item.Length > 3)
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                        if(!uint.TryParse(item, out number))
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                        if(number > 255)
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    }
                    info.IPAddress = ipAddress;
                }

                // Each update overwrites the owning account with the caller's Id, whichever
                // account held the record before.
                var account = GetSignedAccount();
                info.Account = account.Id;
                // A false result from the store is reported as 400.
                if(!ApiHandler.UpdatePrintSetting(info))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
            });
        }

        [Delete]
        public Task Delete(int? no)
        {
            return Run(() =>
            {
                if(!HasPermission(PermissionNames.Administrator))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                // Numbers below 1 are rejected with 400 without touching the store.
                if(!no.HasValue || no.Value < 1)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // The existence check separates a missing record (404) from a delete that the
                // store refuses (400).
                if(ApiHandler.FindPrintSetting(no.Value) == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                if(!ApiHandler.DeletePrintSetting(no.Value))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
            });
        }
    }
}
