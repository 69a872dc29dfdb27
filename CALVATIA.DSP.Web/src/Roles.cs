using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using Jil;
using LightNode.Core;
using LightNode.Server;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace CALVATIA.DSP.Web
{
    /// <summary>
    /// 접근 허용 권한 목록 서비스
    /// </summary>
    public class Roles : SignedApiContract
    {
        /// <summary>
        /// 권한 명칭 목록을 조회합니다.
        /// </summary>
        /// <returns>권한 명칭 목록</returns>
        [GetAttribute]
        public System.Threading.Tasks.Task<string[]> Permissions()
        {
            return Run(() =>
            {
                // Returns every member name of PermissionNames, independent of the caller's role.
                return Enum.GetNames(typeof(PermissionNames));
            });
        }

        /// <summary>
        /// 권한을 검색합니다.
        /// </summary>
        /// <param name="offset">검색 값 오프셋</param>
        /// <param name="limit">검색 값 리미트</param>
        /// <param name="name">이름</param>
        /// <param name="orderby">정렬대상</param>
        /// <returns>검색된 역할 목록</returns>
        [GetAttribute]
        public System.Threading.Tasks.Task<SearchedItems<Role>> Search(int offset, int limit, string name, string[] orderby)
        {
            return Run(() =>
            {
                // Guests get an empty page without a query; Offset echoes the request and Limit is
                // 0.
                if (IsGuest)
                {
                    return new SearchedItems<Role>()
                    {
                        Count = 0,
                        Limit = 0,
                        Offset = offset
                    };
                }

                var queries = new List<QueryBase>();
                queries.AddIfNotNull(QueryCreator.Create("Name", name));

                var result = ApiHandler.SearchRoles(offset, limit, new AndQuery(queries.ToArray()), QueryCreator.CreateOrderBy(orderby));

                // Each role's Permissions string is replaced by the JSON of the dictionary
                // GetPermissions returns, so clients get a name-to-flag map.
                foreach (var item in result.Items)
                {
                    item.Permissions = JSON.Serialize<IDictionary<string, bool>>(item.GetPermissions());
                }

                return result;
            });
        }

        /// <summary>
        /// 전체 역할 리스트를 반환합니다.
        /// </summary>
        /// <param name="orderby">정렬기준</param>
        /// <returns>전체 역할 리스트</returns>
        [GetAttribute]
        public System.Threading.Tasks.Task<Role[]> All(string[] orderby)
        {
            return Run(() =>
            {
                if (IsGuest)
                {
                    // A guest sees only the guest role.
                    return new[] { SignedApiContract.GuestRole };
                }

                var roles = ApiHandler.AllRoles(QueryCreator.CreateOrderBy(orderby));

                foreach (var item in roles)
                {
                    item.Permissions = JSON.Serialize<IDictionary<string, bool>>(item.GetPermissions());
                }

                return roles;
            }, true);
        }

        /// <summary>
        /// 역할을 찾습니다.
        /// </summary>
        /// <param name="no">역할 Identity</param>
        /// <returns>찾은 역할</returns>
        [GetAttribute]
        public System.Threading.Tasks.Task<Role> Find(int no)
        {
            return Run(() =>
            {
                // Number 0 is answered only for a guest, with the guest role; for everyone else
                // any number below 1 is 404 rather than 400.
                if (no == 0 && IsGuest)
                { 
                    return SignedApiContract.GuestRole;
                }
                else if (no < 1)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                var role = ApiHandler.FindRole(no);

                if (role == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                role.Permissions = JSON.Serialize<IDictionary<string, bool>>(role.GetPermissions());

                return role;
            });
        }

        /// <summary>
        /// 역할을 생성합니다.
        /// </summary>
        /// <param name="name">이름</param>
        /// <param name="permissions">권한들</param>
        /// <param name="targets">대상</param>
        /// <param name="institution">병원</param>
        /// <returns>생성된 역할</returns>
        [PostAttribute]
        public System.Threading.Tasks.Task<Role> Create(string name, string permissions, string targets, int? institution, string teleradiology)
        {
            return Run(() =>
            {
                if (!HasPermission(PermissionNames.ManageRole))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }
                else if (string.IsNullOrEmpty(name))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                // Role names are unique per institution: the same name may exist in different
                // institutions, and a missing institution compares as 0. This runs before the
                // institution value is validated.
                foreach (var item in ApiHandler.FindRolesByName(name))
                {
                    if ((institution ?? 0) == item.Institution)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.Conflict);
                    }
                }

                var role = new Role();
                role.Name = name;
                role.Permissions = permissions;
                role.GetPermissions();

                if (institution != null)
                {
                    if (institution.Value < 0)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    }

                    // Institution 0 is allowed without a lookup; a positive number must exist and
                    // a negative one is 400.
                    if (institution.Value > 0 && ApiHandler.FindInstitution(institution.Value) == null)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    }

                    role.Institution = institution.Value;
                }
                if (targets != null)
                {
                    // An empty string resets targets to a new Targets; null leaves the default;
                    // anything else must be valid JSON for Targets.
                    if (targets == "")
                    {
                        role.Targets = new Targets();
                    }
                    else
                    {
                        role.Targets = JSON.Deserialize<Targets>(targets);
                    }
                }

                if (teleradiology != null)
                {
                    role.Teleradiology = teleradiology;
                }
                // In teleradiology mode every role must end up with a non-empty Teleradiology
                // value, whether supplied now or already stored.
                if (ApiHandler.IsTeleradiology && string.IsNullOrEmpty(role.Teleradiology))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                var no = ApiHandler.AddRole(role);

                // AddRole yields the new number; below 1 means nothing was stored, so 500 is
                // returned.
                if (no < 1)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
                }

                return ApiHandler.FindRole(no);
            });
        }

        /// <summary>
        /// 역할를 수정합니다.
        /// </summary>
        /// <param name="no">역할 Identity</param>
        /// <param name="name">이름</param>
        /// <param name="permissions">권한목록</param>
        /// <param name="targets">대상</param>
        /// <param name="institution">병원</param>
        [PatchAttribute]
        public System.Threading.Tasks.Task Update(int? no, string name, string permissions, string targets, int? institution, string teleradiology)
        {
            return Run(() =>
            {
                if (!HasPermission(PermissionNames.ManageRole))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }
                else if (no == null || no.Value < 2)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                var role = ApiHandler.FindRole(no.Value);

                if (role == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                if (name != null)
                {
                    // Null keeps the current name, but an empty name is rejected.
                    if (name == "")
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    }

                    role.Name = name;
                }

                if (permissions != null)
                {
                    role.Permissions = permissions;
                    role.GetPermissions();
                }

                if (institution != null)
                {
                    if (institution.Value < 0)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    }

                    if (institution.Value > 0 && ApiHandler.FindInstitution(institution.Value) == null)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    }

                    role.Institution = institution.Value;
                }

                // The duplicate check runs only when name or institution changed, after both are
                // applied, against the role's resulting name and institution, skipping the role
                // itself.
                if (name != null || institution != null)
                {
                    foreach (var item in ApiHandler.FindRolesByName(role.Name))
                    {
                        if (item.No != role.No && item.Institution == role.Institution)
                        {
                            throw new ReturnStatusCodeException(HttpStatusCode.Conflict);
                        }
                    }
                }

                if (targets != null)
                {
                    if (targets == "")
                    {
                        role.Targets = new Targets();
                    }
                    else
                    {
                        role.Targets = JSON.Deserialize<Targets>(targets);
                    }
                }

                if (teleradiology != null)
                {
                    role.Teleradiology = teleradiology;
                }
                // The stored value counts, so an Update that omits teleradiology passes if the
                // role already has one.
                if (ApiHandler.IsTeleradiology && string.IsNullOrEmpty(role.Teleradiology))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                if (!ApiHandler.UpdateRole(role))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
            });
        }

        /// <summary>
        /// 역할를 삭제합니다.
        /// </summary>
        /// <param name="no">역할 Identity</param>
        [DeleteAttribute]
        public System.Threading.Tasks.Task Delete(int? no)
        {
            return Run(() =>
            {
                if (!HasPermission(PermissionNames.ManageRole))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }
                else if (no == null || no.Value < 2)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                // Existence is checked first so a missing role gives 404; a failed delete is then
                // reported as 400.
                if (ApiHandler.FindRole(no.Value) == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                if (!ApiHandler.DeleteRole(no.Value))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
            });
        }
    }
}
