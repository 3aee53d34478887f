/*
 * A user with password data plus two pairs of right and role lists, one of full models and one of
 * base models.
 */
using GALREVAN.Identity.DB.Entities;
using System.Collections.Generic;

namespace GALREVAN.Identity.Business
{
    public class UserRoleDetailModel : UserPasswordModel
    {
        public List<RightModel> Rights { get; set; }
        public List<RoleModel> Roles { get; set; }

        public List<BaseRightModelOfUser> ListRight { get; set; }
        public List<BaseRoleModel> ListRole { get; set; }
    }
}
