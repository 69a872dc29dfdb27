/*
 * Serves template items through a signed HTTP API: search, listing by folder, single lookup,
 * creation, partial update and deletion. Each action runs its body inside Run and throws
 * ReturnStatusCodeException carrying 400, 401, 404 or 500 when input, existence, ownership or
 * storage checks fail. Storage work is delegated to ApiHandler. Ownership is decided by comparing
 * an item's or folder's Account with SignedId after lowercasing both, so differing letter case
 * still matches. A parent or folder number of zero stands for the top level and skips the folder
 * lookup.
 */
using System;
using System.Threading.Tasks;
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using LightNode.Server;
using System.Net;
using System.Collections.Generic;
using System.Linq;

namespace CALVATIA.DSP.Web
{
    /// <summary>
    /// Relies on the inherited SignedId, GetSignedAccount and Run members, so every action works in
    /// the context of the signed-in account.
    /// </summary>
    public class TemplateItems : SignedApiContract
    {
        [GetAttribute]
        public async Task<SearchedItems<TemplateItem>> Search(int offset, int limit, int? no, int? parent, string name, string[] orderby)
        {
            return await Run(() =>
            {
                // The collected filters are combined by AndQuery, so a result must satisfy every
                // filter that was added.
                var queries = new List<QueryBase>();

                // Set Queries
                queries.AddIfNotNull(QueryCreator.Create("Name", name));
                queries.AddIfNotNull(QueryCreator.Create("Parent", parent));
                // The account filter is built from SignedId on every call, which limits results to
                // the caller's own items whatever the other arguments are.
                queries.AddIfNotNull(QueryCreator.Create("Account", "==" + SignedId));
                queries.AddIfNotNull(QueryCreator.Create("No", no));

                // offset and limit are passed through unchanged for paging, and the raw orderby
                // strings are turned into OrderBy values by CreateOrderBy.
                return ApiHandler.SearchTemplateItems(offset, limit, new AndQuery(queries.ToArray()), QueryCreator.CreateOrderBy(orderby));
            });
        }

        [GetAttribute]
        public async Task<TemplateItem[]> FromParent(int? no, string[] orderby)
        {
            return await Run(() =>
            {
                // Bad Request
                if (no == null || no.Value < 0)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // Zero is accepted here as the top level; a positive number must name an existing
                // folder (otherwise 400) that belongs to the caller (otherwise 401).
                TemplateFolder folder = null;

                // Verify folder
                if (no > 0)
                {
                    folder = ApiHandler.FindTemplateFolder(no.Value);

                    if (folder == null)
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                    if (folder.Account.ToLower() != SignedId.ToLower())
                        throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }

                // SignedId is passed along with the folder number, including for the top level,
                // where no folder check ran.
                return ApiHandler.FindTemplateItemsFromParent(SignedId, no.Value, QueryCreator.CreateOrderBy(orderby));
            });
        }

        [GetAttribute]
        public async Task<TemplateItem> Find(int? no)
        {
            return await Run(() =>
            {
                // Bad Request
                if (no == null || no.Value < 1)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // Unlike FromParent, zero is not a valid number here; existence is checked before
                // ownership, so a missing item gives 404 and another account's item gives 401.
                var dbitem = ApiHandler.FindTemplateItem(no.Value);

                // Cannot find item from database
                if (dbitem == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                if (dbitem.Account.ToLower() != SignedId.ToLower())
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                return dbitem;
            });
        }

        [PostAttribute]
        public async Task<TemplateItem> Create(int? parent, int? orderno, string name, string findings, string impression, string comments)
        {
            return await Run(() =>
            {
                // Bad Request
                if (parent == null || parent.Value < 0)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // -1 marks "no order given"; a supplied orderno of zero or more is used as is, and
                // a negative one counts as not given.
                var order = -1;

                if (orderno != null && orderno.Value > -1)
                    order = orderno.Value;

                // Verify folder
                if (parent != null && parent.Value > 0)
                {
                    var folder = ApiHandler.FindTemplateFolder(parent.Value);

                    // Cannot find folder from database
                    if(folder == null)
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                    if (folder.Account.ToLower() != SignedId.ToLower())
                        throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                    // Auto order numbering
                    if(order == -1)
                    {
                        // From parent
                        var items = ApiHandler.FindTemplateItemsFromParent(SignedId, parent.Value, new OrderBy[] { });

                        // Automatic numbering takes the highest OrderNo among the folder's items
                        // plus one, e.g. existing orders 0, 3 and 5 give 6; an empty folder leaves
                        // -1.
                        if(items.Length > 0)
                            order = items.Select(c => c.OrderNo).Max() + 1;
                    }
                }

                // Math.Max turns a remaining -1 into 0, which covers top-level items and empty
                // folders. Account comes from GetSignedAccount().Id rather than SignedId.
                var newTI = new TemplateItem()
                {
                    Parent = parent ?? 0,
                    Account = GetSignedAccount().Id,
                    OrderNo = Math.Max(0, order)
                };

                // Text fields are set only when supplied; otherwise they keep whatever defaults
                // TemplateItem gives them.
                if (name != null)
                    newTI.Name = name;

                if (findings != null)
                    newTI.Findings = findings;

                if (impression != null)
                    newTI.Impression = impression;

                if (comments != null)
                    newTI.Comments = comments;

                // A returned number below 1 is treated as a failed insert and reported as 500.
                var newTIno = ApiHandler.AddTemplateItem(newTI);

                if (newTIno < 1)
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);

                // The item is read back by its new number, so the response shows the values as
                // stored.
                return ApiHandler.FindTemplateItem(newTIno);
            });
        }

        [PatchAttribute]
        public async Task Update(int? no, int? parent, int? orderno, string name, string findings, string impression, string comments)
        {
            await Run(() =>
            {
                // Bad Request
                if (no == null || no.Value < 1)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // Only supplied arguments overwrite the stored item; null leaves a field as it
                // was.
                var dbitem = ApiHandler.FindTemplateItem(no.Value);

                // Cannot find item from database
                if (dbitem == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                if (dbitem.Account.ToLower() != SignedId.ToLower())
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                // Moving to zero puts the item at the top level without a folder lookup; a
                // positive parent goes through the same existence and ownership checks as Create.
                if (parent != null)
                {
                    // Verify folder
                    if(parent.Value > 0)
                    {
                        var folder = ApiHandler.FindTemplateFolder(parent.Value);

                        // Cannot find folder from database
                        if (folder == null)
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                        if (folder.Account.ToLower() != SignedId.ToLower())
                            throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                    }

                    dbitem.Parent = parent.Value;
                }

                // A negative orderno keeps the current position, and sibling items are not
                // renumbered here.
                if (orderno != null && orderno.Value > -1)
                    dbitem.OrderNo = orderno.Value;

                if (name != null)
                    dbitem.Name = name;

                if (findings != null)
                    dbitem.Findings = findings;

                if (impression != null)
                    dbitem.Impression = impression;

                if (comments != null)
                    dbitem.Comments = comments;

                // A false result from UpdateTemplateItem becomes 500; on success the action
                // returns no body.
                if (!ApiHandler.UpdateTemplateItem(dbitem))
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
            });
        }

        [DeleteAttribute]
        public async Task Delete(int? no)
        {
            await Run(() =>
            {
                // Bad Request
                if (no == null || no.Value < 1)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // Deletion is allowed only after the same existence and ownership checks as Find,
                // and a false result from DeleteTemplateItem becomes 500.
                var dbitem = ApiHandler.FindTemplateItem(no.Value);

                // Cannot find item from database
                if (dbitem == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                if (dbitem.Account.ToLower() != SignedId.ToLower())
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                if (!ApiHandler.DeleteTemplateItem(no.Value))
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
            });
        }
    }
}
