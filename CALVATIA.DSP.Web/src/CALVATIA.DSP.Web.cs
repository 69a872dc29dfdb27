/*
 * Exposes LightNode HTTP endpoints for three areas: packing DICOM instances into downloadable
 * exports, serving branding images, and managing viewer sessions. Each endpoint wraps its work in
 * Run and hands the real work to ApiHandler. Any rejection is thrown as a
 * ReturnStatusCodeException that carries the HTTP status to return. Export and view follow a
 * create-then-use sequence: Request returns a status object, and the client passes that status's
 * id back to Find, Download, Cancel, HeartBeat or Refresh. Those later calls look the id up in
 * lowercase and check that the status belongs to the signed-in account.
 */
using CALVATIA.DSP;
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using LightNode.Core;
using LightNode.Formatter;
using LightNode.Server;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Serialization;

namespace CALVATIA.DSP.Web
{
    /// <summary>
    /// Export endpoints for the signed-in account. Every method checks the PreviewAndExportStudy
    /// permission first, so a caller without it gets 401 before the id or any arguments are
    /// validated.
    /// </summary>
    public class DICOMExport : SignedApiContract
    {
        [Get]
        public Task<ExportStatus> Find(string id)
        {
            return Run(() =>
            {
                if (!HasPermission(PermissionNames.PreviewAndExportStudy))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }

                if (string.IsNullOrEmpty(id))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                // The id is lowercased before lookup, so "AbC" and "abc" reach the same status
                // record.
                var status = ApiHandler.FindExportStatus(id.ToLower());
                if (status == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                // Both sides are lowercased, so "Alice" and "alice" count as the same owner. A
                // status that exists but belongs to another account gets 401 rather than 404.
                if (status.Account.ToLower() != SignedId.ToLower())
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }

                return status;
            });
        }

        [Get]
        public Task Download(string id)
        {
            return Run(async () =>
            {
                if (!HasPermission(PermissionNames.PreviewAndExportStudy))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }

                if (string.IsNullOrEmpty(id))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                var status = ApiHandler.FindExportStatus(id.ToLower());
                if (status == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                if (status.Account.ToLower() != SignedId.ToLower())
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }

                // Only a status value of 2 allows a download. Any other value is answered with
                // 404, the same as an unknown id.
                if (status.Status != 2)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                // The export file is expected at temp folder / status Id / status Name. If that
                // file is gone, the result is 404 even though the status says it can be
                // downloaded.
                var file = new FileInfo(Path.Combine(ApiHandler.GetTempFolder(), status.Id, status.Name));
                if (!file.Exists)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                // Streams the file to the response. Nothing is returned as a value, which is why
                // this endpoint returns a plain Task.
                await WriteFileToOwin(file);
            });
        }

        [Post]
        public Task<ExportStatus> Request(string[] studies, string[] series, string[] instances, PackType? packType, ExportType? exportType, bool? attachViewer, string volumeLabel, string fileName)
        {
            return Run(() =>
            {
                if (!HasPermission(PermissionNames.PreviewAndExportStudy))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }

                // At least one of the three arrays must be supplied. Empty arrays pass this check
                // and are caught later by the count check.
                if (studies == null && series == null && instances == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                if (!packType.HasValue || !exportType.HasValue)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                // Only FileOnly, Directory and DICOMDIR export types are accepted. Any other value
                // of the enum, such as a cast integer, is rejected with 400.
                if (exportType.Value != ExportType.FileOnly && exportType.Value != ExportType.Directory && exportType.Value != ExportType.DICOMDIR)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                // Only Zip and ISO packing are accepted, and ISO additionally requires a non-empty
                // volume label (next check).
                if (packType.Value != PackType.Zip && packType.Value != PackType.ISO)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                if (packType.Value == PackType.ISO && string.IsNullOrEmpty(volumeLabel))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                // Missing arrays become empty ones, so the loops below simply run zero times for
                // them.
                studies = studies ?? new string[] { };
                series = series ?? new string[] { };
                instances = instances ?? new string[] { };

                var list = new List<Instance>();

                // Each study id must resolve to at least one instance. A single unknown study
                // aborts the whole request with 404, and nothing is exported.
                foreach (var t in studies)
                {
                    var temp = ApiHandler.FindInstancesFromStudy(t);
                    if (temp.Length == 0)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                    }
                    list.AddRange(temp);
                }

                foreach (var t in series)
                {
                    // Series follow the same all-or-nothing rule as studies: an empty result for
                    // any series id fails the request with 404.
                    var temp = ApiHandler.FindInstancesFromSeries(t);
                    if (temp.Length == 0)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                    }
                    list.AddRange(temp);
                }

                foreach (var t in instances)
                {
                    // Instance ids resolve to one Instance or null, so null, rather than an empty
                    // array, marks an unknown id.
                    var temp = ApiHandler.FindInstance(t);
                    if (temp == null)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                    }
                    list.Add(temp);
                }

                // Example: studies = [] with series and instances null passes the first check,
                // adds nothing in the loops, and ends here with 400.
                if (list.Count == 0)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                // Overlapping selections, such as a study plus one of its own series, add the same
                // instances twice. Distinct with InstanceCompare collapses them by that comparer's
                // equality, so each is handed to the export once.
                var entries = list.Distinct(new InstanceCompare()).ToArray();

                var request = new ExportRequest();
                request.FileName = fileName;
                request.Account = SignedId;
                request.PackType = packType.Value;
                request.ExportType = exportType.Value;
                request.IsoVolumeLabel = volumeLabel;
                // A missing attachViewer value is treated as false.
                request.AttachViewer = attachViewer.HasValue && attachViewer.Value;

                // The ExportStatus returned here carries the Id the client later passes to Find,
                // Download and Cancel.
                return ApiHandler.Export(entries, request);
            });
        }

        [Delete]
        public Task Cancel(string id)
        {
            return Run(() =>
            {
                if (!HasPermission(PermissionNames.PreviewAndExportStudy))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }

                if (string.IsNullOrEmpty(id))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                // Lookup and ownership rules are the same as in Find and Download.
                var status = ApiHandler.FindExportStatus(id.ToLower());
                if (status == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                if (status.Account.ToLower() != SignedId.ToLower())
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }

                // The raw id, not the lowercased one, is passed to CancelExport. A false result is
                // reported as 400 rather than 404.
                if (!ApiHandler.CancelExport(id))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
            });
        }
    }

    /// <summary>
    /// Serves configured branding images and the favicon. Unlike the other two classes, it derives
    /// from ApiContractBase rather than SignedApiContract. All six logo methods are identical
    /// except for the key passed to GetStaticImageFilePath.
    /// </summary>
    public class Files : ApiContractBase
    {
        [Get]
        public Task Logo_Medium_Light()
        {
            return Run(async () =>
            {
                // An empty or null path means no image is configured for this key, and the caller
                // gets 204 with no body.
                var filePath = ApiHandler.GetStaticImageFilePath("logo_medium_light");
                if (string.IsNullOrEmpty(filePath))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NoContent);
                }
                // Builds the MIME subtype from the file extension. For example, "Logo.JPG" gives
                // "jpg", which becomes "jpeg" and then "image/jpeg", while "logo.png" gives
                // "image/png".
                var fileType = Path.GetExtension(filePath)
                    .TrimStart(new char[] { '.' })
                    .ToLower()
                    .Replace("jpg", "jpeg")
                    .Replace("tif", "tiff");

                // The whole file is read into memory before it is written to the response.
                await WriteStreamToOwin(new MemoryStream(File.ReadAllBytes(filePath)), "image/" + fileType, "");
            });
        }

        [Get]
        public Task Logo_Small_Light()
        {
            return Run(async () =>
            {
                // Same lookup, 204 rule and MIME derivation as Logo_Medium_Light, for the
                // "logo_small_light" key.
                var filePath = ApiHandler.GetStaticImageFilePath("logo_small_light");
                if (string.IsNullOrEmpty(filePath))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NoContent);
                }
                var fileType = Path.GetExtension(filePath)
                    .TrimStart(new char[] { '.' })
                    .ToLower()
                    .Replace("jpg", "jpeg")
                    .Replace("tif", "tiff");

                await WriteStreamToOwin(new MemoryStream(File.ReadAllBytes(filePath)), "image/" + fileType, "");
            });
        }

        [Get]
        public Task Logo_Medium()
        {
            return Run(async () =>
            {
                // Same steps as the other logo endpoints, for the "logo_medium" key.
                var filePath = ApiHandler.GetStaticImageFilePath("logo_medium");
                if (string.IsNullOrEmpty(filePath))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NoContent);
                }
                var fileType = Path.GetExtension(filePath)
                    .TrimStart(new char[] { '.' })
                    .ToLower()
                    .Replace("jpg", "jpeg")
                    .Replace("tif", "tiff");

                await WriteStreamToOwin(new MemoryStream(File.ReadAllBytes(filePath)), "image/" + fileType, "");
            });
        }

        [Get]
        public Task Logo_Medium_Dark()
        {
            return Run(async () =>
            {
                // Same steps as the other logo endpoints, for the "logo_medium_dark" key.
                var filePath = ApiHandler.GetStaticImageFilePath("logo_medium_dark");
                if (string.IsNullOrEmpty(filePath))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NoContent);
                }
                var fileType = Path.GetExtension(filePath)
                    .TrimStart(new char[] { '.' })
                    .ToLower()
                    .Replace("jpg", "jpeg")
                    .Replace("tif", "tiff");

                await WriteStreamToOwin(new MemoryStream(File.ReadAllBytes(filePath)), "image/" + fileType, "");
            });
        }

        [Get]
        public Task Logo_Small_Dark()
        {
            return Run(async () =>
            {
                // Same steps as the other logo endpoints, for the "logo_small_dark" key.
                var filePath = ApiHandler.GetStaticImageFilePath("logo_small_dark");
                if (string.IsNullOrEmpty(filePath))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NoContent);
                }
                var fileType = Path.GetExtension(filePath)
                    .TrimStart(new char[] { '.' })
                    .ToLower()
                    .Replace("jpg", "jpeg")
                    .Replace("tif", "tiff");

                await WriteStreamToOwin(new MemoryStream(File.ReadAllBytes(filePath)), "image/" + fileType, "");
            });
        }

        [Get]
        public Task Logo_Small()
        {
            return Run(async () =>
            {
                // Same steps as the other logo endpoints, for the "logo_small" key.
                var filePath = ApiHandler.GetStaticImageFilePath("logo_small");
                if (string.IsNullOrEmpty(filePath))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NoContent);
                }
                var fileType = Path.GetExtension(filePath)
                    .TrimStart(new char[] { '.' })
                    .ToLower()
                    .Replace("jpg", "jpeg")
                    .Replace("tif", "tiff");

                await WriteStreamToOwin(new MemoryStream(File.ReadAllBytes(filePath)), "image/" + fileType, "");
            });
        }

        [Get]
        public Task Favicon()
        {
            return Run(async () =>
            {
                var filePath = ApiHandler.GetStaticImageFilePath("favicon");
                if (string.IsNullOrEmpty(filePath))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NoContent);
                }

                // The favicon is always sent as image/x-icon, whatever extension the configured
                // file has.
                await WriteStreamToOwin(new MemoryStream(File.ReadAllBytes(filePath)), "image/x-icon", "");
            });
        }

        /// <summary>
        /// Returns an empty connection key for these image endpoints.
        /// </summary>
        protected override string GetConnectionKey()
        {
            return "";
        }
    }

    /// <summary>
    /// Viewer session endpoints for the signed-in account. None of these methods calls
    /// HasPermission; they rely only on the account id for ownership.
    /// </summary>
    public class View : SignedApiContract
    {
        [Post]
        public Task<ViewStatus> Request()
        {
            return Run(() =>
            {
                // Starts a view for the lowercased signed-in account. The returned ViewStatus
                // supplies the id used by Find, HeartBeat and Refresh.
                return ApiHandler.View(SignedId.ToLower());
            });
        }

        [Get]
        public Task<ViewStatus> Find(string id)
        {
            return Run(() =>
            {
                if (string.IsNullOrEmpty(id))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                // Same lowercase lookup as the export status, followed by the same
                // case-insensitive owner check.
                var status = ApiHandler.FindViewStatus(id.ToLower());
                if (status == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                if (status.Account.ToLower() != SignedId.ToLower())
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }

                return status;
            });
        }

        [Get]
        public Task HeartBeat(string id)
        {
            // This is the only Run call in these endpoints that passes the extra argument true.
            return Run(() =>
            {
                if (string.IsNullOrEmpty(id))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                // Both the account and the id are passed lowercased. The update returns the
                // affected status, or null when none matches, which becomes 404.
                var status = ApiHandler.UpdateViewStatus(SignedId.ToLower(), id.ToLower());
                if (status == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                // Here the returned Account is compared as it is against the lowercased SignedId,
                // unlike the check in Find, which lowercases both sides.
                if (status.Account != SignedId.ToLower())
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }
            }, true);
        }

        [Put]
        public Task Refresh(string id, string[] series)
        {
            return Run(() =>
            {
                if (string.IsNullOrEmpty(id))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                // A refresh needs at least one series id; a null or empty array gets 400.
                if (series == null || series.Length == 0)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                // The account and view id are lowercased, but the series ids are passed exactly as
                // the client sent them.
                ApiHandler.RefreshView(SignedId.ToLower(), id.ToLower(), series);
            });
        }
    }
}
