/*
 * Works out when a user's password expires by adding a configured number of months to
 * LastChangePassword, and writes that date into the privilege result. An expired password sets
 * NeedToChangePass. If the user is not already flagged, it also sets ForceChangePassword and saves
 * the user under the administrator id. Within 30 days of expiry it sets a Warning with the days
 * left. With no setting or no last change date, nothing is checked.
 */
using Microsoft.Extensions.Configuration;
using GALREVAN.Identity.Common;
using GALREVAN.Identity.DB;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Models;

namespace GALREVAN.Identity.Business.Services.UserPrivilegeCheck
{
    public class PrivilegeCheckPasswordExpired : IUserPrivilegeCheck
    {
        private readonly IConfiguration _configuration;
        private readonly IUserRepository _userRepository;
        public int Order { get; } = 3;

        public PrivilegeCheckPasswordExpired(IConfiguration configuration, IUserRepository userRepository)
        {
            _configuration = configuration;
            _userRepository = userRepository;
        }

        public virtual async Task PrivilegeCheck(Guid applicationId, IdmUser user, UserPrivilegeResultModel userPrivilegeResult)
        {
            if (user is null) return;

            var validPasswordTimeInMonthString = _configuration["Authentication:ValidPasswordTimeInMonth"];

            await Task.Delay(0);

            if (string.IsNullOrEmpty(validPasswordTimeInMonthString)) return;
            // check password het han chua
            if (user.LastChangePassword.HasValue)
            {
                // Only the date part is kept. With a setting of 3, a change made three months ago
                // gives an expiry date of today.
                var expiredPasswordDate = user.LastChangePassword.Value.AddMonths(Convert.ToInt16(validPasswordTimeInMonthString)).Date;
                // Both sides are whole dates, so the count is a whole number of days. An expiry of
                // today gives 0 days left.
                var expiredPasswordDayRemain = (int)expiredPasswordDate.Subtract(DateTime.UtcNow.Date).TotalDays;

                userPrivilegeResult.ExpiredPasswordDate = expiredPasswordDate.Date;
                // Zero days left counts as expired, so the password lapses on the expiry date
                // itself.
                if (expiredPasswordDayRemain <= 0) // user pass expired
                {
                    userPrivilegeResult.Status = UserPrivilegeResultStatusEnum.NeedToChangePass;
                    userPrivilegeResult.Message = "AccountPasswordHasExpired";

                    // danh dau cho user can thay doi lai pass
                    if (!user.ForceChangePassword)
                    {
                        // The save runs only when the flag is not yet set, so repeated logins with
                        // an expired password write the user only once.
                        var adminRequestUser = RequestUserUtils.CreateRequestUser(applicationId, GALREVAN.Framework.Constants.Constants.UserConstants.AdministratorId);
                        user.ForceChangePassword = true;
                        await _userRepository.SaveAsync(applicationId, user, adminRequestUser.UserId);
                    }
                }
                else if (expiredPasswordDayRemain <= 30)
                {
                    // Days remaining is filled in only in the warning case. For an expired
                    // password the result carries only the date.
                    userPrivilegeResult.ExpiredPasswordDayRemain = expiredPasswordDayRemain;
                    userPrivilegeResult.Status = UserPrivilegeResultStatusEnum.Warning;
                    userPrivilegeResult.Message = "AccountPasswordExpiredSoon";
                }
            }
        }
    }
}
