/*
 * Reads SystemApplication entities through a unit of work that each repository instance creates
 * for itself and releases in Dispose. Each method builds a predicate and hands it to the generic
 * repository for that entity. Callers own the instance and should dispose it when finished.
 */
using GALREVAN.Framework.DB;
using GALREVAN.Identity.DB.Entities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;

namespace GALREVAN.Identity.Business.Services
{
    public class ApplicationRepository : IApplicationRepository, IDisposable
    {
        private readonly UnitOfWork _unitOfWork;

        public ApplicationRepository()
        {
            _unitOfWork = new UnitOfWork(new DatabaseFactory());
        }

        /// <summary>
        /// Disposing releases the unit of work, so no further queries may be made on this instance.
        /// </summary>
        public void Dispose() => _unitOfWork.Dispose();

        public async Task<SystemApplication> FindByCodeAsync(string code)
        {
            return await _unitOfWork.GetRepository<SystemApplication>().FindAsync(a => a.Code == code);
        }
        public async Task<bool> VerifyAppByCodeAsync(Guid appId, string code)
        {
            // Starts true and becomes false only when no application matches both the id and the
            // code. Example: a known id paired with a different code gives false.
            var result = true;
            var app = await _unitOfWork.GetRepository<SystemApplication>().FindAsync(a => a.Id == appId && a.Code == code);
            if (app == null)
            {
                result = false;
            }
            return result;
        }

        public async Task<SystemApplication> GetAsync(Guid applicationId)
        {
            return await _unitOfWork.GetRepository<SystemApplication>().FindAsync(x=> x.Id.Equals(applicationId));
        }
        public async Task<IEnumerable<SystemApplication>> GetByIdsAsync(IEnumerable<Guid> applicationIds)
        {
            // The id list is captured in the predicate, and an empty list matches no application.
            return await _unitOfWork.GetRepository<SystemApplication>().GetListAsync(x => applicationIds.Contains(x.Id));
        }
    }
}
