/*
 * Serves an HTTP API for uploader clients. Each endpoint first looks for a connector whose Id
 * matches case-insensitively and whose UploaderKey matches exactly, then works only with that
 * connector's providers, users or uploaded files. Empty credentials give 400, and no matching
 * connector gives 401. Import is the exception in ordering: it writes the whole multipart body to
 * a temp folder before checking credentials, so every failure path must delete those files. It
 * then converts each file with ApiHandler.ToJpegLossLessAsync, imports it and deletes it.
 */
using Jil;
using LightNode.Core;
using LightNode.Server;
using CALVATIA.DICOM3;
using CALVATIA.DICOM3.Imaging;
using CALVATIA.DSP.Entities;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Net;

namespace CALVATIA.DSP.Web
{
    /// <summary>
    /// All six public endpoints repeat the same connector lookup rather than sharing it, so any
    /// change to how credentials are matched must be made in every one of them.
    /// </summary>
    public class Uploader : ApiContractBase
    {
        /// <summary>
        /// Authenticates, then asks ApiHandler.AliveConnector to record the lower-cased id; a false
        /// result becomes 500, and success returns no body.
        /// </summary>
        [Get]
        public Task HeartBeat(string id, string uploaderKey)
        {
            return Run(async () =>
            {
                if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(uploaderKey))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // Linear scan: Id is lower-cased on both sides, so "ABC" matches "abc", but
                // UploaderKey is compared with exact case.
                foreach (var connector in (await ApiHandler.AllConnectors()).ToArray())
                {
                    if (connector.Id.ToLower() == id.ToLower() && connector.UploaderKey == uploaderKey)
                    {
                        if (!await ApiHandler.AliveConnector(id.ToLower()))
                            throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
                        // Leaving the lambda here skips the 401 below, which is reached only when
                        // no connector matched.
                        return;
                    }
                }

                throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
            });
        }

        /// <summary>
        /// Returns whatever ApiHandler.AllProviders gives for the matched connector's No,
        /// unchanged.
        /// </summary>
        [Get]
        public Task<Entities.Provider[]> AllProviders(string id, string uploaderKey)
        {
            return Run(async () => {
                if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(uploaderKey))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                foreach (var connector in (await ApiHandler.AllConnectors()).ToArray())
                {
                    if (connector.Id.ToLower() == id.ToLower() && connector.UploaderKey == uploaderKey)
                        return ApiHandler.AllProviders(connector.No);
                }

                throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
            });
        }

        [Get]
        public Task<Entities.User[]> AllUsers(int? provider, string id, string uploaderKey)
        {
            return Run(async () => {
                if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(uploaderKey))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                foreach (var connector in (await ApiHandler.AllConnectors()).ToArray())
                {
                    if (connector.Id.ToLower() == id.ToLower() && connector.UploaderKey == uploaderKey)
                    {
                        // The provider is checked only after authentication succeeds, so a bad key
                        // returns 401 even when the provider is missing. As in AddUser, a provider
                        // owned by another connector is rejected with 400.
                        if (!provider.HasValue)
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                        var p = ApiHandler.FindProvider(provider.Value);
                        if (p == null || p.Connector != connector.No)
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                        // Only reached once the provider is known to belong to this connector, so
                        // users of other connectors' providers are never listed.
                        return ApiHandler.FindUsersFromProvider(provider.Value);
                    }
                }

                throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
            });
        }

        /// <summary>
        /// Creates the one provider a connector may have: if AllProviders already returns any
        /// entry, the request gets 403. Field checks come first, in order: empty name or AE title,
        /// port below 1, then an AE title ApplicationEntity cannot parse, each giving 400.
        /// </summary>
        [Post]
        public Task<Entities.Provider> AddProvider(string id, string uploaderKey, string name, string aeTitle, int? port, bool? isAnonymous, bool? allowAnonymousUsers)
        {
            return Run(async () => {
                if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(uploaderKey))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                foreach (var connector in (await ApiHandler.AllConnectors()).ToArray())
                {
                    if (connector.Id.ToLower() == id.ToLower() && connector.UploaderKey == uploaderKey)
                    {
                        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(aeTitle))
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                        if (!port.HasValue || port.Value < 1)
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                        ApplicationEntity ae;
                        if (!ApplicationEntity.TryParse(aeTitle, out ae))
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                        var finds = ApiHandler.AllProviders(connector.No);
                        if (finds != null && finds.Length > 0)
                            throw new ReturnStatusCodeException(HttpStatusCode.Forbidden);

                        var item = new Entities.Provider();
                        item.Connector = connector.No;
                        item.AETitle = aeTitle;
                        item.Port = port.Value;
                        item.Name = name;

                        // Both flags default to true and change only when the caller sends them;
                        // e.g. sending only allowAnonymousUsers=false gives IsAnonymous true and
                        // AllowAnonymousUsers false.
                        item.AllowAnonymousUsers = true;
                        item.IsAnonymous = true;
                        item.Institution = connector.Institution;

                        if (allowAnonymousUsers.HasValue)
                            item.AllowAnonymousUsers = allowAnonymousUsers.Value;

                        if (isAnonymous.HasValue)
                            item.IsAnonymous = isAnonymous.Value;

                        // An id below 1 is taken as a failed insert (500); on success the row is
                        // read back with FindProvider so the response shows the stored values.
                        var newId = ApiHandler.AddProvider(item);
                        if (newId < 1)
                            throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
                        return ApiHandler.FindProvider(newId);
                    }
                }

                throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
            });
        }

        /// <summary>
        /// Registers a user with an AE title, IPv4 address and port under a provider. The provider
        /// must exist and belong to the authenticated connector, otherwise 400, the same code as
        /// bad input.
        /// </summary>
        [Post]
        public Task<Entities.User> AddUser(int? provider, string id, string uploaderKey, string name, string aeTitle, string ipAddress, int? port)
        {
            return Run(async () => {
                if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(uploaderKey))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                foreach (var connector in (await ApiHandler.AllConnectors()).ToArray())
                {
                    if (connector.Id.ToLower() == id.ToLower() && connector.UploaderKey == uploaderKey)
                    {
                        if (!provider.HasValue || provider.Value < 1)
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(aeTitle) || string.IsNullOrEmpty(ipAddress))
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                        if (!port.HasValue || port.Value < 1)
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                        var p = ApiHandler.FindProvider(provider.Value);
                        if (p == null)
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                        if (p.Connector != connector.No)
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                        ApplicationEntity ae;
                        if (!ApplicationEntity.TryParse(aeTitle, out ae))
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                        // Uses the parsed AE title, so a second user with the same AE title under
                        // the same provider is rejected with 400 before any insert.
                        var finds = ApiHandler.FindUsersFromAETitle(provider.Value, ae);
                        if (finds != null && finds.Length > 0)
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                        // Empty entries are dropped, so "10..0.1" yields three parts and fails
                        // here with 400.
                        var items = ipAddress.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                        if (items.Length != 4)
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                        uint ipPart = 0;
                        foreach (string ip in items)
                        {
                            if (ip.Length > 3)
                                throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                            if (!uint.TryParse(ip, out ipPart))
                                throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                            if (ipPart > 255)
                                throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                        }

                        Entities.User item = new Entities.User(0, provider.Value);
                        item.AETitle = aeTitle;
                        item.IPAddress = ipAddress;
                        item.Port = port.Value;
                        item.Name = name;
                        var newId = ApiHandler.AddUser(item);
                        // AddUser reports -1 separately from other failures: -1 becomes 403, while
                        // 0 or any other value below 1 becomes 500.
                        if (newId == -1) // 중복 지원 차단
                            throw new ReturnStatusCodeException(HttpStatusCode.Forbidden);
                        if (newId < 1)
                            throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
                        return ApiHandler.FindUser(newId);
                    }
                }

                throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
            });
        }

        protected override string GetConnectionKey()
        {
            return "";
        }

        /// <summary>
        /// Takes a multipart/form-data body with Id and UploaderKey form fields plus any number of
        /// files. It returns one ImportResult per file in upload order, failures included.
        /// </summary>
        [Post]
        public Task<ImportResult[]> Import()
        {
            return Run(async () =>
            {
                var reqHeaders = Environment["owin.RequestHeaders"] as IDictionary<string, string[]>;
                // Only the first Content-Type value is checked, case-insensitively, for
                // "multipart/form-data".
                if (reqHeaders["Content-Type"] == null || reqHeaders["Content-Type"].Length == 0 || !reqHeaders["Content-Type"][0].ToLower().Contains("multipart/form-data"))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                var stream = Environment["owin.RequestBody"] as Stream;
                if (stream == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // Rewinds a seekable body so the multipart parser reads it from its first byte.
                if (stream.CanSeek)
                    stream.Position = 0;

                // Wraps the raw OWIN body so ReadAsMultipartAsync can parse it; the Content-Type
                // copied below carries the boundary the parser needs.
                var tempStreamContent = new StreamContent(stream);
                string folder = Path.Combine(ApiHandler.GetAccountTempFolder("Uploader"), "Import");
                folder.CreateDirectoryIfNotExists();

                tempStreamContent.Headers.Add("Content-Type", reqHeaders["Content-Type"][0]);
                // MultipartFormDataStreamProvider writes every file part into the folder and keeps
                // the other parts in FormData, so all files are already on disk before credentials
                // are checked.
                var provider = await tempStreamContent.ReadAsMultipartAsync(new MultipartFormDataStreamProvider(folder));
                string id = provider.FormData["Id"];
                string uploaderkey = provider.FormData["UploaderKey"];

                if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(uploaderkey))
                {
                    // The files were saved before the credential check, so they are removed before
                    // returning 400.
                    DeleteUploadedFiles(provider);
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                foreach (var connector in (await ApiHandler.AllConnectors()).ToArray())
                {
                    if (connector.Id.ToLower() == id.ToLower() && connector.UploaderKey == uploaderkey)
                    {
                        var result = new List<ImportResult>();
                        // The connector's Name is passed as the uploader to both the conversion
                        // and the import.
                        var uploader = connector.Name;
                        foreach (var file in provider.FileData)
                        {
                            // LocalFileName is the generated temp path; the client's own file name
                            // is taken from ContentDisposition at import time.
                            var filename = file.LocalFileName;

                            var jlFile = await ApiHandler.ToJpegLossLessAsync(filename, uploader);
                            // When conversion produces a new path, the original temp file is
                            // deleted and the converted one is imported; a failed delete is only
                            // logged, so that file can stay behind.
                            if (jlFile != filename)
                            {
                                try
                                {
                                    File.Delete(filename);
                                }
                                catch (Exception ex)
                                {
                                    Error("FailedImportDeleteTempFile2: " + filename, ex, "Import");
                                }
                                filename = jlFile;
                            }

                            // Every file is imported with DBMethod.Upload and the connector's
                            // Institution, and the result is kept whatever its status.
                            var restult = ApiHandler.Import(filename, file.Headers.ContentDisposition.FileName, DBMethod.Upload, uploader, connector.Institution);
                            if (restult.Status != ImportStatus.Success)
                            {
                                var log = "FailedToSaveData: " + ApiHandler.GetImportStatusMessage(restult.Status);
                                if (restult.Exception != null)
                                {
                                    // A BackupErrorException is logged once per inner exception,
                                    // each with the same message; any other exception is logged
                                    // once, and a failure without an exception is logged as a
                                    // warning.
                                    if (restult.Exception is BackupErrorException)
                                    {
                                        var backupException = restult.Exception as BackupErrorException;
                                        foreach (var ex in backupException.Exceptions)
                                            Error(log, ex, "Import");
                                    }
                                    else
                                        Error(log, restult.Exception, "Import");
                                }
                                else
                                    Warning(log, "Import");
                            }

                            // Failed results are returned too, so the client can see the status of
                            // each file.
                            result.Add(restult);

                            // The imported file, converted or not, is deleted after each import
                            // whatever the status; failures are logged and the loop goes on.
                            try
                            {
                                File.Delete(filename);
                            }
                            catch (Exception ex)
                            {
                                Error("FailedImportDeleteTempFile1: " + filename, ex, "Import");
                            }
                        }

                        // Only the first matching connector is used; the method returns before any
                        // later entry is looked at.
                        return result.ToArray();
                    }
                }

                // No connector matched, so the saved files are removed before returning 401.
                DeleteUploadedFiles(provider);
                throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
            }, true);
        }

        /// <summary>
        /// Deletes every file saved by the multipart parser. Each failure is logged and skipped, so
        /// one locked file does not stop the rest from being deleted.
        /// </summary>
        private void DeleteUploadedFiles(MultipartFormDataStreamProvider provider)
        {
            foreach (var file in provider.FileData)
            {
                try
                {
                    File.Delete(file.LocalFileName);
                }
                catch (Exception ex)
                {
                    Error("FailedImportDeleteTempFile3: " + file.LocalFileName, ex, "Import");
                }
            }
        }
    }
}
