using GALREVAN.Framework.ApiUtils.Responses;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB;
using GALREVAN.Framework.Models;
using GALREVAN.Identity.DB;
using LinqKit;

namespace GALREVAN.Identity.Business;

/// <summary>
/// Records tracked events as SysLog rows and pages them, through one DbHandler like
/// SystemParameterHandler.
/// </summary>
public class LogHandler : ILogHandler
{
    private readonly DbHandler<SysLog, LogModel, LogQueryModel> _dbHandler;

    public LogHandler(IUnitOfWork unitOfWork)
    {
        _dbHandler = new DbHandler<SysLog, LogModel, LogQueryModel>(unitOfWork);
    }

    /// <summary>
    /// Logs of query.ApplicationId when it is set, else of every application.
    /// </summary>
    public async Task<Response> GetPageAsync(LogQueryModel query)
    {
        var predicate = PredicateBuilder.New<SysLog>(true);
        if (query.ApplicationId != null)
        {
            predicate.And(s => s.ApplicationId == query.ApplicationId);
        }
        return await _dbHandler.GetPageAsync(predicate, query);
    }

    /// <summary>
    /// Saves the event stamped with the current time; Data tells whether it was saved.
    /// </summary>
    public OldResponse<bool> EventTracking(LogModel request)
    {
        var data = request.AutoMap<LogModel, SysLog>();
        data.Id = Guid.NewGuid();
        data.CreatedOnDate = DateTime.Now;
        var result = _dbHandler.CreateAsync(data).GetAwaiter().GetResult();
        return new OldResponse<bool>(result.Code, result.Message, result.Code == Code.OK);
    }
}
