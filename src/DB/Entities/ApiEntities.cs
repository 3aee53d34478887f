using System;

namespace GALREVAN.Identity.DB.Entities
{
    /// <summary>
    /// An API endpoint, identified by HttpMethod and ApiUrl, open to every user when AllowAllUser
    /// is set and otherwise to the roles mapped in IdmApiMapRole.
    /// </summary>
    public class IdmApi
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string ApiUrl { get; set; }
        public string HttpMethod { get; set; }
        public bool AllowAllUser { get; set; }
        public string GroupApi { get; set; }
        public bool Status { get; set; }
        public string Description { get; set; }
        public DateTime? CreatedOnDate { get; set; }
        public DateTime? LastModifiedOnDate { get; set; }
    }

    /// <summary>
    /// An API endpoint opened to a role.
    /// </summary>
    public class IdmApiMapRole : BaseEntity<IdmApiMapRole>
    {
        public Guid Id { get; set; }
        public Guid ApiId { get; set; }
        public Guid RoleId { get; set; }
    }
}
