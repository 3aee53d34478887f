using GALREVAN.Framework.Business;
using GALREVAN.Framework.Models.Paths;
using GALREVAN.Identity.DB.Entities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.Identity.Business.Services;

/// <summary>
/// The interceptor will be called after apply changes to the database.
/// </summary>
public interface IUserAfterSavedInterceptor
{
    /// <summary>
    /// Ranks this hook among the other user-saved hooks.
    /// </summary>
    int Order { get; }
    Task Intercept(Guid applicationId, IdmUser updatedUser, string message, RequestUser actor);
    /// <summary>
    /// Takes the old and updated user so the hook can compare them. It takes no message, unlike the
    /// overload above, so an implementer must supply both.
    /// </summary>
    Task Intercept(Guid applicationId, IdmUser oldUser, IdmUser updatedUser, RequestUser actor);
}

/// <summary>
/// The interceptor will be called after apply changes to the database.
/// </summary>
public interface IUserAfterDeletedInterceptor
{
    /// <summary>
    /// Ranks this hook among the other user-deleted hooks.
    /// </summary>
    int Order { get; }
    Task Intercept(Guid applicationId, IdmUser deletedUser, RequestUser actor);
    /// <summary>
    /// Bulk form of the delete hook. It receives the removed user entities, not just their ids,
    /// because the rows no longer exist.
    /// </summary>
    Task Intercept(Guid applicationId, IEnumerable<IdmUser> deletedUsers, RequestUser actor);
}
