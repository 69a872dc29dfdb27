/*
 * Exposes key images (stored images attached to report documents) over HTTP: search, fetch
 * metadata, download the JPEG, list by document or study, upload a new one, adjust its position
 * and zoom, and delete it. Each endpoint runs its body inside Run and fails by throwing
 * ReturnStatusCodeException with the status to return. Reads and changes of an existing key image
 * follow one order: validate the number, load the key image, load its study, then check CanViewAll
 * or CanSeeStudy. A study the caller may not see yields 404, so the caller cannot tell a missing
 * record from a hidden one. Create also finds or creates the report and the caller's draft
 * document before storing the upload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using LightNode.Server;
using System.Net;
using System.Net.Http;
using System.IO;
using CALVATIA.DSP.Entities;
using LightNode.Formatter;
using System.Threading.Tasks;
using System.Net.Http.Headers;

namespace CALVATIA.DSP.Web
{
    public class KeyImages : SignedApiContract
    {
        /// <summary>
        /// Searches key images with optional equality filters plus paging and ordering; offset and
        /// limit are passed on unchecked.
        /// </summary>
        [GetAttribute]
        public Task<ServiceModel.SearchedItems<KeyImage>> Search(int offset, int limit, string studyInstanceUID, int? no,
            string seriesInstanceUID, string sopInstanceUID, string document, string[] orderby)
        {
            return Run(() =>
            {
                // Only filters that AddIfNotNull keeps are collected; all kept filters are
                // combined later with AndQuery, so every one must match.
                var query = new List<ServiceModel.QueryBase>();

                query.AddIfNotNull(QueryCreator.Create<string>("StudyInstanceUID", studyInstanceUID));
                query.AddIfNotNull(QueryCreator.Create<string>("SeriesInstanceUID", seriesInstanceUID));
                query.AddIfNotNull(QueryCreator.Create<string>("SOPInstanceUID", sopInstanceUID));
                query.AddIfNotNull(QueryCreator.Create<int?>("No", no));
                query.AddIfNotNull(QueryCreator.Create<string>("document", document));

                // With no filter left, the search answers 404 instead of returning an unfiltered
                // page.
                if (query.Count == 0)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                // When no study UID was given, CanSeeStudy receives a null study, so whether a
                // non-admin may search then depends entirely on how CanSeeStudy treats null.
                if (!CanViewAll() && !ApiHandler.CanSeeStudy(GetSignedAccount(), SignedRole, SignedInstitution, String.IsNullOrEmpty(studyInstanceUID) ? null : ApiHandler.FindStudy(studyInstanceUID), GuestAccessKey))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                return ApiHandler.SearchKeyImages
                (
                    offset,
                    limit,
                    new ServiceModel.AndQuery(query.ToArray()),
                    QueryCreator.CreateOrderBy(orderby)
                );
            });
        }

        /// <summary>
        /// Streams the image file of one key image as image/jpeg; the download name is the key
        /// image number, e.g. number 42 becomes "42.jpg".
        /// </summary>
        [GetAttribute]
        public Task Download(int? no)
        {
            return Run(async () =>
            {
                // Zero and negative numbers are rejected as 400 before any lookup.
                if (no == null || no.Value < 1)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                var ki = ApiHandler.FindKeyImage(no.Value);

                if (ki == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                var st = ApiHandler.FindStudy(ki.StudyInstanceUID);

                if (st == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                if (!CanViewAll())
                {
                    var ac = GetSignedAccount();

                    if (!ApiHandler.CanSeeStudy(ac, SignedRole, SignedInstitution, st, GuestAccessKey))
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                    }
                }

                // GetFile is awaited and may yield an empty path or a path with no file behind it;
                // both give 404 below.
                var path = await ApiHandler.GetFile(ki);

                if (!String.IsNullOrEmpty(path) && File.Exists(path))
                {
                    // FileShare.Read lets other readers open the same file while it is being
                    // streamed.
                    await WriteStreamToOwin(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read), "image/jpeg", ki.No + ".jpg");
                }
                else
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }
            });
        }

        /// <summary>
        /// Returns the metadata of one key image after the same visibility check as Download,
        /// without touching the file.
        /// </summary>
        [GetAttribute]
        public Task<KeyImage> Find(int? no)
        {
            return Run(() =>
            {
                if (no == null || no.Value < 1)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                var ki = ApiHandler.FindKeyImage(no.Value);

                if (ki == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                var st = ApiHandler.FindStudy(ki.StudyInstanceUID);

                if (st == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                if (!CanViewAll())
                {
                    var ac = GetSignedAccount();

                    if (!ApiHandler.CanSeeStudy(ac, SignedRole, SignedInstitution, st, GuestAccessKey))
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                    }
                }

                return ki;
            });
        }

        /// <summary>
        /// Lists the key images of one document; the id must be a GUID, and visibility is checked
        /// by following document to report to study.
        /// </summary>
        [GetAttribute]
        public Task<KeyImage[]> FromDocument(string id)
        {
            return Run(() =>
            {
                if (String.IsNullOrEmpty(id))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                Guid did;

                // A non-empty id that is not a GUID is a 400, the same as an empty one.
                if (!Guid.TryParse(id, out did))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                var d = ApiHandler.FindDocument(did);

                if (d == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                var r = ApiHandler.FindReport(d.Report);

                if (r == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                var st = ApiHandler.FindStudy(r.StudyInstanceUID);

                if (st == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                if (!CanViewAll())
                {
                    var ac = GetSignedAccount();

                    if (!ApiHandler.CanSeeStudy(ac, SignedRole, SignedInstitution, st, GuestAccessKey))
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                    }
                }

                return ApiHandler.FindKeyImagesFromDocument(did);
            });
        }

        /// <summary>
        /// Lists all key images of a study after checking the caller may see that study.
        /// </summary>
        [GetAttribute]
        public Task<KeyImage[]> FromStudy(string uid)
        {
            return Run(() =>
            {
                if (String.IsNullOrEmpty(uid))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                var st = ApiHandler.FindStudy(uid);

                if (st == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                if (!CanViewAll())
                {
                    var ac = GetSignedAccount();

                    if (!ApiHandler.CanSeeStudy(ac, SignedRole, SignedInstitution, st, GuestAccessKey))
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                    }
                }

                return ApiHandler.FindKeyImagesFromStudy(uid);
            });
        }

        /// <summary>
        /// Uploads one image as multipart/form-data and attaches it to the caller's draft document
        /// for the study, creating the report and the draft document when they do not exist yet;
        /// writing needs the WriteReport permission, else 401.
        /// </summary>
        [PostAttribute]
        public Task<KeyImage> Create()
        {
            return Run(async () =>
            {
                if (!HasPermission(PermissionNames.WriteReport))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }

                var headers = Environment["owin.RequestHeaders"] as IDictionary<string, string[]>;

                // The media type check is case-insensitive and uses Contains, so parameters such
                // as the boundary may follow it.
                if (headers["Content-Type"] == null || headers["Content-Type"].Length == 0 || !headers["Content-Type"][0].ToLower().Contains("multipart/form-data"))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                var stream = Environment["owin.RequestBody"] as Stream;

                if (stream == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                // Rewinds a seekable body so multipart parsing starts at its first byte; a
                // non-seekable body is read from wherever it currently is.
                if (stream.CanSeek)
                {
                    stream.Position = 0;
                }

                // Uploaded file parts are written to a "Report" folder under the signed account's
                // temp folder, created when absent.
                var sc = new StreamContent(stream);
                var tempDir = Path.Combine(ApiHandler.GetAccountTempFolder(SignedId), "Report");

                tempDir.CreateDirectoryIfNotExists();

                // The original Content-Type, including its boundary, is copied onto the
                // StreamContent because ReadAsMultipartAsync splits the body by that header.
                sc.Headers.Add("Content-Type", headers["Content-Type"][0]);
                var provider = new MultipartFormDataStreamProvider(tempDir);
                // After this, file parts are on disk under tempDir and listed in FileData, while
                // plain fields are in FormData.
                provider = await sc.ReadAsMultipartAsync(provider);

                var stuid = provider.FormData["StudyInstanceUID"];

                if (String.IsNullOrEmpty(stuid))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                // Query is optional and stored on the new key image as sent.
                var query = provider.FormData["Query"];
                var study = ApiHandler.FindStudy(stuid);

                if (study == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                var ac = GetSignedAccount();

                if (!CanViewAll() && !ApiHandler.CanSeeStudy(ac, SignedRole, SignedInstitution, study, GuestAccessKey))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                // The study's first report is used; if the study has none, a new report is added,
                // and a number below 1 from AddReport is treated as failure (500).
                var reports = ApiHandler.FindReportsFromStudy(stuid);
                var repno = 0;

                if (reports == null || reports.Length < 1)
                {
                    var report = new Report()
                    {
                        StudyInstanceUID = stuid
                    };

                    repno = ApiHandler.AddReport(report);

                    if (repno < 1)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
                    }
                }
                else
                {
                    repno = reports[0].No;
                }

                // One pass over the report's documents picks two things: the first draft owned by
                // the signed account (account compared case-insensitively) and the first
                // unverified document from any account.
                var docid = Guid.Empty;
                var docs = ApiHandler.FindDocumentsFromReport(repno);
                Document prelim = null;

                if (docs.Length > 0)
                {
                    foreach (var doc in docs)
                    {
                        if (docid == Guid.Empty && doc.Account.ToLower() == SignedId.ToLower() && doc.Status == DocumentStatus.Draft)
                        {
                            docid = doc.Id;
                        }

                        if (prelim == null && doc.Status == DocumentStatus.UnVerified)
                        {
                            prelim = doc;
                        }
                    }
                }

                // Without an own draft, a new draft is created for the account; if an unverified
                // document exists, its title, comments, findings, impression and key images are
                // copied in, so the draft starts from that text.
                if (docid == Guid.Empty)
                {
                    var doc = new Document()
                    {
                        Report = repno,
                        Account = ac.Id,
                        Status = DocumentStatus.Draft
                    };

                    var imgList = new List<KeyImage>();

                    if (prelim != null)
                    {
                        doc.Title = prelim.Title;
                        doc.Comments = prelim.Comments;
                        doc.Findings = prelim.Findings;
                        doc.Impression = prelim.Impression;

                        var plimgs = ApiHandler.FindKeyImagesFromDocument(prelim.Id);

                        if (plimgs != null && plimgs.Length > 0)
                        {
                            imgList.AddRange(plimgs);
                        }
                    }

                    docid = await ApiHandler.AddDocument(doc, imgList.ToArray());

                    if (docid == Guid.Empty)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
                    }

                    // A new draft also moves the study's report status to Draft, written only when
                    // the status changes.
                    if (study.ReportStatus != ReportStatus.Draft)
                    {
                        study.ReportStatus = ReportStatus.Draft;

                        ApiHandler.UpdateStudyStatus(study);
                    }
                }

                // SOPInstanceUID is required; it names the instance, optionally with a frame
                // prefix handled next.
                var sopuid = provider.FormData["SOPInstanceUID"];

                if (String.IsNullOrEmpty(sopuid))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                var siuid = sopuid;
                var frmno = 0;

                if (sopuid.Length > 2 && sopuid.Substring(0, 3) == "m..")
                {
                    var f = sopuid.Substring(3);

                    // A frame part that is not an integer is a 400.
                    if (!Int32.TryParse(f.Substring(0, f.IndexOf('.')), out frmno))
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    }

                    siuid = f.Substring(f.IndexOf('.') + 1);
                }

                // An unknown instance is a 400 rather than 404, as it comes from the request body.
                var inst = ApiHandler.FindInstance(siuid);

                if (inst == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                // The new image goes after the document's existing ones: OrderNo is the highest
                // OrderNo + 1, e.g. existing 1, 4 and 2 give 5, and an empty document gives 1;
                // gaps are not filled.
                var kis = ApiHandler.FindKeyImagesFromDocument(docid);
                var kino = 0;

                foreach (var k in kis)
                {
                    kino = Math.Max(k.OrderNo, kino);
                }

                // Study, series and SOP UIDs come from the stored instance, not from the form, and
                // the view starts unzoomed at offset 0,0.
                var ki = new KeyImage()
                {
                    SOPInstanceUID = inst.SOPInstanceUID,
                    StudyInstanceUID = inst.StudyInstanceUID,
                    SeriesInstanceUID = inst.SeriesInstanceUID,
                    Document = docid,
                    Query = query,
                    OrderNo = kino + 1,
                    FrameNumber = frmno,
                    Zoom = 1,
                    Left = 0,
                    Top = 0
                };

                // Exactly one file part is accepted; none or several is a 400.
                if (provider.FileData.Count != 1)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                var file = provider.FileData[0];

                if (file == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                // Pairs the temp file path on disk with the file name the client sent in
                // Content-Disposition.
                var uf = new UploadedFile(file.LocalFileName, file.Headers.ContentDisposition.FileName);
                var no = ApiHandler.AddKeyImage(ki, uf);

                // AddKeyImage reports failure with a number below 1, which becomes a 500.
                if (no < 1)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
                }

                // Reloads the stored record by its new number so the response shows what was
                // saved.
                return ApiHandler.FindKeyImage(no);
            });
        }

        /// <summary>
        /// Partially updates the view settings of a key image: only the arguments that are not null
        /// are changed, each after its own range check.
        /// </summary>
        [PatchAttribute]
        public Task Update(int? no, int? top, int? left, double? zoom)
        {
            return Run(() =>
            {
                if (!HasPermission(PermissionNames.WriteReport))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }

                if (no == null || no.Value < 1)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                var ki = ApiHandler.FindKeyImage(no.Value);

                if (ki == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                var st = ApiHandler.FindStudy(ki.StudyInstanceUID);

                if (st == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                if (!CanViewAll())
                {
                    var ac = GetSignedAccount();

                    if (!ApiHandler.CanSeeStudy(ac, SignedRole, SignedInstitution, st, GuestAccessKey))
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                    }
                }

                // Never set true in this method, so UpdateKeyImage always receives false here.
                var uploadFile = false;

                if (top != null)
                {
                    // Top and left must lie in -1,000,000 to 1,000,000 inclusive; an out-of-range
                    // value stops the request before anything is persisted, even if earlier fields
                    // were already set on the loaded object.
                    if (top.Value > 1000000 || top.Value < -1000000)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    }

                    ki.Top = top.Value;
                }

                if (left != null)
                {
                    if (left.Value > 1000000 || left.Value < -1000000)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    }

                    ki.Left = left.Value;
                }

                if (zoom != null)
                {
                    // Zoom must be between 0.01 and 10 inclusive, e.g. 0.005 or 12 is a 400.
                    if (zoom.Value < 0.01 || zoom.Value > 10)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    }

                    ki.Zoom = zoom.Value;
                }

                // A false result from UpdateKeyImage means nothing could be stored and becomes a
                // 500.
                if (!ApiHandler.UpdateKeyImage(ki, uploadFile))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
                }
            });
        }

        /// <summary>
        /// Deletes one key image after the permission, existence and study visibility checks; a
        /// false result from DeleteKeyImage becomes a 500.
        /// </summary>
        [DeleteAttribute]
        public Task Delete(int? no)
        {
            return Run(() =>
            {
                if (!HasPermission(PermissionNames.WriteReport))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }

                if (no == null || no.Value < 1)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                var ki = ApiHandler.FindKeyImage(no.Value);

                if (ki == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                var st = ApiHandler.FindStudy(ki.StudyInstanceUID);

                if (st == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                if (!CanViewAll())
                {
                    var ac = GetSignedAccount();

                    if (!ApiHandler.CanSeeStudy(ac, SignedRole, SignedInstitution, st, GuestAccessKey))
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                    }
                }

                if (!ApiHandler.DeleteKeyImage(no.Value))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
                }
            });
        }
    }
}
