/*
 * Reads a user's external login rows from the Entity Framework context and inserts new ones. The
 * read methods use AsNoTracking, so changing a returned row saves nothing; each returns null, or
 * an empty list, when no row matches. Both save overloads end in the batch overload, which adds
 * every entity as a new row and commits them with one SaveChangesAsync call.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Cache;
using GALREVAN.Identity.DB;
using GALREVAN.Identity.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.Identity.Business.AspNetUserLogins
{
    public class AspNetUserLoginRepository : IAspNetUserLoginRepository
    {
        public const string ErrorMessage_UserLoginNotFound = "UserLoginNotFound";

        private const string CachePrefix = "GALREVAN-user-logins-";
        private readonly ILogger<AspNetUserLoginRepository> _logger;
        private readonly UsersManagementDataContext _dbContext;
        private readonly ICacheService _cacheService;
        public AspNetUserLoginRepository(UsersManagementDataContext dbContext, ICacheService cacheService, ILogger<AspNetUserLoginRepository> logger)
        {
            _dbContext = dbContext;
            _cacheService = cacheService;
            _logger = logger;
        }

        public virtual async Task<IEnumerable<AspNetUserLogin>> ListAllByUserIdAsync(Guid userId)
        {
            return await _dbContext.AspNetUserLogins.AsNoTracking()
                .Where(x => x.UserId == userId)
                .ToListAsync();
        }

        /// <summary>
        /// Matches on ProviderKey alone, whatever the LoginProvider. With several matches there is
        /// no ordering, so which row comes back is not fixed.
        /// </summary>
        public virtual async Task<AspNetUserLogin> FindByProviderKeyAsync(string providerKey)
        {
            return await _dbContext.AspNetUserLogins.AsNoTracking().FirstOrDefaultAsync(x => x.ProviderKey == providerKey);
        }

        public virtual async Task<AspNetUserLogin> FindByLoginProviderAndUserIdAsync(string loginProvider, Guid userId)
        {
            return await _dbContext.AspNetUserLogins.AsNoTracking()
                .FirstOrDefaultAsync(x => x.LoginProvider == loginProvider && x.UserId == userId);
        }

        public virtual async Task<AspNetUserLogin> FindAsync(string loginProvider, string providerKey)
        {
            return await _dbContext.AspNetUserLogins.AsNoTracking()
                .FirstOrDefaultAsync(x => x.LoginProvider == loginProvider && x.ProviderKey == providerKey);
        }

        /// <summary>
        /// Wraps the entity in a one-element array, so the result is that same instance after the
        /// batch save.
        /// </summary>
        public virtual async Task<AspNetUserLogin> SaveAsync(AspNetUserLogin aspNetUserLogin, Guid actorId)
        {
            var res = await SaveAsync(new[] { aspNetUserLogin }, actorId);
            return res?.FirstOrDefault();
        }

        /// <summary>
        /// Every entity goes through Add and is inserted as a new row, never merged into a stored
        /// one. The returned list holds the same instances in input order. An empty input saves
        /// nothing and returns an empty list.
        /// </summary>
        public virtual async Task<IEnumerable<AspNetUserLogin>> SaveAsync(IEnumerable<AspNetUserLogin> aspNetUserLogins, Guid actorId)
        {
            var updated = new List<AspNetUserLogin>();
            foreach (var entity in aspNetUserLogins)
            {
                _dbContext.AspNetUserLogins.Add(entity);
                updated.Add(entity);
            }

            await _dbContext.SaveChangesAsync();
            return updated;
        }
    }
}
