/*
 * Contract for building the authenticated account response, either from ids to look up or from an
 * already loaded user.
 */
using GALREVAN.Identity.DB.Entities;
using System;
using System.Threading.Tasks;

namespace GALREVAN.Identity.Business.Authentication;

public interface IAuthenticationReponseService
{
    Task<AccountResponseModel> BuildTokenModel(Guid applicationId, Guid userId, bool isRememberMe);
    Task<AccountResponseModel> BuildTokenModel(IdmUser user, bool isRememberMe);
}
