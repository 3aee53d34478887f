using GALREVAN.EmailService.Configuration.Models.EmailModels;
using GALREVAN.Framework.Business;
using GALREVAN.Identity.Models;
using GALREVAN.Identity.Models.UserModels;

namespace GALREVAN.Identity.Business;

/// <summary>
/// Sends account e-mails; each returns whether sending succeeded.
/// </summary>
public interface IIdentityEmail
{
    Task<bool> SendCreateAccountEmail(Guid applicationId, UserBaseModel user, string language);
    Task<bool> SendCreateNewPasswordEmail(Guid applicationId, UserBaseModel user, string language);
    /// <summary>
    /// Overloads differ in input: a forgot-password request, or a user with or without an explicit
    /// language.
    /// </summary>
    Task<bool> SendRecoverPasswordEmail(Guid applicationId, ForgotPasswordModel forgotPasswordModel);
    Task<bool> SendRecoverPasswordEmail(Guid applicationId, UserBaseModel user);
    Task<bool> SendRecoverPasswordEmail(Guid applicationId, UserBaseModel user, string language);
}
