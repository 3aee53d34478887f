/*
 * Hands identity emails to a message broker instead of sending them. Each send method builds
 * subject and body with the email builder, wraps them in an EmailSendingEvent and publishes it
 * through Convey's IBusPublisher. A true result means only that publishing finished without
 * throwing; delivery depends on whatever consumes the event. Exceptions thrown while the event is
 * built or published become false, but errors from the builder or the user lookup still propagate.
 * All recovery overloads end in the three-argument method.
 */
using Newtonsoft.Json;
using GALREVAN.EmailService.Models;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Hangfire;
using GALREVAN.Framework.Models;
using GALREVAN.Identity.Business.Configs;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Models.UserModels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Threading.Tasks;
using Convey.MessageBrokers;
using GALREVAN.EmailService.Models.IntegrationEvents;
using GALREVAN.Identity.Business;
using GALREVAN.Identity.Configs;

namespace GALREVAN.Identity.Business
{
    /// <summary>
    /// Implements IIdentityEmail by publishing events; the constructor stores its dependencies and
    /// publishes nothing.
    /// </summary>
    public class IdentityQueueSendingEmail : IIdentityEmail
    {
        private readonly AppSettings _appSettings;
        private readonly AuthenticationSettings _authenticationSettings;
        private readonly IBusPublisher _publisher;
        private readonly IIdentityEmailBuilder _emailBuilder;
        private readonly IUserService _userService;

        public IdentityQueueSendingEmail(
            AppSettings appSettings,
            AuthenticationSettings authenticationSettings,
            IBusPublisher publisher,
            IUserService userService,
            IIdentityEmailBuilder emailBuilder,
            ILogger<IdentityQueueSendingEmail> logger)
        {
            _appSettings = appSettings;
            _authenticationSettings = authenticationSettings;
            _userService = userService;
            _emailBuilder = emailBuilder;
            _publisher = publisher;
        }

        public virtual async Task<bool> SendCreateAccountEmail(Guid applicationId, UserBaseModel user, string language = "en")
        {
            // Subject and body are built before the try block, so a builder exception escapes the
            // method rather than producing false.
            var subject = _emailBuilder.BuildCreateAccountEmailSubject(applicationId, user, language);
            var body = _emailBuilder.BuildCreateAccountEmailBody(applicationId, user, language);

            try
            {
                // Each event gets a new Guid and local DateTime.Now, so two calls for the same
                // user publish two distinct events; the second argument is always string.Empty and
                // the fixed string "IdentitySendEmail" is passed for every email type.
                var payload = new EmailSendingEvent(applicationId, string.Empty, user.Email, subject, body, Guid.NewGuid(), "IdentitySendEmail", DateTime.Now);
                // Publishing is awaited, so true is returned only after PublishAsync completes
                // without an exception.
                await _publisher.PublishAsync(payload);
            }
            catch (Exception)
            {
                // The caught exception is not kept; the caller sees only false and cannot tell
                // whether event creation or publishing failed.
                return false;
            }

            return true;
        }

        [DisableMultipleQueuedItemsFilter]
        public virtual async Task<bool> SendCreateNewPasswordEmail(Guid applicationId, UserBaseModel user, string language)
        {
            var subject = _emailBuilder.BuildCreateNewPasswordEmailSubject(applicationId, user, language);
            var body = _emailBuilder.BuildCreateNewPasswordEmailBody(applicationId, user, language);

            try
            {
                // The payload has the same shape as the create-account event, so the event itself
                // does not tell the two email types apart.
                var payload = new EmailSendingEvent(applicationId, string.Empty, user.Email, subject, body, Guid.NewGuid(), "IdentitySendEmail", DateTime.Now);
                await _publisher.PublishAsync(payload);
            }
            catch (Exception)
            {
                // Publishing failures return false in the same way as in SendCreateAccountEmail.
                return false;
            }

            return true;
        }

        [DisableMultipleQueuedItemsFilter]
        public virtual async Task<bool> SendRecoverPasswordEmail(Guid applicationId, ForgotPasswordModel forgotPasswordModel)
        {
            // The user is looked up by email within applicationId before anything is published.
            var idmUser = await _userService.FindUserByEmailAsync(applicationId, forgotPasswordModel.Email);

            if (idmUser == null)
            {
                // An unknown email throws Exception("UserNotFound"), so this overload can throw
                // even though publishing failures return false.
                throw new Exception("UserNotFound");
            }

            // The entity is mapped to UserBaseModel, the type the builder and the three-argument
            // overload take.
            var user = AutoMapperUtils.AutoMap<IdmUser, UserBaseModel>(idmUser);
            return await SendRecoverPasswordEmail(applicationId, user, forgotPasswordModel.Language);
        }

        [DisableMultipleQueuedItemsFilter]
        public virtual async Task<bool> SendRecoverPasswordEmail(Guid applicationId, UserBaseModel user)
        {
            // Callers that give no language get "vn".
            return await SendRecoverPasswordEmail(applicationId, user, "vn");
        }

        /// <summary>
        /// Send the recover password email for <paramref name="user" />
        /// </summary>
        [DisableMultipleQueuedItemsFilter]
        public virtual async Task<bool> SendRecoverPasswordEmail(Guid applicationId, UserBaseModel user, string language)
        {
            var subject = _emailBuilder.BuildRecoverPasswordEmailSubject(applicationId, user, language);
            var body = _emailBuilder.BuildRecoverPasswordEmailBody(applicationId, user, language);

            try
            {
                // Recovery emails are published with the same fixed arguments as the other two
                // email types.
                var payload = new EmailSendingEvent(applicationId, string.Empty, user.Email, subject, body, Guid.NewGuid(), "IdentitySendEmail", DateTime.Now);
                await _publisher.PublishAsync(payload);
            }
            catch (Exception)
            {
                // Publishing failure yields false; no retry is attempted here.
                return false;
            }

            return true;
        }
    }
}
