/*
 * Turns an IdmUser plus optional application, role and right lists into the claim list used for
 * tokens, and reads claims back into a RequestUser. A fixed set of identity claims comes first,
 * then the optional ones, then any extra claims, and AddInfoToTokenClaim runs last. The
 * single-argument CreateClaims passes null lists, so it yields only user-derived claims and none
 * from collections.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using GALREVAN.Identity.Business.Models;
using GALREVAN.Framework.Business;
using static GALREVAN.Framework.Constants.Constants;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Models.Models;

namespace GALREVAN.Identity.Business.Authentication;

public class DefaultUserClaimsProvider : IUserClaimsProvider
{
    public virtual List<Claim> CreateClaims(IdmUser currentUser)
    {
        return this.CreateClaims(currentUser, null, null, null);
    }

    public virtual List<Claim> CreateClaims(IdmUser currentUser,
        IEnumerable<ApplicationModel>? applications,
        IEnumerable<RoleModel>? roles,
        IEnumerable<RightModel>? rights,
        Dictionary<string, string>? extraClaims = null)
    {
        var userId = currentUser.Id;
        var applicationId = currentUser.ApplicationId;

        // Null string properties become empty-string claims, so these claim types are present for
        // every user; UserType is empty when Type has no value.
        var claims = new List<Claim>()
        {
            new Claim(ClaimTypes.NameIdentifier, userId.ToString()),
            new Claim(ClaimTypes.Name, currentUser.UserName ?? ""),
            new Claim(ClaimTypes.Email, currentUser.Email ?? ""),
            new Claim(ClaimTypes.MobilePhone,
                currentUser.PhoneNumber ?? ""),
            new Claim(ClaimConstants.USER_NAME, currentUser.UserName ?? ""),
            new Claim(ClaimConstants.FULL_NAME, currentUser.Name ?? ""),
            new Claim(ClaimConstants.USER_ID, userId.ToString()),
            new Claim(ClaimConstants.APP_ID, applicationId.ToString()),
            new Claim(ClaimConstants.IsSuperUser, currentUser.IsSuperUser.ToString()),
            new Claim(ClaimConstants.GroupType, currentUser.GroupType ?? ""),
            new Claim(ClaimConstants.UserType, currentUser.Type.HasValue ? currentUser.Type.ToString():""),
            new Claim(ClaimConstants.PHONENUMBER, currentUser.PhoneNumber ?? ""),
        };

        if (!string.IsNullOrEmpty(currentUser.PhoneNumber))
        {
            claims.Add(new Claim(ClaimConstants.PHONENUMBER, currentUser.PhoneNumber));
        }

        if (currentUser.IsSuperUser.HasValue)
        {
            claims.Add(new Claim(ClaimConstants.IsSuperUser, currentUser.IsSuperUser.ToString()));
        }

        if (!string.IsNullOrEmpty(currentUser.GroupType))
        {
            claims.Add(new Claim(ClaimConstants.GroupType, currentUser.GroupType.ToString()));
        }

        // The avatar claim is added only for a non-empty URL.
        if (!string.IsNullOrEmpty(currentUser.AvatarUrl))
        {
            claims.Add(new Claim(ClaimConstants.AVATAR, currentUser.AvatarUrl));
        }

        // APPS holds a JSON array of application ids and is left out for null or empty
        // collections.
        if (applications != null && applications.Any())
        {
            claims.Add(new Claim(ClaimConstants.APPS, System.Text.Json.JsonSerializer.Serialize(applications.Select(x => x.Id).ToList())));
        }

        // Any non-null roles, even an empty list, yield one ClaimTypes.Role claim per code plus a
        // ROLES JSON array, so an empty list gives ROLES of []; RIGHTS below works the same way.
        if (roles != null)
        {
            var roleNames = roles
                .Select(x => x.Code)
                .ToList();

            foreach (var roleName in roleNames)
            {
                claims.Add(new Claim(ClaimTypes.Role, roleName));
            }

            claims.Add(new Claim(ClaimConstants.ROLES,
                System.Text.Json.JsonSerializer.Serialize(roleNames)));
        }

        if (rights != null)
        {
            claims.Add(new Claim(ClaimConstants.RIGHTS,
                System.Text.Json.JsonSerializer.Serialize(rights
                    .Select(x => x.Code)
                    .ToList())));
        }

        // Extra claims are added as given, after the built-in ones, so a key matching a built-in
        // type adds a second claim instead of replacing it.
        if (extraClaims != null)
        {
            foreach (var item in extraClaims)
            {
                claims.Add(new Claim(item.Key, item.Value));
            }
        }

        claims = this.AddInfoToTokenClaim(claims, currentUser);
        return claims;
    }

    public virtual RequestUser? GetRequestUserInfo(HttpContext? context)
    {
        return this.GetRequestUserInfo(context?.User?.Claims);
    }

    public virtual RequestUser? GetRequestUserInfo(IEnumerable<Claim>? claims)
    {
        // Null or empty claims return null instead of an empty RequestUser.
        if (claims == null || !claims.Any())
        {
            return null;
        }

        return RequestUserUtils.GetRequestInfo(claims);
    }
    
    /// <summary>
    /// Hook for subclasses to add or change claims; the default returns the list unchanged.
    /// </summary>
    protected virtual List<Claim> AddInfoToTokenClaim(List<Claim> claims, IdmUser currentUser)
    {
        return claims;
    }
}
