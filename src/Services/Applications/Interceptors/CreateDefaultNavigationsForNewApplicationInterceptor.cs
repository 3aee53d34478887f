/*
 * After a new application is saved, seeds it with four navigation entries for admin management:
 * the root entry and the pages for users, roles and navigations. Like the other after-save
 * interceptors, it acts only when no old application is given. Its Order is 97, so under ascending
 * order it runs after the rights and roles steps and before the admin user is created.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using GALREVAN.Identity.Business.Services.Applications.Interceptors;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Identity.Business.Constants;
using NavigationsContants = GALREVAN.Identity.Business.Constants.NavigationsContants;
using GALREVAN.Identity.Constants.Models;
using GALREVAN.Identity.DB;

namespace GALREVAN.Identity.Business.Services.Applications.Interceptors
{
    public class CreateDefaultNavigationsForNewApplicationInterceptor : IApplicationAfterSavedInterceptor
    {
        private readonly INavigationRepository _navigationRepository;
        public int Order { get; } = 97;

        public CreateDefaultNavigationsForNewApplicationInterceptor(INavigationRepository navigationRepository)
        {
            _navigationRepository = navigationRepository;
        }

        public virtual async Task Intercept(SystemApplication? oldApplication, SystemApplication updatedApplication, RequestUser actor)
        {
            // Updates pass a non-null old application and are ignored, so the seed runs only when
            // the application is first saved.
            if (oldApplication is not null)
            {
                return;
            }


            var appId = updatedApplication.Id;
            List<BsdNavigation> defaultNavigations = new List<BsdNavigation>();
            // The root entry comes first, then the three management pages. The whole list goes to
            // the repository in a single save.
            defaultNavigations.AddRange([
                    NavigationsContants.NavigationList.AdminManagement.Root,
                    NavigationsContants.NavigationList.AdminManagement.UsersMng,
                    NavigationsContants.NavigationList.AdminManagement.RolesMng,
                    NavigationsContants.NavigationList.AdminManagement.NavigationsMng
                ]);

            // The entries are saved under the internal system user, not under the actor who
            // registered the application. Copies are saved, so the shared entries take no id.
            await _navigationRepository.SaveAsync(appId, defaultNavigations.AutoMap<BsdNavigation, BsdNavigation>(), GALREVAN.Framework.Constants.Constants.UserConstants.InternalSystemUserId);
        }
    }
}
