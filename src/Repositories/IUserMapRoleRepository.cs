/*
 * Declares an async lookup of the role entities mapped to one user within one application.
 */
using GALREVAN.Identity.DB.Entities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.Identity.Business.Repositories
{
    public interface IUserMapRoleRepository
    {
        Task<List<IdmRoles>> GetRoleMapUserAsync(Guid applicationId, Guid userId);

    }
}
