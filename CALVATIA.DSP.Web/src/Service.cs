/*
 * Exposes service information and account settings through ApiContractBase rather than the signed
 * contract, and its GetConnectionKey returns an empty string.
 */
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using LightNode.Server;
using System.Threading.Tasks;

namespace CALVATIA.DSP.Web
{
    public class Service : ApiContractBase
    {
        [Get]
        public Task<ServiceInfo> Info()
        {
            return Run(() =>
            {
                return ApiHandler.GetServiceInfo();
            }, true);
        }

        [Get]
        public Task<AccountSettings> Settings()
        {
            return Run(() =>
            {
                // Settings are always taken from the account with Id "0".
                return new AccountSettings(ApiHandler.FindAccount("0").Settings);
            }, false);
        }

        protected override string GetConnectionKey()
        {
            return string.Empty;
        }
    }
}
