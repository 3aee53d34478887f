/*
 * Input for creating a role, adding lists of right and user identifiers to attach.
 */
using System;
using System.Collections.Generic;

namespace GALREVAN.Identity.Business
{
    public class RoleCreateModel : RoleModel
    {
        public List<Guid> ListAddRightId { get; set; }
        public List<Guid> ListAddUserId { get; set; }
    }
}
