/*
 * Paged role filters by name, code, auto-assignment flag and parent; null leaves a filter unset.
 */
using System;
using GALREVAN.Framework.Common;

namespace GALREVAN.Identity.Business
{
    public class RoleQueryModel : PaginationRequest
    {
        public string Name { get; set; }
        public string Code { get; set; }
        public bool? AutoAssignment { get; set; }
        public Guid? ParentId { get; set; }
    }
}
