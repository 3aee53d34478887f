using System.Security.Cryptography;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Entities;

namespace GALREVAN.Identity.Business
{
    /// <summary>
    /// Declares no members and is not used by the other classes here.
    /// </summary>
    public class PasswordRecoveryTokenProvider
    {
    }
}
