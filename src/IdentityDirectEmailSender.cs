using AutoMapper;
using Microsoft.Extensions.Logging;
using GALREVAN.EmailService.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Hangfire;
using GALREVAN.Identity.Business;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Models.UserModels;
using System;
using System.Threading.Tasks;

namespace GALREVAN.Identity.Business
{
    /// <summary>
    /// IdentityDirectEmailSender.
    /// </summary>
    /// <seealso cref="GALREVAN.Identity.Business.IdentityBaseEmailSendingService" />
    /// <seealso cref="GALREVAN.Identity.Business.IIdentityEmail" />
    public class IdentityDirectEmailSender : IdentityBaseEmailSendingService, IIdentityEmail
    {
        /// <summary>
        /// The email service.
        /// </summary>
        private readonly IEmailService _emailService;

        /// <summary>
        /// The email builder
        /// </summary>
        private readonly IIdentityEmailBuilder _emailBuilder;

        /// <summary>
        /// The user service
        /// </summary>
        private readonly IUserService _userService;

        /// <summary>
        /// Initializes a new instance of the <see cref="IdentityDirectEmailSender" /> class.
        /// </summary>
        /// <param name="emailService">The email service.</param>
        /// <param name="userService">The user service.</param>
        /// <param name="emailBuilder">The email builder.</param>
        /// <param name="logger">The logger.</param>
        public IdentityDirectEmailSender(IEmailService emailService, 
                            IUserService userService,
                            IIdentityEmailBuilder emailBuilder,
                            ILogger<IdentityDirectEmailSender> logger)
        {
            // The logger parameter is accepted for dependency injection but not stored, so nothing
            // in this class writes log output.
            _emailService = emailService;
            _userService = userService;
            _emailBuilder = emailBuilder;
        }

        /// <summary>
        /// Sends the create account email.
        /// </summary>
        /// <param name="applicationId">The application identifier.</param>
        /// <param name="user">The user.</param>
        /// <param name="language">The language.</param>
        /// <returns></returns>
        public override async Task<bool> SendCreateAccountEmail(Guid applicationId, UserBaseModel user, string language = "en")
        {
            // Subject and body are built separately, so the language file is read and parsed once
            // for each of them.
            string subject = _emailBuilder.BuildCreateAccountEmailSubject(applicationId, user, language);
            string body = _emailBuilder.BuildCreateAccountEmailBody(applicationId, user, language);

            // The result is whatever the email service reports; exceptions from the builder or the
            // email service propagate to the caller rather than becoming false.
            return await _emailService.SendEmail(applicationId, user.Email, subject, body);
        }

        /// <summary>
        /// Sends the create new password email.
        /// </summary>
        /// <param name="applicationId">The application identifier.</param>
        /// <param name="user">The user.</param>
        /// <param name="language">The language.</param>
        /// <returns></returns>
        [DisableMultipleQueuedItemsFilter]
        public override async Task<bool> SendCreateNewPasswordEmail(Guid applicationId, UserBaseModel user, string language)
        {
            string subject = _emailBuilder.BuildCreateNewPasswordEmailSubject(applicationId, user, language);
            string body = _emailBuilder.BuildCreateNewPasswordEmailBody(applicationId, user, language);

            return await _emailService.SendEmail(applicationId, user.Email, subject, body);
        }

        /// <summary>
        /// Sends the recover password email.
        /// </summary>
        /// <param name="applicationId">The application identifier.</param>
        /// <param name="forgotPasswordModel">The forgot password model.</param>
        /// <returns></returns>
        [DisableMultipleQueuedItemsFilter]
        public override async Task<bool> SendRecoverPasswordEmail(Guid applicationId, ForgotPasswordModel forgotPasswordModel)
        {
            // The lookup is scoped to the application, so the same email under another application
            // does not match.
            IdmUser user = await _userService.FindUserByEmailAsync(applicationId, forgotPasswordModel.Email);

            if (user == null)
            {
                // An unknown email fails with an exception carrying the message "UserNotFound"
                // instead of returning false, so callers must catch it to tell this case apart
                // from a send failure.
                throw new Exception("UserNotFound");
            }

            // Maps the database entity to the model the builder expects, then delegates to the
            // language-aware overload.
            UserBaseModel userModel = AutoMapperUtils.AutoMap<IdmUser, UserBaseModel>(user);
            return await SendRecoverPasswordEmail(applicationId, userModel, forgotPasswordModel.Language);
        }

        /// <summary>
        /// Sends the recover password email.
        /// </summary>
        /// <param name="applicationId">The application identifier.</param>
        /// <param name="user">The user.</param>
        /// <returns></returns>
        public override async Task<bool> SendRecoverPasswordEmail(Guid applicationId, UserBaseModel user)
        {
            // With no language given, recovery emails use the "vn" language file, unlike
            // SendCreateAccountEmail whose default is "en".
            return await SendRecoverPasswordEmail(applicationId, user, "vn");
        }

        /// <summary>
        /// Sends the recover password email.
        /// </summary>
        /// <param name="applicationId">The application identifier.</param>
        /// <param name="user">The user.</param>
        /// <param name="language">The language.</param>
        /// <returns></returns>
        [DisableMultipleQueuedItemsFilter]
        public override async Task<bool> SendRecoverPasswordEmail(Guid applicationId, UserBaseModel user, string language)
        {
            string subject = _emailBuilder.BuildRecoverPasswordEmailSubject(applicationId, user, language);
            string body = _emailBuilder.BuildRecoverPasswordEmailBody(applicationId, user, language);

            return await _emailService.SendEmail(applicationId, user.Email, subject, body);
        }
    }
}
