using System;
using System.Collections.Generic;
using GALREVAN.Identity.Business;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Entities.Enums;

namespace GALREVAN.Identity.Models
{
    /// <summary>
    /// What the privilege checks found for a user at sign-in.
    /// </summary>
    public class UserPrivilegeResultModel
    {
        public UserPrivilegeResultStatusEnum Status { get; set; }
        public string Message { get; set; }
        public int FailedPassCountRemain { get; set; }
        public DateTime? ExpiredPasswordDate { get; set; }
        public int? ExpiredPasswordDayRemain { get; set; }
    }

    /// <summary>
    /// Ok is the default, so a result no check has written to reads as passed.
    /// </summary>
    public enum UserPrivilegeResultStatusEnum
    {
        Ok,
        Warning,
        NeedToChangePass
    }

    /// <summary>
    /// The one-time password and the provider that issued it, sent with a request that needs a
    /// second factor.
    /// </summary>
    public class OtpBaseRequestModel
    {
        public string OTP { get; set; }
        public string TwoFactorProvider { get; set; }
    }

    /// <summary>
    /// Sign-in reply: the user, the applications, roles, rights and navigation codes, and the
    /// tokens.
    /// </summary>
    public class LoginResponseModel
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public string Username { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
        public string AvatarUrl { get; set; }
        public bool ForceChangePassword { get; set; }
        public bool? IsSuperUser { get; set; }
        public Guid? GroupId { get; set; }
        public string GroupName { get; set; }
        public string GroupType { get; set; }
        public UserTypeEnum? TypeObj { get; set; }
        public string MetadataContentObjs { get; set; }
        public Settings Settings { get; set; }
        public UserDetail UserDetail { get; set; }
        public UserProfile UserProfile { get; set; }
        public UserProfile2 UserProfile2 { get; set; }
        public IList<ApplicationModel> Applications { get; set; }
        public List<string> Roles { get; set; }
        public List<string> Rights { get; set; }
        public List<string> Navigations { get; set; }
        public string Token { get; set; }
        public string RefreshToken { get; set; }
    }
}
