/*
 * Declares the storage operations the application service calls. These are lookups by id, code and
 * domain, filtered lists and pages driven by ApplicationQueryModel, and save and delete calls that
 * take the acting user's id.
 */
using GALREVAN.Framework.Common;
using GALREVAN.Identity.Entities;
using GALREVAN.Identity.Models.Models;

namespace GALREVAN.Identity.Business
{
    public interface IApplicationRepository
    {
        Task<SystemApplication> FindAsync(Guid applicationId);

        Task<SystemApplication> FindByCodeAsync(string code);

        Task<SystemApplication> FindByDomainAsync(string domain);

        Task<Pagination<SystemApplication>> GetPageAsync(ApplicationQueryModel q);

        Task<IEnumerable<SystemApplication>> ListAsync(ApplicationQueryModel q);

        Task<IEnumerable<SystemApplication>> ListByIdsAsync(IEnumerable<Guid> applicationIds);

        /// <summary>
        /// The service uses this one call for both create and update and maps the returned entity.
        /// </summary>
        Task<SystemApplication> SaveAsync(SystemApplication app, Guid actorId);

        Task<SystemApplication> DeleteAsync(Guid applicationId, Guid actorId);

        Task<IEnumerable<SystemApplication>> DeleteManyAsync(IEnumerable<Guid> deleteIds, Guid actorId);
    }
}
