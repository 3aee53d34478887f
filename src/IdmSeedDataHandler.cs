/*
 * Builds the identity module's starting data: applications, roles, rights, role-to-right links and
 * demo accounts. It stages all of it through a UnitOfWork's repositories. Role objects come from
 * RoleConstants and right objects from the RightConstants enums, which are read through
 * reflection. Both are cached in this instance's properties so later steps can pass them around.
 * SeedRoles and SeedRights insert or refresh rows keyed by Id, while SeedRightToRole and
 * SeedUsersAsync only add link rows that are missing. SeedRightToRole rebuilds rights itself but
 * reads role properties that only SeedRoles or SeedUsersAsync fill, so one of those must run first
 * on the same instance.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using GALREVAN.Identity.DB.Entities;
using Serilog;
using GALREVAN.Framework.Common.Constants;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB;

namespace GALREVAN.Identity.Business
{
    /// <summary>
    /// Holds the seeded role and right objects between steps; each property stays null until the
    /// Init method that fills it has run on this instance.
    /// </summary>
    public class IdmSeedDataHandler
    {
        //Role seed data
        public IdmRoles SuperAdminRole { get; set; }

        public IdmRoles AdminRole { get; set; }

        public IdmRoles UserRole { get; set; }

        public IdmRoles RightManagerRole { get; set; }

        public IdmRoles RoleManagerRole { get; set; }


        public IdmRoles FileUploaderRole { get; set; }


        public IdmRoles CollaborationRole { get; set; }

        public IdmRoles CollaborationAdmin { get; set; }

        public IdmRoles CalendarUserRole { get; set; }

        public IdmRoles CalendarEditorRole { get; set; }

        public IdmRoles CalendarAdminRole { get; set; }

        /// <summary>
        /// Every role built from RoleConstants.AllRoleConstants, including any whose code matches
        /// none of the named role properties above.
        /// </summary>
        public List<IdmRoles> AllRoles { get; set; }

        public IdmUsers SuperAdminUser { get; set; }

        public IdmUsers AdminUser { get; set; }

        public IdmUsers NormalUser { get; set; }

        public IdmUsers CollaborationUser { get; set; }

        public IdmUsers CalendarUser { get; set; }


        /// <summary>
        /// Each right list below is the output of InitDefaultRightsFromEnum for one RightConstants
        /// enum and is replaced on every InitSeedDataRight call.
        /// </summary>
        public List<IdmRights> UserManagementRights { get; set; }

        public List<IdmRights> RoleManagementRights { get; set; }

        public List<IdmRights> RightManagementRights { get; set; }

        public List<IdmRights> CalendarRights { get; set; }

        public List<IdmRights> NotificationRights { get; set; }

        public List<IdmRights> CollaborationRights { get; set; }

        public List<IdmRights> UserRights { get; set; }

        public List<IdmRights> SystemRights { get; set; }

        public List<IdmRights> FileUploaderRights { get; set; }

        /// <summary>
        /// Concatenation of the nine right lists in the order set by InitSeedDataRight;
        /// SuperAdminRole and every seeded account receive it whole.
        /// </summary>
        public List<IdmRights> AllRights { get; set; }

        public IdmSeedDataHandler()
        {
        }

        /// <summary>
        /// Only seeds the applications; any exception is logged and swallowed, so the caller gets
        /// no sign of failure from this method.
        /// </summary>
        public void Seed(UnitOfWork uow)
        {
            try
            {
                SeedApplications(uow);
            }
            catch (Exception ex)
            {
                Log.Error(ex, string.Empty);
            }
        }


        /// <summary>
        /// Turns each enum member that carries a DisplayAttribute into a system right whose Id and
        /// Code come from the member's numeric value. Members without the attribute are skipped.
        /// </summary>
        public List<IdmRights> InitDefaultRightsFromEnum(Type enumType)
        {
            var initRights = new List<IdmRights>();
            try
            {
                // GetValues and GetNames list an enum's members in the same order, which lets one
                // shared index pair each name with its value.
                Array enumValueArray = Enum.GetValues(enumType);
                string[] enumStrings = Enum.GetNames(enumType);
                var index = 0;
                foreach (var enumString in enumStrings)
                {
                    MemberInfo[] members = enumType.GetMember(enumString);
                    // The value is written as uppercase hex: a member worth 26 gives Code "1A" and
                    // Id 00000000-0000-0000-0000-00000000001A, so the Id is stable across runs and
                    // distinct per value. The unboxing cast works only for int-based enums; any
                    // other underlying type throws, and the catch returns an empty list.
                    var enumCode = ((int)enumValueArray.GetValue(index)).ToString("X").ToUpper();

                    //https://stackoverflow.com/a/1437747
                    var displayAttribute = members[0].GetCustomAttribute<DisplayAttribute>();

                    // The index advances before the attribute test, so skipped members do not
                    // shift the pairing of later names and values.
                    index++;
                    if (displayAttribute != null)
                    {
                        // Name joins the attribute's GroupName and the member name with a dot; the
                        // role filters in SeedRightToRole search this whole string.
                        initRights.Add(new IdmRights
                        {
                            Id = new Guid($"00000000-0000-0000-0000-{enumCode.PadLeft(12, '0')}"),
                            Code = enumCode,
                            Name = $"{displayAttribute.GroupName}.{enumString}",
                            GroupCode = displayAttribute.GroupName,
                            Description = displayAttribute.Description,
                            IsSystem = true,
                        });
                    }
                }
                return initRights;
            }
            catch (Exception ex)
            {
                Log.Error(ex, string.Empty);
                // On any error the partly built list is dropped and an empty one returned, so that
                // right group contributes nothing to later steps.
                return new List<IdmRights>();
            }
        }


        /// <summary>
        /// Stages three application rows without checking for existing ones. The first uses
        /// AppConstants.RootAppId, which is also the default application Id in the mapping and user
        /// methods; the others take Ids derived from their name strings.
        /// </summary>
        void SeedApplications(UnitOfWork uow)
        {
            uow.GetRepository<SystemApplication>().AddRange(new SystemApplication[] {

                new SystemApplication(){
                    Id=AppConstants.RootAppId,
                    Name="S-MRP",
                    Code=Utils.GenerateGuid("S-MRP"),
                    Description="MRP"
                },

                 new SystemApplication(){
                    Id=GuidUtils.GenerateGuidFromString("S-IoT"),
                    Name="S-IoT",
                    Code=Utils.GenerateGuid("S-IoT"),
                    Description="S-IoT"
                },

                  new SystemApplication(){
                    Id=GuidUtils.GenerateGuidFromString("S-filenet"),
                    Name = "S-filenet",
                    Code=Utils.GenerateGuid("S-filenet"),
                    Description="S-filenet"
                }

            });
        }
        /// <summary>
        /// Builds a fresh role object for each constant and compares codes to also store it in the
        /// matching named property. A role that matches none is kept only in AllRoles. Name is
        /// copied from the code, and both timestamps read the local clock at build time.
        /// </summary>
        void InitSeedDataRole()
        {
            // Replaced on each call, so role objects from an earlier call are no longer in the
            // list.
            AllRoles = new List<IdmRoles>();

            foreach (RoleConstant roleConstant in RoleConstants.AllRoleConstants)
            {
                var role = new IdmRoles
                {
                    Id = roleConstant.Id,
                    Code = roleConstant.Code,
                    Name = roleConstant.Code,
                    Description = roleConstant.Description,
                    IsSystem = true,
                    CreatedOnDate = DateTime.Now,
                    LastModifiedOnDate =DateTime.Now
                };


                // The checks are independent rather than chained, so a code equal to two named
                // constants' codes fills both properties.
                if (roleConstant.Code.Equals(RoleConstants.SuperAdminRole.Code))
                {
                    SuperAdminRole = role;
                }

                if (roleConstant.Code.Equals(RoleConstants.AdminRole.Code))
                {
                    AdminRole = role;
                }


                if (roleConstant.Code.Equals(RoleConstants.UserRole.Code))
                {
                    UserRole = role;
                }

                if (roleConstant.Code.Equals(RoleConstants.RightManagerRole.Code))
                {
                    RightManagerRole = role;
                }

                if (roleConstant.Code.Equals(RoleConstants.RoleManagerRole.Code))
                {
                    RoleManagerRole = role;
                }


                if (roleConstant.Code.Equals(RoleConstants.FileUploaderRole.Code))
                {
                    FileUploaderRole = role;
                }




                if (roleConstant.Code.Equals(RoleConstants.CollaborationRole.Code))
                {
                    CollaborationRole = role;
                }

                if (roleConstant.Code.Equals(RoleConstants.CollaborationAdmin.Code))
                {
                    CollaborationAdmin = role;
                }



                if (roleConstant.Code.Equals(RoleConstants.CalendarUsers.Code))
                {
                    CalendarUserRole = role;
                }

                if (roleConstant.Code.Equals(RoleConstants.CalendarEditor.Code))
                {
                    CalendarEditorRole = role;
                }

                if (roleConstant.Code.Equals(RoleConstants.CalendarAdmin.Code))
                {
                    CalendarAdminRole = role;
                }

                AllRoles.Add(role);
            }
        }

        /// <summary>
        /// Rebuilds all nine right lists from their enums and then AllRights; the FileRights enum
        /// feeds FileUploaderRights.
        /// </summary>
        void InitSeedDataRight()
        {
            UserRights = InitDefaultRightsFromEnum(typeof(RightConstants.UserRights));
            UserManagementRights = InitDefaultRightsFromEnum(typeof(RightConstants.UserManagementRights));
            RoleManagementRights = InitDefaultRightsFromEnum(typeof(RightConstants.RoleManagementRights));
            RightManagementRights = InitDefaultRightsFromEnum(typeof(RightConstants.RightManagementRights));
            CalendarRights = InitDefaultRightsFromEnum(typeof(RightConstants.CalendarRights));
            NotificationRights = InitDefaultRightsFromEnum(typeof(RightConstants.NotificationRights));
            CollaborationRights = InitDefaultRightsFromEnum(typeof(RightConstants.CollaborationRights));
            SystemRights = InitDefaultRightsFromEnum(typeof(RightConstants.SystemRights));
            FileUploaderRights = InitDefaultRightsFromEnum(typeof(RightConstants.FileRights));

            // SystemRights come first and UserRights last; a right Id produced by two enums would
            // appear twice in the combined list.
            AllRights = new List<IdmRights>();
            AllRights.AddRange(SystemRights);
            AllRights.AddRange(FileUploaderRights);
            AllRights.AddRange(UserManagementRights);
            AllRights.AddRange(RoleManagementRights);
            AllRights.AddRange(RightManagementRights);
            AllRights.AddRange(NotificationRights);
            AllRights.AddRange(CalendarRights);
            AllRights.AddRange(CollaborationRights);
            AllRights.AddRange(UserRights);
        }

        /// <summary>
        /// Upserts by Id. A stored role gets Code, Name, Description and IsSystem overwritten while
        /// its stored timestamps stay; a missing one is added with the fresh timestamps from
        /// InitSeedDataRole. This call also fills the role properties that SeedRightToRole reads.
        /// </summary>
        public void SeedRoles(UnitOfWork uow)
        {
            InitSeedDataRole();

            var dataInDB = uow.GetRepository<IdmRoles>().GetAll();

            foreach (var item in AllRoles)
            {
                // The null-conditional guards a null GetAll result, in which case every role goes
                // down the add branch.
                var itemInDB = dataInDB?.FirstOrDefault(x => x.Id == item.Id);
                if (dataInDB != null && itemInDB != null)
                {
                    itemInDB.Code = item.Code;
                    itemInDB.Name = item.Name;
                    itemInDB.Description = item.Description;
                    itemInDB.IsSystem = item.IsSystem;
                    uow.GetRepository<IdmRoles>().Update(itemInDB);
                }
                else
                {
                    uow.GetRepository<IdmRoles>().Add(item);
                }
            }
        }


        /// <summary>
        /// Same upsert as SeedRoles, keyed on the reflection-derived Ids. Renaming an enum member
        /// or editing its DisplayAttribute updates the stored row, while changing its numeric value
        /// inserts a row under a new Id.
        /// </summary>
        public void SeedRights(UnitOfWork uow)
        {
            InitSeedDataRight();
            var dataInDB = uow.GetRepository<IdmRights>().GetAll();

            foreach (var item in AllRights)
            {
                var itemInDB = dataInDB?.FirstOrDefault(x => x.Id == item.Id);
                if (dataInDB != null && itemInDB != null)
                {
                    itemInDB.Code = item.Code;
                    itemInDB.Name = item.Name;
                    itemInDB.GroupCode = item.GroupCode;
                    itemInDB.Description = item.Description;
                    itemInDB.IsSystem = item.IsSystem;
                    uow.GetRepository<IdmRights>().Update(itemInDB);
                }
                else
                {
                    uow.GetRepository<IdmRights>().Add(item);
                }
            }
        }

        /// <summary>
        /// Links rights to roles for one application, defaulting to the root application. Rights
        /// are rebuilt here but roles are not, so the role properties must already be set on this
        /// instance.
        /// </summary>
        public void SeedRightToRole(UnitOfWork uow, Guid? applicationId = null)
        {
            InitSeedDataRight();

            MapRightToRole(SuperAdminRole, AllRights, uow, applicationId);

            // AdminRole gets every group except SystemRights, UserManagementRights and
            // NotificationRights.
            MapRightToRole(AdminRole, UserRights.
                                                Concat(RoleManagementRights).
                                                Concat(RightManagementRights).
                                                Concat(FileUploaderRights).
                                                Concat(CollaborationRights).
                                                Concat(CalendarRights).
                                                ToList()
                                                , uow, applicationId);

            MapRightToRole(RightManagerRole, RightManagementRights, uow, applicationId);

            MapRightToRole(RoleManagerRole, RoleManagementRights, uow, applicationId);


            MapRightToRole(FileUploaderRole, FileUploaderRights, uow, applicationId);


            // The tests run on the full Name, group part included. A right whose member name
            // contains ViewAll, or whose group name contains Admin, is left out of the plain
            // collaboration role.
            MapRightToRole(CollaborationRole, CollaborationRights.Where(x =>
            {
                return !x.Name.Contains("Admin") && !x.Name.Contains("ViewAll");
            }).ToList(), uow, applicationId);

            MapRightToRole(CollaborationAdmin, CollaborationRights, uow, applicationId);

            // These are case-sensitive substring tests: calendar users get only rights whose Name
            // contains Read, editors get everything without Admin, and calendar admins get the
            // whole group.
            MapRightToRole(CalendarUserRole, CalendarRights.Where(x => x.Name.Contains("Read")).ToList(), uow, applicationId);

            MapRightToRole(CalendarEditorRole, CalendarRights.Where(x => !x.Name.Contains("Admin")).ToList(), uow, applicationId);

            MapRightToRole(CalendarAdminRole, CalendarRights, uow, applicationId);

            MapRightToRole(UserRole, UserRights, uow, applicationId);
        }


        /// <summary>
        /// Loads the role's existing links for the application once, then adds a link for each
        /// right not yet linked. It never removes links, so a right dropped from a list stays
        /// linked. role must be non-null, since its Id is read for the query and for each new link.
        /// </summary>
        void MapRightToRole(IdmRoles role,
            List<IdmRights> rights,
            UnitOfWork uow, Guid? applicationId = null)
        {
            var appId = applicationId ?? AppConstants.RootAppId;

            var dbData = uow.GetRepository<IdmRightMapRole>().Get(x => x.RoleId == role.Id && x.ApplicationId == appId);
            foreach (var right in rights)
            {
                var item = dbData?.FirstOrDefault(x => x.RightId == right.Id);
                // A null query result is treated as no links, so every right is added.
                if (dbData == null || item == null)
                {
                    uow.GetRepository<IdmRightMapRole>().Add(new IdmRightMapRole
                    {
                        RightId = right.Id,
                        RoleId = role.Id,
                    }.InitCreate(appId, UserConstants.AdministratorId));
                }
            }
        }


        /// <summary>
        /// Rebuilds rights and roles, loads the application's existing users once, then stages the
        /// demo accounts one after another. Every account gets the full AllRights array as direct
        /// user rights on top of its roles, so its direct rights do not depend on the roles listed.
        /// The first account uses the fixed UserConstants.AdministratorId, the same Id passed as
        /// creator to every InitCreate call here.
        /// </summary>
        public async Task SeedUsersAsync(UnitOfWork uow, Guid? applicationId = null)
        {
            InitSeedDataRight();
            InitSeedDataRole();

            // Loaded once before any account is staged, so accounts added in this call are not
            // seen by later lookups; the user names listed must therefore stay distinct.
            var dataUserOfApp = await uow.GetRepository<IdmUsers>().GetListAsync(x => x.ApplicationId == (applicationId ?? AppConstants.RootAppId));

            //SuperAdministrator
            await CreateUserAsync(new IdmUsers
            {
                Name = $"Bootstraper",
                UserName = "bootstrap",
                Id = UserConstants.AdministratorId,

                LastActivityDate = DateTime.Now,
                AvatarUrl = "https://api.adorable.io/avatars/160/bootstraper.png",
                Email = "bootstrap@corp.example",
                PhoneNumber = "",
                Type = UserConstants.IsSuperAdmin,
                Password = "<BOOTSTRAP_PASSWORD>",
                UserDetail = new UserDetail
                {
                    Birthdate = new DateTime(1980, 10, 20)
                }
            }, new IdmRoles[] { SuperAdminRole, AdminRole, FileUploaderRole }, AllRights.ToArray(), uow, dataUserOfApp, applicationId);

            // Guid.NewGuid matters only on first insert; when the user name already exists,
            // CreateUserAsync uses the stored Id instead.
            await CreateUserAsync(new IdmUsers
            {
                Name = $"Demo Operator",
                UserName = "demooperator",
                Id = Guid.NewGuid(),
                LastActivityDate = DateTime.Now,
                AvatarUrl = "https://image.flaticon.com/icons/svg/145/145843.svg",
                Email = "demooperator@corp.example",
                PhoneNumber = "",
                Type = UserConstants.IsSuperAdmin,
                Password = "<DEMO_OPERATOR_PASSWORD>",
                UserDetail = new UserDetail
                {
                    Birthdate = new DateTime(1980, 10, 20)
                }
            }, new IdmRoles[] { SuperAdminRole, AdminRole, FileUploaderRole }, AllRights.ToArray(), uow, dataUserOfApp, applicationId);

            await CreateUserAsync(new IdmUsers
            {
                Name = $"Super Demo User",
                UserName = "superdemo",
                Id = Guid.NewGuid(),
                LastActivityDate = DateTime.Now,
                AvatarUrl = "https://avatars.example/avatar/superdemo.png",
                Email = "superdemo@corp.example",
                PhoneNumber = "",
                Type = UserConstants.IsSuperAdmin,
                Password = "<SUPER_DEMO_PASSWORD>",
                UserDetail = new UserDetail
                {
                    Birthdate = new DateTime(1983, 10, 20)
                }
            }, new IdmRoles[] { SuperAdminRole, AdminRole, FileUploaderRole }, AllRights.ToArray(), uow, dataUserOfApp, applicationId);

            await CreateUserAsync(new IdmUsers
            {
                Name = $"Demo Manager",
                UserName = "demomanager",
                Id = Guid.NewGuid(),
                LastActivityDate = DateTime.Now,
                AvatarUrl = "https://image.flaticon.com/icons/svg/2877/2877397.svg",
                Email = "demomanager@corp.example",
                PhoneNumber = "",
                Type = UserConstants.IsSuperAdmin,
                Password = "<DEMO_MANAGER_PASSWORD>",
                UserDetail = new UserDetail
                {
                    Birthdate = new DateTime(1980, 3, 22)
                }
            }, new IdmRoles[] { AdminRole, CollaborationRole, CalendarEditorRole, FileUploaderRole }, AllRights.ToArray(), uow, dataUserOfApp, applicationId);


            //Admin
            await CreateUserAsync(new IdmUsers
            {
                Name = $"First Admin",
                UserName = "admin1",
                Id = Guid.NewGuid(),
                LastActivityDate = DateTime.Now,
                AvatarUrl = "https://image.flaticon.com/icons/svg/2705/2705056.svg",
                Email = "noreply@corp.example",
                PhoneNumber = "",
                Type = UserConstants.IsUser,
                Password = Utils.PasswordRandomString(10),
                UserDetail = new UserDetail
                {
                    Birthdate = new DateTime(1980, 10, 20)
                }
            }, new IdmRoles[] { AdminRole, CollaborationRole, CalendarEditorRole, FileUploaderRole }, AllRights.ToArray(), uow, dataUserOfApp, applicationId);

            // The account before this one gets a ten-character random password that is hashed on
            // insert and is not returned or logged here.
            await CreateUserAsync(new IdmUsers
            {
                Name = $"Normal Demo User",
                UserName = "normaldemo",
                Id = Guid.NewGuid(),
                LastActivityDate = DateTime.Now,
                AvatarUrl = "https://image.flaticon.com/icons/svg/236/236831.svg",
                Email = "normaldemo@corp.example",
                PhoneNumber = "",
                Type = UserConstants.IsUser,
                Password = "<NORMAL_DEMO_PASSWORD>",
                UserDetail = new UserDetail
                {
                    Birthdate = new DateTime(1980, 10, 20)
                }
            }, new IdmRoles[] { UserRole, CollaborationRole, CalendarEditorRole, FileUploaderRole }, AllRights.ToArray(), uow, dataUserOfApp, applicationId);

            await CreateUserAsync(new IdmUsers
            {
                Name = $"S-ERP Normal Citizen",
                UserName = $"user1",
                Id = Guid.NewGuid(),
                LastActivityDate = DateTime.Now,
                AvatarUrl = "https://image.flaticon.com/icons/svg/145/145864.svg",
                Email = "user2@corp.example",
                PhoneNumber = "",
                Type = UserConstants.IsUser,
                Password = "<USER1_PASSWORD>",
                UserDetail = new UserDetail
                {
                    Birthdate = new DateTime(1980, 10, 20)
                }
            }, new IdmRoles[] { UserRole, FileUploaderRole }, AllRights.ToArray(), uow, dataUserOfApp, applicationId);

            await CreateUserAsync(new IdmUsers
            {
                Name = $"S-ERP Collaboration Citizen",
                UserName = $"user2",
                Id = Guid.NewGuid(),
                LastActivityDate = DateTime.Now,
                AvatarUrl = "https://image.flaticon.com/icons/svg/149/149072.svg",
                Email = "user2@corp.example",
                PhoneNumber = "",
                Type = UserConstants.IsUser,
                Password = "<USER2_PASSWORD>",
                UserDetail = new UserDetail
                {
                    Birthdate = new DateTime(1980, 10, 20)
                }
            }, new IdmRoles[] { UserRole, CollaborationRole, CalendarEditorRole, FileUploaderRole }, AllRights.ToArray(), uow, dataUserOfApp, applicationId);
        }

        /// <summary>
        /// Inserts the account when its user name is new, then adds any missing role links and
        /// direct right links for it.
        /// </summary>
        async Task CreateUserAsync(IdmUsers user,
            IdmRoles[] roles,
            IdmRights[] rights,
            UnitOfWork uow,
            List<IdmUsers> dataInDB,
            Guid? applicationId = null)
        {
            var currentUserId = Guid.Empty;

            // Matched by UserName within the preloaded list, which holds only this application's
            // users, so the same user name under another application counts as new.
            var data = dataInDB.FirstOrDefault(x => x.UserName == user.UserName);

            var appId = applicationId ?? AppConstants.RootAppId;

            // For a new account, the plain password in user.Password is replaced by its HMAC under
            // a fresh salt before the add. An existing account keeps its stored password and other
            // fields, since nothing here updates them.
            if (data == null)
            {
                //Add account
                user.PasswordSalt = Utils.PasswordCreateSalt();
                user.ApplicationId = appId;
                // The salt must be set before this line because the hash reads it.
                user.Password = Utils.PasswordGenerateHmac(user.Password, user.PasswordSalt);
                uow.GetRepository<IdmUsers>().Add(user);

                currentUserId = user.Id;
            }
            else
            {
                // The stored row supplies the Id, so links attach to the existing user rather than
                // to the new object's Id.
                currentUserId = data.Id;
            }

            //Update roles
            var dataUserMapRole = await uow.GetRepository<IdmUserMapRole>().GetListAsync(x => x.UserId == currentUserId);
            // Both link lists are filtered by user Id alone, not by application, and are loaded
            // before the loops, so entries added in the loops are not checked against each other.
            var dataUserMapRight = await uow.GetRepository<IdmRightMapUser>().GetListAsync(x => x.UserId == currentUserId);


            foreach (var role in roles)
            {
                // Only missing role links are added; existing links, including ones to roles not
                // in the array, are left alone.
                if (dataUserMapRole.FirstOrDefault(x => x.RoleId == role.Id) == null)
                {
                    uow.GetRepository<IdmUserMapRole>().Add(new IdmUserMapRole
                    {
                        RoleId = role.Id,
                        UserId = currentUserId,
                    }.InitCreate(appId, UserConstants.AdministratorId));
                }
            }

            //Update rights
            foreach (var right in rights)
            {
                // New direct rights are enabled and marked not inherited, with an empty
                // InheritedFromRoles string.
                if (dataUserMapRight.FirstOrDefault(x => x.RightId == right.Id) == null)
                {
                    uow.GetRepository<IdmRightMapUser>().Add(new IdmRightMapUser
                    {
                        RightId = right.Id,
                        UserId = currentUserId,
                        Enable = true,
                        Inherited = false,
                        InheritedFromRoles = string.Empty,
                    }.InitCreate(appId, UserConstants.AdministratorId));
                }
            }
        }
    }
}
