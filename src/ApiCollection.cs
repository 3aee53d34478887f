/*
 * Keeps a process-wide, in-memory copy of API endpoint records and API-role records, loaded once
 * when the type is first used. LoadToHashSet can be called again at any time to rebuild both sets
 * from the handler. Endpoint name, URL and HTTP method are lower-cased on load, so all lookups
 * compare against lower-case text. Lookups scan the set linearly and return null or an empty list
 * when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using GALREVAN.Framework.Common.Responses;

namespace GALREVAN.Identity.Business
{
    public class ApiCollection
    {
        /// <summary>
        /// The static initializer builds the instance, so the first use of the type runs the
        /// constructor and both database loads.
        /// </summary>
        public static ApiCollection Instance { get; } = new ApiCollection();
        private readonly IApiHandler _handler;
        /// <summary>
        /// Public field that LoadToHashSet replaces rather than changes, so a caller holding an
        /// earlier reference keeps the old set.
        /// </summary>
        public HashSet<BaseApiModel> Collection;        
        public HashSet<ApiRoleModel> ApiRoleCollection;        

        protected ApiCollection()
        {
            _handler = new ApiHandler(new Framework.DB.UnitOfWork(new Framework.DB.DatabaseFactory()));
            LoadToHashSet();
        }

        public void LoadToHashSet()
        {
            // Each set is filled aside and then swapped in whole, so readers never see it half
            // filled.
            var collection = new HashSet<BaseApiModel>();
            // If the code is not Success or the payload is not a ResponseList<ApiModel>, the loop
            // is skipped and an empty set is still published, so a failed reload clears the cache.
            var response = _handler.GetAll();

            if (response.Code == Code.Success)
            {
                // Normal.
                if (response is ResponseList<ApiModel> responseObject)
                {
                    foreach (var item in responseObject.Data)
                    {
                        collection.Add(new BaseApiModel
                        {
                            Id = item.Id,
                            Name = item.Name.ToLower(),
                            ApiUrl = item.ApiUrl.ToLower(),
                            HttpMethod = item.HttpMethod.ToLower(),
                            AllowAllUser = item.AllowAllUser,
                            Status = item.Status
                        });
                    }
                }
            }
            // The endpoint set is published before the role set is fetched, so briefly the new
            // endpoint set sits beside the old role set.
            Collection = collection;
            
            #region load

            var apiRoleCollection = new HashSet<ApiRoleModel>();

            var responseApiRole = _handler.GetAllApiRole();

            if (responseApiRole.Code == Code.Success)
            {
                // Normal.
                if (responseApiRole is ResponseList<ApiRoleModel> responseObject)
                {
                    foreach (var item in responseObject.Data)
                    {
                        // Role records are stored as returned, with no lower-casing.
                        apiRoleCollection.Add(item);
                    }
                }
            }
            ApiRoleCollection = apiRoleCollection;

            #endregion
        }
        public string GetName(Guid id)
        {
            // Returns null when no endpoint has this id.
            return Collection.FirstOrDefault(u => u.Id == id)?.Name;
        }
        public BaseApiModel GetModel(Guid id)
        {
            return Collection.FirstOrDefault(u => u.Id == id);
        }
        public BaseApiModel GetModel(string name)
        {
            // Matches against the lower-cased endpoint name.
            return Collection.FirstOrDefault(u => u.Name == name);
        }
        public List<BaseApiModel> GetModel(Expression<Func<BaseApiModel, bool>> predicate)
        {
            // AsQueryable runs the expression against the in-memory set, not the database, and
            // each call returns a new list.
            return Collection.AsQueryable().Where(predicate).ToList();
        }
    }
}
