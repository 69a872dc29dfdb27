/*
 * Stores named window settings keyed by a lower-cased Id. Listing and lookup check no permission
 * here, while creation, update and deletion require WindowLayout. Every lookup lower-cases the
 * incoming id, so Ids match regardless of case.
 */
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using LightNode.Server;
using System;
using System.Threading.Tasks;

namespace CALVATIA.DSP.Web
{
    public class WindowSettings : SignedApiContract
    {
        [Get]
        public Task<WindowSetting[]> All(string[] orderby)
        {
            return Run(() =>
            {
                // QueryCreator.CreateOrderBy turns orderby into the ordering for the list.
                return ApiHandler.AllWindowSettings(QueryCreator.CreateOrderBy(orderby));
            });
        }

        [Get]
        public Task<WindowSetting> Find(string id)
        {
            return Run(() =>
            {
                // An empty id is answered with 400, and an unknown one with 404.
                if (string.IsNullOrEmpty(id))
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);

                var r = ApiHandler.FindWindowSetting(id.ToLower());
                if (r == null)
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.NotFound);

                return r;
            });
        }

        [Post]
        public Task<WindowSetting> Create(string id, string name, string value)
        {
            return Run(() =>
            {
                if (!HasPermission(PermissionNames.WindowLayout))
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.Unauthorized);

                // Name and id are both required. Value is optional and, when null, the setting
                // keeps whatever the constructor gave it.
                if (string.IsNullOrEmpty(name))
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);

                if (string.IsNullOrEmpty(id))
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);

                var newSetting = new WindowSetting(id.ToLower());
                if (name != null)
                    newSetting.Name = name;
                if (value != null)
                    newSetting.Value = value;

                // Duplicates are found by scanning every stored setting for the lower-cased Id,
                // and a match answers 409 before anything is written.
                var others = ApiHandler.AllWindowSettings();
                foreach (var s in others)
                {
                    if (s.Id == newSetting.Id)
                    {
                        throw new ReturnStatusCodeException(System.Net.HttpStatusCode.Conflict);
                    }
                }

                // A false result from the add is reported as 500. On success the stored record is
                // read back and returned.
                var c = ApiHandler.AddWindowSetting(newSetting);

                if (!c)
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.InternalServerError);

                return ApiHandler.FindWindowSetting(newSetting.Id);
            });
        }

        [Patch]
        public Task Update(string id, string name, string value)
        {
            return Run(() =>
            {
                if (!HasPermission(PermissionNames.WindowLayout))
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.Unauthorized);

                if (string.IsNullOrEmpty(id))
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);

                var current = ApiHandler.FindWindowSetting(id.ToLower());

                if (current == null)
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.NotFound);

                // Only non-null fields change, and unlike Create this accepts an empty name and
                // stores it.
                if (name != null)
                        current.Name = name;
                if (value != null)
                    current.Value = value;

                // A false result from the update answers 400, and success returns no body.
                var c = ApiHandler.UpdateWindowSetting(current);

                if (!c)
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);

            });
        }

        [Delete]
        public Task Delete(string id)
        {
            return Run(() =>
            {
                if (!HasPermission(PermissionNames.WindowLayout))
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.Unauthorized);

                if (string.IsNullOrEmpty(id))
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);

                // A missing setting gives 404 before DeleteWindowSetting is called. The delete
                // uses the stored record's Id, and a false result gives 400.
                var current = ApiHandler.FindWindowSetting(id.ToLower());
                if (current == null)
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.NotFound);

                var c = ApiHandler.DeleteWindowSetting(current.Id);

                if (!c)
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);
            });
        }
    }
}
