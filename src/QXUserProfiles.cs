/*
 * Looks up users in two places: the runtime login list held in QXAppsetting, keyed by lower-case
 * name, and the ASP.NET Core Identity UserManager. The role helpers return false or an empty list
 * for an empty name or an unknown user, rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using QXLib.Extensions;

namespace CYTEVIO
{
    public static class QXUserProfiles
    {
        public static QXUsersLogin? Get(string loginName)
        {
            ArgumentNullException.ThrowIfNull(loginName);
            // The list must be keyed in lower case: "Admin" finds an entry stored as "admin". A
            // null list gives null.
            if (QXAppsetting.RuntimeData.UserList != null && QXAppsetting.RuntimeData.UserList.TryGetValue(loginName.ToLower(), out QXUsersLogin? user))
            {
                return user;
            }
            return null;
        }
        public static async Task<IdentityUser?> User(string loggedInUser)
        {
            // Unlike the role helpers, this does not check QXAppsetting.UserManager for null
            // first.
            var identityUser = await QXAppsetting.UserManager.FindByNameAsync(loggedInUser);
            return identityUser;
        }
        public static async Task<bool> IsAdminRoleAsync(string loggedInUser)
        {
            if (string.IsNullOrEmpty(loggedInUser))
            {
                return false;
            }
            // A missing UserManager throws only after the empty-name check, so an empty name still
            // returns false.
            ArgumentNullException.ThrowIfNull(QXAppsetting.UserManager, "QXAppsetting.UserManager");
            var user = await QXAppsetting.UserManager.FindByNameAsync(loggedInUser);
            if (user == null)
            {
                return false;
            }
            // 检查是否为 Admin 角色
            bool isAdmin = await QXAppsetting.UserManager.IsInRoleAsync(user, QXUserRole.Admin);
            // The System role is queried only when the user is not Admin.
            if (isAdmin)
            {
                return true;
            }
            // 检查是否为 System 角色
            bool isSystem = await QXAppsetting.UserManager.IsInRoleAsync(user, QXUserRole.System);
            if (isSystem)
            {
                return true;
            }
            return false;
        }
        public static async Task<List<string>> GetUserRolesAsync(string loggedInUser)
        {
            if (string.IsNullOrEmpty(loggedInUser))
            {
                return [];
            }
            ArgumentNullException.ThrowIfNull(QXAppsetting.UserManager, "QXAppsetting.UserManager");
            var user = await QXAppsetting.UserManager.FindByNameAsync(loggedInUser);
            if (user == null)
            {
                return [];
            }
            var roles = await QXAppsetting.UserManager.GetRolesAsync(user);
            // Copies the roles into a new list, so later changes to it do not touch Identity's
            // collection.
            return [.. roles];
        }
    }
}
