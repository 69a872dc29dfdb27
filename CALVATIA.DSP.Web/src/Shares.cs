using CALVATIA.DSP.Entities;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using LightNode.Core;
using LightNode.Server;
using Jil;

namespace CALVATIA.DSP.Web
{
    public class Shares : SignedApiContract
    {
        [GetAttribute]
        public Task<ShareCount> Count()
        {
            return Run(() =>
            {
                // Any one of these five read permissions is enough to get the count. A caller
                // holding none of them gets 401 Unauthorized, whatever other permissions it has.
                if (!HasPermission(PermissionNames.ReadAllShareItems) && !HasPermission(PermissionNames.ReadStudyShareItems) && !HasPermission(PermissionNames.ReadAllStudyItems) && !HasPermission(PermissionNames.ReadStudyItems) && !HasPermission(PermissionNames.ReadInstitutionShareItems))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                return ApiHandler.GetShareCount();
            });
        }
    }
}
