using System.ComponentModel.DataAnnotations;
using GALREVAN.Identity.DB;

namespace GALREVAN.Identity.Constants.RightEnums
{
    // The rights every new application gets. Each member with a Display attribute becomes a right
    // whose code is the value in upper-case hex, grouped by GroupName.

    public enum UserManagementRights
    {
        [Display(GroupName = "UserManagement", Name = "Manage", Description = "Manage the users of the application")]
        ADMIN_USER = Consts.ADMIN_USER
    }

    public enum RoleManagementRights
    {
        [Display(GroupName = "RoleManagement", Name = "Manage", Description = "Manage the roles of the application")]
        ADMIN_ROLE = Consts.ADMIN_ROLE
    }

    public enum RightManagementRights
    {
        [Display(GroupName = "RightManagement", Name = "Manage", Description = "Manage the rights of the application")]
        ADMIN_RIGHT = Consts.ADMIN_RIGHT
    }

    public enum NavigationManagementRights
    {
        [Display(GroupName = "NavigationManagement", Name = "Manage", Description = "Manage the navigation of the application")]
        ADMIN_NAV = Consts.ADMIN_NAV
    }

    public enum NormalUserRights
    {
        [Display(GroupName = "NormalUser", Name = "Granted", Description = "Use the application")]
        RIGHT_GRANTED = Consts.RIGHT_GRANTED
    }
}
