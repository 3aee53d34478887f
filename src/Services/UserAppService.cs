/*
 * Manages the UserApplications link rows that tie a user, under an owning application, to the
 * child applications that user may manage, and reads those links back. Write methods first load
 * the user or application, then build or find the rows and save them through the shared data
 * context. After that they invalidate the user repository's cache and run the matching
 * interceptors in Order sequence. The two Update methods wrap a remove-all and an add in one
 * database transaction, so the nested calls save and run their own interceptors before the commit,
 * and the saved interceptors then fire once more after it.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GALREVAN.Identity.Business;
using GALREVAN.Identity.Business.Models;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Exceptions;
using GALREVAN.Identity.Constants;
using GALREVAN.Identity.DB;

namespace GALREVAN.Identity.Business.Services
{
    public class UserAppService : IUserAppService
    {
        /// <summary>
        /// Shared context whose UserApplications set is read and written directly; every write
        /// method calls SaveChangesAsync on it.
        /// </summary>
        private readonly UsersManagementDataContext _dbContext;
        private readonly IUserRepository _userRepository;
        private readonly Business.IApplicationRepository _applicationRepository;
        /// <summary>
        /// Run after links are added, sorted by their Order value and awaited one after another.
        /// </summary>
        private readonly IEnumerable<IUserManageAppAfterSavedInterceptor> _userManageAppAfterSavedInterceptors;
        private readonly IEnumerable<IUserManageAppAfterDeletedInterceptor> _userManageAppAfterDeletedInterceptors;

        public UserAppService(UsersManagementDataContext dbContext,
            Business.IApplicationRepository applicationRepository,
            IUserRepository userRepository,
            IEnumerable<IUserManageAppAfterSavedInterceptor> userManageAppAfterSavedInterceptors,
            IEnumerable<IUserManageAppAfterDeletedInterceptor> userManageAppAfterDeletedInterceptors)
        {
            _dbContext = dbContext;
            _applicationRepository = applicationRepository;
            _userRepository = userRepository;
            _userManageAppAfterSavedInterceptors = userManageAppAfterSavedInterceptors;
            _userManageAppAfterDeletedInterceptors = userManageAppAfterDeletedInterceptors;
        }

        public virtual async Task<IEnumerable<ApplicationModel>> GetApplicationByUserAsync(Guid applicationId, RequestUser user)
        {
            // Super users get every application from ListAsync(null), and the link table is not
            // read.
            if (user.IsSuperUser) return (await _applicationRepository.ListAsync(null)).ToList().AutoMap<SystemApplication, ApplicationModel>();

            // Links are loaded by the user's id alone, not filtered by applicationId, and only
            // their AppId values are kept.
            var apps = (await _dbContext.UserApplications.Where(u => u.UserId.Equals(user.UserId)).ToListAsync())
                .Select(x => x.AppId).ToList();
            // The calling application is always added, so links to X and Y under caller A give
            // ListByIdsAsync([X, Y, A]).
            apps.Add(applicationId);
            return (await _applicationRepository.ListByIdsAsync(apps)).ToList().AutoMap<SystemApplication, ApplicationModel>();
        }

        public virtual async Task<IEnumerable<Guid>> AddApplicationToUserAsync(Guid applicationId, Guid userId, Guid appId, RequestUser actor)
        {
            return await AddApplicationsToUserAsync(applicationId, userId, new List<Guid>(){ appId }, actor);
        }

        public virtual async Task<IEnumerable<Guid>> AddApplicationsToUserAsync(Guid applicationId, Guid userId, IEnumerable<Guid> appIds, RequestUser actor)
        {
            var userApps = new List<UserApplication>();
            // The user must exist under applicationId; otherwise NotFoundException is thrown
            // before any row is built or saved.
            var user = await _userRepository.FindAsync(applicationId, userId);
            if (user == null) throw new NotFoundException("UserNotFound");
            foreach (var item in appIds)
            {
                // An id equal to applicationId is skipped, not rejected, so appIds {A, C} with
                // caller A links only C.
                if (item == applicationId) continue;
                var app = await _applicationRepository.FindAsync(item);
                // Every other id must be a direct child of applicationId; the first one that is
                // not throws before AddRange, so this call saves nothing.
                if (app.ParentId != applicationId)
                {
                    throw new ArgumentException("UserCanManageChildrenApplicationOnly");
                }
                // The user, code and app names are copied onto the row, and
                // GetUserByApplicationModel later reads the user name from here.
                userApps.Add(new UserApplication()
                {
                    ApplicationId = applicationId,
                    UserId = userId,
                    UserName = user.Name,
                    AppId = app.Id,
                    AppCode = app.Code,
                    AppName = app.Name
                });
            }
            _dbContext.UserApplications.AddRange(userApps);
            await _dbContext.SaveChangesAsync();

            // The cache is cleared for every id passed in, including any that were skipped.
            foreach (var item in appIds) _userRepository.InvalidCache(item, userId);
            // The message lists the requested ids, not only the links that were created.
            await InterceptAfterUserAppsSaved(applicationId, new Guid[1] { userId }, $"AddApplicationsToUser[appIds:{string.Join(",", appIds)}][username:{user.UserName}]", actor);
            // Returns the AppId of each created row, which is empty when every id was skipped.
            return userApps.Select(x => x.AppId);
        }

        public virtual async Task<Guid> RemoveApplicationFromUserAsync(Guid applicationId, Guid userId, Guid appId, RequestUser actor)
        {
            // All three ids must match, so a link held under another owning application is not
            // found.
            var userApp = await _dbContext.UserApplications.AsQueryable().Where(x =>
                x.ApplicationId.Equals(applicationId) && x.UserId.Equals(userId) && x.AppId.Equals(appId)).FirstOrDefaultAsync();
            // Nothing is removed when no link matches.
            if (userApp == null) throw new NotFoundException("UserApplicationNotFound");
            _dbContext.UserApplications.Remove(userApp);
            await _dbContext.SaveChangesAsync();
            _userRepository.InvalidCache(appId, userId);
            await InterceptAfterUserAppsDeleted(applicationId, new Guid[1] { userId }, $"RemoveApplicationFromUser[appId:{appId}][userId:{userId}]", actor);
            return userApp.Id;
        }

        public virtual async Task<IEnumerable<Guid>> RemoveAllApplicationsFromUserAsync(Guid applicationId, Guid userId, RequestUser actor)
        {
            var userApps = await _dbContext.UserApplications.AsQueryable()
                .Where(x => x.ApplicationId.Equals(applicationId) && x.UserId.Equals(userId)).ToListAsync();
            _dbContext.UserApplications.RemoveRange(userApps);
            await _dbContext.SaveChangesAsync();
            // All removed rows belong to userId, so this sequence repeats that id once per row,
            // and it is empty when nothing was removed.
            _userRepository.InvalidCache(applicationId, userApps.Select(x => x.UserId));

            // Interceptors run even when no rows were removed.
            await InterceptAfterUserAppsDeleted(applicationId, new Guid[1] { userId }, $"RemoveAllApplicationsFromUser[userId:{userId}]", actor);
            return userApps.Select(x => x.Id);
        }

        public virtual async Task<IEnumerable<Guid>> UpdateUserApplicationsAsync(Guid applicationId, Guid userId, IEnumerable<Guid> appIds, RequestUser actor)
        {
            // Removal and adds share one transaction, so if an add throws (for example, ids {A, B}
            // where B is not a child), the user keeps the links it had.
            using var transaction = await _dbContext.Database.BeginTransactionAsync();
            // This call and the next each call SaveChangesAsync and run their own interceptors
            // inside the open transaction.
            await RemoveAllApplicationsFromUserAsync(applicationId, userId, actor);
            var result = await AddApplicationsToUserAsync(applicationId, userId, appIds, actor);
            await transaction.CommitAsync();
            // After the commit, the cache is cleared for the owning application and for each
            // requested id under this user.
            _userRepository.InvalidCache(applicationId, userId);
            foreach (var item in appIds) _userRepository.InvalidCache(item, userId);

            await InterceptAfterUserAppsSaved(applicationId, new Guid[1] { userId }, $"UpdateUserApplications[appIds:{string.Join(",", appIds)}][userId:{userId}]", actor);
            return result;
        }

        public virtual async Task<IEnumerable<UsersByApplicationResponseModel>> GetUserByApplicationModel(IEnumerable<ApplicationModel> applicationModels)
        {
            var response = new List<UsersByApplicationResponseModel>();
            foreach (var app in applicationModels)
            {
                var listUsers = new List<UserModel>();

                // Runs one query per application, and an application with no links gets an empty
                // ListUsers.
                var result = await _dbContext.UserApplications.Where(x => x.AppId == app.Id).ToListAsync();
                foreach (var item in result)
                {
                    var user = new UserModel
                    {
                        UserId = item.UserId,
                        UserName = item.UserName
                    };
                    listUsers.Add(user);
                }

                UsersByApplicationResponseModel usersByApp = new UsersByApplicationResponseModel()
                {
                    Id = app.Id,
                    Name = app.Name,
                    Code = app.Code,
                    ListUsers = listUsers
                };
                response.Add(usersByApp);
            }

            return response;
        }

        public virtual async Task<IEnumerable<IdmUser>> GetApplicationUsersAsync(Guid applicationId)
        {
            // Only AppId is matched, and the collected user ids are resolved through the
            // repository.
            var userIds = await _dbContext.UserApplications.Where(x => x.AppId == applicationId).Select(x => x.UserId).ToListAsync();
            return await _userRepository.ListUsersAsync(userIds);
        }

        public virtual async Task<IEnumerable<Guid>> AddApplicationUsersAsync(Guid applicationId, Guid appId, IEnumerable<Guid> userIds, RequestUser actor)
        {
            var userApps = new List<UserApplication>();
            // The application is looked up before the equality check. When applicationId equals
            // appId, the method returns null without saving or running interceptors.
            var app = await _applicationRepository.FindAsync(appId);
            if (applicationId == appId) return null;
            foreach (var userId in userIds)
            {
                var user = await _userRepository.FindAsync(applicationId, userId);
                if (user == null) throw new NotFoundException("UserNotFound");
                // A user whose own ApplicationId is appId gets no link row.
                if (user.ApplicationId == appId) continue;
                userApps.Add(new UserApplication()
                {
                    ApplicationId = applicationId,
                    UserId = userId,
                    UserName = user.Name,
                    AppId = app.Id,
                    AppCode = app.Code,
                    AppName = app.Name
                });
            }
            _dbContext.UserApplications.AddRange(userApps);
            await _dbContext.SaveChangesAsync();
            // The cache is cleared for every requested user, including skipped ones.
            _userRepository.InvalidCache(applicationId, userIds);
            await InterceptAfterUserAppsSaved(applicationId, userIds, $"AddApplicationUsers[appId:{appId}][userIds:{string.Join(",", userIds)}]", actor);
            // Each entry is appId, repeated once per linked user.
            return userApps.Select(x => x.AppId);
        }

        public virtual async Task<IEnumerable<Guid>> RemoveAllUsersFromApplicationAsync(Guid applicationId, Guid appId, RequestUser actor)
        {
            // Rows must match both the owning application and the child application.
            var userApps = await _dbContext.UserApplications.AsQueryable().Where(x => x.ApplicationId.Equals(applicationId) && x.AppId.Equals(appId)).ToListAsync();
            _dbContext.UserApplications.RemoveRange(userApps);
            await _dbContext.SaveChangesAsync();
            _userRepository.InvalidCache(applicationId, userApps.Select(x => x.UserId));
            // Interceptors receive only the users whose links were actually removed.
            await InterceptAfterUserAppsDeleted(applicationId, userApps.Select(x => x.UserId), $"RemoveAllUsersFromApplication[appId:{appId}]", actor);
            return userApps.Select(x => x.Id);
        }

        public virtual async Task<IEnumerable<Guid>> UpdateApplicationUsersAsync(Guid applicationId, Guid appId, IEnumerable<Guid> userIds, RequestUser actor)
        {
            // Removal and adds share one transaction, so an unknown user leaves the application's
            // users as they were.
            using var transaction = await _dbContext.Database.BeginTransactionAsync();
            await RemoveAllUsersFromApplicationAsync(applicationId, appId, actor);
            // If the add returns null because applicationId equals appId, the removal above still
            // commits and null is returned.
            var result = await AddApplicationUsersAsync(applicationId, appId, userIds, actor);
            await transaction.CommitAsync();
            _userRepository.InvalidCache(applicationId, userIds);
            await InterceptAfterUserAppsSaved(applicationId, userIds, $"UpdateApplicationUsers[appId:{appId}]", actor);
            return result;
        }

        public virtual async Task<IEnumerable<Guid>> RemoveApplicationUserAsync(Guid applicationId, IEnumerable<Guid> userIds, RequestUser actor)
        {
            // Rows are matched on AppId equal to the applicationId argument, with Contains
            // translated by EF Core into an IN list over userIds.
            var userApps = await _dbContext.UserApplications.AsQueryable().Where(x => x.AppId.Equals(applicationId) && userIds.Contains(x.UserId)).ToListAsync();
            _dbContext.UserApplications.RemoveRange(userApps);
            await _dbContext.SaveChangesAsync();
            _userRepository.InvalidCache(applicationId, userApps.Select(x => x.UserId));
            // Interceptors get the requested userIds, which may include users that had no row.
            await InterceptAfterUserAppsDeleted(applicationId, userIds, "RemoveApplicationsUser", actor);
            return userApps.Select(x => x.Id);
        }
        private async Task InterceptAfterUserAppsSaved(Guid applicationId, IEnumerable<Guid> userIds, string message, RequestUser actor)
        {
            // Ordered ascending by Order and awaited one at a time; an exception stops the
            // remaining interceptors, while the save before this call has already happened.
            foreach (IUserManageAppAfterSavedInterceptor interceptor in _userManageAppAfterSavedInterceptors.OrderBy(x => x.Order))
            {
                await interceptor.Intercept(applicationId, userIds, message, actor);
            }
        }

        private async Task InterceptAfterUserAppsDeleted(Guid applicationId, IEnumerable<Guid> userIds, string message, RequestUser actor)
        {
            // Same order and failure behaviour as the saved-interceptor loop, applied after
            // deletions.
            foreach (IUserManageAppAfterDeletedInterceptor interceptor in _userManageAppAfterDeletedInterceptors.OrderBy(x => x.Order))
            {
                await interceptor.Intercept(applicationId, userIds, message, actor);
            }
        }
    }
}
