/*
 * Seeds rights, roles and users into the database, each in its own unit of work that is saved once
 * after the seeding calls. Role and user seeding first reject a given application id that matches
 * no SystemApplication, then pass the id on to IdmSeedDataHandler. A save result of zero becomes a
 * BadRequest, and any exception inside the try becomes an InternalServerError carrying its
 * message, so failures come back as a Response instead of being thrown.
 */
using System;
using System.Threading.Tasks;
using GALREVAN.Framework.Common.Exceptions;
using GALREVAN.Framework.Common.Responses;
using GALREVAN.Framework.DB;

namespace GALREVAN.Identity.Business
{
    public class SeedDataHandler : ISeedDataHandler
    {
        public SeedDataHandler()
        {
        }

        public async Task<Response> SeedDataRight()
        {
            try
            {
                using (var unitOfWork = new UnitOfWork(new DatabaseFactory()))
                {
                    IdmSeedDataHandler idmSeedDataHandler = new IdmSeedDataHandler();
                    idmSeedDataHandler.SeedRights(unitOfWork);
                    // The outcome rests on this count: a positive result is Success, and zero is
                    // reported as BadRequest.
                    int result = await unitOfWork.SaveAsync();

                    if (result > 0)
                    {
                        return new Response(Code.Success, "Success");
                    }
                    return new ResponseError(Code.BadRequest, "The sql statement is not executed!");
                }
            }
            catch (Exception ex)
            {
                // The exception message goes into the response text returned to the caller.
                return new ResponseError(Code.InternalServerError, "Exception Error: " + ex.Message);
            }
        }

        public async Task<Response> SeedDataRole(Guid? applicationId = null)
        {
            try
            {
                using (var unitOfWork = new UnitOfWork(new DatabaseFactory()))
                {
                    // A null id skips this lookup and is passed on as null. A non-null id must
                    // find a SystemApplication, or the method returns before any seeding.
                    if (applicationId != null && unitOfWork.GetRepository<DB.Entities.SystemApplication>().Find(applicationId) == null)
                    {
                        return new ResponseError(Code.BadRequest, "Application not found.");
                    }

                    IdmSeedDataHandler idmSeedDataHandler = new IdmSeedDataHandler();

                    // Roles are seeded before rights are linked to roles for the given
                    // application. Both steps use the same unit of work, so one save below commits
                    // them together.
                    idmSeedDataHandler.SeedRoles(unitOfWork);
                    idmSeedDataHandler.SeedRightToRole(unitOfWork, applicationId);
                    int result = await unitOfWork.SaveAsync();

                    if (result > 0)
                    {
                        return new Response(Code.Success, "Success.");
                    }
                    return new ResponseError(Code.BadRequest, "The sql statement is not executed.");
                }
            }
            catch (Exception ex)
            {
                return new ResponseError(Code.InternalServerError, "Exception Error: " + ex.Message);
            }
        }

        public async Task<Response> SeedDataUser(Guid? applicationId = null)
        {
            try
            {
                using (var unitOfWork = new UnitOfWork(new DatabaseFactory()))
                {
                    if (applicationId != null && unitOfWork.GetRepository<DB.Entities.SystemApplication>().Find(applicationId) == null)
                    {
                        return new ResponseError(Code.BadRequest, "Application not found.");
                    }

                    IdmSeedDataHandler idmSeedDataHandler = new IdmSeedDataHandler();
                    // Unlike the rights and role steps, user seeding is awaited. It gets the same
                    // checked application id.
                    await idmSeedDataHandler.SeedUsersAsync(unitOfWork, applicationId);
                    int result = await unitOfWork.SaveAsync();

                    if (result > 0)
                    {
                        return new Response(Code.Success, "Success.");
                    }
                    
                    // Reached when the save reports zero, even though the seeding call finished
                    // without an exception.
                    return new ResponseError(Code.BadRequest, "The sql statement is not executed.");
                }
            }
            catch (Exception ex)
            {
                return new ResponseError(Code.InternalServerError, "Exception Error: " + ex.Message);
            }
        }
    }
}
