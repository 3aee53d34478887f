/*
 * Builds the same emails as DefaultIdentityEmailBuilder, but reads the body template from a file
 * on disk instead of an embedded resource. Language texts, user fields and tokens are handled by
 * the inherited methods.
 */
using Microsoft.Extensions.Configuration;
using GALREVAN.Framework.ApiUtils.Authentication.AuthConfigs;
using GALREVAN.Framework.Common;
using GALREVAN.Identity.Configs;
using GALREVAN.Identity.Models;
using GALREVAN.Identity.Models.UserModels;
using System;
using System.IO;
using System.Linq;

namespace GALREVAN.Identity.Business
{
    public class PhysicalStorageIdentityEmailBuilder : DefaultIdentityEmailBuilder, IIdentityEmailBuilder
    {
        public PhysicalStorageIdentityEmailBuilder(AppSettings appSettings,
                                                AuthenticationSettings authenticationSettings) : base(appSettings, authenticationSettings)
        {
        }

        protected override string GetEmailBodyTemplate(Guid applicationId)
        {
            string defaultTemplate = _appSettings.ForgotPasswordEmailTemplate;
            ForgotPasswordEmailTemplate actualTemplate = _appSettings.ForgotPasswordEmailTemplates.FirstOrDefault(x => x.ApplicationId == applicationId.ToString());

            if (actualTemplate != null)
            {
                defaultTemplate = actualTemplate.Template;
            }

            // The relative path is resolved against the process's current working directory, not
            // the assembly location.
            string templatePath = $"EmailTemplate/{defaultTemplate}";

            // A missing file throws here instead of reaching the fallback below; only an empty or
            // whitespace file gets the built-in template.
            string template = File.ReadAllText(templatePath);

            if (!string.IsNullOrWhiteSpace(template))
            {
                return template;
            }

            // Yields literal placeholders such as {{username}}, which the inherited replacement
            // steps fill in.
            return $"Hi {{{{username}}}},\r\n{{{{title}}}}\r\n{{{{content}}}}\r\n{{{{button-text}}}}\r\n{{{{callbackUrl}}}}\r\n";
        }
    }
}
