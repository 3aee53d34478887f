/*
 * Declares seeding of rights, roles and users. Role and user seeding take an optional application
 * id that defaults to null.
 */
using System;
using System.Threading.Tasks;
using GALREVAN.Framework.Common.Responses;

namespace GALREVAN.Identity.Business
{
    public interface ISeedDataHandler
    {
        Task<Response> SeedDataRight();
        Task<Response> SeedDataRole(Guid? applicationId = null);
        Task<Response> SeedDataUser(Guid? applicationId = null);
    }
}
