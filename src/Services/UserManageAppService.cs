/*
 * Keeps the UserManageApp rows that record which applications a user may manage, reading and
 * writing them directly through the EF Core context. It uses the user and application repositories
 * only to look up names and parents. Adding copies the user name and the application code and name
 * into each row. GetUserByApplicationModel can therefore build user lists from these rows alone.
 * Each write method calls SaveChangesAsync once, after all of its changes are staged.
 */
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.ApiUtils;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Exceptions;
using GALREVAN.Identity.Business;
using GALREVAN.Identity.DB;
using GALREVAN.Identity.DB.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.Identity.Business.Services
{
    public class UserManageAppService : IUserManageAppService
    {
        private readonly UsersManagementDataContext _dbContext;
        private readonly IUserRepository _userRepository;
        private readonly Business.IApplicationRepository _applicationRepository;

        public UserManageAppService(
            UsersManagementDataContext dbContext,
            Business.IApplicationRepository applicationRepository,
            IUserRepository userRepository)
        {
            _dbContext = dbContext;
            _applicationRepository = applicationRepository;
            _userRepository = userRepository;
        }

        public async Task<IEnumerable<ApplicationModel>> GetApplicationByUserAsync(Guid applicationId, RequestUser user)
        {
            // Super users skip the row lookup and receive the result of ListAsync(null) as a
            // whole.
            if (user.IsSuperUser)
            {
                var entities = await _applicationRepository.ListAsync(null);
                return entities.ToList().AutoMap<SystemApplication, ApplicationModel>();
            }
            // Rows are filtered by user id only, not by ApplicationId, so apps recorded under any
            // parent application are included.
            var appIds = (await _dbContext.UserManageApp
                .Where(u => u.UserId.Equals(user.UserId))
                .ToListAsync()).Select(x => x.AppId).ToList();
            
            // The current application is always appended; for example, rows for A and B under
            // current application C give ids [A, B, C], and a user with no rows still gets C.
            appIds.Add(applicationId);
            var apps = await _applicationRepository.ListByIdsAsync(appIds);
             
            return apps.ToList().AutoMap<SystemApplication, ApplicationModel>();
        }

        public async Task<IEnumerable<Guid>> AddApplicationToUserAsync(Guid applicationId, Guid userId, Guid appId)
        {
            return await AddApplicationsToUserAsync(applicationId, userId, new List<Guid> { appId });
        }

        public async Task<IEnumerable<Guid>> AddApplicationsToUserAsync(Guid applicationId, Guid userId, List<Guid> appIds)
        { 
            var list= new List<UserManageApp>();
            // The user is looked up once, and its Name is copied into every new row.
            var user = await _userRepository.FindAsync(applicationId, userId);
            foreach (var appId in appIds)
            {
                // The current application itself is skipped, so passing only applicationId saves
                // nothing and returns an empty list.
                if (appId == applicationId) continue;
                var app = await _applicationRepository.FindAsync(appId);
                // Only direct children of applicationId are allowed; one wrong id throws before
                // AddRange runs, so none of the earlier ids are saved either.
                if (app.ParentId != applicationId)
                {
                    throw new ArgumentException("UserCanManageChildrenApplicationOnly");
                }
                var item = new UserManageApp()
                {
                    ApplicationId = applicationId, UserId = userId,
                    UserName = user.Name, AppId = app.Id, AppCode = app.Code, AppName = app.Name
                };
                list.Add(item);
            }
            // Existing rows are not checked here, so an id given twice, or already granted, adds
            // another row.
            _dbContext.UserManageApp.AddRange(list);
            await _dbContext.SaveChangesAsync();
            // Returns the AppIds of the rows just built, without any skipped current application.
            return list.Select(x => x.AppId);
        }

        public async Task<Guid> RemoveApplicationFromUserAsync(Guid applicationId, Guid userId, Guid appId)
        {
            // Matches on all three ids, and FirstOrDefaultAsync removes at most one row even if
            // several match.
            var userApp = await _dbContext.UserManageApp.Where(x =>
                    x.ApplicationId.Equals(applicationId) && x.UserId.Equals(userId)
                                                          && x.AppId.Equals(appId)).FirstOrDefaultAsync();
            // A missing grant throws NotFoundException instead of returning an empty result.
            if (userApp == null) throw new NotFoundException("UserApplicationNotFound");
            _dbContext.UserManageApp.Remove(userApp);
            await _dbContext.SaveChangesAsync();
            // Returns the row's own Id, not the appId that was passed in.
            return userApp.Id;
        }

        public async Task<IEnumerable<Guid>> RemoveAllApplicationsFromUserAsync(Guid applicationId, Guid userId)
        {
            // When no rows match, RemoveRange gets an empty list, the save changes nothing and the
            // result is empty.
            var userApps = await _dbContext.UserManageApp.Where(x =>
                    x.ApplicationId.Equals(applicationId) && x.UserId.Equals(userId))
                .ToListAsync();
            _dbContext.UserManageApp.RemoveRange(userApps);
            await _dbContext.SaveChangesAsync();
            return userApps.Select(x => x.Id);
        }

        public async Task<List<UsersByApplicationResponseModel>> GetUserByApplicationModel(List<ApplicationModel> applicationModels)
        {
            var list = new List<UsersByApplicationResponseModel>();
            foreach (var applicationModel in applicationModels)
            {
                var listUsers = new List<UserModel>();
                // Runs one query per application and filters by AppId only. Users come from the
                // copied UserName, not from the users table.
                foreach (var item in _dbContext.UserManageApp
                    .Where(x => x.AppId == applicationModel.Id).ToList())
                {
                    var user = new UserModel {UserId = item.UserId, UserName = item.UserName};
                    listUsers.Add(user);
                }
                // Applications with no rows still appear in the result, with an empty ListUsers.
                var applicationListUsers = new UsersByApplicationResponseModel
                    {Id = applicationModel.Id, Name = applicationModel.Name, Code = applicationModel.Code, ListUsers = listUsers };
                list.Add(applicationListUsers);
            }
            return list;
        }
    }
}
