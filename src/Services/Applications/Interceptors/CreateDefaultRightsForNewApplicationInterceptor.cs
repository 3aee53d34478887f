/*
 * After a new application is saved, creates its default rights from five enum types: right, role,
 * navigation and user management, plus normal user rights. Each enum member that carries a Display
 * attribute becomes one IdmRight. The whole list is saved in one call under the internal system
 * user. Order 91 is the lowest among these interceptors, so under ascending order the rights exist
 * before the roles step lists them.
 */
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using Microsoft.Extensions.Logging;
using GALREVAN.Identity.Business.Services.Applications.Interceptors;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.Identity.Constants.RightEnums;
using GALREVAN.Identity.DB;
using GALREVAN.Identity.DB.Entities;

namespace GALREVAN.Identity.Business.Services.Applications.Interceptors
{
    public class CreateDefaultRightsForNewApplicationInterceptor : IApplicationAfterSavedInterceptor
    {
        private readonly IRightRepository _rightRepository;
        private readonly ILogger<CreateDefaultRightsForNewApplicationInterceptor> _logger;
        public int Order { get; } = 91;

        public CreateDefaultRightsForNewApplicationInterceptor(IRightRepository rightRepository, ILogger<CreateDefaultRightsForNewApplicationInterceptor> logger)
        {
            _rightRepository = rightRepository;
            _logger = logger;
        }

        public virtual async Task Intercept(SystemApplication? oldApplication, SystemApplication updatedApplication, RequestUser actor)
        {
            if (oldApplication is not null)
            {
                return;
            }

            var appId = updatedApplication.Id;
            List<IdmRight> rights = new List<IdmRight>();
            rights.AddRange(this.BuildRightsFromEnum(appId, typeof(RightManagementRights)));
            rights.AddRange(this.BuildRightsFromEnum(appId, typeof(RoleManagementRights)));
            rights.AddRange(this.BuildRightsFromEnum(appId, typeof(NavigationManagementRights)));
            rights.AddRange(this.BuildRightsFromEnum(appId, typeof(NormalUserRights)));
            rights.AddRange(this.BuildRightsFromEnum(appId, typeof(UserManagementRights)));

            await _rightRepository.SaveAsync(appId, rights, GALREVAN.Framework.Constants.Constants.UserConstants.InternalSystemUserId);
        }

        protected virtual List<IdmRight>? BuildRightsFromEnum(Guid applicationId, Type enumType)
        {
            List<IdmRight> rights = new List<IdmRight>();
            try
            {
                // GetValues and GetNames both sort by underlying value, so the n-th name matches
                // the n-th value. The loop pairs them by that position through rightEnumIndex.
                var enumValues = Enum.GetValues(enumType);
                var enumNames = Enum.GetNames(enumType);

                int rightEnumIndex = 0;
                foreach (var name in enumNames)
                {
                    var memberInfos = enumType.GetMember(name);
                    // The code is the member's value as uppercase hex, so 255 gives "FF" and 4096
                    // gives "1000". The unboxing cast to int needs an int-based enum; any other
                    // type throws and is caught below.
                    var code = Convert.ToString((int)enumValues.GetValue(rightEnumIndex)!, 16)!.ToUpper();

                    var displayAttribute = memberInfos[0].GetCustomAttribute<DisplayAttribute>();
                    // The index moves on before the attribute check, so members skipped for
                    // lacking a Display attribute still keep names and values in step.
                    rightEnumIndex++;
                    // Members without a Display attribute produce no right.
                    if (displayAttribute == null) continue;

                    // Name joins the group with the display name, falling back to the member name.
                    // Group "User" with no display name on member View gives "User_View". Every
                    // right built here has IsSystem false.
                    rights.Add(new IdmRight()
                    {
                        ApplicationId = applicationId,
                        Code = code,
                        GroupCode = displayAttribute.GroupName,
                        Name = displayAttribute.GroupName + "_" + (!string.IsNullOrEmpty(displayAttribute.Name) ? displayAttribute.Name : name),
                        Description = displayAttribute.Description,
                        IsSystem = false,
                    });
                }
                return rights;
            }
            catch (Exception e)
            {
                // Any reflection failure is logged, and the method returns null instead of a
                // partial list.
                _logger.LogError(e, nameof(CreateDefaultRightsForNewApplicationInterceptor));
                return null;
            }
        }
    }
}
