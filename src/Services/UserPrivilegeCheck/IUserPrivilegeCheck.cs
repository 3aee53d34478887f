using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Models;
using System;
using System.Threading.Tasks;

namespace GALREVAN.Identity.Business.Services.UserPrivilegeCheck;
// This is an interface for User Privilege Check, although not used externally 
// to IdmUserService but it is declared interface out of side idmUserService because it make sense 
// and purify idmUserService script. 

// order of special privillege
public interface IUserPrivilegeCheck
{
    /// <summary>
    /// Ranks this check among the other privilege checks. Every check writes into the same result
    /// model, so order decides which check writes last.
    /// </summary>
    int Order { get; }
    /// <summary>
    /// Something would be happened before save change in IdentityService
    /// property UserPrivilegeResult will be conscripted the result.
    /// </summary>
    /// <param name="applicationId">Requestor applicationId</param>
    /// <param name="idmUser">Requestor user</param>
    /// <param name="userPrivilegeResult"></param>
    /// <returns></returns>
    Task PrivilegeCheck(Guid applicationId, IdmUser idmUser, UserPrivilegeResultModel userPrivilegeResult);
}
