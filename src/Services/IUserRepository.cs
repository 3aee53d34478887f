using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Models.Paths;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Models.UserModels;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.Identity.Business.Services;

/// <summary>
/// Every lookup is scoped by applicationId except the first ListUsersAsync. The FindAsync and
/// FindUserByUsernameAsync overloads without ignoreCache leave the cache choice to the
/// implementation. After writing outside this repository, call InvalidCache so later cached reads
/// do not return stale users.
/// </summary>
public interface IUserRepository
{
    #region query

    /// <summary>
    /// ListUsersAsync
    ///     Get a list of users by list uerIds
    /// </summary>
    /// <returns></returns>
    Task<IEnumerable<IdmUser>> ListUsersAsync(IEnumerable<Guid> userIds);

    /// <summary>
    /// Returns every user of the application with no filter or paging. Use GetPageAsync for large
    /// sets.
    /// </summary>
    Task<IEnumerable<IdmUser>> ListAllAsync(Guid applicationId);

    /// <summary>
    /// List or search Uesrs by conditions
    /// </summary>
    /// <param name="applicationId"></param>
    /// <param name="query"></param>
    /// <returns></returns>
    Task<IEnumerable<IdmUser>> ListAsync(Guid applicationId, UserQueryModel query);
    
    /// <summary>
    /// ListUsersAsync
    ///     Get a list of users by list uerIds
    /// </summary>
    /// <returns></returns>
    Task<IEnumerable<IdmUser>> ListUsersAsync(Guid applicationId, IEnumerable<Guid> userIds);

    /// <summary>
    /// ListActiveUsersAsync
    ///     Get a list of ACTIVE users by list uerIds (IsLockoutEnabled = true)
    /// </summary>
    /// <returns></returns>
    Task<IEnumerable<IdmUser>> ListActiveUsersAsync(Guid applicationId, IEnumerable<Guid> userIds);

    /// <summary>
    /// Get Page result of users by query conditions
    /// </summary>
    /// <param name="applicationId"></param>
    /// <param name="query"></param>
    /// <returns></returns>
    Task<Pagination<IdmUser>> GetPageAsync(Guid applicationId, UserQueryModel query);

    /// <summary>
    /// Find a user by Id, and ignore from EFCore cache.
    /// </summary>
    /// <param name="applicationId"></param>
    /// <param name="userId"></param>
    /// <returns></returns>
    Task<IdmUser> FindAsync(Guid applicationId, Guid userId);

    /// <summary>
    /// Find a user by Id, and ignore from EFCore cache.
    /// </summary>
    /// <param name="applicationId"></param>
    /// <param name="userId"></param>
    /// <returns></returns>
    Task<IdmUser> FindAsync(Guid applicationId, Guid userId, bool ignoreCache);

    /// <summary>
    /// Find user by username or email or phone number.
    /// </summary>
    /// <param name="applicationId"></param>
    /// <param name="username"></param>
    /// <returns></returns>
    Task<IdmUser> FindUserByUsernameAsync(Guid applicationId, string username);

    /// <summary>
    /// Find user by username or email or phone number.
    /// </summary>
    /// <param name="applicationId"></param>
    /// <param name="username"></param>
    /// <returns></returns>
    Task<IdmUser> FindUserByUsernameAsync(Guid applicationId, string username, bool ignoreCache);

    /// <summary>
    /// Find User by Email.
    /// </summary>
    /// <param name="applicationId"></param>
    /// <param name="email"></param>
    /// <returns></returns>
    Task<IdmUser> FindUserByEmailAsync(Guid applicationId, string email);

    /// <summary>
    /// Find user by phone number.
    /// </summary>
    /// <param name="applicationId"></param>
    /// <param name="phoneNumber"></param>
    /// <returns></returns>
    Task<IdmUser> FindUserByPhoneNumberAsync(Guid applicationId, string phoneNumber);
    #endregion

    #region command

    /// <summary>
    /// Save changes
    /// </summary>
    /// <param name="applicationId"></param>
    /// <param name="idmUser"></param>
    /// <param name="actorId">UserId or ApplicationId</param>
    /// <returns></returns>
    Task<IdmUser> SaveAsync(Guid applicationId, IdmUser idmUser, Guid actorId);

    /// <summary>
    /// Save changes
    /// </summary>
    /// <param name="applicationId"></param>
    /// <param name="idmUsers"></param>
    /// <param name="actorId">UserId or ApplicationId</param>
    /// <returns></returns>
    Task<IEnumerable<IdmUser>> SaveAsync(Guid applicationId, IEnumerable<IdmUser> idmUsers, Guid actorId);

    /// <summary>
    /// Delete a user by Id
    /// </summary>
    /// <param name="applicationId"></param>
    /// <param name="userId"></param>
    /// <returns></returns>
    Task<IdmUser> DeleteAsync(Guid applicationId, Guid userId);

    /// <summary>
    /// Delete a user by a Username
    /// </summary>
    /// <param name="applicationId"></param>
    /// <param name="username"></param>
    /// <returns></returns>
    Task<IdmUser> DeleteAsync(Guid applicationId, string username);

    /// <summary>
    /// Delete multiple users
    /// </summary>
    /// <param name="applicationId"></param>
    /// <param name="userIds"></param>
    /// <returns></returns>
    Task<IEnumerable<IdmUser>> DeleteAsync(Guid applicationId, IEnumerable<Guid> userIds);
    #endregion

    /// <summary>
    /// Clear cache for specified user
    /// </summary>
    /// <param name="applicationId"></param>
    /// <param name="userId"></param>
    void InvalidCache(Guid applicationId, Guid userId);

    /// <summary>
    /// Clear cache for specified user [s]
    /// </summary>
    /// <param name="applicationId"></param>
    /// <param name="userIds"></param>
    void InvalidCache(Guid applicationId, IEnumerable<Guid> userIds);
}
