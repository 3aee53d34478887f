/*
 * Issues a token for a super user that stands for the system itself, with the administrator id and
 * the name "internalsystem". The user is built in memory on the spot and is not loaded from the
 * database.
 */
using System.Security.Claims;
using GALREVAN.Identity.Business.Authentication;
using GALREVAN.Identity.Common;
using GALREVAN.Identity.DB;
using GALREVAN.Identity.DB.Entities;

namespace GALREVAN.Identity.Business.Helpers;

public static class TokenUtils
{
    public static async Task<string> CreateInternalSystemToken(IUserTokenProvider userTokenProvider)
    {
        var internalSystemUser = new IdmUser()
        {
            IsSuperUser = true,
            Id = GALREVAN.Framework.Constants.Constants.UserConstants.AdministratorId,
            UserName = "internalsystem",
            Name = "internalsystem",
        };
        return await userTokenProvider.CreateToken(internalSystemUser, true);
    }
}
