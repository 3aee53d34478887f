using GALREVAN.Identity.DB.Entities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.Identity.Business.Services
{
    /// <summary>
    /// The contract promises no particular result for an unknown id, an unmatched code, or
    /// an empty id list, so callers should not assume a null, empty or exception result. Each
    /// method returns a Task, so results are read only after awaiting; the entity type comes from
    /// the DB layer.
    /// </summary>
    public interface IApplicationRepository
    {
        /// <summary>
        /// Get application info by application id.
        /// </summary>
        /// <param name="applicationId">application id</param>
        /// <returns>application info</returns>
        Task<SystemApplication> GetAsync(Guid applicationId);

        /// <summary>
        /// Get multiple applications info by application ids.
        /// </summary>
        /// <param name="applicationIds">application ids</param>
        /// <returns>applications info</returns>
        Task<IEnumerable<SystemApplication>> GetByIdsAsync(IEnumerable<Guid> applicationIds);

        /// <summary>
        /// Find application info by application code.
        /// </summary>
        /// <param name="code">app code</param>
        /// <returns>application info</returns>
        Task<SystemApplication> FindByCodeAsync(string code);

        /// <summary>
        /// Verified that an App matches by the AppId and the Code.
        /// </summary>
        /// <param name="appId">app id</param>
        /// <param name="code">app code</param>
        /// <returns>true - application is matched</returns>
        Task<bool> VerifyAppByCodeAsync(Guid appId, string code);
    }
}
