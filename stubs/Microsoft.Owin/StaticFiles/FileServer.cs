// Stand-in for Katana's file server (Microsoft.Owin.StaticFiles): FileServerOptions with the members
// the project sets (FileSystem, EnableDefaultFiles, DefaultFilesOptions.DefaultFileNames,
// StaticFileOptions.ServeUnknownFileTypes) and app.UseFileServer. GET requests for a file of the
// IFileSystem are answered; a folder path is answered with its first default file (a folder path
// without a trailing '/' is redirected to one with it); everything else goes on down the pipeline.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.FileSystems;
using Microsoft.Owin.StaticFiles;
using Microsoft.Owin.StaticFiles.ContentTypes;

namespace Microsoft.Owin.StaticFiles
{
    public class DefaultFilesOptions
    {
        /// <summary>
        /// The list starts empty here, while Katana fills it with default.htm, default.html,
        /// index.htm and index.html.
        /// </summary>
        public IList<string> DefaultFileNames { get; } = new List<string>();
    }

    public class StaticFileOptions
    {
        /// <summary>A file whose extension has no known content type is sent as application/octet-stream.</summary>
        public bool ServeUnknownFileTypes { get; set; }
    }

    public class FileServerOptions
    {
        public IFileSystem FileSystem { get; set; }
        public bool EnableDefaultFiles { get; set; }
        public DefaultFilesOptions DefaultFilesOptions { get; } = new DefaultFilesOptions();
        public StaticFileOptions StaticFileOptions { get; } = new StaticFileOptions();
    }
}

namespace Owin
{
    public static class FileServerExtensions
    {
        static readonly FileExtensionContentTypeProvider ContentTypes = new FileExtensionContentTypeProvider();

        public static IAppBuilder UseFileServer(this IAppBuilder app, FileServerOptions options)
        {
            return app.Use(async (context, next) =>
            {
                var fileSystem = options.FileSystem;
                // Katana also serves HEAD requests; this stub passes every request but GET on down
                // the pipeline.
                if (!string.Equals(context.Request.Method, "GET", StringComparison.OrdinalIgnoreCase))
                {
                    await next().ConfigureAwait(false);
                    return;
                }

                var path = context.Request.Path.Value;
                IFileInfo file = null;
                IEnumerable<IFileInfo> contents;
                if (options.EnableDefaultFiles && fileSystem.TryGetDirectoryContents(path, out contents))
                {
                    if (!path.EndsWith("/"))
                    {
                        var query = context.Request.QueryString;
                        context.Response.StatusCode = 301;
                        context.Response.SetHeader("Location", context.Request.PathBase.Value + path + "/" + (query.Length > 0 ? "?" + query : ""));
                        return;
                    }
                    foreach (var name in options.DefaultFilesOptions.DefaultFileNames)
                    {
                        if (fileSystem.TryGetFileInfo(path + name, out file) && !file.IsDirectory)
                            break;
                        file = null;
                    }
                }
                else if (!fileSystem.TryGetFileInfo(path, out file) || file.IsDirectory)
                {
                    file = null;
                }

                string contentType = null;
                if (file != null && !ContentTypes.TryGetContentType(file.Name, out contentType))
                    contentType = options.StaticFileOptions.ServeUnknownFileTypes ? "application/octet-stream" : null;
                if (file == null || contentType == null)
                {
                    await next().ConfigureAwait(false);
                    return;
                }

                // Katana also sets Content-Length, Last-Modified and ETag and answers conditional
                // and range requests; this stub sends only status, content type and the whole
                // file.
                context.Response.StatusCode = 200;
                context.Response.SetHeader("Content-Type", contentType);
                using (var stream = file.CreateReadStream())
                    await stream.CopyToAsync(context.Response.Body).ConfigureAwait(false);
            });
        }
    }
}
