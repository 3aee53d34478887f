using GALREVAN.Identity.Models.UserModels;
using System;
using System.Threading.Tasks;

namespace GALREVAN.Identity.Business
{
    /// <summary>
    /// Sends account emails for one application; implementations deliver through an API client, an
    /// in-process service or a message bus. A true result means delivery was handed off; a missing
    /// user throws.
    /// </summary>
    public interface IIdentityEmail
    {
        /// <summary>
        /// Send create account email
        /// </summary>
        Task<bool> SendCreateAccountEmail(Guid applicationId, UserBaseModel user, string language = "en");

        /// <summary>
        /// Send create new password email
        /// </summary>
        Task<bool> SendCreateNewPasswordEmail(Guid applicationId, UserBaseModel user, string language);

        /// <summary>
        /// Send recover password email with default language for <paramref name="user" />
        /// </summary>
        Task<bool> SendRecoverPasswordEmail(Guid applicationId, UserBaseModel user);

        /// <summary>
        /// Send recover password email for the user with the email of <paramref name="forgotPasswordModel" />
        /// </summary>
        Task<bool> SendRecoverPasswordEmail(Guid applicationId, ForgotPasswordModel forgotPasswordModel);

        /// <summary>
        /// Send recover password email with language for <paramref name="user" />
        /// </summary>
        Task<bool> SendRecoverPasswordEmail(Guid applicationId, UserBaseModel user, string language);
    }
}
