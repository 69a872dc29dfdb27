/*
 * Exposes a GET endpoint that returns a fixed string through the base class's Run wrapper.
 */
using CALVATIA.DSP.Entities;
using LightNode.Server;
using System.Threading.Tasks;
using System.Net.Http;

namespace CALVATIA.DSP.Web
{
  public class Languages : SignedApiContract
  {
    [Get]
    public Task<string> Selected()
    {
		return Run(() => { return "test"; });
    }
  }
}
