/*
 * Extension methods on UserPasswordModel that resolve the user's current application, the set of
 * applications the user may see, and rights gathered from role and user mappings. Super users
 * receive every application, while other users receive only those mapped to them.
 */
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Responses;
using GALREVAN.Identity.Business.Models;
using GALREVAN.Identity.Business.Services;
using GALREVAN.Identity.DB.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.Identity.Business.Helpers
{
    public static class UserModelExtensions
    {
        public static async Task<ApplicationModel> GetCurrentApplicationModel(this UserPasswordModel user, IApplicationService applicationHandler)
        {
            // ApplicationId must be set, because reading .Value on a null Guid? throws
            // InvalidOperationException before any lookup runs.
            return await applicationHandler.FindAsync(user.ApplicationId.Value);
        }

        public static async Task<IEnumerable<ApplicationModel>> GetApplicationModels(this UserPasswordModel user, IApplicationService applicationHandler, IUserManageAppService userManageAppService)
        {
            // Only an explicit true grants the full list; a null or false IsSuperUser falls
            // through to the per-user mapping below.
            if (user.IsSuperUser.HasValue && user.IsSuperUser.Value == true)
            {
                return await applicationHandler.ListAllAsync();
            }

            // Other users get only the applications mapped to them within their current
            // application. ApplicationId must be non-null here too.
            return (await userManageAppService.GetApplicationByUserAsync(user.ApplicationId.Value, RequestUserUtils.CreateRequestUser(user.ApplicationId.Value, user.Id))).ToList();
        }


        [Obsolete]
        public static async Task<List<BaseRightModelOfUser>> GetRights(this UserPasswordModel user, Guid applicationId, IList<Guid> listRoleIds, IRightMapUserHandler rightMapUserHandler, IRightMapRoleHandler rightMapRoleHandler)
        {
            //Danh sách quyền của role
            var roleRightCodes = new List<string>();

            Response responseRoleRights = await rightMapRoleHandler.GetRightMapRolesAsync(listRoleIds, applicationId);
            // Role codes are kept only when the call reports OK and the payload is a list of
            // BaseRightModel; any other outcome leaves the list empty instead of throwing.
            if (responseRoleRights.Code == Code.OK && responseRoleRights is ResponseObject<List<BaseRightModel>> roleRightRsp)
            {
                roleRightCodes = roleRightRsp.Data.Select(x => x.Code).ToList();
            }

            //Danh sách quyền của user
            Response responseUserRights = await rightMapUserHandler.GetRightMapUserAsync(user.Id, applicationId);
            if (responseUserRights.Code == Code.OK && responseUserRights is ResponseObject<List<BaseRightModelOfUser>> userRightRsp)
            {

            }

            return null;
        }
    }
}
