using System;
using System.Collections.Generic;
using GALREVAN.Identity.Business;
using GALREVAN.Identity.Entities.Enums;

namespace GALREVAN.Identity.Models.Models
{
    /// <summary>
    /// A new menu entry; the parent is named by ParentCode.
    /// </summary>
    public class NavigationCreateRequestModel : NavigationRequestModel
    {
        public string SubUrl { get; set; }
        public PositionEnum PositionObj { get; set; }
    }

    public class NavigationUpdateRequestModel : NavigationCreateRequestModel
    {
    }
}

namespace GALREVAN.Identity.Business
{
    /// <summary>
    /// Fields shared by the returned menu entry and the parent given to an update: identity, place
    /// in the tree and the roles that see it.
    /// </summary>
    public class BaseNavigationModel
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public int Order { get; set; }
        public bool? Status { get; set; }
        public string IdPath { get; set; }
        public string Path { get; set; }
        public int Level { get; set; }
        public PositionEnum PositionObj { get; set; }
        public List<Guid> RoleList { get; set; }
    }
}
