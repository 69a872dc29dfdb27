using CALVATIA.DICOM3;
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using LightNode.Server;
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace CALVATIA.DSP.Web
{
    public class Providers : SignedApiContract
    {
        /// <summary>
        /// 검색 포맷을 이용하여 보안정책(프로바이더)를 검색합니다.
        /// </summary>
        /// <param name="offset">가져오기 시작할 순번</param>
        /// <param name="limit">가져올 개수</param>
        /// <param name="aeTitle">실행 AE를 검색합니다 (해당 AE Title 포함 여부를 같이 검색합니다. 대소문자는 구분하지 않으며 $gt, $gte, $eq, $lt, $lte, $in, $between 등을 이용할 수 있습니다.)</param>
        /// <param name="name">보안정책의 이름을 검색합니다 (해당 이름 포함 여부를 같이 검색합니다. 대소문자는 구분하지 않으며 $gt, $gte, $eq, $lt, $lte, $in, $between 등을 이용할 수 있습니다.)</param>
        /// <param name="no">어플리케이션 (프로바이더) 고유 번호을 검색합니다. ($gt, $gte, $eq, $lt, $lte, $in, $between 등을 이용할 수 있습니다.)</param>
        /// <param name="port">수신 포트 번호을 검색합니다. ($gt, $gte, $eq, $lt, $lte, $in, $between 등을 이용할 수 있습니다.)</param>
        /// <param name="orderby">리턴 받은 Paging.NextQuery를 그대로 넣어서 쿼리 실행 결과셋도 동일하게 유지합니다.</param>
        /// <returns></returns>
        [Get]
        public Task<SearchedItems<Provider>> Search(int offset, int limit, string aeTitle, string name, int? no, int? port, string[] orderby) => Run(() =>
        {
            if (!HasPermission(PermissionNames.Setting)) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

            var queries = new System.Collections.Generic.List<QueryBase>();
            // Each filter is added only when QueryCreator returns a query, so omitted parameters
            // do not narrow the search; all remaining filters are combined with AND.
            queries.AddIfNotNull(QueryCreator.Create("AETitle", aeTitle));
            queries.AddIfNotNull(QueryCreator.Create("Name", name));
            queries.AddIfNotNull(QueryCreator.Create("No", no));
            queries.AddIfNotNull(QueryCreator.Create("Port", port));

            // Passing the orderby from a previous Paging.NextQuery keeps the result ordering
            // stable across pages.
            return ApiHandler.SearchProviders(offset, limit, new AndQuery(queries.ToArray()), QueryCreator.CreateOrderBy(orderby));
        });

        /// <summary>
        /// 보안정책(프로바이더)의 전체 목록을 가져옵니다.
        /// </summary>
        /// <param name="orderby">리턴 받은 Paging.NextQuery를 그대로 넣어서 쿼리 실행 결과셋도 동일하게 유지합니다.</param>
        /// <returns></returns>
        [Get]
        public Task<Provider[]> All(string[] orderby) => Run(() =>
        {
            if (!HasPermission(PermissionNames.Setting)) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

            return ApiHandler.AllProviders(QueryCreator.CreateOrderBy(orderby));
        });

        /// <summary>
        /// 고유 번호를 이용하여 보안정책(프로바이더)를 검색합니다.
        /// </summary>
        /// <param name="no">보안정책 고유 번호</param>
        /// <returns></returns>
        [Get]
        public Task<Provider> Find(int? no) => Run(() =>
        {
            if (!HasPermission(PermissionNames.Setting)) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

            // Provider numbers start at 1; zero, negative or missing numbers are rejected before
            // any lookup.
            if (!no.HasValue || no.Value < 1) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            var provider = ApiHandler.FindProvider(no.Value);
            if (provider == null) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

            return provider;
        });

        /// <summary>
        /// 보안정책(프로바이더)를 새로 추가합니다.
        /// </summary>
        /// <param name="connector">수신 정책 번호</param>
        /// <param name="name">보안 정책 이름</param>
        /// <param name="aeTitle">실행 Application Entity Title</param>
        /// <param name="institution">기관 번호</param>
        /// <param name="port">수신 포트</param>
        /// <param name="isAnonymous">익명 사용 여부 (요청하지 않는 경우 기본 true)</param>
        /// <param name="allowAnonymousUsers">Anonymous 사용자들의 서버 설정 PDU의 전송을 허용합니다.</param>
        /// <returns></returns>
        [Post]
        public Task<Provider> Create(int? connector, string name, string aeTitle, int? institution, int? port, bool? isAnonymous, bool? allowAnonymousUsers) => Run(async () =>
        {
            if (!HasPermission(PermissionNames.Setting)) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(aeTitle)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
            if (!port.HasValue || port.Value < 1) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
            // The AE title must parse as a DICOM application entity; the parsed value is discarded
            // and the raw string is stored.
            if (!ApplicationEntity.TryParse(aeTitle, out var ae)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            var con = default(Connector);
            if (connector.HasValue)
                con = await ApiHandler.FindConnector(connector.Value);

            // Port uniqueness is checked within the chosen connector; with no connector the
            // connector argument is null.
            var exists_port = ApiHandler.FindProviderFromPort(port.Value, con?.No);
            if (exists_port != null && exists_port.Length > 0) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            var new_item = new Provider();
            new_item.AETitle = aeTitle;
            new_item.Port = port.Value;
            new_item.Name = name;
            // Defaults apply when flags are omitted: anonymous use and anonymous users are allowed
            // and the institution is 1.
            new_item.AllowAnonymousUsers = true;
            new_item.IsAnonymous = true;
            new_item.Institution = 1;

            if (allowAnonymousUsers.HasValue) new_item.AllowAnonymousUsers = allowAnonymousUsers.Value;
            if (isAnonymous.HasValue) new_item.IsAnonymous = isAnonymous.Value;

            if (con != null)
                new_item.Connector = con.No;

            if (institution.HasValue)
            {
                var insti = ApiHandler.FindInstitution(institution.Value);
                if (insti == null) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                // When a connector is set, the requested institution must equal the connector's
                // institution, keeping both on the same institution.
                if (con != null && con.Institution != institution.Value) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                new_item.Institution = institution.Value;
            }

            var new_no = ApiHandler.AddProvider(new_item);
            // A number below 1 from AddProvider means the insert failed.
            if (new_no < 1) throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);

            // The stored record is re-read so the response reflects values assigned on insert.
            return ApiHandler.FindProvider(new_no);
        });

        /// <summary>
        /// 보안정책(프로바이더)를 수정합니다.
        /// </summary>
        /// <param name="no">수정할 고유 번호</param>
        /// <param name="name">수정할 보안 정책 이름</param>
        /// <param name="aeTitle">수정할 실행 Application Entity Title</param>
        /// <param name="institution">수정할 기관 번호</param>
        /// <param name="port">수정할 수신 포트</param>
        /// <param name="allowAnonymousUsers">Anonymous 사용자들의 서버 설정 PDU의 전송을 허용합니다.</param>
        /// <param name="connector">수신 정책 번호</param>
        /// <returns></returns>
        [Patch]
        public Task Update(int? no, string name, string aeTitle, int? institution, int? port, bool? allowAnonymousUsers, int? connector) => Run(async () =>
        {
            if (!HasPermission(PermissionNames.Setting)) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

            // Unlike Find and Delete, a zero or negative number is not rejected here; it reaches
            // FindProvider and normally ends as 404.
            if (!no.HasValue) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            var already = ApiHandler.FindProvider(no.Value);
            if (already == null) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

            if (port.HasValue && port.Value < 1) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
            // Uniqueness is checked only when the port actually changes, so resending the current
            // port does not conflict with the record itself.
            if (port.HasValue && port.Value != already.Port)
            {
                var exists_port = ApiHandler.FindProviderFromPort(port.Value);
                if (exists_port != null && exists_port.Length > 0) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                already.Port = port.Value;
            }

            // Empty strings mean "leave unchanged", so name and AE title cannot be cleared through
            // this call.
            if (!string.IsNullOrEmpty(name)) already.Name = name;
            if (!string.IsNullOrEmpty(aeTitle))
            {
                if (!ApplicationEntity.TryParse(aeTitle, out var ae)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                already.AETitle = aeTitle;
            }

            if (allowAnonymousUsers.HasValue) already.AllowAnonymousUsers = allowAnonymousUsers.Value;
            // A connector is only switched when the provider already has one and the number
            // differs; a provider without a connector is never given one here.
            if (connector.HasValue && already.Connector.HasValue && already.Connector.Value != connector.Value)
            {
                var cons = await ApiHandler.AllConnectors();
                // Moving between connectors needs at least two connectors to exist.
                if (cons == null || cons.Length < 2) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                var con = cons.FirstOrDefault(c => c.No == connector.Value);
                if (con == null) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // The target connector must not already hold a provider with the same port or AE
                // title, otherwise the request is a 409 Conflict.
                if (ApiHandler.AllProviders(con.No).FirstOrDefault(p => p.Port == already.Port ||
                                                                        p.AETitle == already.AETitle) != null)
                    throw new ReturnStatusCodeException(HttpStatusCode.Conflict);

                already.Connector = connector.Value;
            }

            // The institution check runs after any connector change, so it is compared against the
            // new connector's institution.
            if (institution.HasValue)
            {
                if (ApiHandler.FindInstitution(institution.Value) == null) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                if (already.Connector.HasValue)
                {
                    var cons = await ApiHandler.FindConnector(already.Connector.Value);
                    if (cons == null) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    if (cons.Institution != institution.Value) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                already.Institution = institution.Value;
            }

            // All changes are applied to the loaded record and saved in one call; a failed save is
            // reported as 400.
            if (!ApiHandler.UpdateProvider(already)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
        });

        /// <summary>
        /// 보안정책(프로바이더)를 삭제합니다.
        /// </summary>
        /// <param name="no">보안정책 고유 번호</param>
        /// <returns></returns>
        [Delete]
        public Task Delete(int? no) => Run(() =>
        {
            if (!HasPermission(PermissionNames.Setting)) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

            // Existence is checked first so a missing provider gives 404, while a failed delete of
            // an existing one gives 400.
            if (!no.HasValue || no.Value < 1) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
            if (ApiHandler.FindProvider(no.Value) == null) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

            if (!ApiHandler.DeleteProvider(no.Value)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
        });
    }
}
