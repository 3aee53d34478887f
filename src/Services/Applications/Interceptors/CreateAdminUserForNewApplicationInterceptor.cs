/*
 * After a new application is saved, creates a user named "admin" in it and gives that user every
 * role the application has at that point. It acts only on creation and does nothing when an old
 * application is passed. Its Order of 99 is above the rights step (91) and the roles step (92). If
 * the interceptors run by ascending Order, the default roles therefore exist when this step lists
 * them.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using GALREVAN.Identity.Business.Services.Applications.Interceptors;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.Identity.Constants.Models;
using GALREVAN.Identity.DB;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Entities.Enums;
using GALREVAN.Identity.Models.UserModels;

namespace GALREVAN.Identity.Business.Services.Applications.Interceptors
{
    public class CreateAdminUserForNewApplicationInterceptor : IApplicationAfterSavedInterceptor
    {
        private readonly IUserService _userService;
        private readonly IRoleRepository _roleRepository;
        public int Order { get; } = 99;

        public CreateAdminUserForNewApplicationInterceptor(IUserService userService, IRoleRepository roleRepository)
        {
            _userService = userService;
            _roleRepository = roleRepository;
        }
        public virtual async Task Intercept(SystemApplication? oldApplication, SystemApplication updatedApplication, RequestUser actor)
        {
            if (oldApplication is not null)
            {
                return;
            }
            var appId = updatedApplication.Id;

            // All roles of the application are listed, not only an admin role, so the new user
            // gets every one of them.
            var adminRoleList = await _roleRepository.ListAllAsync(appId);

            var adminUserModel = new UserCreateModel()
            {
                ApplicationId = appId,
                UserName = "admin",
                Name = "admin",
                Password = "<default-admin-password>",
                Email = "admin@example.com",
                AvatarUrl = "https://cdn-icons-png.flaticon.com/512/2304/2304226.png",
                IsActive = true,
                TypeObj = UserTypeEnum.Default,
                ListRoleIds = adminRoleList.Select(x => x.Id).ToList(),
            };
            // The user is created under the actor who registered the application.
            await _userService.CreateAsync(appId, adminUserModel, actor);
        }

    }
}
