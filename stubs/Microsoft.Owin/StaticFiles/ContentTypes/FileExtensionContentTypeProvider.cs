// Stand-in for Katana's content type provider (Microsoft.Owin.StaticFiles.ContentTypes): maps a file
// extension to the Content-Type the file server sends.
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Owin.StaticFiles.ContentTypes
{
    public class FileExtensionContentTypeProvider
    {
        /// <summary>
        /// Far shorter than Katana's built-in table, so many extensions it maps give false here.
        /// </summary>
        readonly Dictionary<string, string> Mappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".htm", "text/html" },
            { ".html", "text/html" },
            { ".css", "text/css" },
            { ".js", "application/javascript" },
            { ".json", "application/json" },
            { ".map", "application/json" },
            { ".txt", "text/plain" },
            { ".xml", "text/xml" },
            { ".png", "image/png" },
            { ".jpg", "image/jpeg" },
            { ".jpeg", "image/jpeg" },
            { ".gif", "image/gif" },
            { ".bmp", "image/bmp" },
            { ".svg", "image/svg+xml" },
            { ".ico", "image/x-icon" },
            { ".woff", "font/woff" },
            { ".woff2", "font/woff2" },
            { ".ttf", "font/ttf" },
            { ".otf", "font/otf" },
            { ".eot", "application/vnd.ms-fontobject" },
            { ".wasm", "application/wasm" },
            { ".pdf", "application/pdf" },
            { ".zip", "application/zip" },
            { ".mp4", "video/mp4" },
        };

        public bool TryGetContentType(string subpath, out string contentType)
        {
            return Mappings.TryGetValue(Path.GetExtension(subpath), out contentType);
        }
    }
}
