/*
 * Defines a hook that receives the previous and updated application entities, both nullable,
 * together with the acting user.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Identity.Entities;

namespace GALREVAN.Identity.Business.Services.Applications.Interceptors;

public interface IApplicationAfterSavedInterceptor
{
    int Order { get; }
    Task Intercept(SystemApplication? oldApplication, SystemApplication? updatedApplication, RequestUser actor);
}
