/*
 * Declares an asynchronous contract that builds a token string for an IdmUser through three
 * overloads, each taking an optional dictionary of extra claims.
 */
using GALREVAN.Identity.DB.Entities;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.Identity.Business.Authentication;

public interface IUserTokenProvider
{
    Task<string> CreateToken(IdmUser currentUser, Dictionary<string, string> extraClaims = null);
    Task<string> CreateToken(IdmUser currentUser, bool isRememberMe, Dictionary<string, string> extraClaims = null);
    /// <summary>
    /// The widest overload takes the remember-me flag plus the user's applications, roles and
    /// rights as inputs to the token.
    /// </summary>
    Task<string> CreateToken(
        IdmUser currentUser, 
        bool isRememberMe, 
        IEnumerable<GALREVAN.Identity.Business.ApplicationModel> applications, 
        IEnumerable<GALREVAN.Identity.Business.RoleModel> roles, 
        IEnumerable<GALREVAN.Identity.Models.Models.RightModel> rights, 
        Dictionary<string, string> extraClaims = null);
}
