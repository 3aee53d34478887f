/*
 * Declares text builders for three account e-mails (account creation, new password and password
 * recovery), each building a subject and a body string from an application id, a user and a
 * language.
 */
using GALREVAN.Identity.Models;
using GALREVAN.Identity.Models.UserModels;

namespace GALREVAN.Identity.Business;

public interface IIdentityEmailBuilder
{
    string BuildCreateAccountEmailSubject(Guid applicationId, UserBaseModel user, string language);
    string BuildCreateAccountEmailBody(Guid applicationId, UserBaseModel user, string language);
    string BuildCreateNewPasswordEmailSubject(Guid applicationId, UserBaseModel user, string language);
    string BuildCreateNewPasswordEmailBody(Guid applicationId, UserBaseModel user, string language);
    string BuildRecoverPasswordEmailSubject(Guid applicationId, UserBaseModel user, string language);
    string BuildRecoverPasswordEmailBody(Guid applicationId, UserBaseModel user, string language);
}
