/*
 * Declares the parameter operations: lookup by id, create and update tied to an application and a
 * user, single and bulk delete, and listing all, filtered or paged. Every call returns a Response.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GALREVAN.Framework.Common.Responses;

namespace GALREVAN.Identity.Business
{
    public interface IParameterHandler
    {
        Task<Response> FindAsync(Guid id);
        Task<Response> CreateAsync(ParameterCreateModel model, Guid applicationId, Guid userId);
        Task<Response> UpdateAsync(Guid id, ParameterUpdateModel model, Guid applicationId, Guid userId);
        Task<Response> DeleteAsync(Guid id);
        Task<Response> DeleteRangeAsync(IList<Guid> listId);
        Task<Response> GetAllAsync();
        Task<Response> GetAllAsync(ParameterQueryModel query);
        Task<Response> GetPageAsync(ParameterQueryModel query);
        /// <summary>
        /// This is the only synchronous member.
        /// </summary>
        Response GetAll();
    }
}
