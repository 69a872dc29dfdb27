namespace CALVATIA.DSP.Web
{
    using CALVATIA.DSP;
    using CALVATIA.DSP.Entities;
    using CALVATIA.ServiceModel;
    using LightNode.Server;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;

    /// <summary>
    /// Web API endpoints for account lookup and management. Each one checks permissions against the
    /// signed-in account and reports failures as HTTP status codes.
    /// </summary>
    public class Accounts : SignedApiContract
    {
        /// <summary>
        /// Accepts only letters, digits and underscore, with optional spaces or NULs around them.
        /// The lookarounds anchor the match to the whole string, so "a.b" fails. An all-space or
        /// empty id would match here, so the length and trim checks in Create must run first.
        /// </summary>
        private readonly Regex IsId = new Regex(@"(?<=^[\ \u0000]*)[0-9a-zA-Z_]*(?=([\ \u0000]*$))");
        /// <summary>
        /// Email-style id, case-insensitive. The local part is either quoted or dot-separated,
        /// cannot start with '.' or '%', and cannot end with '.' before the '@'. The domain needs
        /// at least one dot and must end in letters.
        /// </summary>
        private readonly Regex IsEmailId = new Regex(@"^(?!(\.|%))(""([^""\r\\]|\\[""\r\\])*""|([-a-z0-9!#$%&'*+/=?^_`{|}~]|(?<!\.)\.)*)(?<!\.)@[a-z0-9][\w\.-]*[a-z0-9]\.[a-z][a-z\.]*[a-z]$", RegexOptions.IgnoreCase);

        [LightNode.Server.Get]
        public Task<Account> Signed()
        {
            return Run(() =>
            {
                var a = GetSignedAccount();

                if (a == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }

                return a;
            }, true);
        }

        [LightNode.Server.Get]
        public Task<SearchedItems<Account>> Search(int offset, int limit,
            string id, string name, int? authority, string referringphysicianname, string title, string[] orderby)
        {
            return Run(() =>
            {
                if (!HasPermission(PermissionNames.AccountManagement))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }

                var queries = new List<QueryBase>();

                queries.AddIfNotNull(QueryCreator.Create("Id", id));
                queries.AddIfNotNull(QueryCreator.Create("Name", name));
                queries.AddIfNotNull(QueryCreator.Create("Authority", authority));
                queries.AddIfNotNull(QueryCreator.Create("ReferringPhysicianName", referringphysicianname));
                queries.AddIfNotNull(QueryCreator.Create("Title", title));

                return ApiHandler.SearchAccounts(offset, limit,
                    new AndQuery(queries.ToArray()),
                    QueryCreator.CreateOrderBy(orderby));
            });
        }

        [LightNode.Server.Get]
        public Task<Account[]> All(string[] orderby)
        {
            return Run(() =>
            {
                // Callers without AccountManagement or Print still get a one-element array holding
                // their own account, not an error.
                if (!HasPermission(PermissionNames.AccountManagement) && !HasPermission(PermissionNames.Print))
                {
                    return new[] { GetSignedAccount() };
                }

                return ApiHandler.AllAccounts(QueryCreator.CreateOrderBy(orderby));
            });
        }

        [LightNode.Server.Get]
        public Task<AccountName[]> Names(string[] orderby)
        {
            return Run(() =>
            {
                return ApiHandler.AllAccounts(QueryCreator.CreateOrderBy(orderby))
                    .Select(a => new AccountName(a.Id, a.Name)).ToArray();
            });
        }

        [LightNode.Server.Get]
        public Task<AccountName> Name(string id)
        {
            return Run(() =>
            {
                if (string.IsNullOrEmpty(id) || id.Length < 2)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                var a = ApiHandler.FindAccount(id);

                if (a != null)
                {
                    return new AccountName(a.Id, a.Name);
                }

                throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
            });
        }

        [LightNode.Server.Get]
        public Task<Account> Find(string id)
        {
            return Run(() =>
            {
                if (string.IsNullOrEmpty(id) || id.Length < 2)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                var a = GetSignedAccount();

                // Ids compare case-insensitively, so "Admin" finds the signed-in "admin" without
                // needing any permission.
                if (a.Id.ToLower() == id.ToLower())
                {
                    return a;
                }

                // Without AccountManagement, any other id ends in NotFound, the same as a missing
                // account. A caller cannot tell which ids exist.
                if (HasPermission(PermissionNames.AccountManagement))
                {
                    var nextA = ApiHandler.FindAccount(id);

                    if (nextA != null)
                    {
                        return nextA;
                    }
                }

                throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
            });
        }

        [LightNode.Server.Get]
        public Task<string[]> ReferringPhysicianNames()
        {
            return Run(() =>
            {
                if (!HasPermission(PermissionNames.Configuration) && !HasPermission(PermissionNames.Retrieve))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }

                var all = ApiHandler.AllReferringPhysicianNamesInAccounts();

                var a = GetSignedAccount();

                // An account with its own referring physician name sees only that name. It gets an
                // empty array if no account uses it. Accounts without one see every name.
                if (a.ReferringPhysicianName != null && a.ReferringPhysicianName.Length > 0)
                {
                    return all.Contains(a.ReferringPhysicianName) ? new[] { a.ReferringPhysicianName } : new string[0];
                }

                return all;
            });
        }

        [LightNode.Server.Post]
        public Task<Account> Create(
          string id, string name, string settings, int? authority,
          string password, string referringphysicianname, string title)
        {
            return Run(() =>
            {
                if (!HasPermission(PermissionNames.AccountManagement))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }

                if (string.IsNullOrEmpty(id))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                if (authority != null && authority.Value < 0)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                // アカウント名チェック
                if (id.Length < 2)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                // Checks after this point use the trimmed id, so " ab " is stored and
                // conflict-checked as "ab". The regex checks below still test the untrimmed id.
                var trimmedId = id.Trim();

                // トリム後の文字数チェック
                if (trimmedId.Length < 2)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                // ゲスト使用不可
                if (trimmedId.ToLower().StartsWith("%guest%"))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                // 使用不可
                if (trimmedId.ToLower() == "uploader")
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                // 使用不可
                if (trimmedId.ToLower() == "network")
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                // 使用不可
                if (trimmedId.ToLower() == "pacs")
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                // 長さチェック
                if (trimmedId.Length > 256)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                // ユーザー名かメールアドレスか
                if (!IsId.IsMatch(id) && !IsEmailId.IsMatch(id))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                // メールアドレスではないユーザー名でパスワードなし
                if (!IsEmailId.IsMatch(id) && string.IsNullOrEmpty(password))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                // The fixed 4–50 length rule applies here. Update uses the configured password
                // policy instead.
                if (!string.IsNullOrEmpty(password))
                {
                    // パスワードチェック
                    if (password.Length < 4 || password.Length > 50)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    }
                }

                // 既存チェック
                if (ApiHandler.FindAccount(trimmedId) != null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Conflict);
                }

                var account = new Account(trimmedId);

                if (name != null)
                {
                    account.Name = name;
                }

                account.Authority = authority ?? 0;

                // 権限指定がある場合
                if (account.Authority > 0
                    && ApiHandler.FindRole(account.Authority) == null) // 存在しなかったら
                {
                    // エラー
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                if (settings != null)
                {
                    account.Settings = settings;
                }

                if (referringphysicianname != null)
                {
                    account.ReferringPhysicianName = referringphysicianname;
                }

                if (title != null)
                {
                    account.Title = title;
                }

                // 登録
                if (!ApiHandler.AddAccount(account, password))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
                }

                // Reads the account back so the response reflects what was stored.
                return ApiHandler.FindAccount(account.Id);
            });
        }

        [LightNode.Server.Patch]
        public Task Update(string id, string name, string settings, int? authority,
            string password, string referringphysicianname, string title)
        {
            return Run(() =>
            {
                if (string.IsNullOrEmpty(id) || id.Length < 2)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                // Requests for these guest ids, or from a guest session, return success without
                // changing anything.
                if (id == "sonicdicom_media_guest" || IsGuest)
                {
                    return;
                }

                // 管理者ではない場合、idが自分のでなければ拒否
                if (!HasPermission(PermissionNames.AccountManagement) && GetSignedAccount().Id.ToLower() != id.ToLower())
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }

                // A null password skips every policy check. The policy applies only when a
                // password is supplied.
                if (password != null)
                {
                    // パスワード設定がある場合は文字種チェック

                    var config = ApiHandler.FindPasswordConfig();

                    if (password.Length < config.MinimumPasswordLength)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    }

                    // 小文字を含む設定で全て大文字の場合
                    if (config.ContainsLowercaseLetter && password.ToUpper() == password)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    }

                    // 大文字を含む設定で全て小文字の場合
                    if (config.ContainsUppercaseLetter && password.ToLower() == password)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    }

                    // 数字含む指定だが数字がない
                    if (config.ContainsNumber)
                    {
                        var containsNumber = false;

                        foreach (var c in password)
                        {
                            if ("0123456789".Contains(c))
                            {
                                containsNumber = true;
                            }
                        }

                        if (!containsNumber)
                        {
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                        }
                    }

                    // 記号含む指定だが記号がない
                    if (config.ContainsSymbol)
                    {
                        var containsSymbol = false;

                        foreach (var c in password)
                        {
                            // Only ASCII punctuation counts as a symbol. Letters from other
                            // scripts or full-width marks do not satisfy this rule.
                            if ("!\"\\#$%&'()*+,-./:;<=>?@[]^_`{|}~".Contains(c))
                            {
                                containsSymbol = true;
                            }
                        }

                        if (!containsSymbol)
                        {
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                        }
                    }
                }

                Account account;

                // ゲストの場合
                if (id == "sonicdicom_share_guest")
                {
                    account = new Account("1") { Name = "Guest" };

                    account.Settings = settings ?? throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
                else
                {
                    account = ApiHandler.FindAccount(id);

                    if (account == null)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                    }

                    // 権限管理あり
                    if (authority != null && HasPermission(PermissionNames.AccountManagement))
                    {
                        // 権限値が0より小さい場合エラー
                        if (authority.Value < 0)
                        {
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                        }

                        // 権限指定がある場合
                        if (authority.Value > 0
                            && ApiHandler.FindRole(authority.Value) == null) // 存在しなかったら
                        {
                            // エラー
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                        }

                        account.Authority = authority.Value;
                    }

                    if (settings != null)
                    {
                        account.Settings = settings;
                    }

                    // 権限管理あり
                    if (referringphysicianname != null && HasPermission(PermissionNames.AccountManagement))
                    {
                        account.ReferringPhysicianName = referringphysicianname;
                    }

                    if (title != null)
                    {
                        account.Title = title;
                    }

                    if (name != null)
                    {
                        account.Name = name;
                    }
                }

                // 更新
                if (account == null
                    || !ApiHandler.UpdateAccount(account, password))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
            });
        }

        [LightNode.Server.Delete]
        public Task Delete(string id)
        {
            return Run(() =>
            {
                if (!HasPermission(PermissionNames.AccountManagement))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }

                // 空/短すぎる
                if (string.IsNullOrEmpty(id) || id.Length < 2)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                // Checking existence first means a missing id gives NotFound, while a failed
                // delete gives BadRequest.
                if (ApiHandler.FindAccount(id) == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                if (!ApiHandler.DeleteAccount(id))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
            });
        }
    }
}
