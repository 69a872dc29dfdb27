/*
 * Exposes signed-in HTTP endpoints for listing, reading, creating, editing, patching and deleting
 * the documents attached to a numbered report. Each endpoint validates its arguments inside Run
 * and reports failures by throwing ReturnStatusCodeException with an HTTP status. Every write goes
 * through ApiHandler and then calls UpdateStudy, which derives the report status from the report's
 * documents and stores it on the study. Visibility and edit rights depend on the document's status
 * and on whether its Account matches the signed-in id, compared case-insensitively.
 */
using CALVATIA.DSP.Entities;
using LightNode.Server;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace CALVATIA.DSP.Web {
    /// <summary>
    /// API contract whose public methods are HTTP endpoints, one per verb attribute; the caller
    /// identity (SignedId, GetSignedAccount) and the permission checks come from SignedApiContract.
    /// </summary>
    public class Documents : SignedApiContract {
        [GetAttribute]
        public Task<Document[]> FromReport(int? no, string[] orderby) {
            return Run(() => {
                // A missing or non-positive report number fails before any lookup, so report 0 or
                // -3 gives BadRequest rather than NotFound.
                if (!no.HasValue || no < 1)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                Report report = ApiHandler.FindReport(no.Value);
                if (report == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                Document[] items = ApiHandler.FindDocumentsFromReport(no.Value, QueryCreator.CreateOrderBy(orderby));
                List<Document> result = new List<Document>();
                foreach (Document item in items) {
                    // Final documents are visible to everyone; a document of any other status,
                    // Deleted included, is kept only when its Account equals the caller's id
                    // ignoring case, so "Ab" matches "aB".
                    if (item.Status == DocumentStatus.Final || item.Account.ToLower() == SignedId.ToLower())
                        result.Add(item);
                }
                return result.ToArray();
            });
        }

        [GetAttribute]
        public Task<Document> Find(string id) {
            return Run(() => {
                if (string.IsNullOrEmpty(id))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                Guid documentId = Guid.Empty;
                // A non-empty id that is not a valid Guid, such as "123", is rejected here before
                // the lookup.
                if (!Guid.TryParse(id, out documentId))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                Document item = ApiHandler.FindDocument(documentId);
                if (item == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                // A document the caller may not see gets NotFound, the same answer as a missing
                // one, so the two cases look alike to the caller.
                if (item.Status == DocumentStatus.Final || item.Account.ToLower() == SignedId.ToLower())
                    return item;
                else
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
            });
        }

        [GetAttribute]
        public Task<string[]> Titles() {
            return Run(() => ApiHandler.GetDocumentTitles());
        }
        #region Create
        [PostAttribute]
        public Task<Document> Create(int? report, string title, DocumentStatus? status, string findings, string impression, string comments, string[] images, string row_1, string row_2, string row_3, string row_4, string row_5, string row_6, string row_7) {
            return Run(async () => {
                // Creating needs the ManageDocument permission; without it nothing else is
                // checked.
                if (!HasPermission(PermissionNames.ManageDocument))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                if (!report.HasValue || report < 1)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                Report item = ApiHandler.FindReport(report.Value);
                if (item == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                Document document = new Document();
                document.Report = report.Value;

                Account account = GetSignedAccount();
                document.Account = account.Id;
                // Null arguments leave the new document's default property values in place, while
                // an empty string is stored as given.
                if (title != null)
                    document.Title = title;
                if (findings != null)
                    document.Findings = findings;
                if (impression != null)
                    document.Impression = impression;
                if (comments != null)
                    document.Comments = comments;

                if (row_1 != null)
                    document.Row_1 = row_1;
                if (row_2 != null)
                    document.Row_2 = row_2;
                if (row_3 != null)
                    document.Row_3 = row_3;
                if (row_4 != null)
                    document.Row_4 = row_4;
                if (row_5 != null)
                    document.Row_5 = row_5;
                if (row_6 != null)
                    document.Row_6 = row_6;
                if (row_7 != null)
                    document.Row_7 = row_7;

                if (status != null && status.HasValue)
                    document.Status = status.Value;
                // A missing status, or an explicit None, turns into Draft, so no document is ever
                // added with status None.
                if (document.Status == DocumentStatus.None)
                    document.Status = DocumentStatus.Draft;

                List<KeyImage> items = new List<KeyImage>();
                // All image ids are checked before anything is stored, so one bad id rejects the
                // whole request and no partial document is written.
                if (images != null && images.Length > 0) {
                    foreach (string imgId in images) {
                        // Blank entries are skipped, so images ["3", "", "x"] checks image 3,
                        // ignores the blank and then fails with BadRequest on "x".
                        if (string.IsNullOrEmpty(imgId))
                            continue;
                        int id;
                        if (int.TryParse(imgId, out id)) {
                            KeyImage img = ApiHandler.FindKeyImage(id);
                            if (img == null)
                                throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                            // A key image must belong to the same study as the target report; an
                            // image from another study gives BadRequest.
                            if (img.StudyInstanceUID != item.StudyInstanceUID)
                                throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                            items.Add(img);
                        }
                        else
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    }
                }

                Guid id2 = await ApiHandler.AddDocument(document, items.ToArray());
                // An empty Guid from AddDocument is the failure signal here.
                if (id2 == Guid.Empty)
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);

                // The stored document is read back by its new id so the response reflects what was
                // saved, and the study status is refreshed from it.
                Document item2 = ApiHandler.FindDocument(id2);
                if (!UpdateStudy(item2.Report))
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
                return item2;
            });
        }
        #endregion
        #region Edit
        [PutAttribute]
        public Task<Document> Edit(string id, DocumentStatus? status, string title, string findings, string impression, string comments, string row_1, string row_2, string row_3, string row_4, string row_5, string row_6, string row_7) {
            return Run(async () => {
                if (!HasPermission(PermissionNames.ManageDocument))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                if (string.IsNullOrEmpty(id))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                Guid documentId = Guid.Empty;
                if (!Guid.TryParse(id, out documentId))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                Document document = ApiHandler.FindDocument(documentId);
                if (document == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                Account account = GetSignedAccount();
                // A non-final document can be edited only by its owner; a final document can be
                // edited by anyone with ManageDocument.
                if (document.Status != DocumentStatus.Final && document.Account.ToLower() != account.Id.ToLower())
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                // The editor becomes the document's Account, so after editing someone else's final
                // document the caller owns the stored copy.
                document.Account = account.Id;
                if (title != null)
                    document.Title = title;
                if (findings != null)
                    document.Findings = findings;
                if (impression != null)
                    document.Impression = impression;
                if (comments != null)
                    document.Comments = comments;

                if (row_1 != null)
                    document.Row_1 = row_1;
                if (row_2 != null)
                    document.Row_2 = row_2;
                if (row_3 != null)
                    document.Row_3 = row_3;
                if (row_4 != null)
                    document.Row_4 = row_4;
                if (row_5 != null)
                    document.Row_5 = row_5;
                if (row_6 != null)
                    document.Row_6 = row_6;
                if (row_7 != null)
                    document.Row_7 = row_7;

                if (status != null && status.HasValue) {
                    // Once a document has a status other than None it cannot be set back to None;
                    // None to None is allowed and then becomes Draft below.
                    if (document.Status != DocumentStatus.None && status.Value == DocumentStatus.None)
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    document.Status = status.Value;
                }
                // The key images currently linked to this document id are passed unchanged to
                // AddDocument, since Edit takes no image list.
                KeyImage[] images = ApiHandler.FindKeyImagesFromDocument(document.Id);
                if (document.Status == DocumentStatus.None)
                    document.Status = DocumentStatus.Draft;
                Guid newId = await ApiHandler.AddDocument(document, images);
                if (newId == Guid.Empty)
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);

                Document item = ApiHandler.FindDocument(newId);
                if (!UpdateStudy(item.Report))
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
                return item;
            });
        }
        #endregion
        #region Update
        [PatchAttribute]
        public Task Update(string id, DocumentStatus? status, string title, string findings, string impression, string comments, string[] images, string row_1, string row_2, string row_3, string row_4, string row_5, string row_6, string row_7) {
            return Run(() => {
                if (!HasPermission(PermissionNames.ManageDocument))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                if (string.IsNullOrEmpty(id))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                Guid documentId = Guid.Empty;
                if (!Guid.TryParse(id, out documentId))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                Document document = ApiHandler.FindDocument(documentId);
                if (document == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                Account account = GetSignedAccount();
                // Unlike Edit, ownership is required for every status, and the Account field is
                // left as it was.
                if (document.Account.ToLower() != account.Id.ToLower())
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                // Final documents are frozen for this endpoint and must go through Edit instead.
                if (document.Status == DocumentStatus.Final)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                if (title != null)
                    document.Title = title;
                if (findings != null)
                    document.Findings = findings;
                if (impression != null)
                    document.Impression = impression;
                if (comments != null)
                    document.Comments = comments;

                if (row_1 != null)
                    document.Row_1 = row_1;
                if (row_2 != null)
                    document.Row_2 = row_2;
                if (row_3 != null)
                    document.Row_3 = row_3;
                if (row_4 != null)
                    document.Row_4 = row_4;
                if (row_5 != null)
                    document.Row_5 = row_5;
                if (row_6 != null)
                    document.Row_6 = row_6;
                if (row_7 != null)
                    document.Row_7 = row_7;

                if (status != null && status.HasValue) {
                    if (document.Status != DocumentStatus.None && status.Value == DocumentStatus.None)
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    document.Status = status.Value;
                }
                // As in Create, a status left at None is stored as Draft.
                if (document.Status == DocumentStatus.None)
                    document.Status = DocumentStatus.Draft;

                List<KeyImage> items = new List<KeyImage>();
                if (images != null && images.Length > 0) {
                    foreach (string imgId in images) {
                        if (string.IsNullOrEmpty(imgId))
                            continue;
                        int id2;
                        if (int.TryParse(imgId, out id2)) {
                            KeyImage img = ApiHandler.FindKeyImage(id2);
                            if (img == null)
                                throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                            // Here an image must already be linked to this very document, not
                            // merely to its study, so the request can only choose among the
                            // document's existing key images.
                            if (img.Document != document.Id)
                                throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                            items.Add(img);
                        }
                        else
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    }
                }

                // The document and the filtered image list are written together; a false result
                // becomes InternalServerError.
                if (!ApiHandler.UpdateDocument(document, items.ToArray()))
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
                if (!UpdateStudy(document.Report))
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
                return;
            });
        }
        #endregion
        #region UpdateStudy
        /// <summary>
        /// Recomputes the study's report status from the report's documents and returns false when
        /// any lookup or write fails, which the callers turn into InternalServerError.
        /// </summary>
        bool UpdateStudy(int reportNo) {
            Report report = ApiHandler.FindReport(reportNo);
            if (report == null) return false;

            Document[] docs = ApiHandler.FindDocumentsFromReport(report.No);
            ReportStatus report_status = ReportStatus.None;
            if (docs != null && docs.Length > 0) {
                // Only the first non-deleted document in the order FindDocumentsFromReport returns
                // decides the status; for [Deleted, Draft, Final] the result is Draft, and if
                // every document is deleted or the first kept one is neither Draft nor Final the
                // status stays None.
                Document doc = docs.FirstOrDefault(d => d.Status != DocumentStatus.Deleted);
                if (doc != null) {
                    if (doc.Status == DocumentStatus.Draft)
                        report_status = ReportStatus.Draft;
                    else if (doc.Status == DocumentStatus.Final)
                        report_status = ReportStatus.Final;
                }
            }

            Study study = ApiHandler.FindStudy(report.StudyInstanceUID);
            if (study == null) return false;
            // When the report becomes final and the caller is a teleradiology radiologist, the
            // caller's assignment for this study must exist, and an order still in Reading is
            // moved on through UpdateFinalTeleradiology before the study is touched.
            if (report_status == ReportStatus.Final && IsTeleradiologyRadiologist) {
                Assignment assignment = ApiHandler.FindAssignment(report.StudyInstanceUID, SignedId);
                if (assignment == null) return false;
                Order order = ApiHandler.FindOrder(assignment.Order);
                if (order.Status == TeleradiologyStatus.Reading && !ApiHandler.UpdateFinalTeleradiology(order, assignment)) return false;
            }
            // An unchanged status returns true without writing to the study.
            if (study.ReportStatus == report_status) return true;
            study.ReportStatus = report_status;
            return ApiHandler.UpdateStudyStatus(study);
        }
        #endregion
        #region Delete
        [DeleteAttribute]
        public Task Delete(string id) {
            return Run(() => {
                if (string.IsNullOrEmpty(id))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                Guid documentId = Guid.Empty;
                if (!Guid.TryParse(id, out documentId))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                Document document = ApiHandler.FindDocument(documentId);
                if (document == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                if (document.Status == DocumentStatus.Draft) {
                    // A draft may be deleted by its owner or by anyone with ManageAllDocument; no
                    // ManageDocument check applies here.
                    if (document.Account.ToLower() != SignedId.ToLower() && !HasPermission(PermissionNames.ManageAllDocument))
                        throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                    // A failed delete is answered with BadRequest, not InternalServerError.
                    if (!ApiHandler.DeleteDocument(documentId))
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    if (!UpdateStudy(document.Report))
                        throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
                }
                else if (document.Status == DocumentStatus.Final) {
                    // Final documents are never removed: with ManageAllDocument the status becomes
                    // Deleted and the record is kept with its key images, and UpdateStudy then
                    // skips it when choosing the report status.
                    if (!HasPermission(PermissionNames.ManageAllDocument))
                        throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                    document.Status = DocumentStatus.Deleted;
                    KeyImage[] images = ApiHandler.FindKeyImagesFromDocument(document.Id);
                    if (!ApiHandler.UpdateDocument(document, images))
                        throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
                    if (!UpdateStudy(document.Report))
                        throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
                }
                else
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                // Draft and final deletions both refresh the study status before returning; any
                // other status has already been rejected with BadRequest.
                return;
            });
        }
        #endregion
    }
}
