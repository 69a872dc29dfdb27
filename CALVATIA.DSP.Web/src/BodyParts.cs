/*
 * Returns every registered body part from ApiHandler.AllBodyParts to callers holding ViewAll,
 * Modify or statistics permission, and Unauthorized to everyone else. An omitted study flag is
 * passed to the handler as false.
 */
using System.Net;
using System.Threading.Tasks;
using CALVATIA.DSP.Entities;
using LightNode.Server;

namespace CALVATIA.DSP.Web
{
    public class BodyParts : SignedApiContract
    {
        /// <summary>
        /// 등록된 모든 BodyPart 목록을 추출합니다.
        /// </summary>
        /// <returns></returns>
        [GetAttribute]
        public Task<string[]> All(bool? study)
        {
            return Run(() => {
                if (HasPermission(PermissionNames.ViewAll) || HasPermission(PermissionNames.Modify) || HasPermission(PermissionNames.statistics))
                    return ApiHandler.AllBodyParts((study.HasValue ? study.Value : false));

                throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
            });
        }
    }
}
