using CALVATIA.DSP;
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using LightNode.Server;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace CALVATIA.DSP.Web
{
    /// <summary>
    /// 設定群に関するAPI処理
    /// </summary>
    [SuppressMessage("Style", "IDE1006:命名スタイル", Justification = "<保留中>")]
    public class Configs : SignedApiContract
    {
        /// <summary>
        /// 条件に合う設定項目群を探します
        /// </summary>
        /// <param name="offset">開始インデックス</param>
        /// <param name="limit">取得数</param>
        /// <param name="name">項目名</param>
        /// <param name="value">項目値</param>
        /// <param name="orderby">ソート条件群</param>
        [LightNode.Server.Get]
        public Task<SearchedItems<Config>> Search(int offset, int limit, string name, string value, string[] orderby)
        {
            return Run(() =>
            {
                // Every endpoint here except All requires Authority 1 or more; lower values get
                // 401.
                if (GetSignedAccount().Authority < 1)
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                List<QueryBase> queries = new List<QueryBase>();
                // QueryCreator.Create may yield null, which AddIfNotNull drops, so only the
                // filters actually given are combined.
                queries.AddIfNotNull(QueryCreator.Create("Name", name));
                queries.AddIfNotNull(QueryCreator.Create("Value", value));

                // With no filter at all the search returns 404 rather than listing everything; All
                // covers that case.
                if (queries.Count == 0)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                // Filters are combined with AND, so when both name and value are given, both must
                // match.
                return ApiHandler.SearchConfigs(offset, limit, new AndQuery(queries.ToArray()), QueryCreator.CreateOrderBy(orderby));
            });
        }

        /// <summary>
        /// すべての設定項目群を取得します
        /// </summary>
        /// <param name="orderby">ソート条件群</param>
        [LightNode.Server.Get]
        public Task<Dictionary<string, Config>> All(string[] orderby)
        {
            return Run(() =>
            {
                // Takes only the ordering and returns every config in one dictionary.
                return ApiHandler.AllConfigs(QueryCreator.CreateOrderBy(orderby));
            });
        }

        /// <summary>
        /// 指定の項目名の設定項目を取得します
        /// </summary>
        /// <param name="name">項目名</param>
        [LightNode.Server.Get]
        public Task<Config> Find(string name)
        {
            return Run(() =>
            {
                if (GetSignedAccount().Authority < 1)
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                // An empty or null name gives 400 before any lookup.
                if (string.IsNullOrEmpty(name))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                return ApiHandler.FindConfig(name);
            });
        }

        /// <summary>
        /// 指定の項目名の設定項目を新規作成します
        /// </summary>
        /// <param name="name">項目名</param>
        /// <param name="value">項目値(NULL可)</param>
        [LightNode.Server.Post]
        public Task<Config> Create(string name, string value)
        {
            return Run(() =>
            {
                if (GetSignedAccount().Authority < 1)
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                if (string.IsNullOrEmpty(name))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                // Names are unique: creating one that already exists gives 400.
                if (ApiHandler.FindConfig(name) != null)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                Config config = new Config(name);
                // A null value keeps whatever Config sets by default; an empty string is stored as
                // empty.
                if (value != null) config.Value = value;

                // A failed insert is reported as 500, unlike the 400 used by Update and Delete.
                if (!ApiHandler.AddConfig(config))
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);

                // The stored record is read back, so the response reflects what the store holds
                // rather than the local object.
                return ApiHandler.FindConfig(name);
            });
        }

        /// <summary>
        /// 指定の項目名の設定項目を編集します
        /// </summary>
        /// <param name="name">項目名</param>
        /// <param name="value">項目値(NULL可)</param>
        [LightNode.Server.Patch]
        public Task Update(string name, string value)
        {
            return Run(() =>
            {
                if (GetSignedAccount().Authority < 1)
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                if (string.IsNullOrEmpty(name))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                Config config = ApiHandler.FindConfig(name);
                if (config == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                // A null value leaves the current value unchanged, but UpdateConfig is still
                // called.
                if (value != null) config.Value = value;
                if (!ApiHandler.UpdateConfig(config))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
            });
        }

        /// <summary>
        /// 指定の項目名の設定項目を削除します
        /// </summary>
        /// <param name="name">項目名</param>
        [LightNode.Server.Delete]
        public Task Delete(string name)
        {
            return Run(() =>
            {
                if (GetSignedAccount().Authority < 1)
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                if (string.IsNullOrEmpty(name))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                // Existence is checked first so a missing name gives 404; a failed delete gives
                // 400.
                if (ApiHandler.FindConfig(name) == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                if (!ApiHandler.DeleteConfig(name))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
            });
        }
    }
}
