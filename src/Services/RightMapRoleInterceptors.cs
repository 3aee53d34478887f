using GALREVAN.Framework.Business;
using GALREVAN.Framework.Models.Paths;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.Identity.Business.Services;

/// <summary>
/// The interceptor will be called after apply changes to the database.
/// </summary>
public interface IRightMapRoleAfterSavedInterceptor
{
    /// <summary>
    /// Ranks this hook among the other rights-to-role hooks. The interface does not say whether
    /// lower values run first.
    /// </summary>
    int Order { get; }
    /// <summary>
    /// Runs after the rights-to-role mappings are written. The ids are long, unlike the Guid ids
    /// used by the other hooks.
    /// </summary>
    Task Intercept(Guid applicationId, IEnumerable<long> ids, string message, RequestUser actor);
}

/// <summary>
/// The interceptor will be called after apply changes to the database.
/// </summary>
public interface IRightMapRoleAfterDeletedInterceptor
{
    /// <summary>
    /// Ranks this hook among the other delete hooks of this kind.
    /// </summary>
    int Order { get; }
    /// <summary>
    /// Runs after the mappings are removed, so the ids may no longer exist in storage.
    /// </summary>
    Task Intercept(Guid applicationId, IEnumerable<long> ids, string message, RequestUser actor);
}
