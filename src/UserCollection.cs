/*
 * Caches user records, including password data, in memory for the whole process, loading them when
 * the type is first used. The class is marked obsolete. The check methods answer whether a
 * username or email is taken, optionally ignoring one user id. The GetModel overloads return
 * records by id, by username or by predicate. Every answer reflects the set as of the last
 * LoadToHashSet, so users added since then are not seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using GALREVAN.Framework.Common.Responses;
using GALREVAN.Framework.Models;

namespace GALREVAN.Identity.Business
{
    [Obsolete]
    public class UserCollection
    {
        public static UserCollection Instance { get; } = new UserCollection();
        private readonly IUserHandler _handler;
        public HashSet<UserPasswordModel> Collection;

        protected UserCollection()
        {
            // GetAll needs only the unit of work, so the handler's other services are left out.
            _handler = new UserHandler(new Framework.DB.UnitOfWork(new Framework.DB.DatabaseFactory()), null, null, null, null, null);
            LoadToHashSet();
        }

        public void LoadToHashSet()
        {
            // The set is replaced by an empty one first and filled in place. On a non-OK response
            // or another payload type it stays empty.
            Collection = new HashSet<UserPasswordModel>();
            var response = _handler.GetAll();

            if (response.Code == Code.OK)
            {
                // Normal.
                if (response is ResponseList<UserPasswordModel> responseObject)
                {
                    foreach (var item in responseObject.Data)
                    {
                        Collection.Add(item);
                    }
                }
            }
        }

        #region methods of GetName
        public string GetName(Guid id)
        {
            // The user's "name" here is UserName, and null comes back when the id is absent.
            return Collection.FirstOrDefault(u => u.Id == id)?.UserName;
        }

        #endregion

        #region methods of CheckName, CheckOtherEmail
        public bool CheckName(string userName)
        {
            // Exact, case-sensitive comparison.
            return Collection.FirstOrDefault(u => u.UserName == userName) != null;
        }

        public bool CheckEmail(string email)
        {
            return Collection.FirstOrDefault(u => u.Email == email) != null;
        }

        public bool CheckOtherUsername(string userName, Guid id)
        {
            // The record with the given id is skipped, so an update keeping its own username is no
            // clash. Example: "ann" held by id1 gives false for id1 and true for id2.
            return Collection.FirstOrDefault(u => u.UserName == userName && u.Id != id) != null;
        }
        public bool CheckOtherEmail(string email, Guid id)
        {
            // Same exclusion rule as CheckOtherUsername, applied to Email.
            return Collection.FirstOrDefault(u => u.Email == email && u.Id != id) != null;
        }
        #endregion

        #region methods of GetModel
        public BaseUserModel GetModel(Guid id)
        {
            // The result is typed as BaseUserModel, but the object is still the cached
            // UserPasswordModel with its password fields.
            return Collection.FirstOrDefault(u => u.Id == id);
        }
        public BaseUserModel GetModel(string userName)
        {
            return Collection.FirstOrDefault(u => u.UserName == userName);
        }
        public List<BaseUserModel> GetModel(Expression<Func<BaseUserModel, bool>> predicate)
        {
            // Runs the predicate in memory over the cached set. An empty list means no match.
            return Collection.AsQueryable().Where(predicate).ToList();
        }

        #endregion
    }
}
