using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Identity;
using GALREVAN.Identity.Entities.Enums;

namespace GALREVAN.Identity.DB.Entities
{
    /// <summary>
    /// A user account of one application. Id, UserName, Email, PhoneNumber and the confirmation
    /// and two-factor flags come from IdentityUser; the password is kept as an HMAC in Password
    /// with its PasswordSalt, and lockout is tracked by FailedPassCount, LastFailedPassTime and
    /// IsActive.
    /// </summary>
    public class IdmUser : IdentityUser<Guid>
    {
        public Guid ApplicationId { get; set; }
        public string Name { get; set; }
        public string AvatarUrl { get; set; }
        public string Password { get; set; }
        public string PasswordSalt { get; set; }
        public int? Type { get; set; }
        public UserTypeEnum? TypeObj { get; set; }
        public bool? IsSuperUser { get; set; }
        public bool? IsActive { get; set; }
        public bool? IsDeleted { get; set; }
        public bool ForceChangePassword { get; set; }
        public int FailedPassCount { get; set; }
        public DateTime? LastFailedPassTime { get; set; }
        public DateTime? LastChangePassword { get; set; }
        public DateTime? LastLoginDate { get; set; }
        public DateTime? LastActivityDate { get; set; }
        public string TwoFactorSecret { get; set; }
        public string TwoFactorRefProvider { get; set; }
        public Guid? GroupId { get; set; }
        public string GroupName { get; set; }
        public string GroupType { get; set; }
        public List<string> LabelsObjs { get; set; }
        public string MetadataContentObjs { get; set; }
        /// <summary>
        /// JSON texts of the Business UserProfile, UserProfile2 and UserProfile3 objects.
        /// </summary>
        public string UserProfile { get; set; }
        public string UserProfile2 { get; set; }
        public string UserProfile3 { get; set; }
        public UserDetail UserDetail { get; set; }
        public Settings SettingValues { get; set; }
        public DateTime? CreatedOnDate { get; set; }
        public DateTime? LastModifiedOnDate { get; set; }
    }

    /// <summary>
    /// Personal details of a user, stored in columns of the user's row.
    /// </summary>
    public class UserDetail
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string FullName { get; set; }
        public string Title { get; set; }
        public int? Gender { get; set; }
        public DateTime? Birthdate { get; set; }
        public string Country { get; set; }
        public string City { get; set; }
        public string Address { get; set; }
        public string PostalCode { get; set; }
        public string AboutMe { get; set; }
    }

    /// <summary>
    /// Interface preferences of a user, stored in columns of the user's row.
    /// </summary>
    public class Settings
    {
        public string Language { get; set; }
        public string SidebarColor { get; set; }
        public string SidebarBackground { get; set; }
    }
}
