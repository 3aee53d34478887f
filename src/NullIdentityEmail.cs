using System;
using System.Threading.Tasks;
using GALREVAN.Identity.Models.UserModels;

namespace GALREVAN.Identity.Business
{
    /// <summary>
    /// NullIdentityEmail
    /// </summary>
    /// <seealso cref="GALREVAN.Identity.Business.IIdentityEmail" />
    public class NullIdentityEmail : IIdentityEmail
    {
        /// <summary>
        /// Sends the create account email.
        /// </summary>
        /// <param name="applicationId">The application identifier.</param>
        /// <param name="user">The user.</param>
        /// <param name="language">The language.</param>
        /// <returns></returns>
        public virtual Task<bool> SendCreateAccountEmail(Guid applicationId, UserBaseModel user, string language)
        {
            // Reports success without sending anything, so callers go on as if the email had been
            // delivered.
            return Task.FromResult(true);
        }

        /// <summary>
        /// Sends the create new password email.
        /// </summary>
        /// <param name="applicationId">The application identifier.</param>
        /// <param name="user">The user.</param>
        /// <param name="language">The language.</param>
        /// <returns></returns>
        public virtual Task<bool> SendCreateNewPasswordEmail(Guid applicationId, UserBaseModel user, string language)
        {
            // Always returns true and never builds a token, so no set-password link exists when
            // this implementation is in use.
            return Task.FromResult(true);
        }

        /// <summary>
        /// Sends the recover password email.
        /// </summary>
        /// <param name="applicationId">The application identifier.</param>
        /// <param name="forgotPasswordModel">The forgot password model.</param>
        /// <returns></returns>
        public virtual Task<bool> SendRecoverPasswordEmail(Guid applicationId, ForgotPasswordModel forgotPasswordModel)
        {
            // Returns true without looking the user up, so an unknown email raises no
            // "UserNotFound" error here, unlike IdentityDirectEmailSender.
            return Task.FromResult(true);
        }

        /// <summary>
        /// Sends the recover password email.
        /// </summary>
        /// <param name="applicationId">The application identifier.</param>
        /// <param name="user">The user.</param>
        /// <returns></returns>
        public virtual Task<bool> SendRecoverPasswordEmail(Guid applicationId, UserBaseModel user)
        {
            // Always returns true, and no language is chosen because nothing is built.
            return Task.FromResult(true);
        }

        /// <summary>
        /// Sends the recover password email.
        /// </summary>
        /// <param name="applicationId">The application identifier.</param>
        /// <param name="user">The user.</param>
        /// <param name="language">The language.</param>
        /// <returns></returns>
        public virtual Task<bool> SendRecoverPasswordEmail(Guid applicationId, UserBaseModel user, string language)
        {
            // Always returns true, whatever the language value is.
            return Task.FromResult(true);
        }
    }
}
