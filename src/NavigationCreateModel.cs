/*
 * Input for creating a navigation item, with a parent reference and a sub URL.
 */
using GALREVAN.Framework.Entities;

namespace GALREVAN.Identity.Business
{
    public class NavigationCreateModel: NavigationRequestModel, IIsActiveEntity
    {
        /// <summary>
        /// Callers that set nothing still get an active entry with Status true at order 0.
        /// </summary>
        public NavigationCreateModel()
        {
            IsActive = true;
            Status = true;
            Order = 0;
        }

        public string SubUrl { get; set; }
        public BaseNavigationModel ParentModel { set; get; }
    }
}
