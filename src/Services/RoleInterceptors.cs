using GALREVAN.Framework.Business;
using GALREVAN.Framework.Models.Paths;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.Identity.Business.Services;

/// <summary>
/// The interceptor will be called after apply changes to the database.
/// </summary>
public interface IRoleAfterSavedInterceptor
{
    /// <summary>
    /// Ranks this hook among the other role-saved hooks.
    /// </summary>
    int Order { get; }
    /// <summary>
    /// Receives every role id touched by one save in a single call.
    /// </summary>
    Task Intercept(Guid applicationId, IEnumerable<Guid> roleIds, string message, RequestUser actor);
}

/// <summary>
/// The interceptor will be called after apply changes to the database.
/// </summary>
public interface IRoleAfterDeletedInterceptor
{
    /// <summary>
    /// Ranks this hook among the other role-deleted hooks.
    /// </summary>
    int Order { get; }
    /// <summary>
    /// The roles are already gone when this runs, so it has only their ids to work with.
    /// </summary>
    Task Intercept(Guid applicationId, IEnumerable<Guid> roleIds, string message, RequestUser actor);
}
