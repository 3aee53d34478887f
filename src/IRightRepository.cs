/*
 * Declares storage access for IdmRight records, each call scoped by applicationId. It covers
 * lookups by id or code and lists by ids, by codes or in full. It also offers paging through a
 * RightQueryModel into a Pagination result, plus single or bulk save and delete tagged with a Guid
 * actorId. InvalidCache is the only synchronous member.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB;
using GALREVAN.Identity.Constants;
using GALREVAN.Identity.DB;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Models.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.Identity.Business
{
    public interface IRightRepository
    {
        Task<IdmRight> FindAsync(Guid applicationId, Guid rightId);
        Task<IdmRight> FindByCodeAsync(Guid applicationId, string rightCode);
        Task<IEnumerable<IdmRight>> ListAllAsync(Guid applicationId);
        Task<IEnumerable<IdmRight>> ListAsync(Guid applicationId, IEnumerable<Guid> rightIds);
        Task<IEnumerable<IdmRight>> ListByCodesAsync(Guid applicationId, IEnumerable<string> rightCodes);
        /// <summary>
        /// Paging is driven entirely by the RightQueryModel argument.
        /// </summary>
        Task<Pagination<IdmRight>> GetPageAsync(Guid applicationId, RightQueryModel query);
        Task<IdmRight> SaveAsync(Guid applicationId, IdmRight right, Guid actorId);
        Task<IEnumerable<IdmRight>> SaveAsync(Guid applicationId, IEnumerable<IdmRight> rights, Guid actorId);
        /// <summary>
        /// Unlike the mapping deletes, right deletes take an actorId.
        /// </summary>
        Task<IdmRight> DeleteAsync(Guid applicationId, Guid rightId, Guid actorId);
        Task<IEnumerable<IdmRight>> DeleteAsync(Guid applicationId, IEnumerable<Guid> rightIds, Guid actorId);

        /// <summary>
        /// Takes only applicationId and returns nothing, so it targets a whole application rather
        /// than one right.
        /// </summary>
        void InvalidCache(Guid applicationId);
    }
}
