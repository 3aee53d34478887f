/*
 * Declares lookups that return an account response model for a user within an application, with
 * token-building variants that optionally take a remember-me flag.
 */
using System;
using System.Threading.Tasks;

namespace GALREVAN.Identity.Business.Authentication
{
    public interface IAuthenticationProvider
    {
        Task<AccountResponseModel> GetUserModel(Guid applicationId, Guid userId);

        Task<AccountResponseModel> BuildTokenModel(Guid applicationId, Guid userId);

        Task<AccountResponseModel> BuildTokenModel(Guid applicationId, Guid userId, bool isRememberMe);
    }
}
