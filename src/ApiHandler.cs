/*
 * Handles create, read, update and delete requests for API endpoint records and their links to
 * roles, and returns framework Response objects for the outcomes. Simple reads and paging go
 * through a DbHandler built over the same unit of work, with filters assembled by BuildQuery.
 * Writes that touch role links use repositories from that unit of work directly and commit
 * everything staged with one SaveAsync call. A role link pairs an endpoint, a role and an
 * application: updating an endpoint replaces its links for one application, and deleting an
 * endpoint removes all of its links before the endpoint row. Most write and lookup methods catch
 * exceptions, log them and return an error response.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LinqKit;
using GALREVAN.Framework.ApiUtils.Responses;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB;
using GALREVAN.Framework.DB.Repositories;
using GALREVAN.Framework.Models;
using Serilog;
using GALREVAN.Identity.DB.Entities;

namespace GALREVAN.Identity.Business
{
    public class ApiHandler : IApiHandler
    {
        /// <summary>
        /// The same instance is handed to the DbHandler, so its repositories and the ones fetched
        /// in this class come from one unit of work.
        /// </summary>
        private readonly ILegacyUnitOfWork _unitOfWork;
        private readonly DbHandler<IdmApi, ApiModel, ApiQueryModel> _dbHandler;

        public ApiHandler(ILegacyUnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
            _dbHandler = new DbHandler<IdmApi, ApiModel, ApiQueryModel>(_unitOfWork);
        }

        public virtual async Task<Response> GetDetail(Guid id, Guid applicationId)
        {
            var response = await _dbHandler.FindAsync(id);
            if (response.Code == Code.Success)
            {
                // The payload is cast with as, so a response of another type gives null here
                // instead of throwing at the cast.
                return new ResponseObject<ApiDetailModel>(((response as ResponseObject<ApiModel>)?.Data).AutoMap<ApiModel, ApiDetailModel>());
            }
            return response;
        }

        /// <summary>
        /// Paging and sort settings come from the same query object that supplies the filters.
        /// </summary>
        public virtual async Task<Response> GetPageAsync(ApiQueryModel query)
        {
            var predicate = BuildQuery(query);
            
            return await _dbHandler.GetPageAsync(predicate, query);
        }

        public virtual async Task<Response> GetAllAsync(ApiQueryModel query)
        {
            var predicate = BuildQuery(query);
            
            // Uses the same filters as GetPageAsync but without paging; only the query's Sort
            // property orders the result.
            return await _dbHandler.GetAllAsync(predicate, orderByProperty: query.Sort);
        }
        
        public virtual async Task<Response> GetAllAsync()
        {
            // A starter created with true matches every row, so this returns all endpoints.
            var predicate = PredicateBuilder.New<IdmApi>(true);
            
            return await _dbHandler.GetAllAsync( predicate);
        }

        public Response GetAll()
        {
            return _dbHandler.GetAll();
        }

        /// <summary>
        /// Builds an AND of only those filters whose query values are set, skipping empty strings
        /// and nulls, so an empty query matches every row. For example, Name = "Login" with
        /// FullTextSearch = "auth" gives Name == "Login" AND (URL, name or description contains
        /// "auth", ignoring case).
        /// </summary>
        private static System.Linq.Expressions.Expression<Func<IdmApi, bool>> BuildQuery(ApiQueryModel query)
        {
            // LinqKit's ExpressionStarter.And updates the starter itself, so the calls below do
            // not need to reassign predicate.
            var predicate = PredicateBuilder.New<IdmApi>(true);
            
            if (!string.IsNullOrEmpty(query.ApiUrl))
            {
                predicate.And(s => s.ApiUrl == query.ApiUrl);
            }
            
            if (!string.IsNullOrEmpty(query.Name))
            {
                predicate.And(s => s.Name == query.Name);
            }

            if (query.Id.HasValue)
            {
                predicate.And(s => s.Id == query.Id);
            }

            // A list that is not null but empty adds a Contains over no ids, which matches no
            // rows.
            if (query.ListId != null)
            {
                predicate.And(s => query.ListId.Contains(s.Id));
            }
            
            if (!string.IsNullOrEmpty(query.FullTextSearch))
            {
                // Case is ignored by lowering both sides. The three fields are ORed together, and
                // that group is ANDed with the other filters.
                predicate.And(s => (s.ApiUrl.ToLower().Contains(query.FullTextSearch.ToLower())
                                    || s.Name.ToLower().Contains(query.FullTextSearch.ToLower())
                                    || s.Description.ToLower().Contains(query.FullTextSearch.ToLower())
                ));
            }
            
            return predicate;
        }

        public virtual async Task<Response> CreateAsync(ApiCreateModel model, Guid? appId, Guid? actorId)
        {
            var request = model.AutoMap<ApiCreateModel, IdmApi>();
            // The id is assigned before the create call so that the role links below can reference
            // it.
            request.Id = Guid.NewGuid();
            var result = await _dbHandler.CreateAsync(request, "ApiUrl");
            // Role links are written only when the create succeeded and at least one role id was
            // given. A null ListRoleId makes the ?. comparison false, so this step is skipped.
            if (result.Code == Code.Success && model.ListRoleId?.Count > 0)
            {
                try
                {

                    var dbMap = _unitOfWork.GetRepository <IdmApiMapRole>();
                    foreach (var roleId in model.ListRoleId)
                    {
                        // Each link takes its application from the model rather than from appId,
                        // and a missing actor is stored as Guid.Empty.
                        dbMap.Add(new IdmApiMapRole
                        {
                            RoleId = roleId, ApiId = request.Id,
                            ApplicationId = model.ApplicationId,
                            CreatedByUserId = actorId ?? Guid.Empty,
                            CreatedOnDate = DateTime.Now
                        });
                    }

                    // The endpoint row is already saved at this point; a failure while saving role
                    // links is logged and answered as an error.
                    if (await _unitOfWork.SaveAsync() <= 0)
                    {
                        Log.Error("Lưu dữ liệu không thành công!!!");
                        return new ResponseError(Code.BadRequest, "Câu lệnh sql không thể thực thi");
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e, "Có lỗi xảy ra");
                    return new ResponseError(Code.InternalServerError, "Có lỗi trong quá trình xử lý: " + e.Message);
                }
            }

            return result;
        }

        /// <summary>
        /// Stages the field changes and the replacement of role links in one unit of work, so a
        /// single SaveAsync commits both. On success the returned response carries no data.
        /// </summary>
        public virtual async Task<Response> UpdateAsync(Guid id, ApiUpdateModel model, Guid? appId, Guid? actorId)
        {

            try
            {
                var db = _unitOfWork.GetRepository<IdmApi>();
                var dbMap = _unitOfWork.GetRepository<IdmApiMapRole>();
                var entity = await db.FindAsync(id);
                model.UpdateToEntity(entity);
                entity.LastModifiedOnDate = DateTime.Now;
                db.Update(entity);

                // Only links for the model's ApplicationId are removed before the given roles are
                // added back, so the endpoint's links in other applications stay. For example,
                // links {R1, R2} in application A with ListRoleId {R2, R3} end as {R2, R3} in A.
                dbMap.DeleteRange(x => x.ApiId == id && x.ApplicationId == model.ApplicationId);
                // ListRoleId is required here. A null list throws, and the catch returns
                // InternalServerError.
                foreach (var roleId in model.ListRoleId)
                {
                    dbMap.Add(new IdmApiMapRole
                    {
                        RoleId = roleId, ApiId = id,
                        ApplicationId = model.ApplicationId,
                        CreatedByUserId = actorId ?? Guid.Empty,
                        CreatedOnDate = DateTime.Now
                    });
                }

                // A save count of zero means nothing was written, and it is reported as BadRequest
                // rather than success.
                if (await _unitOfWork.SaveAsync() <= 0)
                {
                    Log.Error("Lưu dữ liệu không thành công!!!");
                    return new ResponseError(Code.BadRequest, "Câu lệnh sql không thể thực thi");
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Có lỗi xảy ra");
                return new ResponseError(Code.InternalServerError, "Có lỗi trong quá trình xử lý: " + e.Message);
            }

            return new Response(Code.Success, "Cập nhật thành công");
        }

        /// <summary>
        /// Xóa
        /// </summary>
        public virtual async Task<Response> DeleteAsync(Guid id)
        {
            try
            {
                // The row is fetched first so a missing id can be answered with BadRequest and its
                // name can be read for the ResponseDelete.
                var currentApi = await _unitOfWork.GetRepository<IdmApi>().FindAsync(id);
                if (currentApi == null)
                {
                    return new ResponseError(Code.BadRequest, "Api không tồn tại");
                }
                // Links are staged for removal before the endpoint, and one SaveAsync commits
                // both. Links in every application are removed, not just one.
                _unitOfWork.GetRepository<IdmApiMapRole>().DeleteRange(x => x.ApiId == id);
                _unitOfWork.GetRepository<IdmApi>().DeleteRange(x => x.Id == id);
                
                if (await _unitOfWork.SaveAsync() > 0)
                {
                    // DeleteRangeAsync relies on this response type: only a ResponseDelete counts
                    // as a deleted id.
                    return new ResponseDelete(id, currentApi.Name);
                }
                Log.Error("The sql statement is not executed!");
                
                return new ResponseError(Code.BadRequest, "Câu lệnh sql không thể thực thi");
            }
            catch (Exception e)
            {
                Log.Error(e, "");

                return new ResponseError(Code.InternalServerError, "Có lỗi trong quá trình xử lý: " + e.Message);
            }
        }

        /// <summary>
        /// Xóa nhiều
        /// </summary>
        /// <param name="listId">List UUID</param>
        public virtual async Task<Response> DeleteRangeAsync(IList<Guid> listId)
        {
            // Only the ids that DeleteAsync reports as deleted are in the result; unknown ids and
            // failed deletes are left out.
            var resultData = new List<ResponseDelete>();
            foreach (var id in listId)
            {
                // Each id goes through DeleteAsync and its own save, so a failure on one id does
                // not undo ids deleted earlier.
                var ex = (await DeleteAsync(id)) as ResponseDelete;
                if (ex != null) resultData.Add(ex);
            }
            // Only the ids are kept in the multi-delete result; the names carried by each
            // ResponseDelete are dropped.
            return new ResponseDeleteMulti(resultData.Select(x=>new ResponseDeleteModel(x.Id)).ToList());
        }
        
        /// <summary>
        /// Returns the DbHandler's response directly, without the mapping to a detail model that
        /// GetDetail applies.
        /// </summary>
        public Task<Response> FindAsync(Guid id)
        {
            return _dbHandler.FindAsync(id);
        }
        
        
        /// <summary>
        /// Returns the role ids linked to the endpoint within one application. An existing endpoint
        /// with no links gives an empty list, while a missing endpoint gives BadRequest.
        /// </summary>
        public virtual async Task<Response> GetRoleByApi(Guid apiId, Guid applicationId)
        {
            try
            {
                var api = await _unitOfWork.GetRepository<IdmApi>().FindAsync(apiId);
                if (api == null)
                {
                    return new ResponseError(Code.BadRequest, "Api không tồn tại");
                }
                var listRoleId = _unitOfWork.GetRepository<IdmApiMapRole>()
                    .Get(x => x.ApiId == apiId && x.ApplicationId == applicationId);

                var listId = new List<Guid>();
                foreach (var item in listRoleId)
                {
                    listId.Add(item.RoleId);
                }
                
                return new ResponseObject<List<Guid>>(listId, "Lấy dữ liệu thành công");
            }
            catch (Exception e)
            {
                Log.Error(e, "");

                return new ResponseError(Code.InternalServerError, "Có lỗi trong quá trình xử lý: " + e.Message);
            }
        }
        
        
        /// <param name="roleId">ID Quyền</param>
        /// <param name="applicationId">ID phần mềm</param>
        public virtual async Task<Response> GetApiByRole(Guid roleId, Guid applicationId)
        {
            try
            {
                // Mirrors GetRoleByApi from the role side: it checks that the role exists, then
                // returns the endpoint ids linked to it in the given application.
                var role = await _unitOfWork.GetRepository<IdmRole>().FindAsync(roleId);
                if (role == null)
                {
                    return new ResponseError(Code.BadRequest, "Role không tồn tại");
                }
                var listApiId = _unitOfWork.GetRepository<IdmApiMapRole>()
                    .Get(x => x.RoleId == roleId && x.ApplicationId == applicationId);

                var listId = new List<Guid>();
                foreach (var item in listApiId)
                {
                    listId.Add(item.ApiId);
                }
                
                return new ResponseObject<List<Guid>>(listId, "Lấy dữ liệu thành công");
            }
            catch (Exception e)
            {
                Log.Error(e, "");

                return new ResponseError(Code.InternalServerError, "Có lỗi trong quá trình xử lý: " + e.Message);
            }
        }
        

        /// <summary>
        /// Lists every role link whose endpoint has AllowAllUser set to false. Links of endpoints
        /// open to all users, and links with no matching endpoint row, are left out.
        /// </summary>
        public Response GetAllApiRole()
        {
            try
            {
              
                var listApi = _unitOfWork.GetRepository<IdmApi>().GetMany(x=>x.AllowAllUser==false);
                var listApiRole = _unitOfWork.GetRepository<IdmApiMapRole>().GetAll();
                
                // This is an inner join on endpoint id, so an endpoint with three links yields
                // three ApiRoleModel rows.
                var listApiRoleId = listApi
                    .Join(listApiRole, a => a.Id, b => b.ApiId, (a, b) => new ApiRoleModel
                    {
                        ApiId = b.ApiId,
                        RoleId = b.RoleId,
                        ApplicationId = b.ApplicationId
                        
                        
                    });

                return new ResponseList<ApiRoleModel>(listApiRoleId.ToList());
            }
            catch (Exception e)
            {
                Log.Error(e, "");

                return new ResponseError(Code.InternalServerError, "Có lỗi trong quá trình xử lý: " + e.Message);
            }
        }
        
        public Response GetAllGroupApi()
        {
            try
            {
                // Distinct is applied to the group names of all endpoints, so each name appears
                // once. A null is included if any endpoint has no group.
                var data = _unitOfWork.GetRepository<IdmApi>().GetAll()
                    .Select(x => x.GroupApi)
                    .Distinct().ToList();
                return new ResponseList<string>(data);
            }
            catch (Exception e)
            {
                Log.Error(e, "");

                return new ResponseError(Code.InternalServerError, "Có lỗi trong quá trình xử lý: " + e.Message);
            }
        }
        
        /// <summary>
        /// Applies a change set for one role in one application: links to endpoints in
        /// ListDeleteApiId are removed, links to ListAddApiId are added, and both are committed
        /// together. For example, deleting {E1} and adding {E2} for role R turns links {E1, E3}
        /// into {E2, E3}.
        /// </summary>
        public virtual async Task<Response> UpdateApiMapRole(ApiRoleUpdateModel model, Guid? actorId)
        {
            try
            {
                var dbMap = _unitOfWork.GetRepository<IdmApiMapRole>();
                // The role and application conditions leave the links of other roles and
                // applications untouched.
                dbMap.DeleteRange(x => x.ApplicationId == model.ApplicationId && model.ListDeleteApiId.Contains(x.ApiId) && x.RoleId == model.RoleId);

                foreach (var apiId in model.ListAddApiId)
                {
                    dbMap.Add(new IdmApiMapRole
                    {
                        RoleId = model.RoleId, ApiId = apiId,
                        ApplicationId = model.ApplicationId,
                        CreatedByUserId = actorId ?? Guid.Empty,
                        CreatedOnDate = DateTime.Now
                    });
                }
                
                if (await _unitOfWork.SaveAsync() > 0)
                {
                    return new Response(Code.Success, "Cập nhật thành cồng");
                }
                Log.Error("The sql statement is not executed!");
                    
                    return new ResponseError(Code.BadRequest, "Câu lệnh sql không thể thực thi");
            }
            catch (Exception e)
            {
                Log.Error(e, "");
                return new ResponseError(Code.InternalServerError, "Có lỗi trong quá trình xử lý: " + e.Message);
            }
        }
        
        /// <summary>
        /// Bulk import. Each model becomes an active endpoint open to all users, with its
        /// Description copied from Name. Entries whose method and URL already exist are counted and
        /// skipped, and everything added is committed by one SaveAsync at the end.
        /// </summary>
        public virtual async Task<Response> CreateManyAsync(List<ApiCreateModel> list, Guid? appId, Guid? actorId)
        {
            try
            {
                var db = _unitOfWork.GetRepository<IdmApi>();
                var exits = 0;var added = 0;
                foreach (var model in list)
                {
                    var entity = model.AutoMap<ApiCreateModel, IdmApi>();
                    entity.Id = Guid.NewGuid();
                    entity.Status = true;
                    entity.AllowAllUser = true;
                    // The method is normalized before the duplicate check below, so " get " is
                    // stored and compared as "GET".
                    entity.HttpMethod = model.HttpMethod.Trim().ToUpper();
                    entity.CreatedOnDate = DateTime.Now;
                    entity.Description = entity.Name; 
                    // The lookup checks stored rows for the same normalized method and URL; a
                    // match increments exits and skips the entry.
                    if (await db.FindAsync(x => x.HttpMethod.Equals(entity.HttpMethod) && x.ApiUrl.Equals(entity.ApiUrl))!=null)
                    {
                        exits++;continue;
                    }
                    else
                    {
                        added++;
                    }
                    
                    db.Add(entity);
                }

                // When nothing was added, the save is skipped and success is returned with a
                // zero-added message.
                if(added == 0)
                    return new Response(Code.Success, $"Thêm {added} api thành công, {exits} api đã tồn tại");
                
                // A save count of zero or less is returned as InternalServerError here, unlike the
                // BadRequest used by the other methods.
                if (await _unitOfWork.SaveAsync() <= 0)
                {
                    Log.Error("Lưu dữ liệu không thành công!!!");
                    return new Response(Code.InternalServerError, "Lưu dữ liệu không thành công");
                }

                // For five models of which two already exist, the message reports 3 added and 2
                // existing.
                return new Response(Code.Success, $"Thêm {added} api thành công, {exits} api đã tồn tại");
            }
            catch (Exception e)
            {
                Log.Error(e, "Có lỗi xảy ra");
                // Errors here are returned as a plain Response carrying an error code, not as a
                // ResponseError.
                return new Response(Code.InternalServerError, "Lưu dữ liệu không thành công - " + e.Message);
            }
        }
    }
}
