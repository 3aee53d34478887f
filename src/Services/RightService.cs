/*
 * Serves read-only queries for the rights of one application, turning repository entities into
 * RightModel objects through AutoMapperUtils. Filtered listing loads every right of the
 * application and then filters in memory with a predicate compiled by BuildQuery. Paging instead
 * hands the query model to the repository. A user's rights come from chaining the user-to-role and
 * role-to-right mapping repositories, except for super users, who get every right of the
 * application. RightService holds only its three injected repositories, so no state carries over
 * between calls.
 */
using AutoMapper;
using LinqKit;
using Microsoft.Extensions.Configuration;
using GALREVAN.Framework.ApiUtils;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Responses;
using GALREVAN.Framework.DB.Utils;
using GALREVAN.Identity.Business;
using GALREVAN.Identity.DB.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using System.Threading.Tasks;

namespace GALREVAN.Identity.Business.Services
{
    public interface IRightService
    {
        Task<RightModel> GetAsync(Guid applicationId, Guid rightId);
        Task<IList<RightModel>> GetListAsync(Guid applicationId, IEnumerable<Guid> rightIds);
        Task<IList<RightModel>> GetAllAsync(Guid applicationId);
        Task<IList<RightModel>> GetAllAsync(Guid applicationId, RightQueryModel query);
        Task<Pagination<RightModel>> GetPageAsync(Guid applicationId, RightQueryModel query);
        Task<IList<RightModel>> GetRightsOfAnUserAsync(Guid applicationId, RequestUser user);
    }

    public class RightService : IRightService
    {
        private readonly IRightRepository _rightRepository;
        private readonly IRightMapRoleRepository _rightMapRoleRepository;
        private readonly IUserMapRoleRepository _userMapRoleRepository;

        public RightService(IRightRepository rightRepository, IRightMapRoleRepository rightMapRoleRepository, IUserMapRoleRepository userMapRoleRepository)
        {
            _rightRepository = rightRepository;
            _rightMapRoleRepository = rightMapRoleRepository;
            _userMapRoleRepository = userMapRoleRepository;
        }

        public async Task<RightModel> GetAsync(Guid applicationId, Guid rightId)
        {
            var item = await _rightRepository.GetAsync(applicationId, rightId);
            return AutoMapperUtils.AutoMap<IdmRight, RightModel>(item);
        }

        public async Task<IList<RightModel>> GetAllAsync(Guid applicationId)
        {
            var list = await _rightRepository.GetAllAsync(applicationId);
            return AutoMapperUtils.AutoMap<IdmRight, RightModel>(list);
        }

        /// <summary>
        /// Filtering happens in process after the full list is fetched, so its cost grows with the
        /// number of rights in the application, not with the number of matches.
        /// </summary>
        public async Task<IList<RightModel>> GetAllAsync(Guid applicationId, RightQueryModel query)
        {
            var list = await this.GetAllAsync(applicationId);
            var queryFunc = this.BuildQuery(query);

            return list.Where(queryFunc).ToList();
        }

        /// <summary>
        /// The query model goes straight to the repository, so BuildQuery's in-memory filters are
        /// not used on this path.
        /// </summary>
        public async Task<Pagination<RightModel>> GetPageAsync(Guid applicationId, RightQueryModel query)
        {
            var list = await _rightRepository.GetPageAsync(applicationId, query);
            var rs = AutoMapperUtils.AutoMap<IdmRight, RightModel>(list);
            return rs;
        }

        public async Task<IList<RightModel>> GetListAsync(Guid applicationId, IEnumerable<Guid> rightIds)
        {
            var items = await _rightRepository.GetListAsync(applicationId, rightIds);
            return AutoMapperUtils.AutoMap<IdmRight, RightModel>(items);
        }

        /// <summary>
        /// Each lookup feeds the next: the user's role ids select the right ids, which are then
        /// loaded and mapped, so the steps cannot be reordered.
        /// </summary>
        public async Task<IList<RightModel>> GetRightsOfAnUserAsync(Guid applicationId, RequestUser user)
        {
            if (user.IsSuperUser)
            {
                return await GetAllAsync(applicationId);
            }

            var listRoleIds = await _userMapRoleRepository.GetRoleMapUserAsync(applicationId, user.UserId);
            var listRightIds = await _rightMapRoleRepository.GetRightsByRoleAsync(applicationId, listRoleIds);
            var list = await GetListAsync(applicationId, listRightIds);

            return list;
        }

        private Func<RightModel, bool> BuildQuery(RightQueryModel query)
        {
            // Starting from true means a query with no filters set matches every right. Each And
            // below narrows it, so all filters that are set must hold together.
            var filterPredicate = PredicateBuilder.New<RightModel>(true);
            if (!string.IsNullOrEmpty(query.Code))
            {
                filterPredicate.And(s => s.Code == query.Code);
            }
            if (!string.IsNullOrEmpty(query.Name))
            {
                filterPredicate.And(s => s.Name == query.Name);
            }
            if (query.Id.HasValue)
            {
                filterPredicate.And(s => s.Id == query.Id);
            }
            // A non-null but empty ListId matches nothing.
            if (query.ListId != null)
            {
                filterPredicate.And(s => query.ListId.Contains(s.Id));
            }
            // The list being filtered already belongs to the applicationId argument, so a
            // different query.ApplicationId leaves the result empty unless SearchAllApp is set.
            // For example, listing application A with ApplicationId set to B returns no rights.
            if (query.ApplicationId.HasValue && !query.SearchAllApp)
            {
                filterPredicate.And(s => s.ApplicationId == query.ApplicationId.Value);
            }
            // Matching is case-insensitive substring search over code, name and description; a
            // null Code, Name or Description counts as empty.
            if (!string.IsNullOrEmpty(query.FullTextSearch))
            {
                filterPredicate.And(s => (s.Code ?? string.Empty).ToLower().Contains(query.FullTextSearch.ToLower())
                || (s.Name ?? string.Empty).ToLower().Contains(query.FullTextSearch.ToLower())
                || (s.Description ?? string.Empty).ToLower().Contains(query.FullTextSearch.ToLower()));
            }
            // GroupCode, like Code and Name, is an exact, case-sensitive comparison rather than a
            // substring match.
            if (!string.IsNullOrEmpty(query.GroupCode))
            {
                filterPredicate.And(s => s.GroupCode == query.GroupCode);
            }
            // Compiling yields a plain delegate for LINQ to Objects, and it is built anew on every
            // call.
            return filterPredicate.Compile();
        }
    }
}
