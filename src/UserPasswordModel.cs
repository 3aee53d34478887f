/*
 * User data extended with password and password salt strings.
 */
using GALREVAN.Framework.Common;

namespace GALREVAN.Identity.Business
{
    public class UserPasswordModel : BaseUserModel
    {
        public string Password { get; set; }
        public string PasswordSalt { get; set; }
    }
}
