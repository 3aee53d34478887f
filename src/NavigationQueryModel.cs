/*
 * Paged query filters for navigation items by name and code.
 */
using GALREVAN.Framework.Common;

namespace GALREVAN.Identity.Business
{
    public class NavigationQueryModel : PaginationRequest
    {
        public string Name { get; set; }
        public string Code { get; set; }
    }
}
