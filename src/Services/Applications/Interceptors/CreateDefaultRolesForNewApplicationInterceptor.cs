/*
 * After a new application is saved, creates two roles through the role service. The "admin" role
 * gets every right already stored for the application, and the "normalUser" role gets none. Like
 * the other interceptors, it acts only when no old application is given. Order 92 places it after
 * the rights step (91) and before the admin user step (99) under ascending order, which lets each
 * step see the rows the one before it saved.
 */
using GALREVAN.Identity.Business.Services.Applications.Interceptors;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.Identity.DB;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Models.Models;

namespace GALREVAN.Identity.Business.Services.Applications.Interceptors
{
    public class CreateDefaultRolesForNewApplicationInterceptor : IApplicationAfterSavedInterceptor
    {
        private readonly Business.IRoleService _roleService;
        private readonly IRightRepository _rightRepository;
        public int Order { get; } = 92;

        public CreateDefaultRolesForNewApplicationInterceptor(IRightRepository rightRepository, Business.IRoleService roleService)
        {
            _rightRepository = rightRepository;
            _roleService = roleService;
        }
        public virtual async Task Intercept(SystemApplication? oldApplication, SystemApplication updatedApplication, RequestUser actor)
        {
            if (oldApplication is not null)
            {
                return;
            }

            var appId = updatedApplication.Id;

            // The admin role gets whatever rights exist at this moment, so rights added to the
            // application later are not given to it here.
            IEnumerable<IdmRight> rightList = await _rightRepository.ListAllAsync(appId);
            var adminRoleCreateModel = new RoleCreateModel()
            {
                ApplicationId = appId,
                Code = "admin",
                Name = "Admin",
                ImageUrl = "https://cdn-icons-png.flaticon.com/512/2304/2304226.png",
                Description = "Admin Role - created by InternalSystemUser",
                AutoAssignment = false,
                Order = 99,
                ListAddRightId = rightList.Select(x => x.Id).ToList(),
            };

            // The normal user role is built without ListAddRightId, so it starts with no rights.
            var normalUserRoleCreateModel = new RoleCreateModel()
            {
                ApplicationId = appId,
                Code = "normalUser",
                Name = "Normal User",
                ImageUrl = "https://cdn-icons-png.flaticon.com/512/32/32441.png",
                Description = "NormalUser Role - created by InternalSystemUser",
                AutoAssignment = false,
                Order = 90,
            };
            // Both roles are created in one call under the actor who made the application.
            await _roleService.CreateAsync(appId, [normalUserRoleCreateModel, adminRoleCreateModel], actor);
        }

    }
}
