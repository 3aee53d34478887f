/*
 * Input for creating a user, with password, details, group, role identifiers, application and
 * three typed profile sections.
 */
using System;
using System.Collections.Generic;
using GALREVAN.Framework.Common;
using GALREVAN.Identity.DB.Entities;

namespace GALREVAN.Identity.Business
{
    public class UserCreateModel : UserBaseRequestModel
    {
        public int? Type { get; set; }
        public string Password { get; set; }
        public UserDetail UserDetail { get; set; }
        public string GroupType { get; set; }
        public Guid? GroupId { get; set; }
        public string GroupName { get; set; }
        public List<Guid> ListRoleIds { get; set; }
        public Guid? ApplicationId { get; set; }
        /// <summary>
        /// The profiles are typed objects here, while the read model BaseUserModel keeps them as
        /// strings.
        /// </summary>
        public UserProfile UserProfile { get; set; }
        public UserProfile2 UserProfile2 { get; set; }
        public UserProfile3 UserProfile3 { get; set; }
    }
}
