using System.Collections.Generic;

namespace GALREVAN.Identity.Configs
{
    /// <summary>
    /// The "AppSettings" configuration section. RecoverPassworkLink and
    /// ForgotPasswordEmailTemplate are the defaults; the lists give per-application overrides.
    /// </summary>
    public class AppSettings
    {
        public string RecoverPassworkLink { get; set; }
        public List<RecoverPassworkLink> RecoverPassworkLinks { get; set; } = new();
        public string ForgotPasswordEmailTemplate { get; set; }
        public List<ForgotPasswordEmailTemplate> ForgotPasswordEmailTemplates { get; set; } = new();
    }

    /// <summary>
    /// The password recovery link of one application; the token is appended to Link.
    /// </summary>
    public class RecoverPassworkLink
    {
        public string ApplicationId { get; set; }
        public string Link { get; set; }
    }

    /// <summary>
    /// The forgot-password mail template (a file name) of one application.
    /// </summary>
    public class ForgotPasswordEmailTemplate
    {
        public string ApplicationId { get; set; }
        public string Template { get; set; }
    }
}
