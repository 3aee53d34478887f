using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace GALREVAN.Identity.DB.Entities
{
    /// <summary>
    /// An application (tenant). Deleting only sets IsDeleted.
    /// </summary>
    public class SystemApplication
    {
        public Guid Id { get; set; }
        public Guid? ParentId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string ImageUrl { get; set; }
        /// <summary>
        /// The application's domains as one text, searched by substring.
        /// </summary>
        public string DomainsList { get; set; }
        /// <summary>
        /// The name the models use for DomainsList.
        /// </summary>
        [NotMapped]
        public string Domains { get => DomainsList; set => DomainsList = value; }
        public string Metadata { get; set; }
        public bool? Demo { get; set; }
        public bool IsDeleted { get; set; }
        public Guid? CreatedByUserId { get; set; }
        public DateTime? CreatedOnDate { get; set; }
        public Guid? LastModifiedByUserId { get; set; }
        public DateTime? LastModifiedOnDate { get; set; }
    }

    /// <summary>
    /// A user of one application (ApplicationId) given access to another application (AppId).
    /// </summary>
    public class UserApplication
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public Guid UserId { get; set; }
        public string UserName { get; set; }
        public Guid AppId { get; set; }
        public string AppCode { get; set; }
        public string AppName { get; set; }
    }

    /// <summary>
    /// A user of one application (ApplicationId) allowed to manage another application (AppId).
    /// </summary>
    public class UserManageApp
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public Guid UserId { get; set; }
        public string UserName { get; set; }
        public Guid AppId { get; set; }
        public string AppCode { get; set; }
        public string AppName { get; set; }
    }
}
