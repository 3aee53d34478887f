/*
 * Reads a failed-login limit from configuration and compares it with the user's FailedPassCount. A
 * count above the limit aborts with an ArgumentException. Otherwise the remaining tries are
 * recorded, and the status becomes Warning once any attempt has failed. With no setting, nothing
 * is checked.
 */
using Microsoft.Extensions.Configuration;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Models;

namespace GALREVAN.Identity.Business.Services.UserPrivilegeCheck
{
    public class PrivilegeCheckLoginFailedPass : IUserPrivilegeCheck
    {
        private readonly IConfiguration _configuration;
        public int Order { get; } = 10;

        public PrivilegeCheckLoginFailedPass(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public virtual async Task PrivilegeCheck(Guid applicationId, IdmUser user, UserPrivilegeResultModel userPrivilegeResult)
        {
            if (user is null) return;

            await Task.Delay(0);

            var failedPassLimitSetting = _configuration["Authentication:FailedPassCheck:FailedPassCountLimit"];
            if (!string.IsNullOrEmpty(failedPassLimitSetting))
            {
                // check so lan login sai
                var failedPassLimitConfigValue = Convert.ToInt16(failedPassLimitSetting);

                // With a limit of 5, a count of 5 still passes with 0 tries left. Only 6 or more
                // throws.
                if (user.FailedPassCount > failedPassLimitConfigValue)
                {
                    throw new ArgumentException("AccountWasLockDueToOverFailedPassCountLimit");
                }

                userPrivilegeResult.FailedPassCountRemain = failedPassLimitConfigValue - user.FailedPassCount;
                // Remaining tries fall below the limit exactly when FailedPassCount is above zero.
                // A limit of 5 with 2 failures gives 3 left and a Warning.
                if (userPrivilegeResult.FailedPassCountRemain < failedPassLimitConfigValue)
                {
                    userPrivilegeResult.Status = UserPrivilegeResultStatusEnum.Warning;
                }
            }
        }
    }
}
