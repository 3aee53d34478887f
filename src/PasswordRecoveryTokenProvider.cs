using System.Security.Cryptography;
using GALREVAN.Framework.Common.Token;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Entities;

namespace GALREVAN.Identity.Business
{
    /// <summary>
    /// Recovery tokens like the reset links' tokens: signed with Jwt.Key, naming the user (level 1)
    /// and expiring one day after they are issued; a token checks only while unaltered and unexpired.
    /// </summary>
    public class PasswordRecoveryTokenProvider : IPasswordRecoveryTokenProvider
    {
        private readonly AuthenticationSettings _authenticationSettings;

        public PasswordRecoveryTokenProvider(AuthenticationSettings authenticationSettings)
        {
            _authenticationSettings = authenticationSettings;
        }

        public Task<string> GenerateRecoverPasswordToken(IdmUser user)
        {
            return Task.FromResult(TokenHelpers.CreateToken(new TokenInfo { ObjectId = user.Id, Level = 1, DateTimeExpired = DateTime.Now.AddDays(1) }, _authenticationSettings.Jwt.Key));
        }

        public Task<bool> ValidateRecoverPasswordToken(string token)
        {
            return Task.FromResult(TokenHelpers.ValidateToken(token, _authenticationSettings.Jwt.Key) != null);
        }
    }
}
