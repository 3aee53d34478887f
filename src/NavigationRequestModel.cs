/*
 * Common input fields for a navigation item, shared by NavigationCreateModel and
 * NavigationUpdateModel.
 */
using System;
using System.Collections.Generic;
using GALREVAN.Framework.Entities;

namespace GALREVAN.Identity.Business
{
    public class NavigationRequestModel : IIsActiveEntity
    {
        public string ParentCode { get; set; }
        public string Code { get; set; }

        public string Name { get; set; }
        /// <summary>
        /// Status is nullable while IsActive is not, so only Status can be left unset.
        /// </summary>
        public bool? Status { get; set; }
        public int Order { get; set; }
        public string UrlRewrite { get; set; }
        public bool IsActive { get; set; }
        public string IconClass { get; set; }
        public List<String> RightCodeObj { set; get; }
        /// <summary>
        /// RoleList holds role identifiers, while RightCodeObj holds right codes as strings.
        /// </summary>
        public List<Guid> RoleList { get; set; }

    }
}
