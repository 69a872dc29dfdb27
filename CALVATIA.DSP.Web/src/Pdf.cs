using CALVATIA.DSP.Entities;
using CALVATIA.PDF;
using LightNode.Server;
using System;
using System.Net;
using System.IO;
using System.Threading.Tasks;
using System.Web;

namespace CALVATIA.DSP.Web
{
    public class Pdf : SignedApiContract
    {
        [GetAttribute]
        public Task Download(string file)
        {
            return Run(async () =>
            {
                if (!HasPermission(PermissionNames.Home) && !HasPermission(PermissionNames.Reports))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                if (string.IsNullOrEmpty(file))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // Files are looked up only in the signed account's report folder, where Generate
                // writes them.
                var filename = ResolveReportFile(Path.Combine(ApiHandler.GetAccountTempFolder(SignedId), "report"), file);
                if (filename == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                if (File.Exists(filename))
                    await WriteStreamToOwin(new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read), "application/octet-stream", Path.GetFileName(filename));
                else
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
            });
        }

        [GetAttribute]
        public Task View(string file)
        {
            return Run(async () => 
            {
                if (!HasPermission(PermissionNames.Home) && !HasPermission(PermissionNames.Reports))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                if (string.IsNullOrEmpty(file))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                
                var filename = ResolveReportFile(Path.Combine(ApiHandler.GetAccountTempFolder(SignedId), "report"), file);
                if (filename == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                if (File.Exists(filename))
                    await WriteStreamToOwin(new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read), "application/pdf", "");
                else
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
            });
        }

        /// <summary>
        /// Returns the full path of file inside folder, or null when it resolves outside it. For
        /// folder C:\t\report, "a.pdf" gives C:\t\report\a.pdf, while "..\x.pdf" gives null.
        /// </summary>
        private static string ResolveReportFile(string folder, string file)
        {
            // The trailing separator keeps a sibling folder such as "report2" from passing the
            // prefix check.
            var baseFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(Path.Combine(baseFolder, file));
            if (!fullPath.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase))
                return null;

            return fullPath;
        }

        /// <summary>
        /// UrlDecode turns '+' into a space, which breaks base64 in data:image sources. This method
        /// puts '+' back inside each such src attribute, working forward from index.
        /// </summary>
        string ReplaceSpace(string value, int index)
        {
            int start_index = value.IndexOf("src='data:image/", index);
            bool single_quote = true;
            if (start_index < 0)
            {
                start_index = value.IndexOf("src=\"data:image/", index);
                single_quote = false;
                if (start_index < 0)
                    return value;
            }

            // Searching from start_index + 6 skips past the opening quote of the attribute.
            int end_index = value.IndexOf("'", start_index + 6);
            if (!single_quote)
                end_index = value.IndexOf("\"", start_index + 6);

            if (end_index < 0)
                return value;

            var part = value.Substring(start_index, end_index + 1 - start_index);
            var replaced_part = part.Replace(' ', '+');
            var new_value = value.Replace(part, replaced_part);
            if (value.Length <= end_index + 1)
                return new_value;

            // Continues after this attribute to handle the next image.
            return ReplaceSpace(new_value, end_index);
        }

        [PostAttribute]
        public Task<string> Generate(string html, bool? rtl, string header, string footer, int? headerSize, int? footerSize)
        {
            return Run(async () =>
            {
                if (!HasPermission(PermissionNames.Home) && !HasPermission(PermissionNames.Reports))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                if (string.IsNullOrEmpty(html))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                var creator = new PDFCreator();
                creator.ErrorHandler = (c, m, msg, ex) =>
                {
                    if (Logger != null)
                        Logger.Error(Id, c, m, msg, ex);
                };
                
                // Decoding comes before ReplaceSpace so that '+' can be restored. &nbsp; is
                // expanded only afterwards, so those spaces are not turned into '+'. Header and
                // footer keep their &nbsp;.
                string real_html = ReplaceSpace(HttpUtility.UrlDecode(html), 0).Replace("&nbsp;", " ");
                string header_value = "";
                if (!string.IsNullOrEmpty(header))
                    header_value = ReplaceSpace(HttpUtility.UrlDecode(header), 0);

                string footer_value = "";
                if (!string.IsNullOrEmpty(footer))
                    footer_value = ReplaceSpace(HttpUtility.UrlDecode(footer), 0);

                // A missing rtl defaults to false, and missing header and footer sizes default to
                // 0.
                var rtl_value = rtl.HasValue ? rtl.Value : false;
                var data = await creator.Create(real_html, rtl_value, header_value, footer_value, headerSize.HasValue ? headerSize.Value : 0, footerSize.HasValue ? footerSize.Value : 0, ApiHandler.GetPDFCreatorTempPath(), "Generate");
                var filename = Path.Combine(ApiHandler.GetAccountTempFolder(SignedId), "report");
                filename.CreateDirectoryIfNotExists();
                // A GUID in "N" format gives 32 hex digits, so each report gets a fresh name. Only
                // that name is returned, and it is what Download and View take.
                var real_filename = Guid.NewGuid().ToString("N") + ".pdf";
                File.WriteAllBytes(Path.Combine(filename, real_filename), data);
                return real_filename;
            });
        }
    }
}
