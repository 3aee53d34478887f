/*
 * Caches system parameters in memory for the whole process, loading them when the type is first
 * used. Lookups by name return the cached value, or else read the configuration key "AppSettings:"
 * plus the name. GetByCode instead matches on application id and code. It fills a missing value
 * from configuration and writes it into the cached object. LoadToHashSet rebuilds the set from the
 * handler.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.ApiUtils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GALREVAN.Identity.Business
{
    public class ParameterCollection
    {
        public static ParameterCollection Instance { get; } = new ParameterCollection();
        private readonly ISystemParameterHandler _handler;
        public HashSet<ParameterModel> Collection;        

        protected ParameterCollection()
        {
            _handler = new SystemParameterHandler(new Framework.DB.UnitOfWork(new Framework.DB.DatabaseFactory()));

            // LoadToHashSet stays public, so the set can also be reloaded after construction.
            if (Collection == null || Collection.Count() == 0)
            {
                LoadToHashSet();
            }
        }

        public void LoadToHashSet()
        {
            // A fresh set is filled aside and then replaces the old one whole, so readers never see
            // it half filled; a failed or non-200 reload leaves the cache empty and every lookup
            // falls back to app configuration.
            var collection = new HashSet<ParameterModel>();
            var response = _handler.GetAll();

            if (response.Code == Code.Success)
            {
                // Normal.
                if (response is Framework.Common.Responses.ResponseList<ParameterModel> responseObject)
                {
                    foreach (var item in responseObject.Data)
                    {
                        collection.Add(item);
                    }
                }
            }
            Collection = collection;
            
          }
        public string GetValue(string name)
        {
            // Exact, case-sensitive match on Name. Example: if "Timeout" is not cached, the result
            // comes from "AppSettings:Timeout".
            var parameter = Collection.FirstOrDefault(u => u.Name == name);
            // A cached parameter wins even when its Value is null, and then null is returned
            // without consulting configuration.
            if (parameter != null)
                return parameter.Value;

            return ConfigUtils.GetConfig("AppSettings:" + name);
        }
        public ParameterModel GetByCode(Guid applicationId, string code)
        {
            var parameter = Collection.FirstOrDefault(x => x.ApplicationId == applicationId && x.Code == code);
            // Unlike the name lookups, a parameter missing from the cache gives null with no
            // configuration fallback.
            if (parameter == null)
            {
                return null;
            }
            if (parameter.Value == null)
            {
                // The fallback key uses the code, not the name. The value is stored on the shared
                // cached object, so later callers see it until the next reload.
                parameter.Value = ConfigUtils.GetConfig("AppSettings:" + code);
            }
            return parameter;
        }
        public string GetConfig(string name)
        {
            // Same lookup and fallback as GetValue.
            var parameter = Collection.FirstOrDefault(u => u.Name == name);
            if (parameter != null)
            {
                return parameter.Value;
            }

            return ConfigUtils.GetConfig("AppSettings:" + name);
        }
        public BaseParameterModel GetModel(Guid id)
        {
            // Returns null when no parameter has this id.
            return Collection.FirstOrDefault(u => u.Id == id);
        }
    }
}
