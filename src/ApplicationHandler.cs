/*
 * Lists, pages, creates, updates and deletes SystemApplication records, and finds the applications
 * tied to a user. Most calls go to a generic DbHandler built on the same unit of work. Query
 * methods turn an ApplicationQueryModel into a LinqKit predicate with BuildQuery, then pass it on
 * with the sort or paging input. Creation can also copy a template application's right-to-role
 * mappings in a second save. User lookups join the mapping tables directly against applications
 * and map the results to ApplicationModel. Exceptions in them are logged and returned as error
 * responses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common.Constants;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.Framework.Common.Responses;
using GALREVAN.Framework.DB;
using GALREVAN.Identity.Business.Models;
using GALREVAN.Identity.DB.Entities;
using AutoMapperUtils = GALREVAN.Framework.Common.AutoMapperUtils;
using PredicateBuilder = LinqKit.PredicateBuilder;
using ILogger = Serilog.ILogger;

namespace GALREVAN.Identity.Business
{
    public class ApplicationHandler : IApplicationHandler
    {
        /// <summary>
        /// Built from the same unit of work that the direct repository calls below use, so both
        /// read and write through one context.
        /// </summary>
        private readonly DbHandler<SystemApplication, ApplicationModel, ApplicationQueryModel> _dbHandler;
        private readonly IUnitOfWork _unitOfWork;

        public ApplicationHandler(IUnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
            _dbHandler = new DbHandler<SystemApplication, ApplicationModel, ApplicationQueryModel>(unitOfWork);
        }

        public Response GetAll()
        {
            return _dbHandler.GetAll();
        }

        public Task<Response> GetAllAsync()
        {
            // A predicate started with true and never extended matches every row; the empty string
            // means no sort.
            var f = PredicateBuilder.New<SystemApplication>(true);
            return _dbHandler.GetAllAsync(f, "");
        }

        public Task<Response> GetAllAsync(ApplicationQueryModel query)
        {
            var f = BuildQuery(query);
            return _dbHandler.GetAllAsync(f, query.Sort);
        }

        public Task<Response> GetPageAsync(ApplicationQueryModel query)
        {
            // Only the paging path normalises the sort text before the predicate is built and the
            // query is handed to DbHandler.
            query.Sort = QueryUtils.FormatSortInput(query.Sort);
            var f = BuildQuery(query);
            return _dbHandler.GetPageAsync(f, query);
        }

        private Expression<Func<SystemApplication, bool>> BuildQuery(ApplicationQueryModel query)
        {
            // If no filter below applies, this stays a match-all predicate. LinqKit's And and Or
            // update this starter in place, so their return values need not be reassigned. For
            // example, search terms pay and hr with Code X give (pay match OR hr match) AND Code
            // == X.
            var f = PredicateBuilder.New<SystemApplication>(true);


            // The predicate is not started yet, so the first term starts it and the others are
            // ORed on: a row must match one term. The AND filters below narrow the result further.
            if (query.ListTextSearch != null && query.ListTextSearch.Count > 0)
                foreach (var ts in query.ListTextSearch)
                    f.Or(s => (s.Code.ToLower().Contains(ts.ToLower())
                               || s.Name.ToLower().Contains(ts.ToLower())
                               || s.Description.ToLower().Contains(ts.ToLower())));

            // Exact equality, unlike the lowercase Contains matching used for the text searches.
            if (!string.IsNullOrEmpty(query.Name))
                f.And(s => s.Name == query.Name);

            if (!string.IsNullOrEmpty(query.Code))
                f.And(s => s.Code == query.Code);

            if (query.ParentId.HasValue)
                f.And(s => s.ParentId.Equals(query.ParentId.Value));

            // Contains on the id list becomes a membership test, so only rows whose Id is in the
            // list remain.
            if (query.ListId != null && query.ListId.Count > 0)
                f.And(s => query.ListId.Contains(s.Id));

            // Unlike each ListTextSearch term, this one term is ANDed, so every returned row must
            // contain it in Code, Name or Description.
            if (!string.IsNullOrEmpty(query.FullTextSearch))
                f.And(s => (s.Code.ToLower().Contains(query.FullTextSearch.ToLower())
                            || s.Name.ToLower().Contains(query.FullTextSearch.ToLower())
                            || s.Description.ToLower().Contains(query.FullTextSearch.ToLower())));
            return f;
        }


        public async Task<Response> FindAsync(Guid id)
        {
            return await _dbHandler.FindAsync(id);
        }

        public async Task<Response> CreateAsync(ApplicationCreateModel model)
        {
            var application = new SystemApplication
            {
                Id = Guid.NewGuid(),
                ParentId = model.ParentId,
                Name = model.Name,
            };
            // Only a null Code falls back to a name derived from Name; an empty string is kept as
            // given.
            application.Code = model.Code ?? model.Name.ToUniqueName();

            application.Description = model.Description;
            // Both timestamps use local time from the same moment of creation.
            application.CreatedOnDate = DateTime.Now;
            application.LastModifiedOnDate = DateTime.Now;


            // This result is returned unless the template copy below saves its rows or fails to
            // save any.
            var result = await _dbHandler.CreateAsync(application);
            // The template copy runs only when a template id is given. Any exception in it is
            // logged and swallowed, so the new application stays and the creation result is
            // returned.
            if (model.TemplateApp != null)
                try
                {
                    // Template rows are read without tracking. Each copy takes only RightId and
                    // RoleId and is initialised for the new application's id.
                    var templateRightMaps = _unitOfWork.GetRepository<IdmRightMapRole>().GetAll().AsNoTracking()
                        .Where(x => x.ApplicationId == model.TemplateApp.Value);
                    // Count() runs one query and the foreach runs another. For example, a template
                    // with 3 mappings yields 3 new rows under the new id.
                    if (templateRightMaps.Count() > 0)
                    {
                        List<IdmRightMapRole> rightMaps = new List<IdmRightMapRole>();
                        foreach (var templateRightMap in templateRightMaps)
                        {
                            IdmRightMapRole idmRightMap = new IdmRightMapRole();
                            idmRightMap.RightId = templateRightMap.RightId;
                            idmRightMap.RoleId = templateRightMap.RoleId;
                            rightMaps.Add(idmRightMap.InitCreate(application.Id));
                        }

                        _unitOfWork.GetRepository<IdmRightMapRole>().AddRange(rightMaps);

                        // This saves the right mappings in a separate unit-of-work call after the
                        // application has been created, and answers with the new application's id.
                        if (await _unitOfWork.SaveAsync() > 0)
                            return new ResponseUpdate(application.Id);
                        // Reached when the save reports zero rows, after the application itself
                        // was already created by the earlier call.
                        Serilog.Log.Error("The sql statement is not executed!");
                        return new ResponseError(
                            Code.BadRequest,
                            "Câu lệnh sql không thể thực thi.");
                    }
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, "");
                }

            return result;
        }

        public async Task<Response> CreateAsync(Guid id, ApplicationCreateModel model)
        {
            // Only Guid.Empty is rejected; any other id is used as given. Unlike the other
            // CreateAsync, no timestamps are set and no template is copied.
            if (id == Guid.Empty)
                return new ResponseError(Code.ServerError, "Id is not null");

            var application = new SystemApplication
            {
                Id = id,
                Name = model.Name,
                Code = model.Code ?? model.Name.ToUniqueName(),
                Description = model.Description,
                ParentId = model.ParentId
            };
            return await _dbHandler.CreateAsync(application);
        }

        public async Task<Response> UpdateAsync(Guid id, ApplicationUpdateModel model)
        {
            // A new entity is built from the id instead of loading the stored one, so only the
            // fields filled in here carry values into DbHandler.UpdateAsync.
            var application = new SystemApplication
            {
                Id = id,
                Name = model.Name,
            };
            application.Code = model.Code ?? model.Name.ToUniqueName();
            application.ParentId = model.ParentId;

            application.Description = model.Description;
            application.LastModifiedOnDate = DateTime.Now;

            return await _dbHandler.UpdateAsync(id, application);
        }

        public async Task<Response> DeleteAsync(Guid id)
        {
            return await _dbHandler.DeleteAsync(id);
        }

        public async Task<Response> DeleteRangeAsync(List<Guid> listId)
        {
            // "Id" names the key property that DbHandler matches against the list.
            return await _dbHandler.DeleteRangeAsync(listId, "Id");
        }

        public async Task<Response> GetAllByUserIdAsync(Guid userId)
        {
            try
            {
                // Finds applications the user reaches through direct right mappings; only enabled
                // mappings count.
                var appsFromRights = await _unitOfWork.GetRepository<IdmRightMapUser>().GetAll()
                    .Join(_unitOfWork.GetRepository<SystemApplication>().GetAll(), rmu => rmu.ApplicationId,
                        a => a.Id, (rmu, a) => new { rmu, a })
                    .Where(h => h.rmu.UserId == userId && h.rmu.Enable == true).Select(h => h.a).Distinct()
                    .ToListAsync();
                // Finds applications the user reaches through role mappings. No Enable filter
                // applies here.
                var appsFromRoles = await _unitOfWork.GetRepository<IdmUserMapRole>().GetAll()
                    .Join(_unitOfWork.GetRepository<SystemApplication>().GetAll(), rmu => rmu.ApplicationId,
                        a => a.Id, (rmu, a) => new { rmu, a })
                    .Where(h => h.rmu.UserId == userId).Select(h => h.a)
                    .Distinct()
                    .ToListAsync();
                // Merges both sources and removes duplicates, so an application reached both ways
                // can appear once.
                var model = appsFromRights.Concat(appsFromRoles).Distinct().ToList();
                if (model == null) return new ResponseError(Code.NotFound, "Không tìm thấy dữ liệu");

                return new ResponseObject<List<ApplicationModel>>(AutoMapperUtils.AutoMap<SystemApplication, ApplicationModel>(model).ToList());
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "");
                // The returned message includes the exception text after the fixed prefix.
                return new ResponseError(Code.ServerError, "Có lỗi trong quá trình xử lý: " + ex.Message);
            }
        }

        public async Task<Response> GetDefautByUserIdAsync(Guid userId)
        {
            try
            {
                // Keeps only mappings whose right is DefaultAppId or AccessAppId and returns one
                // application after ordering by RightId descending. Finding none gives NotFound.
                var model = await _unitOfWork.GetRepository<IdmRightMapUser>().GetAll()
                    .Join(_unitOfWork.GetRepository<SystemApplication>().GetAll(), rmu => rmu.ApplicationId, a => a.Id,
                        (rmu, a) => new { rmu, a })
                    .OrderByDescending(h => h.rmu.RightId)
                    .Where(h => h.rmu.UserId == userId && (h.rmu.RightId == RightConstants.DefaultAppId ||
                                                           h.rmu.RightId == RightConstants.AccessAppId)).Select(h => h.a).Distinct()
                    .FirstOrDefaultAsync();
                if (model != null) return new ResponseObject<ApplicationModel>(AutoMapperUtils.AutoMap<SystemApplication, ApplicationModel>(model));
                return new ResponseError(Code.NotFound, "Không tìm thấy dữ liệu");
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "");
                return new ResponseError(Code.ServerError, "Có lỗi trong quá trình xử lý: " + ex.Message);
            }
        }
    }
}
