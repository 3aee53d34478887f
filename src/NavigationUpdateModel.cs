/*
 * Input for updating a navigation item, adding a parent reference, FromSubNavigation and a sub
 * URL.
 */
using GALREVAN.Framework.Entities;
using System;

namespace GALREVAN.Identity.Business
{
    /// <summary>
    /// This model sets no defaults, so IsActive starts false, Status null and Order 0.
    /// </summary>
    public class NavigationUpdateModel : NavigationRequestModel, IIsActiveEntity
    {
        public BaseNavigationModel ParentModel { set; get; }
        public Guid? FromSubNavigation { set; get; }
        public string SubUrl { get; set; }
    }
}
