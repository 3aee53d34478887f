/*
 * Declares how AspNetUserLogin records are stored and looked up. Each record pairs a user id with
 * a login provider and provider key. Lookups go by user, by key alone, or by provider combined
 * with user or key. Saves carry the acting user's id.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using GALREVAN.Identity.Entities;

namespace GALREVAN.Identity.Business.AspNetUserLogins
{
    public interface IAspNetUserLoginRepository
    {
        Task<IEnumerable<AspNetUserLogin>> ListAllByUserIdAsync(Guid userId);
        Task<AspNetUserLogin> FindByProviderKeyAsync(string providerKey);
        Task<AspNetUserLogin> FindByLoginProviderAndUserIdAsync(string loginProvider, Guid userId);
        /// <summary>
        /// Matches on both loginProvider and providerKey and returns a single record, where
        /// FindByProviderKeyAsync matches on the key alone.
        /// </summary>
        Task<AspNetUserLogin> FindAsync(string loginProvider, string providerKey);
        Task<AspNetUserLogin> SaveAsync(AspNetUserLogin aspNetUserLogin, Guid actorId);
        /// <summary>
        /// The batch save takes one actorId for every record in the sequence and returns a sequence
        /// rather than a single record.
        /// </summary>
        Task<IEnumerable<AspNetUserLogin>> SaveAsync(IEnumerable<AspNetUserLogin> aspNetUserLogins, Guid actorId);
    }
}
