/*
 * Sends account mails through the identity senders and reads them back as .eml files from the
 * mails folder under the test output directory, picked by the To header. Each user gets a unique
 * name and address, so a test sees only its own mails. The tests check subjects and texts for en
 * and vn, the per-application template and link, HTML encoding of names, and the event the queue
 * sender publishes. The link token is cut out of each body and checked with the configured JWT key
 * or the recovery token provider.
 */
using System.Text;
using System.Text.RegularExpressions;
using Convey.MessageBrokers;
using GALREVAN.EmailService.Models.IntegrationEvents;
using GALREVAN.Framework.Common.Token;
using GALREVAN.Identity.DB;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Models.UserModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using Xunit;

namespace GALREVAN.Identity.Business.Tests;

/// <summary>Account e-mails, read back from the pickup folder that tests/appsettings.json names.</summary>
public class EmailTests
{
    /// <summary>
    /// A new application id on each run; its mails use the default template and link.
    /// </summary>
    private static readonly Guid App = Guid.NewGuid();
    /// <summary>
    /// Fixed application id that the vn test gives a template file of its own; mails for it are
    /// expected to use that template and a different reset link.
    /// </summary>
    private static readonly Guid A1 = Guid.Parse("a1a1a1a1-0000-0000-0000-000000000001");
    /// <summary>
    /// The signing key the code under test uses, so tokens can be validated here and an expired one
    /// built with the same key.
    /// </summary>
    private static readonly string Key = TestServices.Configuration["Authentication:Jwt:Key"];
    [Fact]
    public async Task Create_account_mail_has_the_language_texts_the_template_and_a_link_token()
    {
        using var scope = TestServices.Scope();
        var user = NewUser();
        Assert.True(await scope.Get<IIdentityEmail>().SendCreateAccountEmail(App, user));

        // Assert.Single also proves that exactly one mail reached this address.
        var (subject, body) = Assert.Single(MailsTo(user.Email));
        Assert.Equal("Your new account: create your password", subject);
        Assert.Contains("<h2>Welcome</h2>", body);
        Assert.Contains($"Hi {user.Name},", body);
        Assert.Contains($"An account with the user name {user.UserName} has been created", body);
        Assert.Contains(">Create password</a>", body);
        // No unfilled {{placeholder}} may remain in the body.
        Assert.DoesNotContain("{{", body);
        // The token is everything after the recover link up to the closing quote of the href.
        var token = TokenHelpers.ValidateToken(LinkToken(body, "https://accounts.example.test/recover?token="), Key);
        // Create-account tokens carry the user id and level 3.
        Assert.Equal((user.Id, 3), (token.ObjectId, token.Level));
        // The token expires three days after sending; the one-minute lower bound covers the time
        // the test itself takes.
        Assert.InRange(token.DateTimeExpired, DateTime.Now.AddDays(3).AddMinutes(-1), DateTime.Now.AddDays(3));
    }

    [Fact]
    public async Task New_password_and_recovery_mails_for_a_user_a_language_and_a_forgot_password_request()
    {
        using var scope = TestServices.Scope();
        var sender = scope.Get<IIdentityEmail>();
        // Saved to the database because the forgot-password overload finds the user by e-mail.
        var user = await SavedUser(scope);
        Assert.True(await sender.SendCreateNewPasswordEmail(App, user, "en"));
        Assert.True(await sender.SendRecoverPasswordEmail(App, user, "en"));
        Assert.True(await sender.SendRecoverPasswordEmail(App, user)); // "vn" by default
        Assert.True(await sender.SendRecoverPasswordEmail(App, new ForgotPasswordModel { Email = user.Email, Language = "en" }));

        var mails = MailsTo(user.Email);
        // Four mails: the vn recovery mail, two en recovery mails and the en new-password mail.
        // Ordinal ordering puts the subject beginning with K before those beginning with R and S.
        Assert.Equal(["Khôi phục mật khẩu", "Reset your password", "Reset your password", "Set your new password"],
            mails.Select(m => m.Subject).Order(StringComparer.Ordinal));
        // Each link token, from the new-password and the recovery mails alike, must pass the
        // recovery provider's check.
        var tokens = scope.Get<IPasswordRecoveryTokenProvider>();
        foreach (var (_, body) in mails)
        {
            Assert.Contains($"Hi {user.Name},", body);
            Assert.True(await tokens.ValidateRecoverPasswordToken(LinkToken(body, "https://accounts.example.test/recover?token=")));
        }

        // An address with no saved user makes the forgot-password overload throw a plain Exception
        // whose message is UserNotFound.
        var error = await Assert.ThrowsAsync<Exception>(() =>
            sender.SendRecoverPasswordEmail(App, new ForgotPasswordModel { Email = "nobody@example.test", Language = "en" }));
        Assert.Equal("UserNotFound", error.Message);
    }

    [Fact]
    public async Task In_process_senders_mail_it_and_the_queue_sender_publishes_it()
    {
        using var scope = TestServices.Scope();
        var user = NewUser();
        // The three sender types are built from the scope's provider, so each one is tested
        // whatever IIdentityEmail is registered as.
        foreach (var type in new[] { typeof(IdentityDirectSendingEmail), typeof(IdentityDirectEmailSender), typeof(IdentityEmail) })
        {
            var sender = (IIdentityEmail)ActivatorUtilities.CreateInstance(scope.ServiceProvider, type);
            Assert.True(await sender.SendRecoverPasswordEmail(App, user, "en"));
        }
        var mails = MailsTo(user.Email);
        Assert.Equal(3, mails.Count);
        Assert.All(mails, m => Assert.Equal("Reset your password", m.Subject));
        // With the tokens cut out, the three bodies are identical, so the senders differ only in
        // the token they put in.
        Assert.Single(mails.Select(m => Regex.Replace(m.Body, "token=[^\"]+", "")).Distinct());

        // The queue sender writes no mail file; it publishes an EmailSendingEvent, read here from
        // the in-process publisher's Messages.
        var queue = ActivatorUtilities.CreateInstance<IdentityQueueSendingEmail>(scope.ServiceProvider);
        Assert.True(await queue.SendRecoverPasswordEmail(App, user, "en"));
        Assert.True(((InProcessBusPublisher)scope.Get<IBusPublisher>()).Messages.TryRead(out var message));
        var sent = Assert.IsType<EmailSendingEvent>(message);
        // The event carries the application, the recipient address, the en subject and
        // IdentitySendEmail as its source.
        Assert.Equal((App, user.Email, "Reset your password", "IdentitySendEmail"), (sent.ApplicationId, sent.Recipients, sent.Subject, sent.Source));
        Assert.Contains($"Hi {user.Name},", sent.Body);
    }

    [Fact]
    public async Task Vn_texts_and_the_per_application_template_and_link()
    {
        using var scope = TestServices.Scope();
        var user = NewUser();
        Assert.True(await scope.Get<IIdentityEmail>().SendCreateAccountEmail(App, user, "vn"));
        var (subject, body) = Assert.Single(MailsTo(user.Email));
        Assert.Equal("Tài khoản mới: tạo mật khẩu của bạn", subject);
        Assert.Contains($"Tài khoản với tên đăng nhập {user.UserName} đã được tạo cho bạn.", body);
        Assert.Contains(">Tạo mật khẩu</a>", body);

        // The physical-storage builder reads EmailTemplate/ of the working folder: the shipped default and A1's own.
        File.WriteAllText("EmailTemplate/A1.html", "A1 {{title}} {{username}} {{callbackUrl}}");
        // Built directly, so the physical-storage builder is the one tested even if another
        // builder is registered.
        var builder = ActivatorUtilities.CreateInstance<PhysicalStorageIdentityEmailBuilder>(scope.ServiceProvider);
        // A1's template gets the title, the user name and A1's own reset link. A token starting
        // with ey is the usual start of a base64url-encoded JSON token header.
        Assert.StartsWith($"A1 Forgot your password? {user.UserName} https://a1.example.test/reset?token=ey",
            builder.BuildRecoverPasswordEmailBody(A1, user, "en"));
        // An application without a file of its own falls back to the default template and link.
        Assert.Contains("<a href=\"https://accounts.example.test/recover?token=ey", builder.BuildRecoverPasswordEmailBody(App, user, "en"));

        // A name is written into the mail as text; a language with no file gives the fallback subject.
        user.Name = "<b>Ann</b>";
        // The angle brackets come out as &lt; and &gt;, so the name adds no markup.
        Assert.Contains("Hi &lt;b&gt;Ann&lt;/b&gt;,", scope.Get<IIdentityEmailBuilder>().BuildCreateAccountEmailBody(App, user, "en"));
        // No fr texts exist, so the subject is the fallback one.
        Assert.Equal("S-ERP - reset your password", scope.Get<IIdentityEmailBuilder>().BuildRecoverPasswordEmailSubject(App, user, "fr"));
    }

    [Fact]
    public async Task Recovery_token_checks_only_while_unaltered_and_unexpired()
    {
        using var scope = TestServices.Scope();
        var tokens = scope.Get<IPasswordRecoveryTokenProvider>();
        var user = new IdmUser { Id = Guid.NewGuid() };
        // The user is never saved, yet its token validates, so this check rests on the token
        // alone.
        var token = await tokens.GenerateRecoverPasswordToken(user);
        Assert.True(await tokens.ValidateRecoverPasswordToken(token));
        Assert.Equal(user.Id, TokenHelpers.ValidateToken(token, Key).ObjectId);

        var parts = token.Split('.');
        // The user id in the decoded payload is swapped and re-encoded while header and signature
        // stay the same, so the signature no longer matches.
        var otherUser = Base64UrlEncoder.Encode(Base64UrlEncoder.Decode(parts[1]).Replace(user.Id.ToString(), Guid.NewGuid().ToString()));
        Assert.False(await tokens.ValidateRecoverPasswordToken(string.Join('.', parts[0], otherUser, parts[2])));
        // Signed with the right key but expired one second ago, so it must fail as well.
        var expired = TokenHelpers.CreateToken(new TokenInfo { ObjectId = user.Id, Level = 1, DateTimeExpired = DateTime.Now.AddSeconds(-1) }, Key);
        Assert.False(await tokens.ValidateRecoverPasswordToken(expired));
    }

    /// <summary>
    /// An unsaved user model; enough for the senders that take the model itself.
    /// </summary>
    private static UserBaseModel NewUser()
    {
        var name = TestServices.Unique("user");
        return new UserBaseModel { Id = Guid.NewGuid(), ApplicationId = App, UserName = name, Name = "Ann " + name, Email = name + "@example.test" };
    }

    /// <summary>
    /// Adds an active, not deleted IdmUser with the model's id, application, names and e-mail, then
    /// saves it.
    /// </summary>
    private static async Task<UserBaseModel> SavedUser(IServiceScope scope)
    {
        var user = NewUser();
        var context = scope.Get<UsersManagementDataContext>();
        context.Users.Add(new IdmUser { Id = user.Id, ApplicationId = App, UserName = user.UserName, Name = user.Name, Email = user.Email, IsActive = true, IsDeleted = false });
        await context.SaveChangesAsync();
        return user;
    }

    /// <summary>
    /// Group 1 holds the text after the link up to the next double quote; it is an empty string
    /// when the link is absent.
    /// </summary>
    private static string LinkToken(string body, string link) => Regex.Match(body, Regex.Escape(link) + "([^\"]+)").Groups[1].Value;

    /// <summary>Subject and body of each mail in the pickup folder addressed to the address.</summary>
    private static List<(string Subject, string Body)> MailsTo(string address) =>
        Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "mails"), "*.eml").Select(File.ReadAllText)
            .Where(m => m.Contains($"\r\nTo: {address}\r\n")).Select(m =>
            {
                // The headers end at the first blank line, CRLF CRLF.
                var end = m.IndexOf("\r\n\r\n");
                // Unfolds the headers: a CRLF followed by a space continues the line before it.
                var headers = m[..end].Replace("\r\n ", "");
                // Non-ASCII subjects arrive as UTF-8 base64 encoded words; each one is replaced by
                // its decoded text, and words that were folded end up joined.
                var subject = Regex.Replace(Regex.Match(headers, "^Subject: (.*)$", RegexOptions.Multiline).Groups[1].Value.TrimEnd(),
                    @"=\?utf-8\?B\?(.*?)\?=", w => Encoding.UTF8.GetString(Convert.FromBase64String(w.Groups[1].Value)));
                // The body begins after the four characters of the blank line.
                var body = m[(end + 4)..];
                // Base64 bodies are decoded as UTF-8. Otherwise quoted-printable is undone: soft
                // line breaks (= before CRLF) are dropped and each =XX becomes the character with
                // that hex value.
                body = headers.Contains("Content-Transfer-Encoding: base64")
                    ? Encoding.UTF8.GetString(Convert.FromBase64String(body))
                    : Regex.Replace(body.Replace("=\r\n", ""), "=([0-9A-F]{2})", h => ((char)Convert.ToByte(h.Groups[1].Value, 16)).ToString());
                return (subject, body);
            }).ToList();
}
