/*
 * Navigation node for output, adding a parent link, a URL, an icon, child nodes and right codes.
 */
using GALREVAN.Framework.Entities;
using System;
using System.Collections.Generic;

namespace GALREVAN.Identity.Business
{
    public class NavigationModel : BaseNavigationModel
    {
        public Guid? ParentId { get; set; }
        public string ParentCode { get; set; }
        public string UrlRewrite { get; set; }
        public string IconClass { get; set; }
        /// <summary>
        /// SubChild nests NavigationModel items, so the nodes form a tree.
        /// </summary>
        public IList<NavigationModel> SubChild { get; set; }
        public List<String> RightCodeObj { set; get; }
        public string SubUrl { get; set; }
    }
}
