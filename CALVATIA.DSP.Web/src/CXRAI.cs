using CALVATIA.DSP.Entities;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using LightNode.Core;
// ReSharper disable InconsistentNaming
using LightNode.Server;

namespace CALVATIA.DSP.Web
{
    /// <summary>
    /// GET endpoint with no parameters that returns ApiHandler.GetCXRAICount through Run.
    /// </summary>
    public class CXRAI : SignedApiContract
    {
        [GetAttribute]
        public Task<CXRAICount> Count()
        {
            return Run(() =>
            {
                return ApiHandler.GetCXRAICount();
            });
        }
    }
}
