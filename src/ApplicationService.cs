/*
 * Serves application records by wrapping a repository and mapping each SystemApplication entity to
 * ApplicationModel on the way out. Reads pass straight through to the repository, and paging
 * normalises the sort input first. Writes build a fresh entity from the incoming model and save it
 * with the acting user's id. They then run every registered after-saved interceptor in ascending
 * Order, awaiting each one before the next. Code uniqueness is checked through
 * IsCodeAvailableAsync on update and on create through the code-only overload.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.Identity.Business.Services.Applications.Interceptors;
using GALREVAN.Identity.Entities;
using GALREVAN.Identity.Models.Models;

namespace GALREVAN.Identity.Business
{
    public class ApplicationService : IApplicationService
    {
        private readonly IApplicationRepository _applicationRepository;
        /// <summary>
        /// These hooks are sorted by Order on every create or update; OrderBy is stable, so hooks
        /// with equal Order keep their registration sequence.
        /// </summary>
        private readonly IEnumerable<IApplicationAfterSavedInterceptor> _applicationAfterSavedInterceptors;

        public ApplicationService(
            IApplicationRepository applicationRepository,
            IEnumerable<IApplicationAfterSavedInterceptor> applicationAfterSavedInterceptors
            )
        {
            _applicationRepository = applicationRepository;
            _applicationAfterSavedInterceptors = applicationAfterSavedInterceptors;
        }

        public virtual async Task<ApplicationModel> FindAsync(Guid id)
        {
            return (await _applicationRepository.FindAsync(id)).AutoMap<SystemApplication, ApplicationModel>();
        }

        public virtual async Task<ApplicationModel> FindByCodeAsync(string code)
        {
            return (await _applicationRepository.FindByCodeAsync(code)).AutoMap<SystemApplication, ApplicationModel>();
        }

        public virtual async Task<ApplicationModel> FindByDomainAsync(string domain)
        {
            return (await _applicationRepository.FindByDomainAsync(domain)).AutoMap<SystemApplication, ApplicationModel>();
        }

        /// <summary>
        /// The child is loaded first. A child with no ParentId gives null; otherwise a second
        /// lookup fetches the parent by that id.
        /// </summary>
        public virtual async Task<ApplicationModel> FindParentByChildIdAsync(Guid childId)
        {
            var childApp = await _applicationRepository.FindAsync(childId);
            if (!childApp.ParentId.HasValue)
            {
                return null;
            }
            var parentApp = await _applicationRepository.FindAsync(childApp.ParentId.Value);
            return parentApp.AutoMap<SystemApplication, ApplicationModel>();
        }

        public virtual async Task<List<ApplicationModel>> ListAllAsync()
        {
            // Passing null as the query asks the repository for its list without a filter.
            return (await _applicationRepository.ListAsync(null)).ToList().AutoMap<SystemApplication, ApplicationModel>();
        }

        public virtual async Task<List<ApplicationModel>> ListByParentAsync(Guid parentAppId)
        {
            var q = new ApplicationQueryModel
            {
                ParentId = parentAppId,
            };
            return (await _applicationRepository.ListAsync(q)).ToList().AutoMap<SystemApplication, ApplicationModel>();
        }

        public virtual async Task<List<ApplicationModel>> ListAsync(ApplicationQueryModel query)
        {
            return (await _applicationRepository.ListAsync(query)).ToList().AutoMap<SystemApplication, ApplicationModel>();
        }

        public virtual async Task<Pagination<ApplicationModel>> GetPageAsync(ApplicationQueryModel query)
        {
            // This overwrites the caller's Sort in place, so the same query object holds the
            // formatted value after the call.
            query.Sort = QueryUtils.FormatSortInput(query.Sort);
            return (await _applicationRepository.GetPageAsync(query)).AutoMap<SystemApplication, ApplicationModel>();
        }

        /// <summary>
        /// A blank code is filled from the name and a code already in use is rejected. The id is
        /// then derived from the code string, and the work goes to the overload below.
        /// </summary>
        public virtual async Task<ApplicationModel> CreateAsync(ApplicationCreateModel model, RequestUser actor)
        {
            if (string.IsNullOrEmpty(model.Code))
                model.Code = model.Name.ToUniqueName();
            if (!await IsCodeAvailableAsync(null, model.Code))
            {
                throw new ArgumentException("ApplicationCodeUsed");
            }

            return await CreateAsync(model.Code.GenerateGuidFromString(), model, actor);
        }

        /// <summary>
        /// This overload does no availability check of its own. It keeps the given id unless that
        /// id is Guid.Empty; then the id comes from the code prefixed with GALREVAN. For code crm
        /// that string is GALREVANcrm, while the code-only overload passes crm itself.
        /// </summary>
        public virtual async Task<ApplicationModel> CreateAsync(Guid id, ApplicationCreateModel model, RequestUser actor)
        {
            // Only a null code falls back to the name; an empty string is kept, unlike the
            // IsNullOrEmpty test in the overload above.
            var code = model.Code ?? model.Name.ToUniqueName();
            if (id == Guid.Empty)
                id = ("GALREVAN" + code).GenerateGuidFromString();

            var application = new SystemApplication
            {
                Id = id,
                ParentId = model.ParentId,
                Name = model.Name,
                Code = code,
                Description = model.Description,
                ImageUrl = model.ImageUrl,
                Domains = model.Domains,

                CreatedOnDate = DateTime.Now,
                LastModifiedOnDate = DateTime.Now,
            };

            var res = await _applicationRepository.SaveAsync(application, actor.UserId);

            //interceptors
            foreach (var interceptor in _applicationAfterSavedInterceptors.OrderBy(x => x.Order))
            {
                // A null previous state tells interceptors this is a create; the new state is the
                // entity returned by the repository.
                await interceptor.Intercept(null, res, actor);
            }

            return res.AutoMap<SystemApplication, ApplicationModel>();
        }

        public virtual async Task<ApplicationModel> UpdateAsync(Guid id, ApplicationUpdateModel model, RequestUser actor)
        {
            // A missing code falls back to one built from the name, and that is the code checked.
            var code = model.Code ?? model.Name.ToUniqueName();
            if (!await IsCodeAvailableAsync(id, code))
            {
                throw new ArgumentException("ApplicationCodeUsed");
            }

            // This record is read before SaveAsync so interceptors receive the state as it was
            // before this update.
            var exist = await _applicationRepository.FindAsync(id);

            // The entity is built from the model alone, so only LastModifiedOnDate is set and
            // CreatedOnDate stays at its default on this object.
            var updated = new SystemApplication
            {
                Id = id,
                Name = model.Name,
                Code = code,
                Description = model.Description,
                ImageUrl = model.ImageUrl,
                ParentId = model.ParentId,
                Domains = model.Domains,
                LastModifiedOnDate = DateTime.Now,
            };

            var res = await _applicationRepository.SaveAsync(updated, actor.UserId);

            //interceptors
            foreach (var interceptor in _applicationAfterSavedInterceptors.OrderBy(x => x.Order))
            {
                await interceptor.Intercept(exist, updated, actor);
            }

            return res.AutoMap<SystemApplication, ApplicationModel>();
        }

        public virtual async Task<ApplicationModel> DeleteAsync(Guid id, RequestUser actor)
        {
            var res = await _applicationRepository.DeleteAsync(id, actor.UserId);
            return res.AutoMap<SystemApplication, ApplicationModel>();
        }

        public virtual async Task<List<ApplicationModel>> DeleteManyAsync(IEnumerable<Guid> listId, RequestUser actor)
        {
            var res = await _applicationRepository.DeleteManyAsync(listId, actor.UserId);
            return res.ToList().AutoMap<SystemApplication, ApplicationModel>();
        }

        /// <summary>
        /// The result is true when no application holds the code, or when the holder is appId
        /// itself, so an update may keep its own code. With appId null, as on create, any existing
        /// holder makes it false, since a Guid never equals null.
        /// </summary>
        public virtual async Task<bool> IsCodeAvailableAsync(Guid? appId, string code)
        {
            var app = await _applicationRepository.FindByCodeAsync(code);

            if (app == null)
            {
                return true;
            }

            return app.Id == appId;
        }
    }
}
