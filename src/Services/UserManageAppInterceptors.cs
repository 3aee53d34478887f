using GALREVAN.Framework.Business;
using GALREVAN.Framework.Models.Paths;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.Identity.Business.Services;

/// <summary>
/// The interceptor will be called after apply changes to the database.
/// </summary>
public interface IUserManageAppAfterSavedInterceptor
{
    /// <summary>
    /// Ranks this hook among the other app-assignment hooks.
    /// </summary>
    int Order { get; }
    /// <summary>
    /// Runs after applications are assigned, with the ids of the users whose assignments changed.
    /// </summary>
    Task Intercept(Guid applicationId, IEnumerable<Guid> userIds, string message, RequestUser actor);
}

/// <summary>
/// The interceptor will be called after apply changes to the database.
/// </summary>
public interface IUserManageAppAfterDeletedInterceptor
{
    /// <summary>
    /// Ranks this hook among the other app-removal hooks.
    /// </summary>
    int Order { get; }
    /// <summary>
    /// Runs after assignments are removed, with the ids of the affected users.
    /// </summary>
    Task Intercept(Guid applicationId, IEnumerable<Guid> userIds, string message, RequestUser actor);
}
