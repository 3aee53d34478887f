/*
 * Role fields shared by the role models, with length limits on code, name and image URL.
 */
using GALREVAN.Framework.Entities;
using System;
using System.ComponentModel.DataAnnotations;

namespace GALREVAN.Identity.Business
{
    public class BaseRoleModel : ICodeEntity, INameEntity, IImageEntity, IApplicationEntity, IOrderEntity
    {
        public Guid Id { get; set; }
        /// <summary>
        /// ParentId is optional, so a null value leaves the role without a parent.
        /// </summary>
        public Guid? ParentId { get; set; }
        [MaxLength(64)]
        public string Code { get; set; }
        [MaxLength(128)]
        public string Name { get; set; }
        [MaxLength(256)]
        public string ImageUrl { get; set; }
        public bool IsSystem { get; set; }
        public bool AutoAssignment { get; set; }
        /// <summary>
        /// Order is nullable, so a role may have no position set.
        /// </summary>
        public int? Order { get; set; }
        public Guid ApplicationId { get; set; }

    }
}
