using CALVATIA.ServiceModel;
using LightNode.Server;
using System.Threading.Tasks;

namespace CALVATIA.DSP.Web
{
    public class Devices : ApiContractBase
    {
        /// <summary>
        /// LightNode attribute: this operation only answers HTTP PUT requests.
        /// </summary>
        [PutAttribute]
        public Task Update(int[] no, string[] name, int[] top, int[] left, int[] width, int[] height, bool[] enabled, bool[] visivle)
        {
            return Run(() =>
            {
                
            });
        }

        /// <summary>
        /// Only answers HTTP DELETE requests.
        /// </summary>
        [DeleteAttribute]
        public Task Remove()
        {
            return Run(() =>
            {

            });
        }

        /// <summary>
        /// 연결시 사용할 Key
        /// </summary>
        protected override string GetConnectionKey() { return ""; }
    }
}
