/*
 * Declares a hook with an integer Order that receives both the old and the updated IdmUser and
 * returns a Task.
 */
using GALREVAN.Identity.DB.Entities;
using System.Threading.Tasks;

namespace GALREVAN.Identity.Business.Services;

public interface IUserBeforeSaveInterceptor
{
    int Order { get; }
    Task Intercept(IdmUser oldUser, IdmUser updatedUser);
}
