/*
 * Declares the main user service for one application. It covers listing and paging users and
 * finding one by id, username, email, phone or external login. It also handles availability
 * checks, password and two-factor checks, and create, update, patch and delete. It changes flags
 * such as active, deleted and forced password change, and counts failed access attempts. Writes
 * take a RequestUser actor, and several checks have one overload by ids and one taking an IdmUser
 * already loaded.
 */
using Microsoft.AspNetCore.Identity;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Identity.Business.Services.Results;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Models.UserModels;

namespace GALREVAN.Identity.Business
{

    public interface IUserService
    {
        /// <summary>
        /// Constant names and values need not match. For example,
        /// ErrorMessage_CurrentPasswordMismatch holds "IncorrectOldPassword", so compare against
        /// the constant, not a string built from its name.
        /// </summary>
        public const string Message_RecoverPasswordSucess = "RecoverPasswordSucess";

        public const string ErrorMessage_UserNotFound = "UserNotFound";
        public const string ErrorMessage_UsernameUsed = "UsernameUsed";
        public const string ErrorMessage_AccountLocked = "AccountLocked";
        public const string ErrorMessage_IncorrectPassword = "IncorrectPassword";
        public const string ErrorMessage_NoRight = "NoRight";
        public const string ErrorMessage_EmailUsed = "EmailUsed";
        public const string ErrorMessage_PhoneNumberUsed = "PhoneNumberUsed";
        public const string ErrorMessage_CurrentPasswordMismatch = "IncorrectOldPassword";
        public const string ErrorMessage_NameIsEmpty = "NameIsEmpty";
        public const string ErrorMessage_UserNameIsEmpty = "UserNameIsEmpty";
        public const string ErrorMessage_EmailIsEmpty = "EmailIsEmpty";
        public const string ErrorMessage_EmailIsNotValid = "EmailIsNotValid";
        public const string ErrorMessage_EmailIsNotConfirmed = "EmailIsNotConfirmed";

        /// <summary>
        /// Keys for one-time-password input. Verify2FAAsync is the member that takes an otp and a
        /// twoFaProviderName.
        /// </summary>
        public const string ErrorMessage_OTPProviderRequired = "OTPProviderIsRequired";
        public const string ErrorMessage_OTPIsRequired = "OTPIsRequired";
        public const string ErrorMessage_OTPIsInvalid = "OTPIsInvalid";

        /// <summary>
        /// ListAllAsync
        /// </summary>

        Task<IEnumerable<IdmUser>> ListAllAsync(Guid applicationId);
        Task<IEnumerable<IdmUser>> ListAsync(Guid applicationId, UserQueryModel query);
        Task<IEnumerable<IdmUser>> ListAllIncludeParentAppAsync(Guid applicationId);
        Task<IEnumerable<IdmUser>> ListUsersAsync(Guid applicationId, IEnumerable<Guid> userIds);
        Task<Pagination<IdmUser>> GetPageAsync(Guid applicationId, UserQueryModel query);

        Task<IdmUser> FindAsync(Guid applicationId, Guid userId);
        Task<IdmUser> FindByUsernameAsync(Guid applicationId, string username);
        Task<IdmUser> FindUserByEmailAsync(Guid applicationId, string email);
        Task<IdmUser> FindUserByPhoneNumberAsync(Guid applicationId, string phoneNumber);
        /// <summary>
        /// Looks up by the same loginProvider and providerKey pair that
        /// IAspNetUserLoginRepository.FindAsync takes, with an applicationId added.
        /// </summary>
        Task<IdmUser> FindUserByLoginProviderAndKeyAsync(Guid applicationId, string loginProvider, string providerKey);

        /// <summary>
        /// Each availability check takes a nullable userId along with the value, so it can be
        /// called with or without a user id.
        /// </summary>
        Task<bool> IsUsernameAvailability(Guid applicationId, string userName, Guid? userId);
        Task<bool> IsEmailAvailability(Guid applicationId, string email, Guid? userId);
        Task<bool> IsPhoneNumberAvailability(Guid applicationId, string phoneNumber, Guid? userId);

        /// <summary>
        /// The three overloads differ only in how the user is given (username, id or IdmUser), and
        /// all return a VerifyPasswordResult rather than a bool.
        /// </summary>
        Task<VerifyPasswordResult> VerifyPasswordAsync(Guid applicationId, string username, string password);
        Task<VerifyPasswordResult> VerifyPasswordAsync(Guid applicationId, Guid userId, string password);
        Task<VerifyPasswordResult> VerifyPasswordAsync(Guid applicationId, IdmUser user, string password);
        Task<bool> Verify2FAAsync(Guid applicationId, IdmUser user, string otp, string twoFaProviderName);

        /// <summary>
        /// Neither overload takes the current password, unlike the obsolete IUserHandler overload
        /// that takes oldPassword.
        /// </summary>
        Task<IdmUser> ChangePasswordAsync(Guid applicationId, Guid userId, string password, RequestUser actor);
        Task<IdmUser> ChangePasswordAsync(Guid applicationId, IdmUser user, string password, RequestUser actor);

        /// <summary>
        /// Each of these three takes a bool, so one call can set its flag either on or off, and
        /// returns the IdmUser.
        /// </summary>
        Task<IdmUser> UpdateUserActiveAsync(Guid applicationId, Guid userId, bool isActive, RequestUser actor);
        Task<IdmUser> UpdateUserReCallAsync(Guid applicationId, Guid userId, bool isDeleted, RequestUser actor);
        Task<IdmUser> ForceChangePasswordAsync(Guid applicationId, Guid userId, bool forceChangePassword, RequestUser actor);

        Task<IdmUser> FindUserByEmailAndLoginProviderAsync(Guid applicationId, string email, string loginProvider);
        /// <summary>
        /// Takes email plus the full external login (provider, key and display name), where
        /// FindUserByEmailAndLoginProviderAsync takes only email and provider.
        /// </summary>
        Task<IdmUser> GetOrCreateUserWithExternalLoginByEmailAsync(Guid applicationId, string email, string loginProvider, string providerKey, string providerDisplayName);
        Task<IdmUser> CreateAsync(Guid applicationId, UserCreateModel model, RequestUser actor);
        Task<IdmUser> UpdateAsync(Guid applicationId, Guid userId, UserUpdateRequestModel model, RequestUser actor);
        /// <summary>
        /// Uses its own UserPatchUpdateRequestModel, separate from the UserUpdateRequestModel that
        /// UpdateAsync takes.
        /// </summary>
        Task<IdmUser> PatchUpdateAsync(Guid applicationId, Guid userId, UserPatchUpdateRequestModel model, RequestUser actor);
        /// <summary>
        /// Delete by id, by username, or by a list of ids; the list form returns
        /// IEnumerable&lt;IdmUser&gt;.
        /// </summary>
        Task<IdmUser> DeleteAsync(Guid applicationId, Guid userId, RequestUser actor);
        Task<IdmUser> DeleteAsync(Guid applicationId, string username, RequestUser actor);
        Task<IEnumerable<IdmUser>> DeleteAsync(Guid applicationId, IEnumerable<Guid> userIds, RequestUser actor);

        /// <summary>
        /// The failed-access methods return the ASP.NET Core Identity IdentityResult rather than an
        /// IdmUser, so callers check its Succeeded and Errors. They take no actor.
        /// </summary>
        Task<IdentityResult> ResetUserFailedAccessCountAsync(IdmUser user);
        Task<IdentityResult> UpdateUserFailedAccessAsync(Guid applicationId, Guid userId);
        Task<IdentityResult> UpdateUserFailedAccessAsync(IdmUser user);
        /// <summary>
        /// IsLockedOutAsync only takes an IdmUser, while the email, two-factor and phone checks
        /// also have overloads by applicationId and userId.
        /// </summary>
        Task<bool> IsLockedOutAsync(IdmUser user);
        Task<bool> IsEmailConfirmedAsync(Guid applicationId, Guid userId);
        Task<bool> IsTwoFactorEnabledAsync(Guid applicationId, Guid userId);
        Task<bool> IsTwoFactorEnabledAsync(IdmUser user);
        Task<bool> IsEmailConfirmedAsync(IdmUser user);
        Task<bool> IsPhoneNumberConfirmedAsync(Guid applicationId, Guid userId);
        Task<bool> IsPhoneNumberConfirmedAsync(IdmUser user);
    }

}
