/*
 * Signed API endpoints that manage product branding images and return product information. An
 * upload requires the Setting permission and a multipart/form-data body. The body is parsed into a
 * per-account temporary "Logo" folder, the named image is checked, and the file is handed to
 * ApiHandler to store under a fixed name. A delete resolves that stored path through ApiHandler
 * and removes the file.
 */
using LightNode.Core;
using LightNode.Server;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace CALVATIA.DSP.Web
{
    public class Product : SignedApiContract
    {
        protected override string GetConnectionKey() => "";

        /// <summary>
        /// 이미지 파일을 업로드합니다.
        /// </summary>
        /// <returns></returns>
        [Post]
        public Task UploadImageFile() => Run(async () =>
        {
            if (!HasPermission(Entities.PermissionNames.Setting)) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

            var headers = Environment["owin.RequestHeaders"] as System.Collections.Generic.IDictionary<string, string[]>;
            // Only the first Content-Type value is checked, case-insensitively, for
            // multipart/form-data.
            if (headers["Content-Type"] == null || headers["Content-Type"].Length == 0 || !headers["Content-Type"][0].ToLower().Contains("multipart/form-data")) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            var stream = Environment["owin.RequestBody"] as Stream;
            if (stream == null) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
            // A seekable body is rewound so the multipart parser reads it from the start.
            if (stream.CanSeek) stream.Position = 0;

            var content = new StreamContent(stream);
            var uploadPath = Path.Combine(ApiHandler.GetAccountTempFolder(SignedId), "Logo");
            uploadPath.CreateDirectoryIfNotExists();

            // The original Content-Type, including its boundary, is copied so that
            // ReadAsMultipartAsync can split the parts.
            content.Headers.Add("Content-Type", headers["Content-Type"][0]);
            var provider = new MultipartFormDataStreamProvider(uploadPath);
            // The provider writes file parts to disk under uploadPath and collects plain form
            // fields in FormData.
            provider = await content.ReadAsMultipartAsync(provider);

            var name = provider.FormData["Name"];
            if (string.IsNullOrEmpty(name)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
            // Exactly one file part is accepted; zero or several files give 400.
            if (provider.FileData.Count != 1) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            // LocalFileName is the path of the file written to disk in the temporary folder.
            var fileName = provider.FileData[0].LocalFileName;
            var extension = ApiHandler.GetImageFileFormat(fileName);
            // ApiHandler must recognise the file as an image, otherwise the request fails with
            // 400.
            if (string.IsNullOrEmpty(extension)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            name = name.ToLower();
            // Only these seven image names are accepted, after lowercasing, so "Logo_Small"
            // matches.
            if (name != "logo_small" && name != "logo_medium" && name != "logo_small_dark"
                && name != "logo_medium_dark" && name != "logo_small_light" && name != "logo_medium_light"
                && name != "favicon")
                throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            // The stored name joins the image name and the detected format, so logo_small with
            // extension png becomes "logo_small.png".
            name = $"{name}.{extension}";

            // A false result from ApiHandler is reported as 500.
            if (!ApiHandler.SetStaticImageFilePath(fileName, name)) throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
        });

        /// <summary>
        /// 이미지 파일을 삭제합니다.
        /// </summary>
        /// <param name="name">이미지 이름 (logo_small, logo_medium, logo_small_dark, logo_medium_dark, logo_small_light, logo_medium_light, favicon)</param>
        /// <returns></returns>
        [Delete]
        public Task DeleteImageFile(string name) => Run(() =>
        {
            if (!HasPermission(Entities.PermissionNames.Setting)) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

            name = name.ToLower();
            if (name != "logo_small" && name != "logo_medium" && name != "logo_small_dark"
                && name != "logo_medium_dark" && name != "logo_small_light" && name != "logo_medium_light"
                && name != "favicon")
                throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            // This uses the same fixed names as the upload. No stored file for the name gives 404.
            var image = ApiHandler.GetStaticImageFilePath(name);
            if (string.IsNullOrEmpty(image)) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

            try
            {
                File.Delete(image);
            }
            catch (Exception e)
            {
                // The failed path and the exception are logged before the error is mapped to 500.
                Error($"Failed to delete image file. {image}", e);
                throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
            }
        });

        /// <summary>
        /// 제품 정보를 가져옵니다.
        /// </summary>
        /// <returns></returns>
        [Get]
        public Task<Entities.Product> Info() => Run(() => ApiHandler.GetProduct(), true);
    }
}
