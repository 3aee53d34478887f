using GALREVAN.Framework.Business;
using GALREVAN.Framework.Models.Paths;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.Identity.Business.Services;

/// <summary>
/// The interceptor will be called after apply changes to the database.
/// </summary>
public interface IUserRoleAfterSavedInterceptor
{
    /// <summary>
    /// Ranks this hook among the other user-role hooks.
    /// </summary>
    int Order { get; }
    /// <summary>
    /// Runs after user-role links are saved, with the ids of the affected users.
    /// </summary>
    Task Intercept(Guid applicationId, IEnumerable<Guid> userIds, string message, RequestUser actor);
}

/// <summary>
/// The interceptor will be called after apply changes to the database.
/// </summary>
public interface IUserRoleAfterDeletedInterceptor
{
    /// <summary>
    /// Ranks this hook among the other user-role removal hooks.
    /// </summary>
    int Order { get; }
    /// <summary>
    /// Runs after user-role links are removed, with the ids of the affected users.
    /// </summary>
    Task Intercept(Guid applicationId, IEnumerable<Guid> userIds, string message, RequestUser actor);
}
