/*
 * Two holders of user and role lists: RightDetailModel adds them to the right fields, and
 * RightInfo holds only the lists.
 */
using System.Collections.Generic;

namespace GALREVAN.Identity.Business
{
    public class RightDetailModel : RightModel
    {
        public List<BaseUserModel> ListUser { get; set; }
        public List<BaseRoleModel> ListRole { get; set; }
    }

    public class RightInfo
    {
        public List<BaseUserModel> ListUser { get; set; }
        public List<BaseRoleModel> ListRole { get; set; }
    }
}
