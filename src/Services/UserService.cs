/*
 * Manages user accounts for one application at a time: lookups, availability checks, create, full
 * and partial update, password and two-factor checks, failed-login lockout, and deletion. Reads
 * and writes go through the user repository and the external-login repository, and role links and
 * cross-application membership are handed to the role and user-app services. Each write follows
 * the same order: validate, run the before-save interceptors, then persist, then run the
 * after-saved or after-deleted interceptors. The interceptor lists, configuration and optional
 * application service are injected once and shared by every method.
 */
using AutoMapper;
using LinqKit;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Business.Caches;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Exceptions;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.Framework.Constants;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.OneTimePassword;
using GALREVAN.Identity._2FA;
using GALREVAN.Identity.Business.AspNetUserLogins;
using GALREVAN.Identity.Business.Services.Results;
using GALREVAN.Identity.Common;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.DB.Repository;
using GALREVAN.Identity.Entities;
using GALREVAN.Identity.Entities.Enums;
using GALREVAN.Identity.Models.UserModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.Identity.Business.Services
{
    /// <summary>
    /// Every public method takes the application id first, and lookups, availability checks and
    /// saves are all scoped to it.
    /// </summary>
    public class UserService : IUserService
    {
        private readonly IUserRepository _userRepository;
        private readonly IUserMapRoleService _userMapRoleService;
        private readonly IUserAppService _userAppService;
        private readonly IAspNetUserLoginRepository _aspNetUserLoginRepository;
        /// <summary>
        /// Hooks run by InterceptBeforeUserSaving in ascending Order on the mapped user before it
        /// is saved; only CreateAsync and UpdateAsync call them.
        /// </summary>
        private readonly IEnumerable<IUserBeforeSaveInterceptor> _userBeforeSaveInterceptors;
        /// <summary>
        /// Each after-saved hook has two Intercept overloads: one gets the old and new user, the
        /// other a log message. Create and update paths call both in turn.
        /// </summary>
        private readonly IEnumerable<IUserAfterSavedInterceptor> _userAfterSavedInterceptors;
        private readonly IEnumerable<IUserAfterDeletedInterceptor> _userAfterDeletedInterceptors;
        private readonly ITwoFactorAuthenticationResolver _twoFactorAuthenticationResolver;
        private readonly IConfiguration _configuration;
        private readonly ILogger<UserService> _logger;
        /// <summary>
        /// Optional. When it is null, ListAllIncludeParentAppAsync skips the parent application and
        /// FindByUsernameAsync skips the app-code lookup.
        /// </summary>
        private readonly Identity.Business.IApplicationService _applicationService;

        /// <summary>
        /// Collaborators come from the container. applicationService defaults to null, so the
        /// service still works where no application service is registered.
        /// </summary>
        public UserService(IUserRepository userRepository,
            IUserMapRoleService userMapRoleService,
            IUserAppService userAppService,
            IAspNetUserLoginRepository aspNetUserLoginRepository,
            ITwoFactorAuthenticationResolver twoFactorAuthenticationResolver,
            IEnumerable<IUserBeforeSaveInterceptor> userBeforeSaveInterceptors,
            IEnumerable<IUserAfterDeletedInterceptor> userAfterDeletedInterceptors,
            IEnumerable<IUserAfterSavedInterceptor> userAfterSavedInterceptors,
            IConfiguration configuration,
            ILogger<UserService> logger,
            Identity.Business.IApplicationService applicationService = null)
        {
            _userRepository = userRepository;
            _userMapRoleService = userMapRoleService;
            _userAppService = userAppService;
            _aspNetUserLoginRepository = aspNetUserLoginRepository;
            _twoFactorAuthenticationResolver = twoFactorAuthenticationResolver;
            _userBeforeSaveInterceptors = userBeforeSaveInterceptors;
            _userAfterDeletedInterceptors = userAfterDeletedInterceptors;
            _userAfterSavedInterceptors = userAfterSavedInterceptors;
            _configuration = configuration;
            _logger = logger;
            _applicationService = applicationService;
        }

        public virtual async Task<IEnumerable<IdmUser>> ListAllAsync(Guid applicationId)
        {
            return await _userRepository.ListAllAsync(applicationId);
        }
        public virtual async Task<IEnumerable<IdmUser>> ListAsync(Guid applicationId, UserQueryModel query)
        {
            return await _userRepository.ListAsync(applicationId, query);
        }
        /// <summary>
        /// Users of the parent application are appended after the application's own users, then
        /// de-duplicated by Id, so a user found in both lists is returned once.
        /// </summary>
        public virtual async Task<IEnumerable<IdmUser>> ListAllIncludeParentAppAsync(Guid applicationId)
        {
            // The application's users, then those of its parent application when it has one.
            var users = (await _userRepository.ListAllAsync(applicationId)).ToList();
            // With no application service, or no parent, only the application's own users are
            // returned.
            var parentApp = _applicationService == null ? null : await _applicationService.FindParentByChildIdAsync(applicationId);
            if (parentApp != null)
            {
                users.AddRange(await _userRepository.ListAllAsync(parentApp.Id));
            }
            return users.DistinctBy(x => x.Id);
        }
        public virtual async Task<Pagination<IdmUser>> GetPageAsync(Guid applicationId, UserQueryModel query)
        {
            return await _userRepository.GetPageAsync(applicationId, query);
        }
        public virtual async Task<IEnumerable<IdmUser>> ListUsersAsync(Guid applicationId, IEnumerable<Guid> userIds)
        {
            return await _userRepository.ListUsersAsync(applicationId, userIds);
        }
        public virtual async Task<IdmUser> FindAsync(Guid applicationId, Guid userId)
        {
            return await _userRepository.FindAsync(applicationId, userId);
        }        
        /// <summary>
        /// Can redirect the lookup to another application chosen by a prefix of the username,
        /// before the repository search.
        /// </summary>
        public virtual async Task<IdmUser> FindByUsernameAsync(Guid applicationId, string username)
        {
            // EnableSplitAppCodeFromUsername takes precedence. If that key is absent,
            // EnableSplitAppCode decides, and with neither key the feature is off.
            if (_configuration?.GetValue<bool?>("EnableSplitAppCodeFromUsername") ?? _configuration?.GetValue<bool?>("EnableSplitAppCode") ?? false)
            {
                // The redirect only happens for an empty or root application id, so a caller that
                // names a specific application is never redirected.
                if (applicationId == Guid.Empty || applicationId == GALREVAN.Framework.Constants.Constants.AppConstants.RootAppId)
                {
                    if (!string.IsNullOrEmpty(username) && username.Contains('.'))
                    {
                        // Everything before the first dot is the app code. For "shop.alice",
                        // "shop" is looked up, and if an application with that code exists its id
                        // is used. The username is still searched as "shop.alice" in full.
                        var appCode = username.Split('.')[0];
                        if (_applicationService != null)
                        {
                            var app = await _applicationService.FindByCodeAsync(appCode);
                            if (app != null)
                            {
                                applicationId = app.Id;
                            }
                        }
                    }
                }
            }
            return await _userRepository.FindUserByUsernameAsync(applicationId, username);
        }
        public virtual async Task<IdmUser> FindUserByEmailAsync(Guid applicationId, string email)
        {
            return await _userRepository.FindUserByEmailAsync(applicationId, email);
        }
        public Task<IdmUser> FindUserByPhoneNumberAsync(Guid applicationId, string phoneNumber)
        {
            return _userRepository.FindUserByPhoneNumberAsync(applicationId, phoneNumber);
        }
        /// <summary>
        /// The login is found by provider and key alone, and the user is then fetched within
        /// applicationId. Null comes back when either lookup finds nothing.
        /// </summary>
        public virtual async Task<IdmUser> FindUserByLoginProviderAndKeyAsync(Guid applicationId, string loginProvider, string providerKey)
        {
            Entities.AspNetUserLogin userLogin = await _aspNetUserLoginRepository.FindAsync(loginProvider, providerKey);
            if (userLogin == null)
            {
                return null;
            }
            return await FindAsync(applicationId, userLogin.UserId);
        }
        /// <summary>
        /// Returns true when no user in the application has this name, or when the one that does is
        /// userId itself, so an update may keep its own name. With userId null, any existing match
        /// makes it false.
        /// </summary>
        public virtual async Task<bool> IsUsernameAvailability(Guid applicationId, string userName, Guid? userId)
        {
            // An empty username counts as unavailable, unlike the phone and email checks below,
            // where empty counts as available because those fields are optional.
            if (string.IsNullOrEmpty(userName))
            {
                return false;
            }
            var idmUser = await _userRepository.FindUserByUsernameAsync(applicationId, userName);
            if (idmUser == null)
            {
                return true;
            }
            return idmUser.Id == userId;
        }
        /// <summary>
        /// Same rule as IsUsernameAvailability: free when unused or used by userId itself.
        /// </summary>
        public virtual async Task<bool> IsPhoneNumberAvailability(Guid applicationId, string phoneNumber, Guid? userId)
        {
            if (string.IsNullOrEmpty(phoneNumber))
            {
                return true;
            }
            var idmUser = await _userRepository.FindUserByPhoneNumberAsync(applicationId, phoneNumber);
            if (idmUser == null)
            {
                return true;
            }
            return idmUser.Id == userId;
        }
        /// <summary>
        /// Same rule as IsUsernameAvailability, applied to the email address.
        /// </summary>
        public virtual async Task<bool> IsEmailAvailability(Guid applicationId, string email, Guid? userId)
        {
            if (string.IsNullOrEmpty(email))
            {
                return true;
            }
            var idmUser = await _userRepository.FindUserByEmailAsync(applicationId, email);
            if (idmUser == null)
            {
                return true;
            }
            return idmUser.Id == userId;
        }
        /// <summary>
        /// Returns the user only when both the email matches a user in the application and that
        /// user already has a login for loginProvider; otherwise null.
        /// </summary>
        public virtual async Task<IdmUser?> FindUserByEmailAndLoginProviderAsync(Guid applicationId, string email, string loginProvider)
        {
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(loginProvider))
            {
                return null;
            }
            var user = await _userRepository.FindUserByEmailAsync(applicationId, email);
            if (user == null)
            {
                return null;
            }
            var userLogin = await _aspNetUserLoginRepository.FindByLoginProviderAndUserIdAsync(loginProvider, user.Id);
            if (userLogin == null)
            {
                return null;
            }
            return user;
        }

        /// <summary>
        /// Never creates a user. It returns null when no user has the email, and otherwise links
        /// the external login to the existing user if that provider is not yet linked.
        /// </summary>
        public virtual async Task<IdmUser?> GetOrCreateUserWithExternalLoginByEmailAsync(Guid applicationId, string email, string loginProvider, string providerKey, string providerDisplayName)
        {
            var user = await FindUserByEmailAsync(applicationId, email);
            if (user == null)
            {
                return null;
            }
            // No real caller is available here, so the save is attributed to the administrator
            // user id.
            var fakeActor = RequestUserUtils.CreateRequestUser(applicationId, GALREVAN.Framework.Constants.Constants.UserConstants.AdministratorId);
            var userLogin = await _aspNetUserLoginRepository.FindByLoginProviderAndUserIdAsync(loginProvider, user.Id);
            if (userLogin == null)
            {
                await _aspNetUserLoginRepository.SaveAsync(new AspNetUserLogin()
                {
                    LoginProvider = loginProvider,
                    ProviderKey = providerKey,
                    ProviderDisplayName = providerDisplayName ?? loginProvider,
                    UserId = user.Id
                }, fakeActor.UserId);
            }
            return user;
        }

        /// <summary>
        /// Validation runs first and throws ArgumentException with a short code, so nothing is
        /// saved on bad input. Email format and availability are checked only when an email is
        /// given, phone availability only when a phone is given, and username availability always.
        /// </summary>
        public virtual async Task<IdmUser> CreateAsync(Guid applicationId, UserCreateModel model, RequestUser actor)
        {
            if (string.IsNullOrEmpty(model.Name))
                throw new ArgumentException("NameIsEmpty");

            if (string.IsNullOrEmpty(model.UserName))
                throw new ArgumentException("UserNameIsEmpty");

            if (!string.IsNullOrEmpty(model.Email))
            {
                if (!model.Email.IsValidEmail())
                    throw new ArgumentException("EmailIsNotValid");
                if (!await IsEmailAvailability(applicationId, model.Email, null))
                    throw new ArgumentException("EmailUsed");
            }

            if (!string.IsNullOrEmpty(model.PhoneNumber))
            {
                if (!await IsPhoneNumberAvailability(applicationId, model.PhoneNumber, null))
                    throw new ArgumentException("PhoneNumberUsed");
            }

            if (!await IsUsernameAvailability(applicationId, model.UserName, null))
                throw new ArgumentException("UsernameUsed");

            // The model is auto-mapped first so the before-save interceptors see a populated
            // entity. Fields assigned after the interceptors run override anything the
            // interceptors set on them.
            var idmUser = model.AutoMap<UserCreateModel, IdmUser>();

            //intercept before save user
            await InterceptBeforeUserSaving(null, idmUser);

            // The profile objects are stored as JSON text. A null profile is stored as the text
            // "null".
            idmUser.UserProfile = JsonConvert.SerializeObject(model.UserProfile);
            idmUser.UserProfile2 = JsonConvert.SerializeObject(model.UserProfile2);

            idmUser.LabelsObjs = model.LabelsObjs;
            idmUser.TypeObj = model.TypeObj;

            idmUser.GroupId = model.GroupId;
            idmUser.GroupName = model.GroupName;
            idmUser.GroupType = model.GroupType;

            idmUser.TwoFactorEnabled = model.TwoFactorEnabled;
            idmUser.TwoFactorRefProvider = model.TwoFactorRefProvider;

            // Every new user gets a fresh salt. The stored password is an HMAC of the plain
            // password with that salt.
            idmUser.PasswordSalt = Utils.PasswordCreateSalt();
            // With no password supplied, a random 10-character one is generated and only its HMAC
            // is kept, so the plain value is never returned. The user then needs a password change
            // or reset before logging in by password.
            if (string.IsNullOrEmpty(idmUser.Password))
            {
                idmUser.Password = Utils.PasswordGenerateHmac(Utils.PasswordRandomString(10), idmUser.PasswordSalt);
            }
            else
            {
                idmUser.Password = Utils.PasswordGenerateHmac(idmUser.Password, idmUser.PasswordSalt);
            }
            // A new TOTP secret is generated when two-factor is enabled (replacing any mapped
            // secret) or when no secret was mapped, so a fresh user always has a secret.
            if (idmUser.TwoFactorEnabled || string.IsNullOrEmpty(idmUser.TwoFactorSecret))
            {
                idmUser.TwoFactorSecret = TimeBasedOneTimePassword.GenerateSecretKey();
            }
            idmUser.LastChangePassword = DateTime.UtcNow;
            // Roles and the external login are added after the save because they need the id from
            // the saved user in res.
            var res = await _userRepository.SaveAsync(applicationId, idmUser, actor.UserId);
            if (model.ListRoleIds != null && model.ListRoleIds.Any())
            {
                await _userMapRoleService.AddRolesToUserAsync(applicationId, res.Id, model.ListRoleIds, actor);
            }
            if (model.UserExternalLogin != null
               && !string.IsNullOrEmpty(model.UserExternalLogin.LoginProvider)
               && !string.IsNullOrEmpty(model.UserExternalLogin.ProviderKey))
            {
                await _aspNetUserLoginRepository.SaveAsync(new AspNetUserLogin()
                {
                    LoginProvider = model.UserExternalLogin.LoginProvider,
                    ProviderKey = model.UserExternalLogin.ProviderKey,
                    ProviderDisplayName = model.UserExternalLogin.ProviderDisplayName,
                    UserId = res.Id,
                }, actor.UserId);
            }
            // After-saved interceptors run twice: once with old and new user (old is null on
            // create), then with a log message. Both run after the save, so an interceptor failure
            // surfaces to the caller with the user already stored.
            await InterceptAfterUserSaved(applicationId, null, res, actor);
            await InterceptAfterUserSaved(applicationId, res, $"CreateUser[" + res.UserName + "],", actor);
            return res;
        }

        /// <summary>
        /// Full update: non-null model fields are copied onto a copy of the stored user, and the
        /// copy is saved. Username, email and phone are checked for availability against other
        /// users, excluding this one.
        /// </summary>
        public virtual async Task<IdmUser> UpdateAsync(Guid applicationId, Guid userId, UserUpdateRequestModel model, RequestUser actor)
        {
            IdmUser userEntity = (await _userRepository.FindAsync(applicationId, userId)).Clone();

            // A missing user throws NotFoundException("UserNotFound") before any validation.
            if (userEntity == null)
            {
                throw new NotFoundException("UserNotFound");
            }

            if (!string.IsNullOrWhiteSpace(model.UserName))
            {
                if (!await IsUsernameAvailability(applicationId, model.UserName, userId))
                    throw new ArgumentException("UsernameUsed");
            }
            if (!string.IsNullOrWhiteSpace(model.Email))
            {
                if (!model.Email.IsValidEmail())
                    throw new ArgumentException("EmailIsNotValid");
                if (!await IsEmailAvailability(applicationId, model.Email, userId))
                    throw new ArgumentException("EmailUsed");
            }
            if (!string.IsNullOrEmpty(model.PhoneNumber))
            {
                if (!await IsPhoneNumberAvailability(applicationId, model.PhoneNumber, userId))
                    throw new ArgumentException("PhoneNumberUsed");
            }

            // Snapshot taken before mapping, so the interceptors and the after-saved hook get the
            // state as it was in storage.
            var oldUser = userEntity.Clone();
            // The ignore-null mapper leaves fields whose model value is null as they were on the
            // stored user.
            userEntity = model.GetIgnoreNullMapper<UserUpdateRequestModel, IdmUser>().Map(model, userEntity);

            //intercept before save user
            await InterceptBeforeUserSaving(oldUser, userEntity);

            // Unlike the null-skipping mapper, these three assignments always overwrite: a null
            // profile becomes the text "null" and null labels replace the stored ones.
            userEntity.UserProfile = JsonConvert.SerializeObject(model.UserProfile);
            userEntity.UserProfile2 = JsonConvert.SerializeObject(model.UserProfile2);

            userEntity.LabelsObjs = model.LabelsObjs;

            // Id is forced back to the route id after mapping, so the model cannot redirect the
            // save to another user.
            userEntity.Id = userId;
            var res = await _userRepository.SaveAsync(applicationId, userEntity, actor.UserId);
            await InterceptAfterUserSaved(applicationId, oldUser, res, actor);
            await InterceptAfterUserSaved(applicationId, res, $"UpdateUser[" + res.UserName + "],", actor);
            return res;
        }

        /// <summary>
        /// Partial update: each model field left null keeps its stored value. The changes to name,
        /// type, phone, avatar, active flag, password flags, email confirmation, two-factor and
        /// labels are recorded in messageLog, which goes to the message form of the after-saved
        /// interceptors.
        /// </summary>
        public virtual async Task<IdmUser> PatchUpdateAsync(Guid applicationId, Guid userId, UserPatchUpdateRequestModel model, RequestUser actor)
        {
            IdmUser exist = (await _userRepository.FindAsync(applicationId, userId)).Clone();
            if (exist == null)
            {
                throw new NotFoundException("UserNotFound");
            }
            var oldUser = exist.Clone();

            // A blank email is ignored. A non-blank one is only checked for availability to this
            // user, with no format check as in UpdateAsync.
            if (model.Email != null && !string.IsNullOrWhiteSpace(model.Email))
            {
                if (!await IsEmailAvailability(applicationId, model.Email, userId))
                    throw new ArgumentException("EmailUsed");
                exist.Email = model.Email;
            }
            // Starts the log as "ModifyUser[name]:". Each change appends "Change…[old][new],", for
            // example "ChangeName[Ann][Anna],".
            var messageLog = $"ModifyUser[{exist.UserName}]:";
            if (model.Name != null && model.Name != exist.Name)
            {
                messageLog += $"ChangeName[{exist.Name}][{model.Name}],";
                exist.Name = model.Name;
            }
            
            if (model.TypeObj != null && model.TypeObj != exist.TypeObj)
            {
                messageLog += $"ChangeType[{exist.TypeObj.ToString()}][{model.TypeObj.ToString()}],";
                exist.TypeObj = model.TypeObj;
            }
            
            if (model.PhoneNumber != null)
            {
                messageLog += $"ChangePhoneNumber[{exist.PhoneNumber}][{model.PhoneNumber}],";
                exist.PhoneNumber = model.PhoneNumber;
            }
            if (model.PhoneNumberConfirmed != null)
                exist.PhoneNumberConfirmed = (bool)model.PhoneNumberConfirmed;
            if (model.AvatarUrl != null)
            {
                messageLog += $"ChangeAvatar[{exist.AvatarUrl}][{model.AvatarUrl}],";
                exist.AvatarUrl = model.AvatarUrl;
            }

            // Nested detail and settings objects are created when absent, then merged field by
            // field, so a patch that sets only FirstName keeps the stored LastName.
            if (model.UserDetail != null)
            {
                if (exist.UserDetail == null)
                {
                    exist.UserDetail = new UserDetail();
                }

                if (model.UserDetail.FirstName != null)
                    exist.UserDetail.FirstName = model.UserDetail.FirstName;
                if (model.UserDetail.LastName != null)
                    exist.UserDetail.LastName = model.UserDetail.LastName;
                if (model.UserDetail.FullName != null)
                    exist.UserDetail.FullName = model.UserDetail.FullName;
                if (model.UserDetail.Title != null)
                    exist.UserDetail.Title = model.UserDetail.Title;
                if (model.UserDetail.Gender.HasValue)
                    exist.UserDetail.Gender = model.UserDetail.Gender;
                if (model.UserDetail.Birthdate.HasValue)
                    exist.UserDetail.Birthdate = model.UserDetail.Birthdate;
                if (model.UserDetail.Country != null)
                    exist.UserDetail.Country = model.UserDetail.Country;
                if (model.UserDetail.City != null)
                    exist.UserDetail.City = model.UserDetail.City;
                if (model.UserDetail.Address != null)
                    exist.UserDetail.Address = model.UserDetail.Address;
                if (model.UserDetail.PostalCode != null)
                    exist.UserDetail.PostalCode = model.UserDetail.PostalCode;
                if (model.UserDetail.AboutMe != null)
                    exist.UserDetail.AboutMe = model.UserDetail.AboutMe;
            }
            if (model.SettingValues != null)
            {
                if (exist.SettingValues == null)
                {
                    exist.SettingValues = new Settings();
                }

                if (model.SettingValues.Language != null)
                    exist.SettingValues.Language = model.SettingValues.Language;
                if (model.SettingValues.SidebarColor != null)
                    exist.SettingValues.SidebarColor = model.SettingValues.SidebarColor;
                if (model.SettingValues.SidebarBackground != null)
                    exist.SettingValues.SidebarBackground = model.SettingValues.SidebarBackground;
            }

            if (model.UserProfile != null)
            {
                exist.UserProfile = JsonConvert.SerializeObject(model.UserProfile);
            }
            if (model.UserProfile2 != null)
            {
                exist.UserProfile2 = JsonConvert.SerializeObject(model.UserProfile2);
            }
            if (model.IsActive != null)
            {
                messageLog += $"ChangeIsActive[{exist.IsActive}][{model.IsActive}],";
                exist.IsActive = model.IsActive;
            }
            if (model.ForceChangePassword != null)
            {
                messageLog += $"ChangeForceChangePassword[{exist.ForceChangePassword}][{model.ForceChangePassword}],";
                exist.ForceChangePassword = (bool)model.ForceChangePassword;
            }
            if (model.LastChangePassword != null)
            {
                messageLog += $"ChangeLastChangePassword[{exist.LastChangePassword}][{model.LastChangePassword}],";
                exist.LastChangePassword = model.LastChangePassword.Value;
            }
            if (model.EmailConfirmed != null)
            {
                messageLog += $"ChangeEmailConfirmed[{exist.EmailConfirmed}][{model.EmailConfirmed}],";
                exist.EmailConfirmed = (bool)model.EmailConfirmed;
            }
            if (model.TwoFactorEnabled != null)
            {
                exist.TwoFactorEnabled = (bool)model.TwoFactorEnabled;
                exist.TwoFactorRefProvider = model.TwoFactorRefProvider;
                messageLog += $"ChangeTwoFactorEnabled[{exist.TwoFactorEnabled}][{model.TwoFactorEnabled}],";
            }
            // A supplied secret always wins. Otherwise a secret is generated only when two-factor
            // is now on and none is stored, so an existing secret is never replaced here.
            if (!string.IsNullOrEmpty(model.TwoFactorSecret))
            {
                exist.TwoFactorSecret = model.TwoFactorSecret;
            }
            else if (exist.TwoFactorEnabled && string.IsNullOrEmpty(exist.TwoFactorSecret))
            {
                exist.TwoFactorSecret = TimeBasedOneTimePassword.GenerateSecretKey();
            }
            if (model.FailedPassCount != null)
            {
                exist.FailedPassCount = (int)model.FailedPassCount;
            }
            // DateTime.MinValue works as a "clear" sentinel: it sets LastFailedPassTime to null.
            // Any other non-null value is stored as given, and null leaves it alone.
            // ResetUserFailedAccessCountAsync relies on this.
            if (model.LastFailedPassTime != null || model.LastFailedPassTime == DateTime.MinValue)
            {
                if (model.LastFailedPassTime == DateTime.MinValue)
                {
                    exist.LastFailedPassTime = null;
                }
                else
                {
                    exist.LastFailedPassTime = model.LastFailedPassTime;
                }
            }
            if (model.LabelsObjs != null)
            {
                // Only the label counts are logged, not the labels themselves.
                messageLog += $"ChangeLabels[{exist.LabelsObjs.Count()}][{model.LabelsObjs.Count()}],";
                exist.LabelsObjs = model.LabelsObjs;
            }
            // Before-save interceptors are not run on this path; only the two after-saved calls
            // follow the save.
            var res = await _userRepository.SaveAsync(applicationId, exist, actor.UserId);
            await InterceptAfterUserSaved(applicationId, oldUser, res, actor);
            await InterceptAfterUserSaved(applicationId, res, messageLog, actor);
            return res;
        }

        /// <summary>
        /// The repository is called with an extra true argument before the shared check; the id
        /// overload below does the same.
        /// </summary>
        public virtual async Task<VerifyPasswordResult> VerifyPasswordAsync(Guid applicationId, string username, string password)
        {
            var user = await _userRepository.FindUserByUsernameAsync(applicationId, username, true);
            return await VerifyPasswordAsync(applicationId, user, password);
        }
        public virtual async Task<VerifyPasswordResult> VerifyPasswordAsync(Guid applicationId, Guid userId, string password)
        {
            var user = await _userRepository.FindAsync(applicationId, userId, true);
            return await VerifyPasswordAsync(applicationId, user, password);
        }
        /// <summary>
        /// Checks run in a fixed order, and the first failure decides the status: UserNotFound,
        /// then UserInActive, then IncorrectPassword, else Success. UserId and IdmUser are filled
        /// in whenever the user exists, even when the check fails.
        /// </summary>
        public virtual async Task<VerifyPasswordResult> VerifyPasswordAsync(Guid applicationId, IdmUser? user, string password)
        {
            var result = new VerifyPasswordResult();
            if (user == null)
            {
                result.Status = VerifyPasswordStatusEnum.UserNotFound;
                return result;
            }
            result.UserId = user.Id;
            result.IdmUser = user;
            // A null IsActive counts as inactive here, while IsLockedOutAsync treats null as
            // active.
            if (user.IsActive != true)
            {
                result.Status = VerifyPasswordStatusEnum.UserInActive;
                return result;
            }
            // The password is recomputed as an HMAC with the stored salt and compared to the
            // stored hash, so salt and hash must always be changed together.
            if (Utils.PasswordGenerateHmac(password, user.PasswordSalt) != user.Password)
            {
                result.Status = VerifyPasswordStatusEnum.IncorrectPassword;
                return result;
            }

            result.Status = VerifyPasswordStatusEnum.Success;

            return result;
        }
        /// <summary>
        /// Returns false for a missing user, an empty code or provider name, or a provider name the
        /// resolver does not know. Otherwise the named provider decides.
        /// </summary>
        public virtual async Task<bool> Verify2FAAsync(Guid applicationId, IdmUser? user, string otp, string twoFaProviderName)
        {
            if (user == null || string.IsNullOrEmpty(otp) || string.IsNullOrEmpty(twoFaProviderName))
            {
                return false;
            }
            var twoFaProvider = _twoFactorAuthenticationResolver.Get2FAProvider(twoFaProviderName);
            if (twoFaProvider == null) return false;

            return twoFaProvider.IsValid(user, otp);
        }

        /// <summary>
        /// Unlike the other lookups, a missing user is reported with
        /// NullReferenceException("UserNotFound").
        /// </summary>
        public virtual async Task<IdmUser> ChangePasswordAsync(Guid applicationId, Guid userId, string password,RequestUser actor)
        {
            var user = await _userRepository.FindAsync(applicationId, userId);
            if (user == null)
            {
                throw new NullReferenceException("UserNotFound");
            }
            return await ChangePasswordAsync(applicationId, user, password, actor);

        }
        /// <summary>
        /// A new salt is made on every change, so the same password never gives the same stored
        /// hash twice. Clearing ForceChangePassword and stamping LastChangePassword in UTC happen
        /// in the same save.
        /// </summary>
        public virtual async Task<IdmUser> ChangePasswordAsync(Guid applicationId, IdmUser user, string password, RequestUser actor)
        {
            user.PasswordSalt = Utils.PasswordCreateSalt();
            user.Password = Utils.PasswordGenerateHmac(password, user.PasswordSalt);
            user.ForceChangePassword = false;
            user.LastChangePassword = DateTime.UtcNow;
            var res = await _userRepository.SaveAsync(applicationId, user, actor.UserId);
            await InterceptAfterUserSaved(applicationId, res, "ChangePassword", actor);
            return res;
        }

        /// <summary>
        /// Reactivating a user also resets FailedPassCount to 0, so the lockout counter in
        /// UpdateUserFailedAccessAsync starts over. Deactivating leaves the counter as it is.
        /// </summary>
        public virtual async Task<IdmUser> UpdateUserActiveAsync(Guid applicationId, Guid userId, bool isActive, RequestUser actor)
        {
            IdmUser user = await _userRepository.FindAsync(applicationId, userId);
            if (user == null)
            {
                throw new NotFoundException("UserNotFound");
            }

            user.IsActive = isActive;
            if (isActive)
            {
                user.FailedPassCount = 0;
            }
            var res = await _userRepository.SaveAsync(applicationId, user, actor.UserId);
            await InterceptAfterUserSaved(applicationId, res, $"UpdateUserActive[{res.UserName}][{isActive}]", actor);
            return res;
        }
        /// <summary>
        /// Only LastLoginDate is changed, set from local time. isActive is not applied to the user;
        /// it only appears in the log message.
        /// </summary>
        public virtual async Task<IdmUser> UpdateLastLoginAsync(Guid applicationId, Guid userId, bool isActive, RequestUser actor)
        {
            IdmUser user = await _userRepository.FindAsync(applicationId, userId);
            if (user == null)
            {
                throw new NotFoundException("UserNotFound");
            }

            user.LastLoginDate = DateTime.Now;
            var res = await _userRepository.SaveAsync(applicationId, user, actor.UserId);
            await InterceptAfterUserSaved(applicationId, res, $"UpdateUserActive[{res.UserName}][{isActive}]", actor);
            return res;
        }
        /// <summary>
        /// Sets or clears the IsDeleted flag and saves. It does not go through the delete paths or
        /// the after-deleted interceptors.
        /// </summary>
        public virtual async Task<IdmUser> UpdateUserReCallAsync(Guid applicationId, Guid userId, bool isDeleted, RequestUser actor)
        {
            IdmUser user = await _userRepository.FindAsync(applicationId, userId);
            if (user == null)
            {
                throw new NotFoundException("UserNotFound");
            }

            user.IsDeleted = isDeleted;

            var res = await _userRepository.SaveAsync(applicationId, user, actor.UserId);
            await InterceptAfterUserSaved(applicationId, res, $"UpdateUserReCall[{res.UserName}][{isDeleted}]", actor);
            return res;
        }
        public virtual async Task<IdmUser> ForceChangePasswordAsync(Guid applicationId, Guid userId, bool forceChangePassword, RequestUser actor)
        {
            IdmUser user = await _userRepository.FindAsync(applicationId, userId);
            if (user == null)
            {
                throw new NotFoundException("UserNotFound");
            }

            user.ForceChangePassword = forceChangePassword;
            var res = await _userRepository.SaveAsync(applicationId, user, actor.UserId);
            await InterceptAfterUserSaved(applicationId, res, $"ForceChangePassword[{res.UserName}]", actor);
            return res;
        }

        /// <summary>
        /// Goes through the list overload, so the after-deleted interceptors run for the batch and
        /// then again for this single user. res is null when the id was not found.
        /// </summary>
        public virtual async Task<IdmUser> DeleteAsync(Guid applicationId, Guid userId, RequestUser actor)
        {
            var res = (await DeleteAsync(applicationId, new List<Guid>() { userId }, actor)).FirstOrDefault();
            await InterceptAfterUserDeleted(applicationId, res, actor);
            return res;
        }

        /// <summary>
        /// The repository deletes by username within the application and returns the deleted user.
        /// </summary>
        public virtual async Task<IdmUser> DeleteAsync(Guid applicationId, string username, RequestUser actor)
        {
            var res = await _userRepository.DeleteAsync(applicationId, username);
            await InterceptAfterUserDeleted(applicationId, res, actor);
            return res;
        }

        /// <summary>
        /// Users found in this application are deleted. Users returned whose ApplicationId is
        /// another one, such as a parent application, only lose their membership of this
        /// application through the user-app service.
        /// </summary>
        public virtual async Task<IEnumerable<IdmUser>> DeleteAsync(Guid applicationId, IEnumerable<Guid> userIds, RequestUser actor)
        {
            var users = await ListUsersAsync(applicationId, userIds);
            // Example: for ids A and B, where A belongs to this application and B to its parent, A
            // is deleted and only B's link to this application is removed.
            var userIdsInApp = users.Where(x => x.ApplicationId == applicationId).Select(x => x.Id);
            var userIdsInParentApp = users.Where(x => x.ApplicationId != applicationId).Select(x => x.Id);

            var resInApp = await _userRepository.DeleteAsync(applicationId, userIdsInApp);
            await _userAppService.RemoveApplicationUserAsync(applicationId, userIdsInParentApp, actor);

            // Interceptors receive only the users actually deleted, while the caller gets every
            // user found, including those that were only unlinked.
            await InterceptAfterUserDeleted(applicationId, resInApp, actor);
            return users;
        }

        /// <summary>
        /// Returns a Failed result with no errors when Authentication:FailedPassCheck:Enable is
        /// missing or false, so callers can tell "feature off" apart from a failure with a message.
        /// </summary>
        public virtual async Task<IdentityResult> ResetUserFailedAccessCountAsync(IdmUser user)
        {
            var failedPassCheckEnable = _configuration["Authentication:FailedPassCheck:Enable"];
            if (string.IsNullOrEmpty(failedPassCheckEnable) || !Convert.ToBoolean(failedPassCheckEnable))
            {
                return IdentityResult.Failed();
            }
            var fakeActor = RequestUserUtils.CreateRequestUser(user.ApplicationId, GALREVAN.Framework.Constants.Constants.UserConstants.AdministratorId);
            try
            {
                // The MinValue time makes PatchUpdateAsync clear LastFailedPassTime, and the count
                // goes back to 0.
                await this.PatchUpdateAsync(user.ApplicationId, user.Id, new()
                {
                    FailedPassCount = 0,
                    LastFailedPassTime = DateTime.MinValue
                }, fakeActor);
                return IdentityResult.Success;
            }
            catch (Exception ex)
            {
                return IdentityResult.Failed(new IdentityError()
                {
                    Description = ex.Message
                });
            }

        }
        public virtual async Task<IdentityResult> UpdateUserFailedAccessAsync(Guid applicationId, Guid userId)
        {
            var user = await FindAsync(applicationId, userId);
            return await UpdateUserFailedAccessAsync(user);
        }
        /// <summary>
        /// Records one failed login and may deactivate the user. Both the limit and the Enable
        /// setting must be present and true, otherwise a Failed result with no errors comes back
        /// and nothing is saved.
        /// </summary>
        public virtual async Task<IdentityResult> UpdateUserFailedAccessAsync(IdmUser user)
        {

            var failedPassCheckLimit = _configuration["Authentication:FailedPassCheck:FailedPassCountLimit"];
            var failedPassCheckEnable = _configuration["Authentication:FailedPassCheck:Enable"];

            if (string.IsNullOrEmpty(failedPassCheckLimit) || !Convert.ToBoolean(failedPassCheckEnable))
            {
                return IdentityResult.Failed();
            }
            var fakeActor = RequestUserUtils.CreateRequestUser(user.ApplicationId, GALREVAN.Framework.Constants.Constants.UserConstants.AdministratorId);
            try
            {
                // The count grows by one from the stored value unless the previous failure is
                // older than the time window.
                var failedPassCount = user.FailedPassCount + 1;
                bool isActive = true;

                if (user.LastFailedPassTime != null)
                {
                    var diffTime = DateTime.UtcNow - (DateTime)user.LastFailedPassTime;
                    var minutesLastFailedPassTime = (int)diffTime.TotalMinutes;

                    var passwordMinute = _configuration["Authentication:FailedPassCheck:MinutesFailedPassLimit"];
                    // If the last failure was more than MinutesFailedPassLimit whole minutes ago,
                    // counting restarts at 1. Example: with a limit of 30, a failure 45 minutes
                    // after the previous one gives a count of 1, however high it was.
                    if (!string.IsNullOrEmpty(passwordMinute) && minutesLastFailedPassTime > Convert.ToInt16(passwordMinute))
                    {
                        failedPassCount = 1;
                    }
                }

                // Deactivation happens only once the count exceeds the limit. Example: with a
                // limit of 5 and a stored count of 5, this failure makes 6 and the user is
                // deactivated. Super users, with IsSuperUser true, are never deactivated.
                if (!string.IsNullOrEmpty(failedPassCheckLimit) && failedPassCount > Convert.ToInt16(failedPassCheckLimit))
                {
                    if (user.IsSuperUser == null || (user.IsSuperUser != null && user.IsSuperUser == false))
                    {
                        isActive = false;
                    }
                }

                // Count, time and active flag are written in one patch. An active user is set
                // active again when under the limit, so it is never left unchanged.
                await this.PatchUpdateAsync(user.ApplicationId, user.Id, new()
                {
                    FailedPassCount = failedPassCount,
                    LastFailedPassTime = DateTime.UtcNow,
                    IsActive = isActive
                }, fakeActor);
                return IdentityResult.Success;
            }
            catch (Exception ex)
            {
                return IdentityResult.Failed(new IdentityError()
                {
                    Description = ex.Message
                });
            }

        }

        /// <summary>
        /// Locked out means IsActive is explicitly false; a null IsActive counts as not locked.
        /// </summary>
        public Task<bool> IsLockedOutAsync(IdmUser user)
        {
            return Task.FromResult(!(user.IsActive ?? true));
        }

        /// <summary>
        /// The id overloads below fetch the user and delegate to the entity overloads, which read
        /// the flag directly.
        /// </summary>
        public virtual async Task<bool> IsEmailConfirmedAsync(Guid applicationId, Guid userId)
        {
            var user = await FindAsync(applicationId, userId);
            return await IsEmailConfirmedAsync(user);
        }
        public virtual Task<bool> IsEmailConfirmedAsync(IdmUser user)
        {
            return Task.FromResult(user.EmailConfirmed);
        }
        public virtual async Task<bool> IsTwoFactorEnabledAsync(Guid applicationId, Guid userId)
        {
            var user = await FindAsync(applicationId, userId);
            return await IsTwoFactorEnabledAsync(user);
        }
        public virtual Task<bool> IsTwoFactorEnabledAsync(IdmUser user)
        {
            return Task.FromResult(user.TwoFactorEnabled);
        }
        public virtual async Task<bool> IsPhoneNumberConfirmedAsync(Guid applicationId, Guid userId)
        {
            var user = await FindAsync(applicationId, userId);
            return await IsPhoneNumberConfirmedAsync(user);
        }
        public Task<bool> IsPhoneNumberConfirmedAsync(IdmUser user)
        {
            return Task.FromResult(user.PhoneNumberConfirmed);
        }

        /// <summary>
        /// Interceptors run one at a time in ascending Order and are each awaited, so a later one
        /// sees the changes of the earlier ones, and an exception stops the rest and reaches the
        /// caller.
        /// </summary>
        private async Task InterceptBeforeUserSaving(IdmUser oldUser, IdmUser userEntity)
        {
            var interceptors = _userBeforeSaveInterceptors.OrderBy(x => x.Order);
            foreach (var interceptor in interceptors)
            {
                await interceptor.Intercept(oldUser, userEntity);
            }
        }
        /// <summary>
        /// Message form of the after-saved hook. idmUser may be null, and the message carries the
        /// action log text built by the caller.
        /// </summary>
        private async Task InterceptAfterUserSaved(Guid applicationId, IdmUser? idmUser, string message, RequestUser actor)
        {
            var interceptors = _userAfterSavedInterceptors.OrderBy(x => x.Order);
            foreach (var interceptor in interceptors)
            {
                await interceptor.Intercept(applicationId, idmUser, message, actor);
            }
        }
        /// <summary>
        /// Old and new form of the after-saved hook. oldUser is null for a newly created user.
        /// </summary>
        private async Task InterceptAfterUserSaved(Guid applicationId, IdmUser? oldUser, IdmUser updatedUser, RequestUser actor)
        {
            var interceptors = _userAfterSavedInterceptors.OrderBy(x => x.Order);
            foreach (var interceptor in interceptors)
            {
                await interceptor.Intercept(applicationId, oldUser, updatedUser, actor);
            }
        }
        /// <summary>
        /// Batch form of the after-deleted hook, run in ascending Order with each interceptor
        /// awaited.
        /// </summary>
        private async Task InterceptAfterUserDeleted(Guid applicationId, IEnumerable<IdmUser> deletedUsers, RequestUser actor)
        {
            var interceptors = _userAfterDeletedInterceptors.OrderBy(x => x.Order);
            foreach (var interceptor in interceptors)
            {
                await interceptor.Intercept(applicationId, deletedUsers, actor);
            }
        }

        /// <summary>
        /// Single-user form of the after-deleted hook. idmUser is null when the delete found no
        /// user.
        /// </summary>
        private async Task InterceptAfterUserDeleted(Guid applicationId, IdmUser? idmUser, RequestUser actor)
        {
            var interceptors = _userAfterDeletedInterceptors.OrderBy(x => x.Order);
            foreach (var interceptor in interceptors)
            {
                await interceptor.Intercept(applicationId, idmUser, actor);
            }
        }
    }
}
