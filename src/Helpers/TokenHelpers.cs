/*
 * Provides a static async wrapper that creates an internal system token by passing the given user
 * token provider to TokenUtils and awaiting the resulting string.
 */
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using GALREVAN.Framework.Common.Constants;
using GALREVAN.Identity.Business.Authentication;

namespace GALREVAN.Identity.Business.Helpers
{
    public static class TokenHelpers
    {
        public static async Task<string> CreateInternalSystemToken(IUserTokenProvider userTokenProvider)
        {
            return await TokenUtils.CreateInternalSystemToken(userTokenProvider);
        }
    }
}
