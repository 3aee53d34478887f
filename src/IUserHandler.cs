/*
 * Declares an older user API whose members wrap results in Response or ResponseObject. Many
 * members carry Obsolete attributes naming an IUserService method to use instead. Others are not
 * marked, including the username and availability lookups, GetDetail, paging, GetAll,
 * AuthenticateAsync and the three-argument ChangePasswordAsync. Several methods put applicationId
 * last or omit it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GALREVAN.Framework.ApiUtils.Responses;
using GALREVAN.Identity.Models.UserModels;

namespace GALREVAN.Identity.Business
{
    public interface IUserHandler
    {
        /// <summary>
        /// A call to any member marked this way produces a build warning with the given message,
        /// which names the IUserService method to use instead.
        /// </summary>
        [Obsolete("Use IUserService.CreateAsync instead.")]
        Task<Response> CreateAsync(UserCreateModel model, Guid applicationId);

        [Obsolete("Use IUserService.UpdateAsync instead.")]
        Task<Response> UpdateAsync(Guid id, UserUpdateRequestModel model, Guid applicationId);

        [Obsolete("Use IUserService.DeleteAsync instead.")]
        Task<Response> DeleteAsync(Guid applicationId, Guid id);

        [Obsolete("Use IUserService.DeleteRangeAsync instead.")]
        Task<Response> DeleteRangeAsync(Guid applicationId, IList<Guid> listId);

        [Obsolete("Use IUserService.FindAsync instead.")]
        Task<Response> FindAsync(Guid id);

        [Obsolete("Use IUserService.FindByEmailAsync instead.")]
        Task<Response> FindByEmailAsync(Guid applicationId, string email);

        Task<Response> FindByUserNameAsync(Guid applicationId, string userName);
        /// <summary>
        /// applicationId is nullable and comes last here and in the email check, so a name or email
        /// can be checked with no application given.
        /// </summary>
        Task<Response> CheckUsernameAvailability(string name, Guid? applicationId);
        Task<Response> CheckEmailAvailability(string email, Guid? applicationId);

        [Obsolete("Use IUserService.FindAsync instead.")]
        Task<string> GetUserNameAsync(Guid applicationId, Guid userId);

        [Obsolete("Use IUserService.FindByUsernameAsync instead.")]
        Task<IList<string>> GetUserNameAsync(Guid applicationId, IList<Guid> userIds);

        Task<Response> GetDetail(Guid id, Guid applicationId);
        Task<Response> GetPageAsync(UserQueryModel query);
        Task<Response> GetAllAsync(UserQueryModel query);

        [Obsolete("Use IUserService.GetAllAsync instead.")]
        Task<Response> GetAllAsync();

        /// <summary>
        /// GetAll is the only synchronous member. It and the obsolete parameterless GetAllAsync
        /// take no query.
        /// </summary>
        Response GetAll();
        /// <summary>
        /// Returns a typed ResponseObject&lt;UserPasswordModel&gt;, where most other members return
        /// a plain Response.
        /// </summary>
        Task<ResponseObject<UserPasswordModel>> AuthenticateAsync(Guid applicationId, string userName, string password);
        /// <summary>
        /// Takes only the new password and is not marked obsolete. The four-argument overload also
        /// takes oldPassword and is marked obsolete.
        /// </summary>
        Task<Response> ChangePasswordAsync(Guid id, string password, Guid applicationId);

        [Obsolete("Use IUserService.ChangePasswordAsync instead.")]
        Task<Response> ChangePasswordAsync(Guid id, string oldPassword, string password, Guid applicationId);

        [Obsolete("Use IUserService.UpdateUserActive instead.")]
        Task<Response> UpdateActiveUser(Guid applicationId, Guid userId, bool isActive);
    }
}
