/*
 * A role with its rights and users listed alongside the role fields.
 */
using System.Collections.Generic;

namespace GALREVAN.Identity.Business
{
    public class RoleDetailModel : RoleModel
    {
        public List<RightModel> ListRights { get; set; }
        public List<BaseUserModel> ListUser { get; set; }
    }
}
