/*
 * Caches rights in memory for the whole process, loading them when the type is first used.
 * LoadToHashSet rebuilds the set from a handler that is created with no unit of work passed in.
 * Lookups scan the set and return null or an empty list when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using GALREVAN.Framework.Common.Responses;

namespace GALREVAN.Identity.Business
{
    public class RightCollection
    {
        public static RightCollection Instance { get; } = new RightCollection();

        private readonly IRightHandler _handler;
        public HashSet<RightModel> Collection;

        protected RightCollection()
        {
            _handler = new RightHandler();
            LoadToHashSet();
        }

        public void LoadToHashSet()
        {
            // Filled aside and then swapped in whole, so lookups on other threads never see a set
            // that is being filled.
            var collection = new HashSet<RightModel>();
            var response = _handler.GetAll();

            // Only a numeric code of 200 with a ResponseObject<List<RightModel>> payload fills the
            // set. Otherwise an empty set is published, and every lookup then misses.
            if (response.Code == 200)
            {
                // Normal.
                if (response is ResponseObject<List<RightModel>> resposneObject)
                {
                    foreach (var item in resposneObject.Data)
                    {
                        collection.Add(item);
                    }
                }
            }
            Collection = collection;
        }
        public string GetName(Guid id)
        {
            return Collection.FirstOrDefault(u => u.Id == id)?.Name;
        }
        public BaseRightModel GetModel(Guid id)
        {
            return Collection.FirstOrDefault(u => u.Id == id);
        }
        public BaseRightModel GetModel(string userName)
        {
            // The userName argument is compared, exactly and case-sensitively, with the right's
            // Name.
            return Collection.FirstOrDefault(u => u.Name == userName);
        }
        public List<BaseRightModel> GetModel(Expression<Func<BaseRightModel, bool>> predicate)
        {
            // The expression is evaluated in memory over the cached set. The result is a new list
            // each call.
            return Collection.AsQueryable().Where(predicate).ToList();
        }
    }
}
