// Stand-in for the outside e-mail service (GALREVAN.EmailService.*): its request model and event, the remote
// client and the in-process service; both send through System.Net.Mail.SmtpClient as EmailSettings names.

using System.Net;
using System.Net.Mail;
using GALREVAN.EmailService.Configuration.Models.EmailModels;
using GALREVAN.EmailService.Models;
using GALREVAN.Framework.Common.Responses;
using GALREVAN.Framework.Models;

namespace GALREVAN.EmailService.Configuration.Models.EmailModels
{
    /// <summary>
    /// Where mail goes: into PickupDirectory (one .eml file per message; a relative path is under the app folder,
    /// created when missing) when it is set, else to the SMTP Host. Bound from the "EmailSettings" section.
    /// </summary>
    public class EmailSettings
    {
        public string Host { get; set; } = "127.0.0.1";
        public int Port { get; set; } = 25;
        public bool EnableSsl { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string From { get; set; } = "noreply@localhost";
        public string PickupDirectory { get; set; }
    }

    internal static class SmtpMail
    {
        /// <summary>Sends an HTML mail to recipients (comma-separated addresses); errors are thrown.</summary>
        public static async Task SendAsync(EmailSettings settings, string recipients, string subject, string body)
        {
            using var message = new MailMessage { From = new MailAddress(settings.From), Subject = subject, Body = body, IsBodyHtml = true };
            message.To.Add(recipients);
            using var client = string.IsNullOrEmpty(settings.PickupDirectory)
                ? new SmtpClient(settings.Host, settings.Port)
                {
                    EnableSsl = settings.EnableSsl,
                    Credentials = settings.UserName == null ? null : new NetworkCredential(settings.UserName, settings.Password)
                }
                : new SmtpClient { DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory, PickupDirectoryLocation = Directory.CreateDirectory(Path.GetFullPath(settings.PickupDirectory, AppContext.BaseDirectory)).FullName };
            await client.SendMailAsync(message);
        }
    }
}

namespace GALREVAN.EmailService.Models
{
    public class EmailRequestModel
    {
        /// <summary>Comma-separated addresses.</summary>
        public string Recipients { get; set; }
        public string Subject { get; set; }
        /// <summary>HTML.</summary>
        public string Body { get; set; }
    }
}

namespace GALREVAN.EmailService.Models.IntegrationEvents
{
    /// <summary>Asks the e-mail service to send a mail; Sender empty means its default sender.</summary>
    public record EmailSendingEvent(Guid ApplicationId, string Sender, string Recipients, string Subject, string Body,
        Guid Id, string Source, DateTime CreatedOn);
}

namespace GALREVAN.EmailService.Client
{
    public interface IEmailServiceClient
    {
        /// <summary>Code 200 when the mail was sent.</summary>
        Task<Response> SendEmail(Guid applicationId, EmailRequestModel request);
    }

    public class SmtpEmailServiceClient : IEmailServiceClient
    {
        private readonly EmailSettings _settings;

        public SmtpEmailServiceClient(EmailSettings settings) => _settings = settings;

        public async Task<Response> SendEmail(Guid applicationId, EmailRequestModel request)
        {
            await SmtpMail.SendAsync(_settings, request.Recipients, request.Subject, request.Body);
            return new Response(Code.OK, "Sent");
        }
    }
}

namespace GALREVAN.EmailService.Business
{
    public interface IEmailService
    {
        /// <summary>True when the mail was sent.</summary>
        Task<bool> SendEmail(Guid applicationId, string to, string subject, string body);
    }

    public class SmtpEmailService : IEmailService
    {
        private readonly EmailSettings _settings;

        public SmtpEmailService(EmailSettings settings) => _settings = settings;

        public async Task<bool> SendEmail(Guid applicationId, string to, string subject, string body)
        {
            await SmtpMail.SendAsync(_settings, to, subject, body);
            return true;
        }
    }
}
