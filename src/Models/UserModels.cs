using System;
using System.Collections.Generic;
using GALREVAN.Identity.Business;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Entities.Enums;

namespace GALREVAN.Identity.Models.UserModels
{
    /// <summary>
    /// The fields every user model shares.
    /// </summary>
    public class UserBaseModel
    {
        public Guid Id { get; set; }
        public Guid? ApplicationId { get; set; }
        public string UserName { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string AvatarUrl { get; set; }
    }

    /// <summary>
    /// Update of a user; null fields keep the stored values. The add and delete lists change the
    /// user's rights and roles.
    /// </summary>
    public class UserUpdateRequestModel
    {
        public Guid? Id { get; set; }
        public string UserName { get; set; }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
        public List<string> LabelsObjs { get; set; }
        public UserProfile UserProfile { get; set; }
        public UserProfile2 UserProfile2 { get; set; }
        public List<Guid> ListAddRightId { get; set; }
        public List<Guid> ListAddRoleId { get; set; }
        public List<Guid> ListDeleteRightId { get; set; }
        public List<Guid> ListDeleteRoleId { get; set; }
    }

    /// <summary>
    /// Partial update of a user: only the fields that are not null are applied. A
    /// LastFailedPassTime of DateTime.MinValue clears the stored time.
    /// </summary>
    public class UserPatchUpdateRequestModel
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public bool? EmailConfirmed { get; set; }
        public string PhoneNumber { get; set; }
        public bool? PhoneNumberConfirmed { get; set; }
        public string AvatarUrl { get; set; }
        public UserTypeEnum? TypeObj { get; set; }
        public UserDetail UserDetail { get; set; }
        public Settings SettingValues { get; set; }
        public UserProfile UserProfile { get; set; }
        public UserProfile2 UserProfile2 { get; set; }
        public bool? IsActive { get; set; }
        public bool? ForceChangePassword { get; set; }
        public DateTime? LastChangePassword { get; set; }
        public bool? TwoFactorEnabled { get; set; }
        public string TwoFactorRefProvider { get; set; }
        public string TwoFactorSecret { get; set; }
        public int? FailedPassCount { get; set; }
        public DateTime? LastFailedPassTime { get; set; }
        public List<string> LabelsObjs { get; set; }
    }

    /// <summary>
    /// Request to mail a password recovery link, in the given language.
    /// </summary>
    public class ForgotPasswordModel
    {
        public string Email { get; set; }
        public string Language { get; set; }
    }
}

namespace GALREVAN.Identity.Business
{
    /// <summary>
    /// Fields of a new user shared by the create models.
    /// </summary>
    public class UserBaseRequestModel
    {
        public string UserName { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
        public string AvatarUrl { get; set; }
        public bool? IsActive { get; set; }
        public UserTypeEnum? TypeObj { get; set; }
        public List<string> LabelsObjs { get; set; }
        public bool TwoFactorEnabled { get; set; }
        public string TwoFactorRefProvider { get; set; }
        /// <summary>
        /// An outside login to link to the new user; ignored unless provider and key are set.
        /// </summary>
        public UserExternalLoginModel UserExternalLogin { get; set; }
    }

    public class UserExternalLoginModel
    {
        public string LoginProvider { get; set; }
        public string ProviderKey { get; set; }
        public string ProviderDisplayName { get; set; }
    }

    /// <summary>
    /// An application with the users linked to it.
    /// </summary>
    public class UsersByApplicationResponseModel
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public List<UserModel> ListUsers { get; set; }
    }

    public class UserModel
    {
        public Guid UserId { get; set; }
        public string UserName { get; set; }
    }
}
