using CALVATIA.DSP.Entities;
using Jil;
using System;
using System.Collections.Generic;

namespace CALVATIA.DSP.Web
{
    /// <summary>
    /// 역할 확장 클래스
    /// </summary>
    public static class RoleExtensions
    {
        /// <summary>
        /// 해당 역할이 해당 권한을 허가를 받았는지를 확인합니다.
        /// </summary>
        /// <param name="role">역할을 가진 객체</param>
        /// <param name="permission">권한명</param>
        /// <returns>가지고 있는지 여부</returns>
        public static bool HasPermission(this Role role, PermissionNames permission)
        {
            if (role == null)
            {
                return false;
            }

            if (role.No == 1) // Super Admin
            {
                return true;
            }
            else if (role.No == 0) // 게스트 권한
            {
                return false;
            }

            var permissions = role.GetPermissions();

            if (permissions.ContainsKey(PermissionNames.all.ToString()))
            {
                if (permissions[PermissionNames.all.ToString()])
                {
                    return true;
                }
            }

            if (!permissions.ContainsKey(permission.ToString()))
            {
                return false;
            }

            return permissions[permission.ToString()];
        }

        /// <summary>
        /// 역할을 JSON형식으로 작성한 권한 정보를 Dictionary형태로 반환합니다.
        /// </summary>
        /// <param name="role">역할 엔터티</param>
        /// <returns>권한 정보</returns>
        public static IDictionary<string, bool> GetPermissions(this Role role)
        {
            if (role.No == 1) // Super Admin
            {
                return new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
                {
                    { PermissionNames.all.ToString(), true }
                };
            }
            else if (role.No == 0 || string.IsNullOrEmpty(role.Permissions))
            {
                return new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            }

            var permissions = new Dictionary<string, bool>(JSON.Deserialize<IDictionary<string, bool>>(role.Permissions.Replace("\\\"", "\"")));

            if (permissions.ContainsKey("all") && permissions.ContainsKey("All"))
            {
                permissions.Remove("All");
            }

            return permissions;
        }

        /// <summary>
        /// 해당 권한에게 모든 권한이 있는지 분별합니다.
        /// </summary>
        /// <param name="role">역할 엔터티</param>
        /// <returns>모두 가지고 있는지 여부</returns>
        public static bool IsAllPermission(this Role role)
        {
            if (role == null)
            {
                return false;
            }

            if (role.No == 1) // Super Admin
            {
                return true;
            }
            else if (role.No == 0) // 게스트 권한
            {
                return false;
            }

            var permissions = role.GetPermissions();

            if (permissions.ContainsKey(PermissionNames.all.ToString()))
            {
                if (permissions[PermissionNames.all.ToString()])
                {
                    return true;
                }
            }

            return false;
        }
    }
}
