/*
 * Role fields plus a description limited to 1024 characters by its MaxLength attribute.
 */
using GALREVAN.Framework.Entities;
using System.ComponentModel.DataAnnotations;

namespace GALREVAN.Identity.Business
{
    public class RoleModel : BaseRoleModel, ICodeEntity, INameEntity, IImageEntity, IApplicationEntity, IDescriptionEntity, IOrderEntity
    {
        [MaxLength(1024)]
        public string Description { get; set; }
    }
}
