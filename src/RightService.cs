/*
 * Looks up, lists, saves and deletes rights within one application and links them to roles.
 * Entities from the right repository are converted to models with AutoMap. Role-based lookups
 * first gather role IDs, then turn them into right IDs through the right-role map, and then load
 * those rights with ListAsync. Saving sets each right's application and ID, checks that its code
 * is free, and only then passes the whole batch to the repository.
 */
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Business;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Models.Models;
using LinqKit;

namespace GALREVAN.Identity.Business
{
	public class RightService(IRightRepository rightRepository,
		IRoleRepository roleRepository,
		IRightMapRoleRepository rightMapRoleRepository,
		IUserMapRoleService userMapRoleRepository) : IRightService
	{
		private readonly IRightRepository _rightRepository = rightRepository;
		private readonly IRoleRepository _roleRepository = roleRepository;
		private readonly IRightMapRoleRepository _rightMapRoleRepository = rightMapRoleRepository;
		/// <summary>
		/// Used only by ListRightsOfAnUserAsync, to get the IDs of the roles assigned to a user.
		/// </summary>
		private readonly IUserMapRoleService _userMapRoleRepository = userMapRoleRepository;

		public virtual async Task<RightModel?> FindAsync(Guid applicationId, Guid rightId)
		{
			return (await _rightRepository.FindAsync(applicationId, rightId)).AutoMap<IdmRight, RightModel>();
		}

		public virtual async Task<RightModel?> FindByCodeAsync(Guid applicationId, string rightCode)
		{
			return (await _rightRepository.FindByCodeAsync(applicationId, rightCode)).AutoMap<IdmRight, RightModel>();
		}

		public virtual async Task<IEnumerable<RightModel>> ListAllAsync(Guid applicationId)
		{
			return (await _rightRepository.ListAllAsync(applicationId)).ToList().AutoMap<IdmRight, RightModel>();
		}

		public virtual async Task<IEnumerable<RightModel>> ListAllAsync(Guid applicationId, RightQueryModel query)
		{
			// The query filters the loaded models in memory, whereas GetPageAsync passes its query
			// to the repository.
			var lst = await ListAllAsync(applicationId);
			var func = BuildQuery(query);
			return lst.Where(func).ToList();
		}

		public virtual async Task<Pagination<RightModel>> GetPageAsync(Guid applicationId, RightQueryModel query)
		{
			return (await _rightRepository.GetPageAsync(applicationId, query)).AutoMap<IdmRight, RightModel>();
		}

		public virtual async Task<IEnumerable<RightModel>> ListAsync(Guid applicationId, IEnumerable<Guid> rightIds)
		{
			var lstModel = await _rightRepository.ListAsync(applicationId, rightIds);
			return lstModel.ToList().AutoMap<IdmRight, RightModel>();
		}

		public virtual async Task<IEnumerable<RightModel>> ListRightsByListRoleCodeAsync(Guid applicationId, IEnumerable<string> roleCodes)
		{
			var lstRole = await _roleRepository.ListAllAsync(applicationId, new RoleQueryModel() { Codes = roleCodes });
			// Only a null result returns early. An empty role list still goes on to query the map
			// with no role IDs.
			if (lstRole == null)
			{
				return new List<RightModel>();
			}
			var roleIds = lstRole.Select(s => s.Id);
			var rightIds = await _rightMapRoleRepository.GetRightsByRoleAsync(applicationId, roleIds);

			return await ListAsync(applicationId, rightIds);
		}

		public virtual async Task<IEnumerable<RightModel>> ListRightsOfAnUserAsync(Guid applicationId, RequestUser user)
		{
			// A super user gets every right of the application, with no role lookup.
			if (user.IsSuperUser)
			{
				return await ListAllAsync(applicationId);
			}
			var roleIds = await _userMapRoleRepository.GetRolesByUserAsync(applicationId, user.UserId);
			var allSupportRoleIds = new List<Guid>();

			// Each assigned role is widened to the roles GetDescendents returns for it. Distinct
			// then drops roles reached through more than one assigned role.
			foreach (var roleId in roleIds)
			{
				var roles = await _roleRepository.GetDescendents(applicationId, roleId);
				allSupportRoleIds.AddRange(roles.Select(x => x.Id));
			}

			var rightIds = await _rightMapRoleRepository.GetRightsByRoleAsync(applicationId, allSupportRoleIds.Distinct());

			return await ListAsync(applicationId, rightIds);
		}

		public virtual async Task<IEnumerable<RoleModel>> ListRolesByRightsAsync(Guid applicationId, IEnumerable<Guid> rightIds)
		{
			var roleIds = await _rightMapRoleRepository.GetRolesByRightsAsync(applicationId, rightIds);
			var lstRoles = await _roleRepository.ListAsync(applicationId, roleIds);
			return lstRoles.ToList().AutoMap<IdmRole, RoleModel>();
		}

		public virtual async Task<IEnumerable<RoleModel>> ListRolesByRightsAsync(Guid applicationId, IEnumerable<string> rightCodes)
		{
			var lstRight = await _rightRepository.ListByCodesAsync(applicationId, rightCodes);
			var roleIds = await _rightMapRoleRepository.GetRolesByRightsAsync(applicationId, lstRight.Select(x => x.Id));
			var lstRoles = await _roleRepository.ListAsync(applicationId, roleIds);
			return lstRoles.ToList().AutoMap<IdmRole, RoleModel>();
		}

		public virtual async Task<RightModel> SaveAsync(Guid applicationId, RightModel right, RequestUser actor)
		{
			// Wrapping the right in a one-element batch applies the same ID and code rules as the
			// batch save.
			return (await SaveAsync(applicationId, new[] { right }, actor)).FirstOrDefault();
		}

		public virtual async Task<IEnumerable<RightModel>> SaveAsync(Guid applicationId,
			IEnumerable<RightModel> rights, RequestUser actor)
		{
			// If any right belongs to another application (an empty application ID counts as this
			// one), the whole batch is treated as a copy into this one: every right gets this
			// application's ID and a new ID.
			var createInNewApp = rights.Any(x => x.ApplicationId != Guid.Empty && x.ApplicationId != applicationId);
			foreach (var right in rights)
			{
				if (right.ApplicationId == Guid.Empty)
				{
					right.ApplicationId = applicationId;
				}
				// For example, saving rights whose application IDs are A, B and empty into A sets
				// createInNewApp, because of B, and all three end with A.
				if (createInNewApp)
				{
					right.ApplicationId = applicationId;
				}

				if (!string.IsNullOrEmpty(right.Code))
				{
					// The ID is derived from the entity name, the target application and the code,
					// so the same code in the same application always gives the same ID. This
					// replaces any ID the caller sent. A right without a code keeps its own ID
					// unless it is being copied.
					right.Id = GuidUtils.GenerateGuidFromString($"{nameof(IdmRight)}-{applicationId}-{right.Code}");
				}
				else if (createInNewApp)
				{
					right.Id = Guid.NewGuid();
				}
				// Every right is checked before any is saved. The first code conflict throws
				// ArgumentException("CodeExist"), and none of the batch reaches the repository.
				await IsValidCode(applicationId, right);
			}
			var result = await _rightRepository.SaveAsync(applicationId, rights.Select
			(x => x.AutoMap<RightModel, IdmRight>()), actor.UserId);
			return result.Select<IdmRight, RightModel>(x => x.AutoMap<IdmRight, RightModel>());
		}

		public virtual async Task<RightModel?> DeleteAsync(Guid applicationId, Guid rightId, Guid actorId)
		{
			return (await _rightRepository.DeleteAsync(applicationId, rightId, actorId)).AutoMap<IdmRight, RightModel>();
		}

		public virtual async Task<IEnumerable<RightModel>> DeleteAsync(Guid applicationId, IEnumerable<Guid> rightIds, Guid actorId)
		{
			return (await _rightRepository.DeleteAsync(applicationId, rightIds, actorId)).ToList().AutoMap<IdmRight, RightModel>();
		}

		/// <summary>
		/// A code is free when no right has it, or when it belongs to the right with the given ID.
		/// For example, if code X belongs to right R, then id R gives true, while id S, null or
		/// empty gives false.
		/// </summary>
		public virtual async Task<bool> IsCodeAvailable(Guid applicationId, string code, Guid? id)
		{
			var model = await _rightRepository.FindByCodeAsync(applicationId, code);
			if (model is null)
			{
				return true;
			}
			if (id is null || id == Guid.Empty)
			{
				return false;
			}

			return model.Id == id;
		}

		public virtual async Task IsValidCode(Guid applicationId, RightModel right)
		{
			if (!await IsCodeAvailable(applicationId, right.Code, right.Id))
			{
				throw new ArgumentException("CodeExist");
			}
		}

		private Func<RightModel, bool> BuildQuery(RightQueryModel query)
		{
			// The predicate starts as true, so an empty query matches every right. Each filter
			// that is set is ANDed on, and And updates the starter itself, so its return value is
			// not kept.
			var predicate = PredicateBuilder.New<RightModel>(true);
			if (!string.IsNullOrEmpty(query.Code))
			{
				predicate.And(s => s.Code == query.Code);
			}
			if (!string.IsNullOrEmpty(query.Name))
			{
				predicate.And(s => s.Name == query.Name);
			}
			if (query.Id != null)
			{
				predicate.And(s => s.Id == query.Id);
			}
			if (query.ListId is not null)
			{
				// A non-null but empty ListId matches no right.
				predicate.And(s => query.ListId.Contains(s.Id));
			}
			// The pattern matches only an explicit false, so any other SearchAllApp value skips
			// the application filter.
			if (query.ApplicationId is not null && query.SearchAllApp is false)
			{
				predicate.And(s => s.ApplicationId == query.ApplicationId.Value);
			}
			if (!string.IsNullOrEmpty(query.FullTextSearch))
			{
				// The match is case-insensitive on code, name or description. A null Code, Name or
				// Description counts as empty.
				predicate.And(s => (s.Code ?? string.Empty).ToLower().Contains(query.FullTextSearch!.ToLower())
				|| (s.Name ?? string.Empty).ToLower().Contains(query.FullTextSearch!.ToLower())
				|| (s.Description ?? string.Empty).ToLower().Contains(query.FullTextSearch!.ToLower()));
			}
			if (!string.IsNullOrEmpty(query.GroupCode))
			{
				predicate.And(s => s.GroupCode == query.GroupCode);
			}
			// The starter is returned as a delegate, so the filters run over models already in
			// memory.
			return predicate;
		}
	}
}
