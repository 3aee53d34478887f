using GALREVAN.EmailService.Configuration.Models.EmailModels;
using GALREVAN.Framework.Business;
using GALREVAN.Identity.Models;
using GALREVAN.Identity.Models.UserModels;

namespace GALREVAN.Identity.Business;

/// <summary>
/// Sends account e-mails; each returns whether sending succeeded.
/// Implementations deliver through an API client, an in-process service or a message bus; a true
/// result means delivery was handed off; a missing user throws.
/// </summary>
public interface IIdentityEmail
{
    /// <summary>
    /// Send create account email
    /// </summary>
    Task<bool> SendCreateAccountEmail(Guid applicationId, UserBaseModel user, string language = "en");
    /// <summary>
    /// Send create new password email
    /// </summary>
    Task<bool> SendCreateNewPasswordEmail(Guid applicationId, UserBaseModel user, string language);
    /// <summary>
    /// Overloads differ in input: a forgot-password request, or a user with or without an explicit
    /// language.
    /// Send recover password email for the user with the email of <paramref name="forgotPasswordModel" />
    /// </summary>
    Task<bool> SendRecoverPasswordEmail(Guid applicationId, ForgotPasswordModel forgotPasswordModel);
    /// <summary>
    /// Send recover password email with default language for <paramref name="user" />
    /// </summary>
    Task<bool> SendRecoverPasswordEmail(Guid applicationId, UserBaseModel user);
    /// <summary>
    /// Send recover password email with language for <paramref name="user" />
    /// </summary>
    Task<bool> SendRecoverPasswordEmail(Guid applicationId, UserBaseModel user, string language);
}
