/*
 * Input for updating a user; it declares all its fields directly and inherits none.
 */
using GALREVAN.Framework.Common;
using GALREVAN.Identity.DB.Entities;
using System;
using System.Collections.Generic;

namespace GALREVAN.Identity.Business
{
    public class UserUpdateModel
    {
        /// <summary>
        /// Id is nullable here, unlike in ApplicationUpdateModel, so a request can leave it unset.
        /// </summary>
        public Guid? Id { get; set; }
        public string UserName { get; set; }
        public string Name { get; set; }
        public string PhoneNumber { get; set; }
        public string Email { get; set; }
        public string AvatarUrl { get; set; }
        public int? Type { get; set; }
        /// <summary>
        /// Password is a single string here, with no salt field as UserPasswordModel has.
        /// </summary>
        public string Password { get; set; }
        public UserDetail UserDetail { get; set; }
        public Settings SettingValues { get; set; }
        public Guid? GroupId { get; set; }
        public string GroupName { get; set; }
        /// <summary>
        /// Rights and roles change through separate add and delete identifier lists, not one full
        /// replacement list.
        /// </summary>
        public List<Guid> ListAddRightId { get; set; }
        public List<Guid> ListAddRoleId { get; set; }
        public List<Guid> ListDeleteRightId { get; set; }
        public List<Guid> ListDeleteRoleId { get; set; }
        public Guid? ApplicationId { get; set; }
        /// <summary>
        /// The profiles use the same typed sections as UserCreateModel.
        /// </summary>
        public UserProfile UserProfile { get; set; }
        public UserProfile2 UserProfile2 { get; set; }
        public UserProfile3 UserProfile3 { get; set; }
    }
}
