using GALREVAN.Framework.Common;

namespace GALREVAN.Identity.Business
{
    /// <summary>
    /// An event to record in the activity log.
    /// </summary>
    public class LogModel
    {
    }

    /// <summary>
    /// Activity log filters; only the paging from PaginationRequest.
    /// </summary>
    public class LogQueryModel : PaginationRequest
    {
    }
}
