using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using LightNode.Server;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace CALVATIA.DSP.Web
{
	/// <summary>
	/// These endpoints handle template folders. Any call that reads or changes one folder first
	/// checks that the folder's Account equals the signed-in id, ignoring case. A mismatch answers
	/// 401.
	/// </summary>
	public class TemplateFolders : SignedApiContract
	{
		[GetAttribute]
		public async Task<SearchedItems<TemplateFolder>> Search(int offset, int limit, int? no, int? parent, string name, string[] orderby)
		{
			return await Run(() =>
			{
				var queries = new List<QueryBase>();
				queries.AddIfNotNull(QueryCreator.Create("Name", name));
				queries.AddIfNotNull(QueryCreator.Create("Parent", parent));
				// This condition scopes the search to folders of the signed-in account. The other
				// filters are only added when QueryCreator returns a query for them.
				queries.AddIfNotNull(QueryCreator.Create("Account", $"=={SignedId}"));
				queries.AddIfNotNull(QueryCreator.Create("No", no));
				return ApiHandler.SearchTemplateFolders(offset, limit, new AndQuery(queries.ToArray()), QueryCreator.CreateOrderBy(orderby));
			});
		}

		[GetAttribute]
		public async Task<TemplateFolder[]> FromParent(int? no, string[] orderby)
		{
			return await Run(() =>
			{
				// A folder number of 0 is accepted and means the top level. It is passed straight
				// through without a lookup. Only positive numbers are looked up and
				// ownership-checked.
				if (no == null || no.Value < 0)
					throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
				if (no.Value > 0)
				{
					var folder = ApiHandler.FindTemplateFolder(no.Value);
					if (folder == null)
						throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
					if (folder.Account.ToLower() != SignedId.ToLower())
						throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
				}
				return ApiHandler.FindTemplateFoldersFromParent(SignedId, no.Value, QueryCreator.CreateOrderBy(orderby));
			});
		}
		[GetAttribute]
		public async Task<TemplateFolder> Find(int? no)
		{
			return await Run(() =>
			{
				if (no == null || no.Value < 1)
					throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
				var folder = ApiHandler.FindTemplateFolder(no.Value);
				if (folder == null)
					throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
				if (folder.Account.ToLower() != SignedId.ToLower())
					throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
				return folder;
			});
		}

		[PostAttribute]
		public async Task<TemplateFolder> Create(int? orderno, int? parent, string name)
		{
			return await Run(() =>
			{
				if (parent == null || parent.Value < 0)
					throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
				// An order of -1 means no usable order was given. Under a positive parent it
				// becomes the largest sibling OrderNo plus one: siblings 0, 2 and 5 give 6. At the
				// top level, or with no siblings, it stays -1 and is clamped to 0 below.
				int order = -1;
				if (orderno != null && orderno.Value > -1)
					order = orderno.Value;
				if (parent != null && parent.Value > 0)
				{
					var p = ApiHandler.FindTemplateFolder(parent.Value);
					if (p == null)
						throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
					if (p.Account.ToLower() != SignedId.ToLower())
						throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
					if (order == -1)
					{
						var folders = ApiHandler.FindTemplateFoldersFromParent(SignedId, parent.Value);
						if (folders.Length > 0)
						{
							order = folders.Select(c => c.OrderNo).Max() + 1;
						}
					}
				}
				TemplateFolder folder = new TemplateFolder();
				folder.Parent = parent ?? 0;
				var account = GetSignedAccount();
				folder.Account = account.Id;
				folder.OrderNo = Math.Max(0, order);
				if (name != null)
					folder.Name = name;
				// A returned number below 1 counts as a failed insert. On success the folder is
				// read back, so the caller gets the stored values.
				var no = ApiHandler.AddTemplateFolder(folder);
				if (no < 1)
					throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
				else
					return ApiHandler.FindTemplateFolder(no);
			});
		}

		[PatchAttribute]
		public async Task Update(int? no, int? parent, int? orderno, string name)
		{
			await Run(() =>
			{
				if (no == null || no.Value < 1)
					throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
				var folder = ApiHandler.FindTemplateFolder(no.Value);
				if (folder == null)
					throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
				if (folder.Account.ToLower() != SignedId.ToLower())
					throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
				if (parent != null)
				{
					if (parent.Value > 0)
					{
						var p = ApiHandler.FindTemplateFolder(parent.Value);
						if (p == null)
							throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
						if (p.Account.ToLower() != SignedId.ToLower())
							throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
						// This walks up the ancestor chain from the new parent. If the walk
						// reaches the folder being moved, the move would place it under its own
						// descendant, so it is rejected. For example, moving 3 under 7 while 7's
						// parent is 3 gives 400. The seen set ends the walk on an existing loop,
						// and a missing ancestor ends it quietly.
						var seen = new HashSet<int>();
						int cur = parent.Value;
						while (cur > 0 && seen.Add(cur))
						{
							if (cur == no.Value)
								throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
							var a = ApiHandler.FindTemplateFolder(cur);
							if (a == null)
								break;
							cur = a.Parent;
						}
					}
					// A parent of 0 moves the folder to the top level without any lookup.
					folder.Parent = parent.Value;
				}
				if (orderno != null)
					folder.OrderNo = orderno.Value;
				if (name != null)
					folder.Name = name;
				if (!ApiHandler.UpdateTemplateFolder(folder))
					throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
			});
		}

		[DeleteAttribute]
		public async Task Delete(int? no)
		{
			await Run(() =>
			{
				if (no == null || no.Value < 1)
					throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
				var folder = ApiHandler.FindTemplateFolder(no.Value);
				if (folder == null)
					throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
				if (folder.Account.ToLower() != SignedId.ToLower())
					throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
				if (!ApiHandler.DeleteTemplateFolder(no.Value))
					throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
			});
		}
	}
}
