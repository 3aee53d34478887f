using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GALREVAN.Framework.DB.Extensions;

namespace GALREVAN.Framework.Common.Extensions
{
    public static class IEnumerableExtensions
    {
        /// <summary>
        /// Counts and pages the sequence in memory. currentPage is 1-based. A page size of 0 gives
        /// an infinite page count, which casts to an undefined int. The rows are sorted first, as
        /// Sorting.ApplySort reads the sort text.
        /// </summary>
        public static GALREVAN.Framework.Common.Pagination<T> GetPaged<T>(this IEnumerable<T> source, int currentPage, int pageSize, string sort)
        {
            var result =   new GALREVAN.Framework.Common.Pagination<T>();   
            result.CurrentPage = currentPage;
            result.PageSize = pageSize;
            result.TotalRecords = source.Count();

            // For example, 23 records with page size 10 give 3 pages. Page 3 skips 20 and returns
            // 3 items.
            var pageCount = (double)result.TotalRecords / pageSize;
            result.TotalPages = (int)Math.Ceiling(pageCount);
            int skip = (currentPage - 1) * pageSize;
            result.Content = source.AsQueryable().ApplySort(sort).Skip(skip).Take(pageSize).ToList();
            return result;
        }

        /// <summary>
        /// Get count of List phù hợp với EF - Không cần dùng hàm Count() truyền thống
        /// </summary>
        /// <typeparam name="TSource"></typeparam>
        /// <param name="source"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        public static int Count2<TSource>(this IEnumerable<TSource> source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }
            // Collections report their count directly. Anything else is enumerated once, with
            // checked arithmetic that throws past int.MaxValue.
            if (source is ICollection<TSource> sourceOfT)
            {
                return sourceOfT.Count;
            }
            if (source is ICollection collection)
            {
                return collection.Count;
            }
            int count = 0;
            using IEnumerator<TSource> enumerator = source.GetEnumerator();
            while (enumerator.MoveNext())
            {
                count = checked(count + 1);
            }
            return count;
        }
    }
}
