/*
 * User data returned to callers: contact, type, active flag, details, settings and last activity,
 * without the group or profile fields.
 */
using System;
using GALREVAN.Framework.Common;

namespace GALREVAN.Identity.Business
{
    public class UserInfoResponseModel : UserBaseModel
    {
        public virtual string Email { get; set; }
        public string PhoneNumber { get; set; }
        public int? Type { get; set; }
        public bool? IsActive { get; set; }
        public Identity.DB.Entities.UserDetail UserDetail { get; set;}
        public Identity.DB.Entities.Settings SettingValues { get; set; }
        public DateTime? LastActivityDate { get; set; }
    }
}
