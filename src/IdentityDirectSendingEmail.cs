/*
 * Sends identity emails in-process through IEmailService and returns the bool that service
 * reports. It derives from IdentityBaseEmailSendingService and overrides its send methods, so
 * callers holding the base type reach these implementations. Subject and body come from the email
 * builder for the requested language. The forgot-password path looks the user up by email and
 * then, like the overload without a language, calls the three-argument recovery method.
 */
using Newtonsoft.Json;
using GALREVAN.EmailService.Business;
using GALREVAN.EmailService.Client;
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
using GALREVAN.EmailService.Models.IntegrationEvents;
using GALREVAN.Identity.Configs;

namespace GALREVAN.Identity.Business
{
    /// <summary>
    /// Unlike the client and queue variants, this class builds no request model or event; it passes
    /// recipient, subject and body as separate arguments.
    /// </summary>
    public class IdentityDirectSendingEmail : IdentityBaseEmailSendingService, IIdentityEmail
    {
        private readonly IEmailService _emailService;
        private readonly IIdentityEmailBuilder _emailBuilder;
        private readonly IUserService _userService;

        public IdentityDirectSendingEmail(
            IEmailService emailService,
            IUserService userService,
            IIdentityEmailBuilder emailBuilder,
            ILogger<IdentityDirectSendingEmail> logger)
        {
            _emailService = emailService;
            _userService = userService;
            _emailBuilder = emailBuilder;
        }

        /// <summary>
        /// The override keeps the "en" default; the success flag comes straight from
        /// IEmailService.SendEmail with no result-code check.
        /// </summary>
        public override async Task<bool> SendCreateAccountEmail(Guid applicationId, UserBaseModel user, string language = "en")
        {
            var subject = _emailBuilder.BuildCreateAccountEmailSubject(applicationId, user, language);
            var body = _emailBuilder.BuildCreateAccountEmailBody(applicationId, user, language);

            // Exceptions from the builder or the email service are not caught here and propagate
            // to the caller.
            return await _emailService.SendEmail(applicationId, user.Email, subject, body);
        }

        [DisableMultipleQueuedItemsFilter]
        public override async Task<bool> SendCreateNewPasswordEmail(Guid applicationId, UserBaseModel user, string language)
        {
            var subject = _emailBuilder.BuildCreateNewPasswordEmailSubject(applicationId, user, language);
            var body = _emailBuilder.BuildCreateNewPasswordEmailBody(applicationId, user, language);

            return await _emailService.SendEmail(applicationId, user.Email, subject, body);
        }

        [DisableMultipleQueuedItemsFilter]
        public override async Task<bool> SendRecoverPasswordEmail(Guid applicationId, ForgotPasswordModel forgotPasswordModel)
        {
            // The lookup is scoped to applicationId; a null result means no user with that email
            // in this application.
            var idmUser = await _userService.FindUserByEmailAsync(applicationId, forgotPasswordModel.Email);

            if (idmUser == null)
            {
                // A missing user is reported by throwing Exception("UserNotFound"), not by
                // returning false.
                throw new Exception("UserNotFound");
            }

            // The entity is mapped to UserBaseModel so the shared three-argument method can build
            // the email.
            var user = AutoMapperUtils.AutoMap<IdmUser, UserBaseModel>(idmUser);
            return await SendRecoverPasswordEmail(applicationId, user, forgotPasswordModel.Language);
        }

        public override async Task<bool> SendRecoverPasswordEmail(Guid applicationId, UserBaseModel user)
        {
            // Defaults the language to "vn" when none is supplied.
            return await SendRecoverPasswordEmail(applicationId, user, "vn");
        }

        /// <summary>
        /// Send the recover password email for <paramref name="user" />
        /// </summary>
        [DisableMultipleQueuedItemsFilter]
        public override async Task<bool> SendRecoverPasswordEmail(Guid applicationId, UserBaseModel user, string language)
        {
            var subject = _emailBuilder.BuildRecoverPasswordEmailSubject(applicationId, user, language);
            var body = _emailBuilder.BuildRecoverPasswordEmailBody(applicationId, user, language);

            // user.Email is the only recipient; the bool is whatever the in-process service
            // reports.
            return await _emailService.SendEmail(applicationId, user.Email, subject, body);
        }
    }
}
