using CALVATIA.DICOM3;
using CALVATIA.DSP.Entities;
using LightNode.Server;

namespace CALVATIA.DSP.Web
{
    /// <summary>
    /// Film printing endpoints; every action requires the PrintFlims permission, otherwise 401.
    /// </summary>
    public class DICOMPrint : SignedApiContract
    {
        [Get]
        public System.Threading.Tasks.Task<PrintStatus> Find(string id) => Run(() =>
        {
            if (!HasPermission(PermissionNames.PrintFlims)) throw new ReturnStatusCodeException(System.Net.HttpStatusCode.Unauthorized);

            if (string.IsNullOrEmpty(id)) throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);

            // The id is lowercased for the lookup, so ABC and abc find the same status.
            var status = ApiHandler.FindPrintStatus(id.ToLower());
            if (status == null) throw new ReturnStatusCodeException(System.Net.HttpStatusCode.NotFound);

            return status;
        });


        /// <summary>
        /// Builds a PrintRequest for the listed instances of viewId and passes it to
        /// ApiHandler.Print with the signed account.
        /// </summary>
        [Post]
        public System.Threading.Tasks.Task<PrintStatus> Request(
            string viewId,
            string[] instance, 
            int[] frameIndex,
            bool[] invertColor,
            bool[] flipHorizontal,
            bool[] flipVertical,
            bool[] realSize,
            int[] windowCenter,
            int[] windowWidth,
            string calledAETitle,
            string ipAddress,
            string callingAETitle,
            int? port,
            string filmSize,
            string orientation,
            string format,
            string annotationText,
            string annotationFormat,
            int? annotationPosition) => Run(() =>
        {
            if (!HasPermission(PermissionNames.PrintFlims)) throw new ReturnStatusCodeException(System.Net.HttpStatusCode.Unauthorized);

            if (string.IsNullOrEmpty(viewId)) throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);
            if (instance == null || instance.Length == 0) throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);
            if (string.IsNullOrEmpty(calledAETitle) || string.IsNullOrEmpty(ipAddress) || string.IsNullOrEmpty(callingAETitle)) throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);
            if (!port.HasValue || port.Value < 1) throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);

            ApplicationEntity ae;
            // Same AE title and IPv4 checks as DICOMEcho.Request: both titles must parse, and the
            // address needs four parts of at most three digits and at most 255.
            if (!ApplicationEntity.TryParse(calledAETitle, out ae)) throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);
            if (!ApplicationEntity.TryParse(callingAETitle, out ae)) throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);

            var iparr = ipAddress.Split(new char[] { '.' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (iparr.Length != 4) throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);

            uint oct = 0;
            foreach (var n in iparr)
            {
                if (n.Length > 3) throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);
                if (!uint.TryParse(n, out oct)) throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);
                if (oct > 255) throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);
            }

            // The seven per-instance arrays are parallel to instance: element k of each applies to
            // instance k. All must be present and have the same length, e.g. two instances need
            // exactly two entries in each.
            if (frameIndex == null || invertColor == null || flipHorizontal == null || flipVertical == null || realSize == null || windowCenter == null || windowWidth == null)
                throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);

            if (string.IsNullOrEmpty(filmSize) || string.IsNullOrEmpty(orientation) || string.IsNullOrEmpty(format))
                throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);

            if (frameIndex.Length != instance.Length
                || invertColor.Length != instance.Length
                || flipHorizontal.Length != instance.Length
                || flipVertical.Length != instance.Length
                || realSize.Length != instance.Length
                || windowCenter.Length != instance.Length
                || windowWidth.Length != instance.Length
                )
                throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);

            // annotationText and annotationFormat are mutually exclusive; giving both is 400,
            // giving neither is allowed.
            if (!string.IsNullOrEmpty(annotationText) && !string.IsNullOrEmpty(annotationFormat))
                throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);

            var printRequest = new PrintRequest();

            // The signed account is recorded on the setting as well as passed to Print.
            printRequest.Setting = new PrintSetting()
            {
                Account = SignedId,
                CalledAETitle = calledAETitle,
                CallingAETitle = callingAETitle,
                Port = port.Value,
                IPAddress = ipAddress
            };

            // Orientation is uppercased; filmSize and format are passed as given.
            printRequest.Config = new PrintConfig()
            {
                AnnotationFormat = annotationFormat,
                AnnotationText = annotationText,
                FilmSize = filmSize,
                Orientation = orientation.ToUpper(),
                PrintFormat = format
            };

            // The arrays are assigned, not copied, so the request shares them with the incoming
            // parameters.
            printRequest.Instances = instance;

            printRequest.FlipHorizontals = flipHorizontal;
            printRequest.FrameIndexies = frameIndex;
            printRequest.FlipVerticals = flipVertical;
            printRequest.InvertColors = invertColor;
            printRequest.RealSizes = realSize;
            printRequest.WindowCenters = windowCenter;
            printRequest.WindowWidths = windowWidth;

            return ApiHandler.Print(viewId, SignedId, printRequest);
        });


        [Delete]
        public System.Threading.Tasks.Task Cancel(string id) => Run(() =>
        {
            if (!HasPermission(PermissionNames.PrintFlims)) throw new ReturnStatusCodeException(System.Net.HttpStatusCode.Unauthorized);

            if (string.IsNullOrEmpty(id)) throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);

            // 404 when no status exists for the id; 400 when CancelPrint reports failure.
            if (ApiHandler.FindPrintStatus(id.ToLower()) == null) throw new ReturnStatusCodeException(System.Net.HttpStatusCode.NotFound);

            if (!ApiHandler.CancelPrint(id)) throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);
        });
    }
}
