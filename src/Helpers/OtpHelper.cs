/*
 * Checks one-time codes for users who have two-factor sign-in turned on, and builds the error
 * responses returned when a code is missing or wrong. The ValidateOtp overloads that take a
 * request model or a user id narrow down to the overload that takes an IdmUser, and that overload
 * does the check through IUserService.Verify2FAAsync. A null result means the caller may go on,
 * and any non-null Response is a Forbidden error. ComputeOtpHash stands apart and turns a code and
 * a timestamp into a hex SHA-512 digest.
 */
using System.Security.Cryptography;
using System.Text;
using GALREVAN.Framework.ApiUtils.Responses;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.Framework.Models;
using GALREVAN.Identity.DB;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Models;

namespace GALREVAN.Identity.Business.Helpers
{
    public static class OtpHelper
    {
        /// <summary>
        /// Tạo response OTP
        /// </summary>
        /// <param name="twoFactorRefProvider"></param>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        public static Response CreateOtpResponseError(string? twoFactorRefProvider, string errorMessage)
        {
            // The error detail carries the user's TwoFactorRefProvider under the key
            // "TwoFactorRefProvider", so the client can tell which provider to ask for a code.
            var response = ResponseUtils.CreateResponseError(Code.Forbidden, errorMessage);
            response.ErrorDetail =
            [
                new Dictionary<string, string>
                {
                    {"TwoFactorRefProvider", twoFactorRefProvider!}
                }
            ];
            return response;
        }

        public static async Task<Response?> ValidateOtp(Guid applicationId, IUserService userService, Guid userId, OtpBaseRequestModel model)
        {
            return await ValidateOtp(applicationId, userService, userId, model.OTP, model.TwoFactorProvider);
        }

        public static async Task<Response?> ValidateOtp(Guid applicationId, IUserService userService, Guid userId, string? otp, string? twoFactorProvider)
        {
            var userFind = await userService.FindAsync(applicationId, userId);
            // An unknown user gets a Forbidden "UserNotFound" error rather than null, so a missing
            // user never counts as passing the check.
            if (userFind is null) return ResponseUtils.CreateResponseError(Code.Forbidden, "UserNotFound");
            return await ValidateOtp(applicationId, userService, userFind, otp, twoFactorProvider);
        }

        public static async Task<Response?> ValidateOtp(Guid applicationId, IUserService userService, IdmUser user, string? otp, string? twoFactorProvider)
        {
            // Users without two-factor pass straight through, since null means no error.
            if (!user.TwoFactorEnabled) return null;

            // Nếu bật 2 fa - xác thực mã trước
            if (string.IsNullOrEmpty(otp)) return CreateOtpResponseError(user.TwoFactorRefProvider, "OTPIsRequired");
            if (string.IsNullOrEmpty(twoFactorProvider)) return CreateOtpResponseError(user.TwoFactorRefProvider, "OTPProviderIsRequired");

            // The checks run in order: missing code, then missing provider, then the service
            // check. Only the first failure is reported.
            var verify2FaResult = await userService.Verify2FAAsync(applicationId, user, otp, twoFactorProvider!);
            if (!verify2FaResult) return CreateOtpResponseError(user.TwoFactorRefProvider, "OTPIsInvalid");

            return null;
        }

        public static string ComputeOtpHash(string otpCode, long timestamp)
        {
            // The code and timestamp are joined with no separator, so code "123456" and timestamp
            // 1700 give "1234561700". The UTF-8 bytes of that text are hashed.
            string combinedString = $"{otpCode}{timestamp}";
            using (SHA512 sha512 = SHA512.Create())
            {
                byte[] bytes = sha512.ComputeHash(Encoding.UTF8.GetBytes(combinedString));
                StringBuilder sb = new StringBuilder();
                foreach (byte b in bytes)
                {
                    // Each byte becomes two lowercase hex digits, so the 64-byte digest always
                    // gives a 128-character string.
                    sb.Append(b.ToString("x2"));
                }

                return sb.ToString();
            }
        }
    }
}
