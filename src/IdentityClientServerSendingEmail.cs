/*
 * Sends identity-related emails (account creation, new password, password recovery) through the
 * remote email service client and reports success as a bool. Each send method asks the email
 * builder for a subject and body in the requested language. It wraps them, with the user's email
 * address, in an EmailRequestModel and passes that to the client along with the application id.
 * The forgot-password entry point first resolves the user by email. It then joins the
 * default-language overload in calling the same three-argument recovery method, so every recovery
 * path ends in one send routine.
 */
using Newtonsoft.Json;
using GALREVAN.EmailService.Client;
using GALREVAN.EmailService.Models;
using GALREVAN.EmailService.Models.IntegrationEvents;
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
using GALREVAN.Identity.Configs;

namespace GALREVAN.Identity.Business
{
    /// <summary>
    /// Implements IIdentityEmail on top of IEmailServiceClient; the constructor only stores its
    /// dependencies and performs no calls.
    /// </summary>
    public class IdentityClientServerSendingEmail : IIdentityEmail
    {
        private readonly AppSettings _appSettings;
        private readonly AuthenticationSettings _authenticationSettings;
        private readonly IEmailServiceClient _emailService;
        private readonly IIdentityEmailBuilder _emailBuilder;
        private readonly IUserService _userService;

        public IdentityClientServerSendingEmail(
            AppSettings appSettings,
            AuthenticationSettings authenticationSettings,
            IEmailServiceClient emailService,
            IUserService userService,
            IIdentityEmailBuilder emailBuilder,
            ILogger<IdentityDirectSendingEmail> logger)
        {
            _appSettings = appSettings;
            _authenticationSettings = authenticationSettings;
            _emailService = emailService;
            _userService = userService;
            _emailBuilder = emailBuilder;
        }

        public virtual async Task<bool> SendCreateAccountEmail(Guid applicationId, UserBaseModel user, string language = "en")
        {
            // Subject and body are built in two separate builder calls with identical arguments;
            // language is "en" when the caller omits it.
            var subject = _emailBuilder.BuildCreateAccountEmailSubject(applicationId, user, language);
            var body = _emailBuilder.BuildCreateAccountEmailBody(applicationId, user, language);

            var email = new EmailRequestModel
            {
                Recipients = user.Email,
                Subject = subject,
                Body = body
            };

            // The client is awaited directly with no try/catch, so an exception thrown by the
            // client reaches the caller instead of becoming false.
            var result = await _emailService.SendEmail(applicationId, email);

            // Only Code.OK counts as success; any other result code becomes false, so callers must
            // check the return value.
            return result.Code == Code.OK;
        }

        [DisableMultipleQueuedItemsFilter]
        public virtual async Task<bool> SendCreateNewPasswordEmail(Guid applicationId, UserBaseModel user, string language)
        {
            var subject = _emailBuilder.BuildCreateNewPasswordEmailSubject(applicationId, user, language);
            var body = _emailBuilder.BuildCreateNewPasswordEmailBody(applicationId, user, language);

            var email = new EmailRequestModel
            {
                Recipients = user.Email,
                Subject = subject,
                Body = body
            };

            var result = await _emailService.SendEmail(applicationId, email);

            return result.Code == Code.OK;
        }

        [DisableMultipleQueuedItemsFilter]
        public virtual async Task<bool> SendRecoverPasswordEmail(Guid applicationId, ForgotPasswordModel forgotPasswordModel)
        {
            // Recovery by email starts with a lookup scoped to applicationId, so the same address
            // under another application is not found.
            var idmUser = await _userService.FindUserByEmailAsync(applicationId, forgotPasswordModel.Email);

            if (idmUser == null)
            {
                // An unknown email throws a plain Exception with the message "UserNotFound"
                // instead of returning false.
                throw new Exception("UserNotFound");
            }

            // The entity is mapped to UserBaseModel so the builder and the three-argument overload
            // receive the same type as the other entry points.
            var user = AutoMapperUtils.AutoMap<IdmUser, UserBaseModel>(idmUser);
            return await SendRecoverPasswordEmail(applicationId, user, forgotPasswordModel.Language);
        }

        [DisableMultipleQueuedItemsFilter]
        public virtual async Task<bool> SendRecoverPasswordEmail(Guid applicationId, UserBaseModel user)
        {
            // Callers that pass no language get "vn", unlike SendCreateAccountEmail, whose default
            // is "en".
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

            var email = new EmailRequestModel
            {
                Recipients = user.Email,
                Subject = subject,
                Body = body
            };

            // Recipients carries the single user.Email string; the result code is checked the same
            // way as in the other send methods.
            var result = await _emailService.SendEmail(applicationId, email);

            return result.Code == Code.OK;
        }
    }
}
