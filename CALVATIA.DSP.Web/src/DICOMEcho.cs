using CALVATIA.DICOM3;
using CALVATIA.DICOM3.Imaging;
using CALVATIA.DSP.Entities;
using LightNode.Core;
using LightNode.Server;
using System;
using System.Threading.Tasks;

namespace CALVATIA.DSP.Web
{
    /// <summary>
    /// Sends a DICOM echo from callingAETitle to the peer at ipAddress and port that answers to
    /// calledAETitle.
    /// </summary>
    public class DICOMEcho : SignedApiContract
    {
        [Post]
        public System.Threading.Tasks.Task<EchoResult> Request(string callingAETitle, string calledAETitle, string ipAddress, int? port) => Run(() =>
        {
            if (string.IsNullOrEmpty(calledAETitle) || string.IsNullOrEmpty(ipAddress) || string.IsNullOrEmpty(callingAETitle)) throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);
            // Port must be present and at least 1.
            if (!port.HasValue || port.Value < 1) throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);

            ApplicationEntity ae = null;
            // Both titles must parse as ApplicationEntity; the parsed value itself is not used.
            if ( ! ApplicationEntity.TryParse(calledAETitle, out ae)) throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);
            if ( ! ApplicationEntity.TryParse(callingAETitle, out ae)) throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);

            // The address must be dotted IPv4: four parts, each at most three digits and at most
            // 255, e.g. 192.168.0.10.
            var iparr = ipAddress.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            if (iparr.Length != 4) throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);

            uint oct = 0;
            foreach (var n in iparr)
            {
                if (n.Length > 3) throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);
                if ( ! uint.TryParse(n, out oct)) throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);
                if (oct > 255) throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);
            }

            var provider = new Provider();
            provider.AETitle = callingAETitle;

            var user = new User();
            user.AETitle = calledAETitle;
            user.Port = port.Value;
            user.IPAddress = ipAddress;

            return ApiHandler.SendEcho(provider, user);
        });
    }
}
