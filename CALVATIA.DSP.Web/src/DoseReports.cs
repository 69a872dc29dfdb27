/*
 * Serves a GET lookup of one study's dose reports inside the base class's Run wrapper, rejecting
 * an empty uid and unauthorised callers before querying.
 */
using CALVATIA.DSP.Entities;
using LightNode.Server;
using System.Net;
using System.Threading.Tasks;

namespace CALVATIA.DSP.Web
{
    public class DoseReports : SignedApiContract
    {
        [GetAttribute]
        public Task<DoseReport[]> FindFromStudy(string uid)
        {
            return Run(() =>
            {
                #region Pre
                if (string.IsNullOrEmpty(uid))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // Callers without view-all rights who cannot see this study get NotFound rather
                // than a forbidden status.
                if (!CanViewAll() && !ApiHandler.CanSeeStudy(GetSignedAccount(), SignedRole, SignedInstitution, ApiHandler.FindStudy(uid), GuestAccessKey))
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                #endregion
                #region Find
                // An empty OrderBy array requests no sort order.
                return ApiHandler.FindDoseReportsFromStudy(uid, new ServiceModel.OrderBy[0]);
                #endregion
            });
        }
    }
}
