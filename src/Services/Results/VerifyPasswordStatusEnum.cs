/*
 * Password verification outcomes: Success is zero, and the other values step by five.
 */
namespace GALREVAN.Identity.Business.Services.Results
{
    public enum VerifyPasswordStatusEnum
    {
        Success = 0,
        UserNotFound = 5,
        UserInActive = 10,
        IncorrectPassword = 15
    }
}
