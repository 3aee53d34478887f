/*
 * Returned user data with the group name added.
 */
using GALREVAN.Framework.Common;

namespace GALREVAN.Identity.Business
{
    public class UserResponseModel : UserInfoResponseModel
    {    
        public string GroupName { get; set; }        
    }
}
