using System;
using System.Threading.Tasks;
using GALREVAN.Identity.Business;
using GALREVAN.Identity.Models;
using GALREVAN.Identity.Models.UserModels;

namespace GALREVAN.Identity.Business
{
    /// <summary>
    /// IdentityEmailSendingService base service.
    /// </summary>
    /// <seealso cref="GALREVAN.Identity.Business.IIdentityEmail" />
    public abstract class IdentityBaseEmailSendingService : IIdentityEmail
    {
        /// <summary>
        /// Sends the create account email.
        /// </summary>
        /// <param name="applicationId">The application identifier.</param>
        /// <param name="user">The user.</param>
        /// <param name="language">The language.</param>
        /// <returns></returns>
        public abstract Task<bool> SendCreateAccountEmail(Guid applicationId, UserBaseModel user, string language);

        /// <summary>
        /// Sends the create new password email.
        /// </summary>
        /// <param name="applicationId">The application identifier.</param>
        /// <param name="user">The user.</param>
        /// <param name="language">The language.</param>
        /// <returns></returns>
        public abstract Task<bool> SendCreateNewPasswordEmail(Guid applicationId, UserBaseModel user, string language);

        /// <summary>
        /// Sends the recover password email.
        /// </summary>
        /// <param name="applicationId">The application identifier.</param>
        /// <param name="forgotPasswordModel">The forgot password model.</param>
        /// <returns></returns>
        public abstract Task<bool> SendRecoverPasswordEmail(Guid applicationId, ForgotPasswordModel forgotPasswordModel);

        /// <summary>
        /// Sends the recover password email with no language argument; each implementation picks
        /// the language itself, so callers cannot rely on a particular language here.
        /// </summary>
        public abstract Task<bool> SendRecoverPasswordEmail(Guid applicationId, UserBaseModel user);

        /// <summary>
        /// Sends the recover password email.
        /// </summary>
        /// <param name="applicationId">The application identifier.</param>
        /// <param name="user">The user account.</param>
        /// <param name="language">The language.</param>
        /// <returns></returns>
        public abstract Task<bool> SendRecoverPasswordEmail(Guid applicationId, UserBaseModel user, string language);
    }
}
