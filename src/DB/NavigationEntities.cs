using System;
using System.Collections.Generic;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Entities.Enums;

namespace GALREVAN.Identity.DB
{
    /// <summary>
    /// A menu entry of one application. The tree is kept by ParentId and ParentCode, by the
    /// IdPath/Path/Level texts of the older handler, and by the nested-set columns c_left, c_right
    /// and c_level written by the NavigationReorder procedure. RightCodeObj lists the right codes
    /// that show the entry.
    /// </summary>
    public class BsdNavigation : BaseEntity<BsdNavigation>
    {
        public Guid Id { get; set; }
        public Guid? ParentId { get; set; }
        public string ParentCode { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string LanguageCode { get; set; }
        public string IconClass { get; set; }
        public string UrlRewrite { get; set; }
        public string SubUrl { get; set; }
        public int Order { get; set; }
        public bool? Status { get; set; }
        public bool IsActive { get; set; }
        public bool HasChild { get; set; }
        public string IdPath { get; set; }
        public string Path { get; set; }
        public int Level { get; set; }
        public int c_left { get; set; }
        public int c_right { get; set; }
        public int? c_level { get; set; }
        public Guid? RightId { get; set; }
        public string RightCode { get; set; }
        public List<string> RightCodeObj { get; set; }
        public PositionEnum PositionObj { get; set; }
    }

    /// <summary>
    /// A role that sees a menu entry. FromSubNavigation is the descendant entry the role was
    /// copied up from; it is null for a direct grant.
    /// </summary>
    public class BsdNavigationMapRole
    {
        public Guid Id { get; set; }
        public Guid NavigationId { get; set; }
        public Guid RoleId { get; set; }
        public Guid? FromSubNavigation { get; set; }
    }
}
