/*
 * Serves an embedded web front end from an in-memory file system and exposes LightNode operations
 * under /api. Each request that gets past the file server receives per-request environment
 * entries, including the shared Model, that later handlers can read. After the pipeline returns, a
 * "Status" entry, if one was set, becomes the HTTP status code.
 */
using Jil;
using LightNode.Formatter;
using LightNode.Server;
using Microsoft.Owin.StaticFiles;
using Microsoft.Owin.StaticFiles.ContentTypes;
using Owin;
using CALVATIA.Owin.FileSystems;
using System.Windows.Forms;
using System.Reflection;
using System;

namespace DICOMHost
{
    public class Startup
    {
        /// <summary>
        /// Static and shared by every request, so it should be assigned before requests arrive,
        /// since the middleware reads it on each request.
        /// </summary>
        public static Model Model;

        public void Configuration(IAppBuilder app)
        {
            var fileServerOptions = new FileServerOptions();

            using(var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("DICOMHost.resources"))
            {
                fileServerOptions.FileSystem = new MemoryFileSystem(new ZipEnumerator(resource));
            }

            fileServerOptions.EnableDefaultFiles = true;
            // Clearing the list first makes index.html the only default document.
            fileServerOptions.DefaultFilesOptions.DefaultFileNames.Clear();
            fileServerOptions.DefaultFilesOptions.DefaultFileNames.Add("index.html");
            fileServerOptions.StaticFileOptions.ServeUnknownFileTypes = true;
            // Registered first, so a request it answers ends here and never reaches the middleware
            // or /api below.
            app.UseFileServer(fileServerOptions);

            app.Use(async (context, next) =>
            {
                context.Environment.Add("Account", "sonicdicom_media_guest");
                context.Environment.Add("ModelHandler", Model);
                context.Environment.Add("ConnectionKey", "");
                context.Environment.Add("IP", context.Request.RemoteIpAddress);
                context.Environment.Add("Host", context.Request.GetHeader("Host"));

                await next();

                // Only these two entries are removed after the pipeline returns; the others stay
                // in the environment.
                context.Environment.Remove("Account");
                context.Environment.Remove("ModelHandler");

                // The (int) cast unboxes, so "Status" must hold a boxed int.
                if (context.Environment.ContainsKey("Status"))
                    context.Environment["owin.ResponseStatusCode"] = (int)context.Environment["Status"];
            });

            app.Map("/api", x =>
            {
                var verb = AcceptVerbs.Get | AcceptVerbs.Post | AcceptVerbs.Put | AcceptVerbs.Delete | AcceptVerbs.Patch;

                // The empty array means no formatters are added besides the gzip Jil one.
                var option = new LightNodeOptions(verb, new GZipJilContentFormatter(Options.ISO8601), new LightNode.Core.IContentFormatter[0])
                {
                    ErrorHandlingPolicy = ErrorHandlingPolicy.ThrowException,
                    OperationMissingHandlingPolicy = OperationMissingHandlingPolicy.ReturnErrorStatusCode,

                    ParameterStringImplicitNullAsDefault = true,
                    ParameterEnumAllowsFieldNameParse = true,
                    UseOtherMiddleware = false,
                    StreamWriteOption = StreamWriteOption.BufferAndAsynchronousWrite
                };

                // Operations are discovered in the assembly that contains Accounts.
                x.UseLightNode(option, typeof(CALVATIA.DSP.Web.Accounts).Assembly);
            });
        }
    }
}
