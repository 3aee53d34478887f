/*
 * Keeps a process-wide, in-memory set of application models, loaded once on first use of the type
 * and rebuilt in full by LoadToHashSet. Lookups by id scan the set and return null when nothing
 * matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GALREVAN.Identity.Business.Models;
using GALREVAN.Framework.Common.Responses;

namespace GALREVAN.Identity.Business
{
    public class ApplicationCollection
    {
        public static ApplicationCollection Instance { get; } = new ApplicationCollection();
        private readonly ApplicationHandler _handler;
        public HashSet<ApplicationModel> Collection;

        protected ApplicationCollection()
        {
            _handler = new ApplicationHandler(new Framework.DB.UnitOfWork(new Framework.DB.DatabaseFactory()));
            LoadToHashSet();
        }

        public void LoadToHashSet()
        {
            // The set is filled aside and then swapped in whole, so readers never see it half filled.
            var collection = new HashSet<ApplicationModel>();
            // Only a success code with a ResponseObject<List<ApplicationModel>> payload fills the
            // set. Anything else publishes an empty set.
            var response = _handler.GetAll();

            if (response.Code == Code.Success)
            {
                // Normal.
                if (response is ResponseObject<List<ApplicationModel>> responseObject)
                {
                    foreach (var item in responseObject.Data)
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
        public BaseApplicationModel GetModel(Guid id)
        {
            // The cached ApplicationModel is returned as its base type. It is the same object held
            // in the set.
            return Collection.FirstOrDefault(u => u.Id == id);
        }
    }
}
