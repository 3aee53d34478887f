using GALREVAN.Framework.Common;
using GALREVAN.Identity.Business;

namespace GALREVAN.Identity.Models.Models
{
    /// <summary>
    /// A right of one application, grouped by GroupCode.
    /// </summary>
    public class RightModel : BaseRightModel
    {
        public string Description { get; set; }
        public string GroupCode { get; set; }
    }

    /// <summary>
    /// Right list filters on top of the paging from PaginationRequest.
    /// </summary>
    public class RightQueryModel : PaginationRequest
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string GroupCode { get; set; }
    }
}

namespace GALREVAN.Identity.Business
{
    /// <summary>
    /// A right as held by one user.
    /// </summary>
    public class BaseRightModelOfUser : BaseRightModel
    {
    }
}
