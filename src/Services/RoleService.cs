/*
 * Implements role management for one application at a time by combining role, right, user and
 * right-to-role repositories with the user-to-role service. Read methods fetch entities from the
 * repositories and map them to models with AutoMap. Some reads chain two lookups: first the mapped
 * ids, then the records for those ids. The create, update and delete methods write through the
 * role repository and then pass the affected role ids and a "ModifyRole[...]" message to the
 * injected interceptors. Batch creation can also reassign role ids and parent links when the
 * incoming models belong to a different application.
 */
using AutoMapper;
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Models;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Models.Models;
using GALREVAN.Identity.Common.Helpers;
using GALREVAN.Identity.Entities.Abstractions;
using GALREVAN.Identity.Entities.Repositories;
using GALREVAN.Identity.Models.UserModels;
using GALREVAN.Identity.Constants;
using GALREVAN.Identity.Business.Interceptors;
using GALREVAN.Framework.Entities.Repositories;

namespace GALREVAN.Identity.Business.Services
{
    public class RoleService : Business.IRoleService {

		/// <summary>
		/// Error codes used as the ArgumentException message when a role or rights lookup fails, so
		/// callers can match on the code rather than free text.
		/// </summary>
		public const string ErrorMessage_RoleNotExist = "RoleNotExist";
		public const string ErrorMessage_RightsNotExist = "RightsNotExist";
		private readonly IRoleRepository _roleRepository;
		private readonly IRightRepository _rightRepository;
		private readonly IUserRepository _userRepository;
		private readonly IRightMapRoleRepository _rightMapRoleRepository;
		private readonly IUserMapRoleService _userMapRoleService;
		/// <summary>
		/// Hooks run after a role is deleted, in ascending Order. They receive the deleted ids even
		/// though the entities are already gone.
		/// </summary>
		private readonly IEnumerable<IRoleAfterDeletedInterceptor> _roleAfterDeletedInterceptors;
		/// <summary>
		/// Hooks run after roles are created or updated, in ascending Order.
		/// </summary>
		private readonly IEnumerable<IRoleAfterSavedInterceptor> _roleAfterSavedInterceptors;
		public RoleService(
			IRoleRepository roleRepository,
			IRightRepository rightRepository,
			IUserRepository userRepository,
			IRightMapRoleRepository rightMapRoleRepository,
			IUserMapRoleService userMapRoleService,
			IEnumerable<IRoleAfterSavedInterceptor> roleAfterSavedInterceptors,
			IEnumerable<IRoleAfterDeletedInterceptor> roleAfterDeletedInterceptors
			)	
		{
			_roleRepository = roleRepository;
			_rightRepository = rightRepository;
			_userRepository = userRepository;
			_rightMapRoleRepository = rightMapRoleRepository;
			_userMapRoleService = userMapRoleService;
			_roleAfterDeletedInterceptors = roleAfterDeletedInterceptors;
			_roleAfterSavedInterceptors = roleAfterSavedInterceptors;
		}

#region "BASIC FUNCTIONS"

		/// <summary>
		/// List all roles
		/// </summary>
		/// <returns>List of RoleModel</returns>
		public virtual async Task<IEnumerable<RoleModel>> ListAllAsync(Guid applicationId)
		{
			return (await _roleRepository.ListAllAsync(applicationId)).ToList().AutoMap<IdmRole, RoleModel>();
		}

		/// <summary>
		/// Find role by Id
		/// </summary>
		/// <returns>single RoleModel</returns>
		public virtual async Task<RoleModel> FindAsync(Guid applicationId, Guid roleId)
		{
			return (await _roleRepository.FindAsync(applicationId, roleId)).AutoMap<IdmRole, RoleModel>();
		}

		/// <summary>
		/// List roles of a list Ids
		/// </summary>
		/// <returns>List of RoleModel</returns>
		public virtual async Task<IEnumerable<RoleModel>> ListRoleAsync(Guid applicationId, IEnumerable<Guid> roleIds)
		{
			return (await _roleRepository.ListAsync(applicationId, roleIds)).ToList().AutoMap<IdmRole, RoleModel>();
		}

		/// <summary>
		/// Find role by Code
		/// </summary>
		/// <returns>single RoleModel</returns>
		public virtual async Task<RoleModel> FindRoleAsync(Guid applicationId, string roleCode)
		{
			return (await _roleRepository.FindByCodeAsync(applicationId, roleCode)).AutoMap<IdmRole, RoleModel>();
		}

		/// <summary>
		/// Get detail role and map rights.
		/// </summary>
		/// <returns>RoleDetailModel</returns>
		public virtual async Task<RoleDetailModel> GetRoleDetailAsync(Guid applicationId, Guid roleId)
		{
			// Loads the role through FindAsync, so a missing role gives null and is turned into
			// the RoleNotExist error before any rights are queried.
			var roleModel = await FindAsync(applicationId, roleId);
			if (roleModel == null)
			{
				throw new ArgumentException(ErrorMessage_RoleNotExist);
			}
			var role = roleModel.AutoMap<RoleModel, RoleDetailModel>();
			// Rights are read through the role-to-right map and then loaded, so the detail
			// reflects the map as it stands at this moment.
			var rights = await ListRightsInRoleAsync(applicationId, roleId);
			role.ListRights = rights.ToList();

			return role;
		}

		/// <summary>
		/// List autoassignment roles
		/// </summary>
		/// <returns>List of RoleModel</returns>
		public virtual async Task<IEnumerable<RoleModel>> ListAutoAssignmentRolesAsync(Guid applicationId)
		{
			return (await _roleRepository.ListAutoAssignmentRolesAsync(applicationId)).AutoMap<IdmRole, RoleModel>();
		}

		/// <summary>
		/// List all roles with query
		/// </summary>
		/// <returns>List of RoleModel</returns>
		public virtual async Task<IEnumerable<RoleModel>> ListAllAsync(Guid applicationId, RoleQueryModel query)
		{
			return (await _roleRepository.ListAllAsync(applicationId, query)).AutoMap<IdmRole, RoleModel>();
		}

		/// <summary>
		/// Get page role
		/// </summary>
		/// <returns>Role list</returns>
		public virtual async Task<Pagination<RoleModel>> GetPageAsync(Guid applicationId, RoleQueryModel query)
		{
			return (await _roleRepository.GetAllPageAsync(applicationId, query)).AutoMap<IdmRole, RoleModel>();
		}

		/// <summary>
		/// Get all ancestor roles for childRoleId
		/// </summary>
		/// <returns>List of Ancestor RoleModel</returns>
		public virtual async Task<IEnumerable<RoleModel>> GetAncestors(Guid applicationId, Guid childRoleId)
		{
			return (await _roleRepository.GetAncestors(applicationId, childRoleId)).AutoMap<IdmRole, RoleModel>();
		}

		/// <summary>
		/// Get all descendent roles for parentRoleId
		/// </summary>
		/// <returns>List of Descendent RoleModel</returns>
		public virtual async Task<IEnumerable<RoleModel>> GetDescendents(Guid applicationId, Guid parentRoleId)
		{
			return (await _roleRepository.GetDescendents(applicationId, parentRoleId)).AutoMap<IdmRole, RoleModel>();
		}

		#endregion

		#region "USER MAP ROLE SERVICE"

				/// <summary>
		/// List users in role
		/// </summary>
		/// <returns>List of Users of RoleModel</returns>
		public virtual async Task<IEnumerable<UserBaseModel>> ListUsersInRoleAsync(Guid applicationId, string roleCode)
		{
			var role = await FindRoleAsync(applicationId, roleCode);
			// Resolves the role code to an id and delegates to the id-based overload, which does
			// the actual user lookup.
			return await ListUsersInRoleAsync(applicationId, role.Id);
		}

		/// <summary>
		/// List active users in role
		/// </summary>
		/// <returns>List of Users of RoleModel</returns>
		public virtual async Task<IEnumerable<UserBaseModel>> ListActiveUsersInRoleAsync(Guid applicationId, string roleCode)
		{
			var role = await FindRoleAsync(applicationId, roleCode);
			// Same code-to-id resolution as above, but delegates to the overload that keeps only
			// active users.
			return await ListActiveUsersInRoleAsync(applicationId, role.Id);
		}
		
		/// <summary>
		/// List users in role
		/// </summary>
		/// <returns>List of Users of RoleModel</returns>
		public virtual async Task<IEnumerable<UserBaseModel>> ListUsersInRoleAsync(Guid applicationId, Guid roleId)
		{
			// Two-step lookup: user ids come from the mapping service and are then turned into
			// user records by the user repository, restricted to this application.
			var userIds = await _userMapRoleService.GetUserIdsByRoleAsync(applicationId, roleId);
			return (await _userRepository.ListUsersAsync(applicationId, userIds)).ToList().AutoMap<IdmUser, UserBaseModel>();
		}

		/// <summary>
		/// List active users in role
		/// </summary>
		/// <returns>List of Users of RoleModel</returns>
		public virtual async Task<IEnumerable<UserBaseModel>> ListActiveUsersInRoleAsync(Guid applicationId, Guid roleId)
		{
			var userIds = await _userMapRoleService.GetUserIdsByRoleAsync(applicationId, roleId);
			return (await _userRepository.ListActiveUsersAsync(applicationId, userIds)).ToList().AutoMap<IdmUser, UserBaseModel>();
		}

		/// <summary>
		/// List users of roles
		/// </summary>
		/// <returns>List of Users of RoleModel</returns>
		public virtual async Task<IEnumerable<UserBaseModel>> ListUsersInRolesAsync(Guid applicationId, IEnumerable<Guid> roleIds)
		{
			// Collects the user ids mapped to any of the given roles before loading the users in a
			// single call.
			var userIds = await _userMapRoleService.GetUsersByRolesAsync(applicationId, roleIds);
			return (await _userRepository.ListUsersAsync(applicationId, userIds)).ToList().AutoMap<IdmUser, UserBaseModel>();
		}

		/// <summary>
		/// List roles of an user
		/// </summary>
		/// <returns>List of Roles of UserModel</returns>
		public virtual async Task<IEnumerable<RoleModel>> ListRolesOfAnUserAsync(Guid applicationId, RequestUser actor)
		{
			// Super users short-circuit to every role of the application, so no auto-assignment or
			// mapping lookup is made for them.
			if (actor.IsSuperUser)
			{
				return await ListAllAsync(applicationId);
			}

			var allUserRoles = new List<RoleModel>();
			// Auto-assignment roles apply to every user without an explicit mapping. They are
			// added first so they take precedence in the deduplication below.
			var autoassignmentRoles = await ListAutoAssignmentRolesAsync(applicationId);
			if (autoassignmentRoles != null && autoassignmentRoles.Any())
			{
				allUserRoles.AddRange(autoassignmentRoles);
			}
			// Explicitly assigned role ids come from the mapping service and are only loaded when
			// there is at least one, which avoids a query with an empty id list.
			var assignedRoles = await _userMapRoleService.GetRolesByUserAsync(applicationId, actor.UserId);
			if (assignedRoles != null && assignedRoles.Any())
			{
				var roles = await ListRoleAsync(applicationId, assignedRoles);
				allUserRoles.AddRange(roles);
			}
			// Deduplicates by Code and keeps the first occurrence. For example, if "EDITOR" is
			// both auto-assigned and explicitly assigned, only the auto-assignment instance is
			// returned.
			return allUserRoles.GroupBy(x => x.Code).Select(y => y.First()).ToList();
		}

		/// <summary>
		/// List rights in a role
		/// </summary>
		/// <returns>List of Right of Role</returns>
		public virtual async Task<IEnumerable<RightModel>> ListRightsInRoleAsync(Guid applicationId, Guid roleId)
		{
			var assignedRights = await _rightMapRoleRepository.GetRightsByRoleAsync(applicationId, roleId);
			return (await _rightRepository.ListAsync(applicationId, assignedRights)).ToList().AutoMap<IdmRight, RightModel>();
		}

		/// <summary>
		/// List rights in roles
		/// </summary>
		/// <returns>List of Right of Roles</returns>
		public virtual async Task<IEnumerable<RightModel>> ListRightsInRolesAsync(Guid applicationId, IEnumerable<Guid> roleIds)
		{
			// Uses the multi-role overload of GetRightsByRoleAsync, so the rights of several roles
			// are collected before a single right lookup.
			var assignedRights = await _rightMapRoleRepository.GetRightsByRoleAsync(applicationId, roleIds);
			return (await _rightRepository.ListAsync(applicationId, assignedRights)).ToList().AutoMap<IdmRight, RightModel>();
		}

		/// <summary>
		/// Update rights map with role
		/// </summary>
		/// <returns>RoleDetailModel</returns>
		public virtual async Task<RoleDetailModel> UpdateRightsMapRoleAsync(Guid applicationId, Guid roleId, List<Guid> listRightIds, RequestUser actor)
		{
			// Confirms the role exists before the mapping is touched, so rights are never attached
			// to an unknown role id.
			var role = await FindAsync(applicationId, roleId);
			if (role == null)
			{
				throw new ArgumentException(ErrorMessage_RoleNotExist);
			}

			// Hands the full desired list of right ids and the acting user to the repository. The
			// result is then re-read through GetRoleDetailAsync so the returned rights come from
			// storage.
			await _rightMapRoleRepository.UpdateRightsOfARoleAsync(applicationId, roleId, listRightIds, actor.UserId);

			return await GetRoleDetailAsync(applicationId, roleId);
		}

		#endregion

		#region "CREATE - UPDATE - DELETE FUNCTIONS"

		/// <summary>
		/// Create new role
		/// </summary>
		/// <returns>Role just Saved Model</returns>
		public virtual async Task<RoleModel> CreateAsync(Guid applicationId, RoleCreateModel model, RequestUser actor)
		{
			// Wraps the single model in a one-element array and reuses the batch path, including
			// code checks, rights mapping and interceptors. FirstOrDefault yields null if the
			// batch saves nothing.
			return (await CreateAsync(applicationId, new RoleCreateModel[] { model }, actor)).FirstOrDefault();
		}

		/// <summary>
		/// Create new roles
		/// </summary>
		/// <returns>Role just Saved Model</returns>
		public virtual async Task<IEnumerable<RoleModel>> CreateAsync(Guid applicationId, IEnumerable<RoleCreateModel> models, RequestUser actor)
		{
			var idmRoles = new List<IdmRole>();
			var roleMapRights = new Dictionary<Guid, List<Guid>>();
			// Evaluated before the loop defaults empty ApplicationIds. A model arriving with
			// Guid.Empty therefore also counts as coming from another application and switches on
			// the id-recreation step.
			var createInNewApp = models.Any(x => x.ApplicationId != applicationId);
			foreach (var model in models)
			{
				if (model.ApplicationId == Guid.Empty)
				{
					model.ApplicationId = applicationId;
				}
				// The trimmed code is used both for the derived id and for the availability check.
				// " ADMIN " and "ADMIN" therefore produce the same id and collide.
				model.Code = model.Code.Trim();
				if (!string.IsNullOrEmpty(model.Code))
				{
					// The id is deterministic: the same application id and code always give the
					// same Guid. This lets the rights map below be keyed before anything is saved.
					model.Id = GuidUtils.GenerateGuidFromString($"{nameof(IdmRole)}-{applicationId}-{model.Code}");
				}

				// Because the candidate id is derived from the code, an existing role whose stored
				// id equals that derived id passes this check. A role using the code under any
				// other id makes the whole batch fail before anything is saved.
				if (!await IsCodeAvailability(applicationId, model.Code, model.Id))
				{
					throw new ArgumentException("RoleCodeUsed");
				}

				var entity = model.AutoMap<RoleCreateModel, IdmRole>();
				// Forces the entity into the target application regardless of what the mapped
				// model carried.
				entity.ApplicationId = applicationId;
				idmRoles.Add(entity);

				if (model.ListAddRightId != null && model.ListAddRightId.Any())
				{
					// Rights are keyed by the role id as it stands now. This map is rebuilt below
					// if ids are recreated.
					roleMapRights[model.Id] = model.ListAddRightId;
				}
			}
			if (createInNewApp)
			{
				// Rewrites ids and ParentIds of the entities in place (idmRoles is a list), so the
				// rights keys computed earlier may no longer match.
				await RecreateIdAndParentIdAsync(applicationId, idmRoles);

				// Rebuilds the rights map using ids derived from application id and code. Models
				// without a code lose their right assignments in this path.
				roleMapRights.Clear();
				foreach (var model in models)
				{
					if (!string.IsNullOrEmpty(model.Code) && model.ListAddRightId != null && model.ListAddRightId.Any())
					{
						roleMapRights[GuidUtils.GenerateGuidFromString($"{nameof(IdmRole)}-{applicationId}-{model.Code}")] = model.ListAddRightId;
					}
				}
			}
			// All roles of the batch are saved in one repository call before any right mapping is
			// written, so the mappings reference roles that already exist.
			var res = await _roleRepository.SaveAsync(applicationId, idmRoles, actor.UserId);
			if (roleMapRights.Any())
			{
				foreach (var map in roleMapRights)
				{
					// Builds one IdmRightMapRole per right id for the role in the dictionary key.
					// The mapping is added per role, one repository call each.
					var assignedRight = map.Value.Select(x => new IdmRightMapRole
					{
						ApplicationId = applicationId,
						RoleId = map.Key,
						RightId = x
					});
					await _rightMapRoleRepository.AddRightMapRoleAsync(applicationId, assignedRight, actor.UserId);
				}
			}
			var result = new List<RoleModel>();
			foreach (var item in res)
			{
				// Interceptors run once per saved role rather than once for the batch, each with
				// that role's name in the message.
				await InterceptAfterRoleSaved(applicationId, new Guid[] { item.Id }, $"ModifyRole[" + item.Name + "]", actor);
				result.Add(item.AutoMap<IdmRole, RoleModel>());
			}
			return result;
		}

		/// <summary>
		/// Update role
		/// </summary>
		/// <returns>Role just Saved Model</returns>
		public virtual async Task<RoleModel> UpdateAsync(Guid applicationId, RoleUpdateModel model, RequestUser actor)
		{
			// The code is trimmed before the availability check, so whitespace variants of another
			// role's code are rejected.
			model.Code = model.Code.Trim();
			// Passing model.Id lets a role keep its own code. For example, role A saved with code
			// "HR" and id A passes, but any other id with "HR" fails.
			if (!await IsCodeAvailability(applicationId, model.Code, model.Id))
			{
				throw new ArgumentException("RoleCodeUsed");
			}

			var entity = model.AutoMap<RoleUpdateModel, IdmRole>();
			entity.ApplicationId = applicationId;
			// Save goes through the repository first; the interceptors below see the persisted id
			// and name, not the incoming model values.
			var res = await _roleRepository.SaveAsync(applicationId, entity, actor.UserId);
			await InterceptAfterRoleSaved(applicationId, new Guid[] { res.Id }, $"ModifyRole[{res.Name}]", actor);
			return (res).AutoMap<IdmRole, RoleModel>();
		}

		/// <summary>
		/// Delete role by Id
		/// </summary>
		/// <returns>Role just Deleted Model</returns>
		public virtual async Task<RoleModel> DeleteAsync(Guid applicationId, Guid roleId, RequestUser actor)
		{
			// The deleted entity returned by the repository supplies the name used in the
			// interceptor message and the returned model.
			var res = await _roleRepository.DeleteAsync(applicationId, roleId);
			await InterceptAfterRoleDeleted(applicationId, new Guid[] { roleId }, "ModifyRole[" + res.Name + "]", actor);
			return (res).AutoMap<IdmRole, RoleModel>();
		}

				/// <summary>
		/// Delete roles list by Ids
		/// </summary>
		/// <returns>List of Roles just Deleted Model</returns>
		public virtual async Task<IEnumerable<RoleModel>> DeleteAsync(Guid applicationId, IEnumerable<Guid> roleIds, RequestUser actor)
		{
			var res = await _roleRepository.DeleteAsync(applicationId, roleIds);
			// Interceptors receive the requested ids, while the message lists the names of the
			// entities the repository reports as deleted, comma-separated.
			await InterceptAfterRoleDeleted(applicationId, roleIds, $"ModifyRole[" + string.Join(",", res.Select(x => x.Name)) + "]", actor);
			return (res).ToList().AutoMap<IdmRole, RoleModel>();
		}

		#endregion

		#region "PRIVATE FUNCTIONS"

		/// <summary>
		/// Check if a role code is available
		/// </summary>
		/// <returns>OK: true, NOT OK: false</returns>
		public virtual async Task<bool> IsCodeAvailability(Guid applicationId, string code, Guid? roleId)
		{
			// A role is looked up by code within the application only, so the same code may exist
			// in other applications.
			var role = await _roleRepository.FindByCodeAsync(applicationId, code);
			if (role == null)
			{
				return true;
			}
			// When a role with the code exists, the code is available only to that same role. A
			// null roleId never matches, so the result is false.
			return role.Id == roleId;
		}

		/// <summary>
		/// Intercept after insert or update Role
		/// </summary>
		private async Task InterceptAfterRoleSaved(Guid applicationId, IEnumerable<Guid> roleIds, string message, RequestUser actor)
		{
			// Sorted by Order and awaited one at a time. An exception from one interceptor stops
			// the later ones and reaches the caller after the repository change has already been
			// made.
			var interceptors = _roleAfterSavedInterceptors.OrderBy(x => x.Order).ToList();
			foreach (var interceptor in interceptors)
			{
				await interceptor.Intercept(applicationId, roleIds, message, actor);
			}
		}
		/// <summary>
		/// Intercept after remove Role
		/// </summary>
		private async Task InterceptAfterRoleDeleted(Guid applicationId, IEnumerable<Guid> roleIds, string message, RequestUser actor)
		{
			// Same ordered, sequential execution as the saved hooks, applied to the delete
			// interceptors.
			var interceptors = _roleAfterDeletedInterceptors.OrderBy(x => x.Order).ToList();
			foreach (var interceptor in interceptors)
			{
				await interceptor.Intercept(applicationId, roleIds, message, actor);
			}
		}

		private async Task<IEnumerable<IdmRole>> RecreateIdAndParentIdAsync(Guid applicationId, IEnumerable<IdmRole> entities)
		{
			// Maps each distinct referenced parent id to itself. Entries are later redirected to
			// the new id of the entity that had that old id.
			var parentIdsDict = entities.Where(x => x.ParentId.HasValue).Select(x => x.ParentId).Distinct().ToDictionary(t => t, t => t);
			foreach (var entity in entities)
			{
				entity.ApplicationId = applicationId;
				// An existing role with the same code in the target application takes over its id.
				// In that case the parent map keeps the old id for that entity.
				var idmRole = await _roleRepository.FindByCodeAsync(applicationId, entity.Code);
				if (idmRole != null)
				{
					entity.Id = idmRole.Id;
				}
				else
				{
					var oldId = entity.Id;
					if (!string.IsNullOrEmpty(entity.Code))
					{
						// A role with a code gets the same derived id scheme as CreateAsync. A
						// role without a code gets a random id, which differs on each call.
						entity.Id = GuidUtils.GenerateGuidFromString($"{nameof(IdmRole)}-{applicationId}-{entity.Code}");
					}
					else
					{
						entity.Id = Guid.NewGuid();
					}

					// Only ids that some entity in the batch uses as ParentId are tracked. For
					// example, old parent P renamed to N makes every child with ParentId P point
					// to N.
					if (parentIdsDict.ContainsKey(oldId))
					{
						parentIdsDict[oldId] = entity.Id;
					}
				}
			}
			foreach (var item in parentIdsDict)
			{
				// Children are found by matching their ParentId against the old id (the dictionary
				// key) and repointed to the value in a second pass, after all new ids are known.
				var children = entities.Where(x => x.ParentId == item.Key);
				if (children != null && children.Any())
				{
					foreach (var child in children)
					{
						child.ParentId = item.Value;
					}
				}
			}
			return entities;
		}

		#endregion



    }
}
