/*
 * User data for reads, adding contact, status, group and profile fields to the base user fields.
 */
using System;
using GALREVAN.Framework.Common;

namespace GALREVAN.Identity.Business
{
    public class BaseUserModel : UserBaseModel
    {
        public virtual string Email { get; set; }
        public string PhoneNumber { get; set; }
        public int? Type { get; set; }
        /// <summary>
        /// IsActive and IsSuperUser are nullable, so each can be left unset as null.
        /// </summary>
        public bool? IsActive { get; set; }
        public Identity.DB.Entities.UserDetail UserDetail { get; set;}
        public bool? IsSuperUser { get; set; }
        public Identity.DB.Entities.Settings SettingValues { get; set; }
        public DateTime? LastActivityDate { get; set; }
        public string GroupType { get; set; }
        public Guid? GroupId { get; set; }
        public string GroupName { get; set; }
        /// <summary>
        /// The three profile fields are plain strings here, while UserCreateModel and
        /// UserUpdateModel use typed UserProfile, UserProfile2 and UserProfile3 objects.
        /// </summary>
        public string UserProfile { get; set; }
        public string UserProfile2 { get; set; }
        public string UserProfile3 { get; set; }
    }
}
