/*
 * Input for updating a role, with separate identifier lists for rights and users to add and to
 * delete.
 */
using System;
using System.Collections.Generic;

namespace GALREVAN.Identity.Business
{
    public class RoleUpdateModel : RoleModel
    {
        public List<Guid> ListAddRightId { get; set; }
        public List<Guid> ListAddUserId { get; set; }
        public List<Guid> ListDeleteRightId { get; set; }
        public List<Guid> ListDeleteUserId { get; set; }
    }
}
