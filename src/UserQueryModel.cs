/*
 * Paged user filters by a single type, a list of types, user name, role and active flag.
 */
using System;
using System.Collections.Generic;
using GALREVAN.Framework.Common;

namespace GALREVAN.Identity.Business
{
    public class UserQueryModel : PaginationRequest
    {
        public int? Type { get; set; }
        public List<int> ListType { get; set; }
        public string UserName { get; set; }
        public Guid? RoleId { get; set; }
        public bool? IsActive { get; set; }
    }
}
