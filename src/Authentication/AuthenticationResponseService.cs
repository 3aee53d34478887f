/*
 * Declares two sign-in contracts. The first turns either an application id plus a RequestUser, or
 * an IdmUser, into a LoginResponseModel, taking a remember-me flag and optional extra claims. The
 * second builds claim lists for an IdmUser and reads a RequestUser back from either an HttpContext
 * or a set of claims.
 */
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;
using GALREVAN.Identity.Business.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Models;
using GALREVAN.Identity.Models.Models;

namespace GALREVAN.Identity.Business.Authentication
{
    public interface IAuthenticationResponseService
    {
        /// <summary>
        /// extraClaims defaults to null, so callers with nothing to add may omit it; both keys and
        /// values are strings.
        /// </summary>
        Task<LoginResponseModel> BuildTokenModel(Guid applicationId, RequestUser actor, bool isRememberMe, Dictionary<string, string> extraClaims = null);
        Task<LoginResponseModel> BuildTokenModel(IdmUser user, bool isRememberMe, Dictionary<string, string> extraClaims = null);
    }

    public interface IUserClaimsProvider
    {
        List<Claim> CreateClaims(IdmUser currentUser);

        /// <summary>
        /// Unlike the short overload, this one also takes the user's applications, roles and
        /// rights, plus optional extraClaims.
        /// </summary>
        List<Claim> CreateClaims(IdmUser currentUser, IEnumerable<ApplicationModel> applications, IEnumerable<RoleModel> roles, IEnumerable<RightModel> rights, Dictionary<string, string> extraClaims = null);

        RequestUser GetRequestUserInfo(HttpContext context);

        /// <summary>
        /// Lets code that holds only a claim sequence get a RequestUser without an HttpContext.
        /// </summary>
        RequestUser GetRequestUserInfo(IEnumerable<Claim> claims);
    }
}
