// Stand-in for the outside framework's constants (GALREVAN.Framework.Common.Constants and the class
// GALREVAN.Framework.Constants.Constants): fixed ids of the administrator, root application, system roles and rights.

using System.ComponentModel.DataAnnotations;

namespace GALREVAN.Framework.Common.Constants
{
    public static class UserConstants
    {
        public static readonly Guid AdministratorId = Framework.Constants.Constants.UserConstants.AdministratorId;
        public static readonly Guid InternalSystemUserId = Framework.Constants.Constants.UserConstants.InternalSystemUserId;
        public const int IsUser = Framework.Constants.Constants.UserConstants.IsUser;
        public const int IsSuperAdmin = Framework.Constants.Constants.UserConstants.IsSuperAdmin;
    }

    public static class AppConstants
    {
        public static readonly Guid RootAppId = Framework.Constants.Constants.AppConstants.RootAppId;
    }

    public class RoleConstant
    {
        public Guid Id { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
    }

    public static class RoleConstants
    {
        private static RoleConstant Role(int n, string code, string description) =>
            new() { Id = new Guid($"00000000-0000-0000-0001-{n:X12}"), Code = code, Description = description };

        public static readonly RoleConstant SuperAdminRole = Role(1, "SUPER_ADMIN", "Super administrator");
        public static readonly RoleConstant AdminRole = Role(2, "ADMIN", "Administrator");
        public static readonly RoleConstant UserRole = Role(3, "USER", "User");
        public static readonly RoleConstant RightManagerRole = Role(4, "RIGHT_MANAGER", "Right manager");
        public static readonly RoleConstant RoleManagerRole = Role(5, "ROLE_MANAGER", "Role manager");
        public static readonly RoleConstant FileUploaderRole = Role(6, "FILE_UPLOADER", "File uploader");
        public static readonly RoleConstant CollaborationRole = Role(7, "COLLABORATION_USER", "Collaboration user");
        public static readonly RoleConstant CollaborationAdmin = Role(8, "COLLABORATION_ADMIN", "Collaboration administrator");
        public static readonly RoleConstant CalendarUsers = Role(9, "CALENDAR_USER", "Calendar user");
        public static readonly RoleConstant CalendarEditor = Role(10, "CALENDAR_EDITOR", "Calendar editor");
        public static readonly RoleConstant CalendarAdmin = Role(11, "CALENDAR_ADMIN", "Calendar administrator");

        public static readonly IEnumerable<RoleConstant> AllRoleConstants =
        [
            SuperAdminRole, AdminRole, UserRole, RightManagerRole, RoleManagerRole, FileUploaderRole,
            CollaborationRole, CollaborationAdmin, CalendarUsers, CalendarEditor, CalendarAdmin
        ];
    }

    /// <summary>
    /// System rights. Each enum member with a Display attribute becomes a right whose id is
    /// 00000000-0000-0000-0000-{value as 12 hex digits}, so values are unique across all the enums.
    /// </summary>
    public static class RightConstants
    {
        public static readonly Guid DefaultAppId = new("00000000-0000-0000-0000-000000000071");
        public static readonly Guid AccessAppId = new("00000000-0000-0000-0000-000000000072");

        public enum SystemRights
        {
            [Display(GroupName = "System", Description = "Manage the system")] SystemAdmin = 0x70,
            [Display(GroupName = "System", Description = "Default application of the user")] DefaultApp = 0x71,
            [Display(GroupName = "System", Description = "Access the application")] AccessApp = 0x72,
        }

        public enum UserRights
        {
            [Display(GroupName = "User", Description = "View own profile")] ViewProfile = 0x10,
            [Display(GroupName = "User", Description = "Edit own profile")] EditProfile = 0x11,
        }

        public enum UserManagementRights
        {
            [Display(GroupName = "UserManagement", Description = "View users")] ViewUser = 0x20,
            [Display(GroupName = "UserManagement", Description = "Create users")] CreateUser = 0x21,
            [Display(GroupName = "UserManagement", Description = "Update users")] UpdateUser = 0x22,
            [Display(GroupName = "UserManagement", Description = "Delete users")] DeleteUser = 0x23,
        }

        public enum RoleManagementRights
        {
            [Display(GroupName = "RoleManagement", Description = "View roles")] ViewRole = 0x30,
            [Display(GroupName = "RoleManagement", Description = "Create roles")] CreateRole = 0x31,
            [Display(GroupName = "RoleManagement", Description = "Update roles")] UpdateRole = 0x32,
            [Display(GroupName = "RoleManagement", Description = "Delete roles")] DeleteRole = 0x33,
        }

        public enum RightManagementRights
        {
            [Display(GroupName = "RightManagement", Description = "View rights")] ViewRight = 0x40,
            [Display(GroupName = "RightManagement", Description = "Assign rights")] AssignRight = 0x41,
        }

        public enum CalendarRights
        {
            [Display(GroupName = "Calendar", Description = "View calendars")] ViewCalendar = 0x50,
            [Display(GroupName = "Calendar", Description = "Edit calendars")] EditCalendar = 0x51,
        }

        public enum NotificationRights
        {
            [Display(GroupName = "Notification", Description = "Receive notifications")] ReceiveNotification = 0x60,
            [Display(GroupName = "Notification", Description = "Send notifications")] SendNotification = 0x61,
        }

        public enum CollaborationRights
        {
            [Display(GroupName = "Collaboration", Description = "Take part in collaboration")] Collaborate = 0x80,
            [Display(GroupName = "Collaboration", Description = "Manage collaboration")] ManageCollaboration = 0x81,
        }

        public enum FileRights
        {
            [Display(GroupName = "File", Description = "Upload files")] UploadFile = 0x90,
            [Display(GroupName = "File", Description = "Delete files")] DeleteFile = 0x91,
        }
    }
}

namespace GALREVAN.Framework.Constants
{
    /// <summary>A class, not a namespace: callers use it as GALREVAN.Framework.Constants.Constants.X and with "using static".</summary>
    public static class Constants
    {
        public static class UserConstants
        {
            public static readonly Guid AdministratorId = new("00000000-0000-0000-0000-00000000ad01");
            public static readonly Guid InternalSystemUserId = new("00000000-0000-0000-0000-00000000ad02");
            public const int IsUser = 0;
            public const int IsSuperAdmin = 1;
        }

        public static class AppConstants
        {
            public static readonly Guid RootAppId = new("00000000-0000-0000-0000-0000000a0001");
        }

        /// <summary>Claim types of the access token; EXPIRES_AT and ISSUED_AT are the JWT exp and iat.</summary>
        public static class ClaimConstants
        {
            public const string USER_NAME = "user_name";
            public const string FULL_NAME = "full_name";
            public const string USER_ID = "user_id";
            public const string APP_ID = "app_id";
            public const string IsSuperUser = "is_super_user";
            public const string GroupType = "group_type";
            public const string UserType = "user_type";
            public const string PHONENUMBER = "phone_number";
            public const string AVATAR = "avatar";
            public const string APPS = "apps";
            public const string ROLES = "roles";
            public const string RIGHTS = "rights";
            public const string EXPIRES_AT = "exp";
            public const string ISSUED_AT = "iat";
        }
    }
}
