using GALREVAN.Framework.Common;

namespace GALREVAN.Identity.Business
{
    /// <summary>
    /// An event to record in the activity log, and a stored log row when paged.
    /// </summary>
    public class LogModel
    {
        public Guid ApplicationId { get; set; }
        public Guid? UserId { get; set; }
        public string Action { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Set by the handler when the event is recorded.
        /// </summary>
        public DateTime CreatedOnDate { get; set; }
    }

    /// <summary>
    /// Activity log filters; only the paging and ApplicationId from PaginationRequest.
    /// </summary>
    public class LogQueryModel : PaginationRequest
    {
    }
}
