/*
 * Declares an async contract that issues a password recovery token string for an IdmUser and
 * checks a token string, answering with a bool.
 */
using GALREVAN.Identity.DB.Entities;
using System.Net.Mail;
using System.Threading.Tasks;

namespace GALREVAN.Identity.Business
{
    public interface IPasswordRecoveryTokenProvider
    {
        Task<string> GenerateRecoverPasswordToken(IdmUser user);
        Task<bool> ValidateRecoverPasswordToken(string token);
    }
}
