using System;
using System.Collections.Generic;
using System.Linq;

namespace GALREVAN.Identity.Common
{
    /// <summary>
    /// Reads and edits IdmRightMapUser.InheritedFromRoles: the ids of the roles a user's right
    /// comes from, as comma-separated Guid texts ("D" format, so a query can match one id with
    /// Contains). The id from MakeIndependentPermission in the list marks a right that the user
    /// also holds on its own.
    /// </summary>
    public static class IdmHelper
    {
        public static Guid MakeIndependentPermission() => Guid.Empty;

        public static string GenRolesInherited(Guid roleId) => roleId.ToString();

        /// <summary>
        /// The role ids in the text; a null or empty text gives an empty list.
        /// </summary>
        public static List<Guid> LoadRolesInherited(this string rolesInherited)
        {
            return (rolesInherited ?? string.Empty)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(Guid.Parse)
                .ToList();
        }

        /// <summary>
        /// The text with roleId appended, unless it is already listed.
        /// </summary>
        public static string AddRolesInherited(this string rolesInherited, Guid roleId)
        {
            var roleIds = rolesInherited.LoadRolesInherited();
            if (!roleIds.Contains(roleId))
            {
                roleIds.Add(roleId);
            }
            return string.Join(",", roleIds);
        }

        /// <summary>
        /// The text without roleId.
        /// </summary>
        public static string RemoveRolesInherited(this string rolesInherited, Guid roleId)
        {
            return string.Join(",", rolesInherited.LoadRolesInherited().Where(x => x != roleId));
        }
    }
}

namespace GALREVAN.Identity.Common.Helpers
{
    // Named by Services/RoleService.cs; nothing is used from it yet.
    internal static class CommonHelpersNamespace { }
}
