/*
 * Manages identity user accounts: listing, paging, lookups, authentication, creation, update,
 * activation, password changes and deletion, mostly scoped by an application id. Reads and writes
 * go through a generic DbHandler built on the injected unit of work. The user repository supplies
 * lookups by application and id or name, and its cache is invalidated after writes. Role and right
 * assignments are delegated to the two map handlers, and creation also pulls auto-assigned roles
 * from the role handler. Passwords are stored as an HMAC of the plain text with a salt that is
 * regenerated on creation and on each password change. Failures come back either as error
 * Responses or as thrown exceptions, depending on the method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using AutoMapper;
using LinqKit;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using GALREVAN.Framework.ApiUtils.Responses;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB;
using GALREVAN.Framework.DB.Repositories;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Models;
using GALREVAN.Identity.Business.Services;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Entities.Enums;
using GALREVAN.Identity.Models.Models;
using GALREVAN.Identity.Models.UserModels;
using Serilog;
using static GALREVAN.Framework.Constants.Constants;

namespace GALREVAN.Identity.Business;

[Obsolete("Use IUserService instead.")]
public class UserHandler : IUserHandler
{
  private const string CachePrefix = "Authentication";
  /// <summary>
  /// Generic helper over IdmUser whose results carry UserPasswordModel data. It is built in the
  /// constructor from the same unit of work used directly elsewhere in this class.
  /// </summary>
  private readonly DbHandler<IdmUser, UserPasswordModel, UserQueryModel> _dbHandler;
  private readonly ILegacyUnitOfWork _unitOfWork;
  private readonly IUserRepository _userRepository;
  private readonly IRoleHandler _roleHandler;
  private readonly ILogger<UserHandler> _logger;
  private readonly IRightMapUserHandler _rightMapUserHandler;
  private readonly IUserMapRoleHandler _userMapRoleHandler;

  /// <summary>
  /// Short keys rather than display text. They are used both as Response messages and as
  /// ArgumentException messages.
  /// </summary>
  public const string Message_RecoverPasswordSucess = "RecoverPasswordSucess";
  public const string ErrorMessage_UserNotFound = "UserNotFound";
  public const string ErrorMessage_UsernameUsed = "UsernameUsed";
  public const string ErrorMessage_UsernameWasLocked = "UsernameWasLocked";
  public const string ErrorMessage_IncorrectPassword = "IncorrectPassword";
  public const string ErrorMessage_NoRight = "NoRight";
  public const string ErrorMessage_EmailUsed = "EmailUsed";
  public const string ErrorMessage_CurrentPasswordMismatch = "PasswordMismatch";
  public const string ErrorMessage_NameIsEmpty = "NameIsEmpty";
  public const string ErrorMessage_UserNameIsEmpty = "UserNameIsEmpty";
  public const string ErrorMessage_EmailIsEmpty = "EmailIsEmpty";
  public const string ErrorMessage_EmailIsNotValid = "EmailIsNotValid";

  public UserHandler(
      ILegacyUnitOfWork unitOfWork,
      IUserMapRoleHandler userMapRoleHandler,
      IRightMapUserHandler rightMapUserHandler,
      IUserRepository userRepository,
      IRoleHandler roleHandler,
      ILogger<UserHandler> logger)
  {
    _unitOfWork = unitOfWork;
    _userMapRoleHandler = userMapRoleHandler;
    _rightMapUserHandler = rightMapUserHandler;
    _userRepository = userRepository;
    _roleHandler = roleHandler;
    _logger = logger;
    // Created here rather than injected, so it always wraps the unit of work passed to this
    // constructor.
    _dbHandler = new DbHandler<IdmUser, UserPasswordModel, UserQueryModel>(_unitOfWork);
  }

  public Response GetAll()
  {
    return _dbHandler.GetAll();
  }

  public virtual async Task<Response> CheckUsernameAvailability(string name, Guid? applicationId = null)
  {
    try
    {
      // A name counts as taken when the user name matches exactly, the user belongs to the given
      // application, and IsDeleted is null or false. A null or empty application id matches every
      // application. For example, a user with IsDeleted = true does not block reuse of its name.
      var user = await _unitOfWork.GetRepository<IdmUser>().FindAsync(s => s.UserName == name
      && (applicationId == null || applicationId == Guid.Empty || s.ApplicationId == applicationId)
      && (!s.IsDeleted.HasValue || (s.IsDeleted.HasValue && !s.IsDeleted.Value)));
      // Data is true when no matching user exists, meaning the name is free.
      return new ResponseObject<bool>(user is null);
    }
    catch (Exception ex)
    {
      Log.Error(ex, "");
      // Errors are logged and returned as a ServerError response instead of being thrown.
      // CreateAsync then sees a non-bool response, so its availability check does not raise
      // UsernameUsed.
      return new ResponseError(Code.ServerError, "An error was occur, read this message for more details: " + ex.Message);
    }
  }
  public virtual async Task<Response> CheckEmailAvailability(string email, Guid? applicationId = null)
  {
    try
    {
      // Same matching rules as CheckUsernameAvailability, applied to Email.
      var user = await _unitOfWork.GetRepository<IdmUser>().FindAsync(s => s.Email == email
      && (applicationId == null || applicationId == Guid.Empty || s.ApplicationId == applicationId)
      && (!s.IsDeleted.HasValue || (s.IsDeleted.HasValue && !s.IsDeleted.Value)));
      return new ResponseObject<bool>(user is null);
    }
    catch (Exception ex)
    {
      Log.Error(ex, "");
      return new ResponseError(Code.ServerError, "An error was occur, read this message for more details: " + ex.Message);
    }
  }

  public virtual async Task<Response> GetDetail(Guid id, Guid applicationId)
  {
    // Loads by id alone; applicationId is used only for the right and role lookups below.
    var userResponse = await _dbHandler.FindAsync(id);

    if (userResponse.Code == Code.OK)
    {
      var user = userResponse as ResponseObject<UserPasswordModel>;

      // Maps the base user fields first. ListRight and ListRole are filled only when both lookups
      // below succeed.
      var result = AutoMapperUtils.AutoMap<UserPasswordModel, UserRoleDetailModel>(user?.Data);
      var listRightResponse = await _rightMapUserHandler.GetRightMapUserAsync(id, applicationId);
      var listRoleResponse = await _userMapRoleHandler.GetRoleMapUserAsync(id, applicationId);
      // If either lookup returns a non-OK code, the whole call fails with BadRequest, even though
      // the user itself was found.
      if (listRightResponse.Code == Code.OK && listRoleResponse.Code == Code.OK)
      {
        var listRight = listRightResponse as ResponseObject<List<BaseRightModelOfUser>>;
        var listRole = listRoleResponse as ResponseObject<List<RoleModel>>;

        if (listRight != null)
        {
          result.ListRight = listRight.Data;
        }
        if (listRole != null)
        {
          // Roles arrive as RoleModel and are cast to the base role type the detail model holds.
          result.ListRole = listRole.Data.Cast<BaseRoleModel>().ToList();
        }

        return new ResponseObject<UserRoleDetailModel>(result);
      }

      return new ResponseError(Code.BadRequest, "Không thể lấy dữ liệu  chi tiết");

    }

    // A non-OK find result, such as not found, is passed through unchanged.
    return userResponse;
  }
  public virtual async Task<Response> GetPageAsync(UserQueryModel query)
  {
    // Sort is normalised before the predicate is built and handed to the paging call.
    query.Sort = QueryUtils.FormatSortInput(query.Sort);
    var expression = BuildQuery(query);
    return await _dbHandler.GetPageAsync(expression, query);
  }

  public virtual async Task<Response> GetAllAsync(UserQueryModel query)
  {
    var expression = BuildQuery(query);
    // Unlike GetPageAsync, the sort string is passed on without formatting.
    return await _dbHandler.GetAllAsync(expression, query.Sort);
  }
  public virtual async Task<Response> GetAllAsync()
  {
    // A predicate seeded with true matches every row; an empty sort string is passed.
    var predicate = PredicateBuilder.New<IdmUser>(true);
    return await _dbHandler.GetAllAsync(predicate, "");
  }

  public virtual async Task<ResponseObject<UserPasswordModel>> AuthenticateAsync(
      Guid applicationId,
      string userName,
      string password)
  {
    var user = await _userRepository.FindUserByUsernameAsync(applicationId: applicationId, username: userName);
    var userModel = AutoMapperUtils.AutoMap<IdmUser, UserPasswordModel>(user);

    if (userModel != null)
    {
      _logger.LogDebug($"Get user idmUser.Username = {user.UserName}");
      // The supplied password is hashed with the stored salt and compared to the stored hash. This
      // check comes before the active check, so a locked user who gives a wrong password gets
      // IncorrectPassword.
      if (Framework.Common.Utils.PasswordGenerateHmac(password, userModel.PasswordSalt) != userModel.Password)
      {
        return new ResponseObject<UserPasswordModel>(null, ErrorMessage_IncorrectPassword, Code.Unauthorized);
      }

      // Only an explicit false locks the account; a null IsActive is treated as active.
      if (userModel.IsActive.HasValue && !userModel.IsActive.Value)
      {
        return new ResponseObject<UserPasswordModel>(null, ErrorMessage_UsernameWasLocked, Code.Unauthorized);
      }

      return new ResponseObject<UserPasswordModel>(userModel);
    }

    // An unknown user gives NotFound, while a bad password or a locked account gives Unauthorized.
    return new ResponseObject<UserPasswordModel>(null, ErrorMessage_UserNotFound, Code.NotFound);
  }

  public virtual async Task<Response> UpdateActiveUser(Guid applicationId, Guid userId, bool isActive)
  {
    try
    {
      var entity = await _userRepository.FindAsync(applicationId, userId);
      if (entity is null)
      {
        return new ResponseError(Code.NotFound, ErrorMessage_UserNotFound);
      }

      entity.IsActive = isActive;
      // The change is saved before the cache entry is dropped. Clearing it first could let a
      // concurrent read cache the old active flag again.
      _unitOfWork.GetRepository<IdmUser>().Update(entity);
      await _unitOfWork.SaveAsync();

      // Invalid cache
      _userRepository.InvalidCache(entity.ApplicationId, entity.Id);

      // Only the id, application and new active flag are returned, not the full user.
      return new ResponseObject<UserPasswordModel>(new UserPasswordModel
      {
        ApplicationId = entity.ApplicationId,
        Id = entity.Id,
        IsActive = entity.IsActive
      });
    }
    catch (Exception ex)
    {
      Log.Error(ex, "");
      return new ResponseError(Code.ServerError, "An error was occur, read this message for more details: " + ex.Message);
    }
  }
  public virtual async Task<Response> CreateAsync(UserCreateModel model, Guid applicationId)
  {
    // Validation failures are thrown as ArgumentException carrying a message key, not returned as
    // responses. Checks run in this order: name, user name, email presence, email format, then
    // user name and email uniqueness.
    if (string.IsNullOrEmpty(model.Name))
    {
      throw new ArgumentException(ErrorMessage_NameIsEmpty);
    }

    if (string.IsNullOrEmpty(model.UserName))
    {
      throw new ArgumentException(ErrorMessage_UserNameIsEmpty);
    }

    if (string.IsNullOrEmpty(model.Email))
    {
      throw new ArgumentException(ErrorMessage_EmailIsEmpty);
    }

    if (!Utils.IsEmailValid(model.Email))
    {
      throw new ArgumentException(ErrorMessage_EmailIsNotValid);
    }

    // The uniqueness error is raised only when the check returns a bool response whose Data is
    // false.
    if ((await CheckUsernameAvailability(model.UserName, applicationId) is ResponseObject<bool> checkUserName)
      && !checkUserName.Data)
    {
      throw new ArgumentException(ErrorMessage_UsernameUsed);
    }

    if ((await CheckEmailAvailability(model.Email, applicationId) is ResponseObject<bool> checkEmail)
      && !checkEmail.Data)
    {
      throw new ArgumentException(ErrorMessage_EmailUsed);
    }

    var newUser = AutoMapperUtils.AutoMap<UserCreateModel, IdmUser>(model);

    // The id, the application and all three timestamps are set here, replacing anything the mapper
    // copied from the model. Times use local DateTime.Now.
    newUser.Id = Guid.NewGuid();
    newUser.ApplicationId = applicationId;
    newUser.LastActivityDate = DateTime.Now;
    newUser.CreatedOnDate = DateTime.Now;
    newUser.LastModifiedOnDate = DateTime.Now;

    // The profile object is stored as a JSON string.
    newUser.UserProfile = JsonConvert.SerializeObject(model.UserProfile);

    newUser.PasswordSalt = Framework.Common.Utils.PasswordCreateSalt();
    if (string.IsNullOrEmpty(newUser.Password))
    {
      // When no password is supplied, a random 10-character string is generated and only its
      // salted hash is stored.
      newUser.Password = Framework.Common.Utils.PasswordGenerateHmac(Framework.Common.Utils.PasswordRandomString(10, false), newUser.PasswordSalt);
    }
    else
    {
      // A supplied password is replaced by its salted HMAC before the entity is saved.
      newUser.Password = Framework.Common.Utils.PasswordGenerateHmac(newUser.Password, newUser.PasswordSalt);
    }

    try
    {
      // Roles are assigned only after the user is created with an OK result.
      var result = await _dbHandler.CreateAsync(newUser);

      if (result.Code == Code.OK)
      {
        // Assignment of roles
        var roleIds = (await _roleHandler.GetAutoAssignmentRolesAsync(applicationId))
            .Select(x => x.Id)
            .ToList();

        if (model.ListRoleIds != null)
        {
          roleIds.AddRange(model.ListRoleIds);
        }

        if (roleIds.Any())
        {
          var userMapRoleResult = await _userMapRoleHandler.AddUserMapRoleAsync(roleIds, newUser.Id, applicationId, applicationId, newUser.Id);
          if (userMapRoleResult.Code != Code.OK)
          {
            // A failed role assignment is turned into an exception carrying the role handler's
            // message.
            throw new( userMapRoleResult.Message);
          }
        }

      }

      return result;
    }
    catch (Exception ex)
    {
      throw ex;
    }
  }

  public virtual async Task<Response> UpdateAsync(Guid id, UserUpdateRequestModel model, Guid applicationId)
  {
    // A missing user is returned as NotFound, but the name and email conflicts below are thrown as
    // ArgumentException.
    var userEntity = await _userRepository.FindAsync(applicationId, id);
    if (userEntity is null)
    {
      return new ResponseError(Code.NotFound, ErrorMessage_UserNotFound);
    }
    // A user name already held by this same user is allowed; only a match on a different user id
    // is a conflict.
    var usernameUsed = await _userRepository.FindUserByUsernameAsync(applicationId, model.UserName);
    if (usernameUsed != null && usernameUsed.Id != id)
    {
      throw new ArgumentException(ErrorMessage_UsernameUsed);
    }

    // The email conflict check runs only when a non-blank email is given.
    if (!string.IsNullOrWhiteSpace(model.Email))
    {
      var emailUsed = await _userRepository.FindUserByEmailAsync(applicationId, model.Email);
      if (emailUsed != null && emailUsed.Id != id)
      {
        throw new ArgumentException(ErrorMessage_EmailUsed);
      }
    }

    var ignoreNullMapper = AutoMapperUtils.GetIgnoreNullMapper<UserUpdateRequestModel, IdmUser>();
    userEntity = ignoreNullMapper.Map(model, userEntity);
    // Both profiles and the labels are always overwritten from the model. A null profile
    // serializes to the JSON text null.
    userEntity.UserProfile = JsonConvert.SerializeObject(model.UserProfile);
    userEntity.UserProfile2 = JsonConvert.SerializeObject(model.UserProfile2);
    userEntity.LabelsObjs = model.LabelsObjs;
    // Id, application and modified time are set after mapping, so values mapped from the model
    // cannot change them.
    userEntity.Id = id;
    userEntity.ApplicationId = applicationId;
    userEntity.LastModifiedOnDate = DateTime.Now;

    var result = await _dbHandler.UpdateAsync(id, userEntity, applicationId, UserConstants.AdministratorId);
    // On a failed update, the result is returned before the cache is cleared or any rights or
    // roles are touched.
    if (result.Code != Code.OK) return result;
    if (result != null)
    {
      // Invalid cache
      _userRepository.InvalidCache(applicationId, id);

      // The changes run in this order: add rights, add roles, delete rights, delete roles. The
      // method returns OK regardless of the responses from these calls.
      if (model.ListAddRightId != null)
      {
        await _rightMapUserHandler.AddRightMapUserAsync(id, model.ListAddRightId, applicationId, applicationId, id);
      }

      //Thêm role cho user
      if (model.ListAddRoleId != null)
      {
        await _userMapRoleHandler.AddUserMapRoleAsync(model.ListAddRoleId, id, applicationId, applicationId, id);
      }

      //Xóa quyền đã thêm cho user
      if (model.ListDeleteRightId != null)
      {
        await _rightMapUserHandler.DeleteRightMapUserAsync(id, model.ListDeleteRightId, applicationId);
      }
      //Xóa role cho user
      if (model.ListDeleteRoleId != null)
      {
        await _userMapRoleHandler.DeleteUserMapRoleAsync(model.ListDeleteRoleId, id, applicationId);
      }
    }
    return new ResponseUpdate(Code.OK, "Successfully updated user", id);
  }

  public virtual async Task<Response> DeleteAsync(Guid applicationId, Guid id)
  {
    try
    {
      var entity = await _userRepository.FindAsync(applicationId, id);
      if (entity is null)
      {
        return new ResponseError(Code.NotFound, ErrorMessage_UserNotFound);
      }

      // The user's role and right mappings are removed and saved before the user row itself is
      // deleted.
      _unitOfWork.GetRepository<IdmUserMapRole>().DeleteRange(s => s.UserId == id);
      _unitOfWork.GetRepository<IdmRightMapUser>().DeleteRange(s => s.UserId == id);
      await _unitOfWork.SaveAsync();

      var result = await _dbHandler.DeleteAsync(id);

      // Invalid cache
      _userRepository.InvalidCache(applicationId, id);

      // Returns the delete result; the cache entry was dropped whatever code that result carries.
      return result;

    }
    catch (Exception ex)
    {
      Log.Error(ex, "");
      return new ResponseError(Code.ServerError, "An error was occur, read this message for more details: " + ex.Message);
    }
  }
  public virtual async Task<Response> DeleteRangeAsync(Guid applicationId, IList<Guid> listId)
  {
    try
    {
      var existingUsers = await _userRepository.ListUsersAsync(applicationId, listId);
      // Role and right mappings for all listed ids are deleted and saved before the users
      // themselves are deleted.
      _unitOfWork.GetRepository<IdmUserMapRole>().DeleteRange(s => listId.Contains(s.UserId));
      _unitOfWork.GetRepository<IdmRightMapUser>().DeleteRange(s => listId.Contains(s.UserId));
      await _unitOfWork.SaveAsync();

      var result = await _dbHandler.DeleteRangeAsync(listId);

      // Invalid cache
      _userRepository.InvalidCache(applicationId, listId);

      // The cache is cleared for the whole id list in one call before returning the range delete
      // result.
      return result;

    }
    catch (Exception ex)
    {
      Log.Error(ex, "");
      return new ResponseError(Code.ServerError, "An error was occur, read this message for more details: " + ex.Message);
    }
  }
  public virtual async Task<Response> FindAsync(Guid id)
  {
    return await _dbHandler.FindAsync(id);
  }
  public virtual async Task<Response> FindByUserNameAsync(Guid applicationId, string userName)
  {
    // An empty application id searches all applications. Users whose IsDeleted is true are
    // skipped.
    var entity = await _dbHandler.FindAsync(s => (applicationId == Guid.Empty || s.ApplicationId == applicationId)
        && s.UserName == userName && (!s.IsDeleted.HasValue || (s.IsDeleted.HasValue && !s.IsDeleted.Value)));
    if (entity is null)
    {
      return new ResponseError(Code.NotFound, ErrorMessage_UserNotFound);
    }

    return entity;
  }
  public virtual async Task<Response> FindByEmailAsync(Guid applicationId, string email)
  {
    // Same matching as FindByUserNameAsync, applied to Email.
    var entity = await _dbHandler.FindAsync(s => (applicationId == Guid.Empty || s.ApplicationId == applicationId)
        && s.Email == email && (!s.IsDeleted.HasValue || (s.IsDeleted.HasValue && !s.IsDeleted.Value)));
    if (entity is null)
    {
      return new ResponseError(Code.NotFound, ErrorMessage_UserNotFound);
    }

    return entity;
  }

  public virtual async Task<Response> ChangePasswordAsync(Guid id, string password, Guid applicationId)
  {
    // Sets a new password without checking the old one. A new salt is generated and the password
    // is hashed with it.
    var entity = await _userRepository.FindAsync(applicationId, id);
    if (entity is null)
    {
      return new ResponseError(Code.NotFound, ErrorMessage_UserNotFound);
    }

    entity.PasswordSalt = Framework.Common.Utils.PasswordCreateSalt();
    entity.Password = Framework.Common.Utils.PasswordGenerateHmac(password, entity.PasswordSalt);

    var result = await _dbHandler.UpdateAsync(id, entity);
    // The cache is cleared only when the update succeeds.
    if (result.Code == Code.OK)
    {
      // Invalid cache
      _userRepository.InvalidCache(applicationId, id);
    }

    return result;
  }
  public virtual async Task<Response> ChangePasswordAsync(Guid id, string oldPassword, string password, Guid applicationId)
  {
    var entity = await _userRepository.FindAsync(applicationId, id);
    if (entity is null)
    {
      // Unlike the overload above, a missing user or a wrong old password is thrown as an
      // exception instead of being returned as a response.
      throw new( ErrorMessage_UserNotFound);
    }
    //Kiểm tra old password
    if (Framework.Common.Utils.PasswordGenerateHmac(oldPassword, entity.PasswordSalt) != entity.Password)
    {
      throw new( ErrorMessage_CurrentPasswordMismatch);
    }

    // The old password has already been checked against the current salt, so the salt is replaced
    // only after that check passes.
    entity.PasswordSalt = Framework.Common.Utils.PasswordCreateSalt();
    entity.Password = Framework.Common.Utils.PasswordGenerateHmac(password, entity.PasswordSalt);

    var result = await _dbHandler.UpdateAsync(id, entity);
    if (result.Code == Code.OK)
    {
      // Invalid cache
      _userRepository.InvalidCache(applicationId, id);
    }

    return result;
  }

  [Obsolete("Use IUserRepository.FindAsync instead.")]
  public virtual async Task<string> GetUserNameAsync(Guid applicationId, Guid userId)
  {
    // Returns an empty string, not null, when the user is not found.
    var user = await _userRepository.FindAsync(applicationId, userId);
    if (user is not null)
    {
      return user.UserName;
    }
    else
    {
      return string.Empty;
    }
  }

  [Obsolete("Use IUserRepository.GetUsersAsync instead.")]
  public virtual async Task<IList<string>> GetUserNameAsync(Guid applicationId, IList<Guid> userIds)
  {
    // Returns null when the repository returns null. Otherwise returns the user names in the order
    // the repository gives the users.
    var users = await _userRepository.ListUsersAsync(applicationId, userIds);
    if (users is null)
    {
      return null;
    }

    return users.Select(x => x.UserName).ToList();
  }

  /// <summary>
  /// Starts a LinqKit predicate from true and ANDs in one clause for each filter that is set. With
  /// no filters set, it matches every user.
  /// </summary>
  private Expression<Func<IdmUser, bool>> BuildQuery(UserQueryModel query)
  {
    var expression = PredicateBuilder.New<IdmUser>(true);

    if (query.Type != null)
    {
      expression.And(s => s.Type == query.Type);
    }

    if (query.Id != null)
    {
      expression.And(s => s.Id == query.Id);
    }

    if (query.ListId != null)
    {
      expression.And(s => query.ListId.Contains(s.Id));
    }

    if (query.UserTypes != null)
    {
      // UserTypes enum values are compared as ints against the nullable Type column, so users with
      // no Type never match.
      expression.And(s => s.Type != null && query.UserTypes.Select(x => (int)x).Contains(s.Type.Value));
    }

    // The application filter applies only when an application id is given and SearchAllApp is
    // false.
    if (query.ApplicationId != null && !query.SearchAllApp)
    {
      expression.And(s => s.ApplicationId == (Guid)query.ApplicationId);
    }

    if (query.ApplicationId != null && query.SearchAllApp == false)
    {
      expression.And(s => s.ApplicationId == (Guid)query.ApplicationId);
    }

    if (!string.IsNullOrEmpty(query.UserName))
    {
      // The user name filter is a case-insensitive substring match, done by lowering both sides.
      expression.And(s => s.UserName.ToLower().Contains(query.UserName.ToLower()));
    }

    if (!string.IsNullOrEmpty(query.FullTextSearch))
    {
      // FullTextSearch matches a case-insensitive substring of the user name, the name or the
      // email.
      expression.And(s => s.UserName.ToLower().Contains(query.FullTextSearch.ToLower())
      || s.Name.ToLower().Contains(query.FullTextSearch.ToLower())
      || s.Email.ToLower().Contains(query.FullTextSearch.ToLower())
      );
    }

    return expression;
  }

}
