/*
 * Builds the subject and body text for three account emails: create account, create new password
 * and reset password. A subject comes from the "subject" key of the matching "Email" section in an
 * embedded JSON language resource, or from a fixed English text. A body starts from a template
 * picked per application in AppSettings and read from an embedded resource. The language texts are
 * substituted first, then the user fields and a callback link carrying a signed token. Apart from
 * the injected settings it keeps no state, and every call reads and parses the language resource
 * again.
 */
using Microsoft.Extensions.Configuration;
using GALREVAN.Framework.ApiUtils.Authentication.AuthConfigs;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Token;
using GALREVAN.Identity.Configs;
using GALREVAN.Identity.Models;
using GALREVAN.Identity.Models.UserModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace GALREVAN.Identity.Business
{
    /// <summary>
    /// Every step is virtual, so a subclass can replace one stage, such as where templates are read
    /// from, and keep the rest of the pipeline.
    /// </summary>
    public class DefaultIdentityEmailBuilder : IIdentityEmailBuilder
    {
        /// <summary>
        /// The application settings, section "AppSettings".
        /// </summary>
        protected readonly AppSettings _appSettings;

        /// <summary>
        /// Section "Authentication" configuration to store Secret Key for API.
        /// </summary>
        protected readonly AuthenticationSettings _authenticationSettings;

        public DefaultIdentityEmailBuilder(AppSettings appSettings,
                                            AuthenticationSettings authenticationSettings)
        {
            _appSettings = appSettings;
            _authenticationSettings = authenticationSettings;
        }

        /// <summary>
        /// If the language file or its "CreateAccount" section cannot be read, or it has no
        /// "subject" key, the fallback subject applies.
        /// </summary>
        public virtual string BuildCreateAccountEmailSubject(Guid applicationId, UserBaseModel user, string language)
        {
            string subject = "S-ERP - create your password";

            // A missing language file, section or key all give an empty dictionary or a failed
            // lookup, so the fixed English subject is kept.
            if (GetLanguageKeyValue(language, "CreateAccount").TryGetValue("subject", out string actualSubject))
            {
                subject = actualSubject;
            }

            return subject;
        }

        public virtual string BuildCreateAccountEmailBody(Guid applicationId, UserBaseModel user, string language)
        {
            IDictionary<string, string> languages = GetLanguageKeyValue(language, "CreateAccount");

            // Account-creation links carry a level 3 token that expires three days from now in
            // server local time, unlike the one-day level 1 tokens of the two password emails.
            string token = TokenHelpers.CreateToken(new Framework.Common.Token.TokenInfo { ObjectId = user.Id, Level = 3, DateTimeExpired = DateTime.Now.AddDays(3) }, _authenticationSettings.Jwt.Key);

            // A missing language file gives no texts, so the template keeps its placeholders.
            string template = GetEmailContent(applicationId, languages);

            // Language texts are substituted before user fields, so a text such as "Hello
            // {{name}}" still has its placeholder filled in this step.
            template = ReplaceEmailContent(applicationId, template, user, token);

            return template;
        }

        public virtual string BuildCreateNewPasswordEmailSubject(Guid applicationId, UserBaseModel user, string language)
        {
            string subject = "S-ERP - set your password";

            if (GetLanguageKeyValue(language, "CreateNewPassword").TryGetValue("subject", out string actualSubject))
            {
                subject = actualSubject;
            }

            return subject;
        }

        public virtual string BuildCreateNewPasswordEmailBody(Guid applicationId, UserBaseModel user, string language)
        {
            IDictionary<string, string> languages = GetLanguageKeyValue(language, "CreateNewPassword");

            // Same level and lifetime as the tokens PasswordRecoveryTokenProvider issues: level 1,
            // expiring one day after creation.
            string token = TokenHelpers.CreateToken(new Framework.Common.Token.TokenInfo { ObjectId = user.Id, Level = 1, DateTimeExpired = DateTime.Now.AddDays(1) }, _authenticationSettings.Jwt.Key);

            string template = GetEmailContent(applicationId, languages);

            template = ReplaceEmailContent(applicationId, template, user, token);

            return template;
        }

        public virtual string BuildRecoverPasswordEmailSubject(Guid applicationId, UserBaseModel user, string language)
        {
            string subject = "S-ERP - reset your password";

            // The reset email reads the "ResetPassword" section, not a section named after the
            // recover methods.
            if (GetLanguageKeyValue(language, "ResetPassword").TryGetValue("subject", out string actualSubject))
            {
                subject = actualSubject;
            }

            return subject;
        }

        public virtual string BuildRecoverPasswordEmailBody(Guid applicationId, UserBaseModel user, string language)
        {
            IDictionary<string, string> languages = GetLanguageKeyValue(language, "ResetPassword");

            string token = TokenHelpers.CreateToken(new Framework.Common.Token.TokenInfo { ObjectId = user.Id, Level = 1, DateTimeExpired = DateTime.Now.AddDays(1) }, _authenticationSettings.Jwt.Key);

            string template = GetEmailContent(applicationId, languages);

            template = ReplaceEmailContent(applicationId, template, user, token);

            return template;
        }

        /// <summary>
        /// The language picks an embedded resource by name, so "en" loads
        /// GALREVAN.Identity.Business.langs.en.json; an unknown name gives a null stream and an
        /// exception that GetLanguageKeyValue turns into no texts.
        /// </summary>
        protected virtual JsonDocument GetLanguageContent(string language)
        {
            string languageFile = $"GALREVAN.Identity.Business.langs.{language}.json";
            // Parsing throws on malformed JSON as well as on a missing resource; both reach the
            // catch in GetLanguageKeyValue.
            return JsonDocument.Parse(GetManifestResource(languageFile));
        }

        protected virtual string ReplaceEmailContent(Guid applicationId, string htmlBody, UserBaseModel user, string token)
        {
            string resetPasswordLink = _appSettings.RecoverPassworkLink;
            // ApplicationId in the settings is compared as a string with Guid.ToString(), which is
            // lowercase with hyphens, so a configured id in uppercase never matches and the
            // default link is used.
            RecoverPassworkLink recoverLink = _appSettings.RecoverPassworkLinks.FirstOrDefault(x => x.ApplicationId == applicationId.ToString());

            if (recoverLink != null)
            {
                resetPasswordLink = recoverLink.Link;
            }

            StringBuilder template = new(htmlBody);
            // User-supplied fields are HTML-encoded because the template is HTML.
            template.Replace("{{username}}", WebUtility.HtmlEncode(user.UserName));
            template.Replace("{{name}}", WebUtility.HtmlEncode(user.Name));
            template.Replace("{{avatar}}", WebUtility.HtmlEncode(user.AvatarUrl));
            // The token is appended as is, so the configured link must end exactly where the token
            // goes, for example with a query parameter name followed by "=".
            template.Replace("{{callbackUrl}}", $"{resetPasswordLink}{token}");

            return template.ToString();
        }

        protected virtual string GetEmailBodyTemplate(Guid applicationId)
        {
            string defaultTemplate = _appSettings.ForgotPasswordEmailTemplate;
            // Per-application override uses the same lowercase string match as the link lookup;
            // without a match the global ForgotPasswordEmailTemplate applies.
            ForgotPasswordEmailTemplate actualTemplate = _appSettings.ForgotPasswordEmailTemplates.FirstOrDefault(x => x.ApplicationId == applicationId.ToString());

            if (actualTemplate != null)
            {
                defaultTemplate = actualTemplate.Template;
            }

            // The configured template name is a file name under the EmailTemplate resource folder,
            // for example "reset.html" becomes GALREVAN.Identity.Business.EmailTemplate.reset.html.
            string resourceName = $"GALREVAN.Identity.Business.EmailTemplate.{defaultTemplate}";
            string template = GetManifestResource(resourceName);

            if (!string.IsNullOrWhiteSpace(template))
            {
                return template;
            }

            // Used only when the resource exists but is blank. In this interpolated string each
            // doubled brace becomes one brace, so it yields the literal placeholders such as
            // {{username}} for the later replacements to fill.
            return $"Hi {{{{username}}}},\r\n{{{{title}}}}\r\n{{{{content}}}}\r\n{{{{button-text}}}}\r\n{{{{callbackUrl}}}}\r\n";
        }

        protected virtual string GetManifestResource(string resourceName)
        {
            var content = string.Empty;
            // An unknown resource name returns a null stream, and the StreamReader constructor
            // then throws, so callers get an exception rather than empty text.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            using (var reader = new StreamReader(stream))
            {
                content = reader.ReadToEnd();
            }

            return content;
        }

        protected virtual string GetEmailContent(Guid applicationId, IDictionary<string, string> languages)
        {
            string template = GetEmailBodyTemplate(applicationId);

            // Each key is wrapped as a placeholder: key "title" becomes "{{title}}". The "subject"
            // key is included too, so a {{subject}} placeholder in the body is filled.
            foreach (KeyValuePair<string, string> lang in languages)
            {
                template = template.Replace($"{{{{{lang.Key}}}}}", lang.Value);
            }

            return template;
        }

        protected virtual IDictionary<string, string> GetLanguageKeyValue(string language, string emailType)
        {
            try
            {
                using JsonDocument languageContent = GetLanguageContent(language);
                JsonElement languageElement = languageContent.RootElement;
                // GetProperty throws when "Email" or the requested section is absent, which the
                // catch below turns into no texts.
                JsonElement emailContent = languageElement.GetProperty("Email");
                emailContent = emailContent.GetProperty(emailType);

                // Every value in the section must be a JSON string; numbers or nested objects make
                // deserialization throw, which the catch turns into no texts.
                return JsonSerializer.Deserialize<Dictionary<string, string>>(emailContent.ToString());
            }
            catch (Exception)
            {
                // Returns an empty dictionary instead of failing, so the callers fall back to the
                // default subject and the unfilled template.
                return new Dictionary<string, string>();
            }
        }
    }
}
