using CALVATIA.DICOM3;
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using LightNode.Server;
using System.Collections.Generic;
using System.Linq;

namespace CALVATIA.DSP.Web
{
    /// <summary>
    /// AE title endpoints. Reads carry no permission check here; create, update and delete all
    /// require EditUsers.
    /// </summary>
    public class AETitles : SignedApiContract
    {
        [Get]
        public System.Threading.Tasks.Task<SearchedItems<AETitle>> Search(int offset, int limit, string title, string name, string[] orderby)
               => Run(() =>
               {
                   var list = new List<QueryBase>();
                   list.AddIfNotNull(QueryCreator.Create("Title", title));
                   list.AddIfNotNull(QueryCreator.Create("Name", name));
                   // With neither title nor name given there is no filter, so this answers 404
                   // rather than listing everything; All is the unfiltered route.
                   if (list.Count == 0) throw new ReturnStatusCodeException(System.Net.HttpStatusCode.NotFound);

                   return ApiHandler.SearchAETitles(offset, limit, new AndQuery(list.ToArray()), QueryCreator.CreateOrderBy(orderby));
               });

        [Get]
        public System.Threading.Tasks.Task<AETitle[]> All(string[] orderby) => Run(() =>
        {
            return ApiHandler.AllAETitles(QueryCreator.CreateOrderBy(orderby));
        });

        [Get]
        public System.Threading.Tasks.Task<AETitle> Find(string title) => Run(() =>
        {
            if (string.IsNullOrEmpty(title)) throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);

            var aetitle = ApiHandler.FindAETitle(title);

            if (aetitle == null) throw new ReturnStatusCodeException(System.Net.HttpStatusCode.NotFound);

            return aetitle;
        });

        [Post]
        public System.Threading.Tasks.Task<AETitle> Create(string title, string name) => Run(() =>
        {
            if (!HasPermission(PermissionNames.EditUsers)) throw new ReturnStatusCodeException(System.Net.HttpStatusCode.Unauthorized);

            if (string.IsNullOrEmpty(title)) throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);

            // The parsed entity is discarded; the parse only decides whether the title is
            // acceptable, and the raw title string is what gets stored.
            if (!ApplicationEntity.TryParse(title, out ApplicationEntity ae)) throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);

            // An existing title answers 409, which keeps titles unique as far as this check goes.
            if (ApiHandler.FindAETitle(title) != null) throw new ReturnStatusCodeException(System.Net.HttpStatusCode.Conflict);

            var newtitle = new AETitle(title);
            newtitle.Name = name;

            if ( ! ApiHandler.AddAETitle(newtitle)) throw new ReturnStatusCodeException(System.Net.HttpStatusCode.InternalServerError);

            // The stored record is read back and returned rather than the object just built.
            return ApiHandler.FindAETitle(title);
        });


        [Patch]
        public System.Threading.Tasks.Task Update(string title, string name) => Run(() =>
        {
            if (!HasPermission(PermissionNames.EditUsers)) throw new ReturnStatusCodeException(System.Net.HttpStatusCode.Unauthorized);

            if (string.IsNullOrEmpty(title)) throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);

            var aetitle = ApiHandler.FindAETitle(title);

            if (aetitle == null) throw new ReturnStatusCodeException(System.Net.HttpStatusCode.NotFound);

            // A null name leaves the stored name as it is, while an empty string overwrites it.
            if (name != null) aetitle.Name = name;
            
            if (!ApiHandler.UpdateAETitle(aetitle)) throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);
        });


        [Delete]
        public System.Threading.Tasks.Task Delete(string title) => Run(() =>
        {
            if (!HasPermission(PermissionNames.EditUsers)) throw new ReturnStatusCodeException(System.Net.HttpStatusCode.Unauthorized);

            if (string.IsNullOrEmpty(title)) throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);

            // The existence check comes first so a missing title answers 404, kept apart from a
            // failed delete, which answers 400.
            if (ApiHandler.FindAETitle(title) == null) throw new ReturnStatusCodeException(System.Net.HttpStatusCode.NotFound);

            if (!ApiHandler.DeleteAETitle(title)) throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);
        });
    }
}
