using System;

namespace GALREVAN.Identity.DB.Entities
{
    /// <summary>
    /// A role of one application. Roles form a tree through ParentId; c_left and c_right are its
    /// nested-set bounds, written by the RolesReorder procedure.
    /// </summary>
    public class IdmRole : BaseEntity<IdmRole>
    {
        public Guid Id { get; set; }
        public Guid? ParentId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string ImageUrl { get; set; }
        public int? Order { get; set; }
        public bool IsSystem { get; set; }
        public bool AutoAssignment { get; set; }
        public bool IsDeleted { get; set; }
        public int c_left { get; set; }
        public int c_right { get; set; }
    }

    /// <summary>
    /// A right of one application. Code is the right's value in upper-case hex.
    /// </summary>
    public class IdmRight : BaseEntity<IdmRight>
    {
        public Guid Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string GroupCode { get; set; }
        public string Description { get; set; }
        public int? Order { get; set; }
        public bool? Status { get; set; }
        public bool IsSystem { get; set; }
    }

    /// <summary>
    /// A right granted to a role.
    /// </summary>
    public class IdmRightMapRole : BaseEntity<IdmRightMapRole>
    {
        public long Id { get; set; }
        public Guid RightId { get; set; }
        public Guid RoleId { get; set; }
    }

    /// <summary>
    /// A user's membership of a role.
    /// </summary>
    public class IdmUserMapRole : BaseEntity<IdmUserMapRole>
    {
        public Guid Id { get; set; }
        public Guid UserId { get; set; }
        public Guid RoleId { get; set; }
    }

    /// <summary>
    /// A right held by a user. InheritedFromRoles lists the roles it comes from (see IdmHelper);
    /// Inherited tells whether it follows those roles, Enable whether it is in force.
    /// </summary>
    public class IdmRightMapUser : BaseEntity<IdmRightMapUser>
    {
        public Guid Id { get; set; }
        public Guid UserId { get; set; }
        public Guid RightId { get; set; }
        public bool Enable { get; set; }
        public bool Inherited { get; set; }
        public string InheritedFromRoles { get; set; }
    }
}
