/*
 * Caches roles in memory for the whole process, loading them when the type is first used, and is
 * marked obsolete. LoadToHashSet fetches all roles from the handler. Lookups by id, by name or by
 * predicate scan that set. The file also holds a small role response model with length limits on
 * its text fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Expressions;
using GALREVAN.Framework.Common.Responses;
using GALREVAN.Framework.Models;

namespace GALREVAN.Identity.Business
{
    [Obsolete]
    public class RoleCollection
    {
        public static RoleCollection Instance { get; } = new RoleCollection();

        private readonly IRoleHandler _handler;
        public HashSet<RoleModel> Collection;

        protected RoleCollection()
        {
            _handler = new RoleHandler();
            LoadToHashSet();
        }

        public void LoadToHashSet()
        {
            // A new empty set is published before the handler is called and is then filled in
            // place. After a failed or non-OK response, Collection stays empty.
            Collection = new HashSet<RoleModel>();
            var response = _handler.GetAll();

            // Only Code.OK with a ResponseObject<List<RoleModel>> payload adds roles.
            if (response.Code == Code.OK)
            {
                // Normal.
                if (response is ResponseObject<List<RoleModel>> responseObject)
                {
                    foreach (var item in responseObject.Data)
                    {
                        Collection.Add(item);
                    }
                }
            }
        }
        public string GetName(Guid id)
        {
            return Collection.FirstOrDefault(u => u.Id == id)?.Name;
        }
        public BaseRoleModel GetModel(Guid id)
        {
            return Collection.FirstOrDefault(u => u.Id == id);
        }
        public BaseRoleModel GetModel(string name)
        {
            return Collection.FirstOrDefault(u => u.Name == name);
        }
        public List<BaseRoleModel> GetModel(Expression<Func<BaseRoleModel, bool>> predicate)
        {
            // The predicate runs in memory over the cached set and returns a new list.
            return Collection.AsQueryable().Where(predicate).ToList();
        }
    }

    /// <summary>
    /// The MaxLength attributes cap Code at 64 characters and Name at 128 wherever data-annotation
    /// validation runs.
    /// </summary>
    public class RoleSimpleInfoResponseModel
    {
        public Guid Id { get; set; }
        [MaxLength(64)]
        public string Code { get; set; }
        [MaxLength(128)]
        public string Name { get; set; }
    }
}
