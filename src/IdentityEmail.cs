/*
 * Builds and sends the account-creation, set-password and reset-password emails for a user, each
 * carrying a signed token in a callback link. Each send method follows the same steps. It reads
 * the language strings for the email type from an embedded JSON file, fills the application's
 * embedded HTML template with them, substitutes the user's details and the link, and hands the
 * result to the email service client. Missing language files or templates fall back to default
 * subjects and a plain-text body rather than failing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.Extensions.Logging;
using GALREVAN.EmailService.Client;
using GALREVAN.EmailService.Models;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Token;
using GALREVAN.Framework.Hangfire;
using GALREVAN.Identity.Business.Configs;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Models.UserModels;

namespace GALREVAN.Identity.Business
{
    public class IdentityEmail : IIdentityEmail
    {
        private readonly GALREVAN.Identity.Configs.AppSettings _appSettings;
        private readonly AuthenticationSettings _authenticationSettings;
        private readonly IEmailServiceClient _emailService;
        private readonly IUserService _userService;

        public IdentityEmail(
            GALREVAN.Identity.Configs.AppSettings appSettings,
            AuthenticationSettings authenticationSettings,
            IEmailServiceClient emailService,
            IUserService userService,
            ILogger<IdentityEmail> logger)
        {
            _appSettings = appSettings;
            _authenticationSettings = authenticationSettings;
            _emailService = emailService;
            _userService = userService;
        }

        /// <summary>
        /// The send counts as successful only when the email service answers with Code.OK. Any
        /// other code returns false rather than throwing.
        /// </summary>
        public async Task<bool> SendCreateAccountEmail(Guid applicationId, UserBaseModel user, string language = "en")
        {
            var title = "S-ERP - create your password";
            var contents = this.GetLanguageKeyValue(language, "CreateAccount");
            // When the language strings are empty or lack "subject", the hard-coded English title
            // stays.
            if (contents.TryGetValue("subject", out string titleLanguage))
            {
                title = titleLanguage;
            }

            // Account-creation tokens carry level 3 and expire three days after the server's local
            // time. The reset and set-password tokens use level 1 and one day.
            var token = TokenHelpers.CreateToken(new TokenInfo() { ObjectId = user.Id, Level = 3, DateTimeExpired = DateTime.Now.AddDays(3) }, this._authenticationSettings.Jwt.Key);

            var htmlBody = GetEmailContent(applicationId, contents);
            htmlBody = this.ReplaceEmailContent(applicationId, htmlBody, user, token);
            var emailRequest = new EmailRequestModel()
            {
                Recipients = user.Email,
                Subject = title,
                Body = htmlBody
            };

            var result = await this._emailService.SendEmail(applicationId, emailRequest);

            return result.Code == Code.OK;
        }

        [DisableMultipleQueuedItemsFilter]
        public async Task<bool> SendCreateNewPasswordEmail(Guid applicationId, UserBaseModel user, string language)
        {
            var title = "S-ERP - set your password";
            var contents = this.GetLanguageKeyValue(language, "CreateNewPassword");
            if (contents.TryGetValue("subject", out string titleLanguage))
            {
                title = titleLanguage;
            }

            var token = TokenHelpers.CreateToken(new TokenInfo() { ObjectId = user.Id, Level = 1, DateTimeExpired = DateTime.Now.AddDays(1) }, this._authenticationSettings.Jwt.Key);

            var htmlBody = GetEmailContent(applicationId, contents);
            htmlBody = this.ReplaceEmailContent(applicationId, htmlBody, user, token);
            var emailRequest = new EmailRequestModel()
            {
                Recipients = user.Email,
                Subject = title,
                Body = htmlBody
            };

            var result = await this._emailService.SendEmail(applicationId, emailRequest);

            return result.Code == Code.OK;
        }

        [DisableMultipleQueuedItemsFilter]
        public async Task<bool> SendRecoverPasswordEmail(Guid applicationId, ForgotPasswordModel forgotPasswordModel)
        {
            // A missing user raises a plain Exception with message "UserNotFound" before any token
            // is made.
            var user = await this._userService.FindUserByEmailAsync(applicationId, forgotPasswordModel.Email);
            if (user == null)
            {
                throw new Exception("UserNotFound");
            }

            // The stored user entity is mapped to the base model so the language-aware overload
            // below can build the email.
            var baseUser = AutoMapperUtils.AutoMap<IdmUser, UserBaseModel>(user);
            return await this.SendRecoverPasswordEmail(applicationId, baseUser, forgotPasswordModel.Language);
        }

        public async Task<bool> SendRecoverPasswordEmail(Guid applicationId, UserBaseModel user)
        {
            // Without a language, the reset email uses "vn", so it reads the langs.vn.json
            // resource.
            return await this.SendRecoverPasswordEmail(applicationId, user, "vn");
        }

        [DisableMultipleQueuedItemsFilter]
        public async Task<bool> SendRecoverPasswordEmail(Guid applicationId, UserBaseModel user, string language)
        {
            var title = "S-ERP - reset your password";
            var emailLanguage = this.GetLanguageKeyValue(language, "ResetPassword");
            if (emailLanguage.TryGetValue("subject", out string titleLanguage))
            {
                title = titleLanguage;
            }

            var token = TokenHelpers.CreateToken(new TokenInfo() { ObjectId = user.Id, Level = 1, DateTimeExpired = DateTime.Now.AddDays(1) }, this._authenticationSettings.Jwt.Key);

            var htmlBody = GetEmailContent(applicationId, emailLanguage);
            htmlBody = this.ReplaceEmailContent(applicationId, htmlBody, user, token);
            var emailRequest = new EmailRequestModel()
            {
                Recipients = user.Email,
                Subject = title,
                Body = htmlBody
            };

            var result = await this._emailService.SendEmail(applicationId, emailRequest);

            return result.Code == Code.OK;
        }

        /// <summary>
        /// The language entries are placed into the template before ReplaceEmailContent runs. A
        /// language value that itself contains {{username}} or {{callbackUrl}} is therefore filled
        /// in by that later step too.
        /// </summary>
        private string GetEmailContent(Guid applicationId, IDictionary<string, string> languages)
        {
            var emailBody = this.GetEmailBodyTemplate(applicationId);
            foreach (var lang in languages)
            {
                // Each key becomes a {{key}} placeholder. For example, the entry "title" → "Reset"
                // replaces every "{{title}}" in the template. Placeholders with no matching key
                // stay in the body as literal text.
                emailBody = emailBody.Replace("{{" + lang.Key + "}}", lang.Value);
            }

            return emailBody;
        }

        /// <summary>
        /// Every failure falls through to an empty dictionary. This covers a missing resource
        /// (empty text fails JSON parsing), a missing "Email" or email-type property, and
        /// non-string values. Callers then keep their default subject and unfilled placeholders.
        /// </summary>
        private IDictionary<string, string> GetLanguageKeyValue(string language, string emailType)
        {
            try
            {
                JsonDocument languageContent = this.GetLanguageContent(language);

                var content = languageContent.RootElement;
                var email = content.GetProperty("Email");

                var emailContent = email.GetProperty(emailType);

                // The email-type object must be a flat map of string to string, such as
                // {"subject": "...", "title": "..."}.
                return JsonSerializer.Deserialize<Dictionary<string, string>>(emailContent.ToString());
            }
            catch (Exception)
            {
            }

            return new Dictionary<string, string>();
        }

        private JsonDocument GetLanguageContent(string language)
        {
            // With language "en", this looks up the embedded resource
            // "GALREVAN.Identity.Business.langs.en.json". The language value is used verbatim, so
            // it must match the resource's file name exactly.
            string resourceName = $"GALREVAN.Identity.Business.langs.{language}.json";
            
            string fileContent = this.GetManifestResource(resourceName);

            return JsonDocument.Parse(fileContent);
        }

        private string ReplaceEmailContent(Guid applicationId, string htmlBody, UserBaseModel user, string token)
        {
            var recoverPassworkLink = this._appSettings.RecoverPassworkLink;
            // A per-application link overrides the default only when its ApplicationId string
            // equals Guid.ToString(). That is the lowercase hyphenated form, so configured ids
            // must be written the same way to match.
            var recoverLink = this._appSettings.RecoverPassworkLinks.FirstOrDefault(x => x.ApplicationId == applicationId.ToString());
            if (recoverLink != null)
            {
                recoverPassworkLink = recoverLink.Link;
            }

            // User fields are HTML-encoded because they land in an HTML body. The callback URL is
            // the configured link with the raw token appended directly, so the link must end where
            // the token should start, for example with "?token=".
            return htmlBody
                .Replace("{{username}}", WebUtility.HtmlEncode(user.UserName))
                .Replace("{{name}}", WebUtility.HtmlEncode(user.Name))
                .Replace("{{avatar}}", WebUtility.HtmlEncode(user.AvatarUrl))
                .Replace("{{callbackUrl}}", recoverPassworkLink + token);
        }

        private string GetEmailBodyTemplate(Guid applicationId)
        {
            var templateFileName = this._appSettings.ForgotPasswordEmailTemplate;
            // The template override is chosen the same way as the callback link, by exact string
            // match on the application id.
            var actualTemplate = this._appSettings.ForgotPasswordEmailTemplates.FirstOrDefault(x => x.ApplicationId == applicationId.ToString());
            if (actualTemplate != null)
            {
                templateFileName = actualTemplate.Template;
            }

            // The configured file name is appended to the embedded-resource prefix, so it must
            // include its extension.
            string resourceName = $"GALREVAN.Identity.Business.EmailTemplate.{templateFileName}";
            var htmlBodyTemplate = this.GetManifestResource(resourceName);
            if (!string.IsNullOrWhiteSpace(htmlBodyTemplate))
            {
                return htmlBodyTemplate;
            }

            // This plain-text body is used when no embedded template exists or the template is
            // blank. It keeps the same placeholders so the later replacements still apply.
            return "Hi {{username}},\n{{title}}\n{{content}}\n{{button-text}}\n{{callbackUrl}}\n";
        }

        private string GetManifestResource(string resourceName)
        {
            var fileContent = string.Empty;
            var assembly = Assembly.GetExecutingAssembly();

            // GetManifestResourceStream returns null for an unknown name. That case yields an
            // empty string instead of throwing, and callers treat empty text as "not found".
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    return fileContent;
                }

                using (var reader = new StreamReader(stream))
                {
                    fileContent = reader.ReadToEnd();
                }
            }

            return fileContent;
        }
    }
}
