/*
 * Declares paged log queries and synchronous event tracking that returns OldResponse<bool>.
 */
using GALREVAN.Framework.ApiUtils.Responses;

namespace GALREVAN.Identity.Business;

public interface ILogHandler
{
    Task<Response> GetPageAsync(LogQueryModel query);
    OldResponse<bool> EventTracking(LogModel request);
}
