/*
 * Reads and writes application records through the Entity Framework context. Applications are
 * soft-deleted, and every lookup and filtered query skips deleted rows; only the id-list methods
 * do not. ListAsync and GetPageAsync share BuildQuery, which ANDs one condition per filled field
 * of the query model onto a predicate that starts as true. SaveAsync either updates the stored row
 * or inserts a new one, then runs the reorder command after a successful save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

using LinqKit;

using GALREVAN.Identity.DB;
using GALREVAN.Identity.Entities;
using GALREVAN.Identity.Models.Models;
using GALREVAN.Identity.Constants;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Models.Exceptions.Classes;
using AutoMapper.Internal;
using Microsoft.Data.SqlClient.DataClassification;

namespace GALREVAN.Identity.Business
{
    /// <summary>
    /// Works with one injected data context, so each tracked entity and each pending change belongs
    /// to that context's unit of work.
    /// </summary>
    public class ApplicationRepository : IApplicationRepository
    {
        private readonly UsersManagementDataContext _dbContext;
        private readonly ICacheService _cacheService;
        private const string CachePrefix = "galrevan-app-";

        public ApplicationRepository(UsersManagementDataContext dbContext,
            ICacheService cacheService)
        {
            _dbContext = dbContext;
            _cacheService = cacheService;
        }

        public virtual async Task<SystemApplication> FindByCodeAsync(string code)
        {
            // Needs an exact code match on a row that is not deleted; if several rows match, the
            // first one the database returns wins.
            return await _dbContext.Applications.FirstOrDefaultAsync(x => x.IsDeleted == false
                        && x.Code.Equals(code));
        }

        public virtual async Task<SystemApplication> FindAsync(Guid applicationId)
        {
            return await _dbContext.Applications.FirstOrDefaultAsync(x => !x.IsDeleted && x.Id.Equals(applicationId));
        }

        public virtual async Task<SystemApplication> FindByDomainAsync(string domain)
        {
            // Matches when the stored DomainsList contains the given domain, so one application
            // can be found by any of its domains.
            return await _dbContext.Applications.FirstOrDefaultAsync(x => x.IsDeleted == false
                        && x.DomainsList.Contains(domain));
        }

        public virtual async Task<IEnumerable<SystemApplication>> ListAsync(ApplicationQueryModel q)
        {
            var expression = BuildQuery(q);

            IQueryable<SystemApplication> queryable = _dbContext.Applications.Where(expression);

            string sort = String.Empty;
            // A missing query, an empty sort and the "-LastModifiedOnDate" sort all fall back to
            // ordering by Name, with sort left empty for ApplySort.
            if (q == null || string.IsNullOrWhiteSpace(q.Sort) || q.Sort.Equals("-LastModifiedOnDate"))
            {
                queryable = queryable.OrderBy(x => x.Name);
            }
            else
            {
                sort = QueryUtils.FormatSortInput(q.Sort);
            }

            // The whole filtered set is loaded; use GetPageAsync for bounded results.
            return await queryable.ApplySort(sort).ToListAsync();
        }

        public virtual async Task<Pagination<SystemApplication>> GetPageAsync(ApplicationQueryModel q)
        {
            var expression = BuildQuery(q);

            IQueryable<SystemApplication> queryable = _dbContext.Applications.Where(expression);

            string sort = String.Empty;
            if (q == null || string.IsNullOrWhiteSpace(q.Sort) || q.Sort.Equals("-LastModifiedOnDate"))
            {
                queryable = queryable.OrderBy(x => x.Name);
            }
            else
            {
                sort = QueryUtils.FormatSortInput(q.Sort);
            }

            // With no query model this asks for page 1 with 20 rows, using the same filter and
            // default ordering as ListAsync.
            return await queryable.GetPagedAsync(q?.CurrentPage ?? 1, q?.PageSize ?? 20, sort);
        }

        public virtual async Task<IEnumerable<SystemApplication>> ListByIdsAsync(IEnumerable<Guid> applicationIds)
        {
            // Deleted rows are not filtered out here, and ids with no matching row are simply
            // absent from the result.
            return await _dbContext.Applications.Where(x => applicationIds.Contains(x.Id)).ToListAsync();
        }

        public virtual async Task<SystemApplication> SaveAsync(SystemApplication app, Guid actorId)
        {
            SystemApplication storedApp = null;

            // An empty Id marks a new record: the new Id is derived from the code plus the current
            // local time text, so the same code saved at two different times gets two different
            // Ids.
            if (app.Id == Guid.Empty)
            {
                app.Id = GuidUtils.GenerateGuidFromString(app.Code + DateTime.Now.ToString());
            }
            else
            {
                // A non-empty Id that has no stored row leaves storedApp null, so the else branch
                // inserts the record under the caller's Id.
                storedApp = await _dbContext.Applications.FindAsync(app.Id);
            }

            if (storedApp != null)
            {
                storedApp.Code = app.Code;
                storedApp.Name = app.Name;
                storedApp.Description = app.Description;
                storedApp.Demo = app.Demo;
                storedApp.ParentId = app.ParentId;
                storedApp.ImageUrl = app.ImageUrl;
                storedApp.Metadata = app.Metadata;
                storedApp.Domains = app.Domains;

                // Saving a record that was soft-deleted brings it back, since IsDeleted is reset
                // here.
                storedApp.IsDeleted = false;
                storedApp.LastModifiedByUserId = actorId;
                storedApp.LastModifiedOnDate = DateTime.Now;
                _dbContext.Applications.Update(storedApp);
            }
            else
            {
                app.IsDeleted = false;
                app.CreatedByUserId = actorId;
                app.CreatedOnDate = DateTime.Now;
                app.LastModifiedByUserId = actorId;
                app.LastModifiedOnDate = DateTime.Now;
                _dbContext.Applications.Add(app);
            }

            var result = await _dbContext.SaveChangesAsync();

            // SaveChangesAsync returns the number of rows written; zero means nothing was stored,
            // and that is reported as a failure naming the code.
            if (result <= 0)
                throw new Exception("SystemApplication update failed: " + app.Code);

            // Runs only after a successful save, so the reorder command sees the new or changed
            // row.
            await ReorderApps();

            // Both branches return the object passed in, not the tracked storedApp instance.
            return app;
        }

        public virtual async Task<SystemApplication> DeleteAsync(Guid applicationId, Guid actorId)
        {
            // FindAsync skips deleted rows, so deleting an already deleted id also throws
            // ApplicationNotFound.
            var app = await FindAsync(applicationId);
            if (app == null)
                throw new ArgumentException("ApplicationNotFound");

            // Deletion is soft: the row stays, and only the flag and audit fields change.
            app.IsDeleted = true;
            app.LastModifiedByUserId = actorId;
            app.LastModifiedOnDate = DateTime.Now;
            _dbContext.Applications.Update(app);
            await _dbContext.SaveChangesAsync();
            return app;
        }

        public virtual async Task<IEnumerable<SystemApplication>> DeleteManyAsync(IEnumerable<Guid> deleteIds, Guid actorId)
        {
            // Unlike DeleteAsync, this loads rows whether or not they are already deleted, and ids
            // with no row are skipped without error.
            var applications = await _dbContext.Applications.Where(p => deleteIds.Contains(p.Id)).ToListAsync();
            applications.ForEach(x =>
            {
                x.IsDeleted = true;
                x.LastModifiedByUserId = actorId;
                x.LastModifiedOnDate = DateTime.Now;
            });

            _dbContext.Applications.UpdateRange(applications);
            await _dbContext.SaveChangesAsync();
            return applications;
        }

        /// <summary>
        /// Runs the database command named ApplicationReorder through the context's ExecuteCommand
        /// extension.
        /// </summary>
        public virtual async Task ReorderApps()
        {
            await _dbContext.ExecuteCommand("ApplicationReorder");
        }

        private Expression<Func<SystemApplication, bool>> BuildQuery(ApplicationQueryModel query)
        {
            // Starting from true lets each filter be ANDed on in turn; with no query model only
            // the not-deleted condition applies.
            ExpressionStarter<SystemApplication> predicate = PredicateBuilder.New<SystemApplication>(true);

            predicate = predicate.And(s => s.IsDeleted == false);
            if (query != null)
            {
                if (!String.IsNullOrEmpty(query.Name))
                {
                    predicate = predicate.And(s => s.Name == query.Name);
                }

                if (!String.IsNullOrEmpty(query.Code))
                {
                    predicate = predicate.And(s => s.Code == query.Code);
                }

                if (query.ParentId.HasValue)
                {
                    predicate = predicate.And(s => s.ParentId.Equals(query.ParentId.Value));
                }

                // ListId narrows the result to the given ids only when the list has at least one
                // entry.
                if (query.ListId != null && query.ListId.Count() > 0)
                    predicate = predicate.And(s => query.ListId.Contains(s.Id));

                if (query.ListTextSearch != null && query.ListTextSearch.Count() > 0)
                {
                    // The OR group starts as false, so it matches only through the terms added
                    // below; the Count check above keeps it from being empty.
                    var pb = PredicateBuilder.New<SystemApplication>(false);
                    foreach (string ts in query.ListTextSearch)
                    {
                        // Each term is lowercased and matched against Code, Name, DomainsList and
                        // Description; for terms "ab" and "cd", a row passes if any of these
                        // fields contains "ab" or any contains "cd".
                        pb = pb.Or(s => s.Code.Contains(ts.ToLower()) ||
                           s.Name.Contains(ts.ToLower()) ||
                           s.DomainsList.Contains(ts.ToLower()) ||
                           s.Description.Contains(ts.ToLower()));
                    }
                    predicate.And(pb);
                }
                if (!string.IsNullOrEmpty(query.FullTextSearch))
                {
                    // The single full-text term is lowercased and must appear in at least one of
                    // Code, Name, DomainsList or Description.
                    predicate = predicate.And(s => s.Code.Contains(query.FullTextSearch.ToLower()) ||
                           s.Name.Contains(query.FullTextSearch.ToLower()) ||
                           s.DomainsList.Contains(query.FullTextSearch.ToLower()) ||
                           s.Description.Contains(query.FullTextSearch.ToLower()));
                }

                if (!String.IsNullOrEmpty(query.Domain))
                {
                    predicate = predicate.And(s => s.DomainsList.Contains(query.Domain));
                }

                // A metadata filter matches applications whose Metadata text holds its "fieldName" and "fieldValues" quoted; any one filter is enough.
                if (query.MetadataObj != null && query.MetadataObj.Count > 0)
                {
                    var pm = PredicateBuilder.New<SystemApplication>(false);
                    // For a filter with fieldName color and fieldValues red, the Metadata text
                    // must contain "color" and "red" with their quotes somewhere in it, not
                    // necessarily next to each other.
                    foreach (var (field, value) in query.MetadataObj.Select(m => ($"\"{m["fieldName"]}\"", $"\"{m["fieldValues"]}\"")))
                        pm = pm.Or(s => s.Metadata.Contains(field) && s.Metadata.Contains(value));
                    predicate = predicate.And(pm);
                }
            }

            return predicate;
        }
    }
}
