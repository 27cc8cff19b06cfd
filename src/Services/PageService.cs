/*
 * Counts all rows of the query, then fetches its first selectedPage * pageSize rows and skips the
 * rows of earlier pages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dorm.Helpers;
using Dorm.QueryObject;

namespace Dorm.Services
{
    /// <summary>
    ///     Lists one page of a query, pages counting from 1
    /// </summary>
    public class PageService
    {
        public const int DefaultPageSize = 10;

        private readonly DataAccess dataAccess;

        public PageService(DataAccess _dataAccess)
        {
            dataAccess = _dataAccess;
        }

        public List<T> ListPage<T>(Query<T> query, int selectedPage, out Int64 totalRecords)
        {
            return ListPage(query, selectedPage, DefaultPageSize, out totalRecords);
        }

        /// <summary>
        /// Page 2 of size 5 over 13 rows fetches Top(10) and skips 5, giving rows 6 to 10; a page
        /// past the end gives an empty list with the total still set.
        /// </summary>
        public List<T> ListPage<T>(Query<T> query, int selectedPage, int pageSize, out Int64 totalRecords)
        {
            totalRecords = Convert.ToInt64(dataAccess.ExecuteScalar(query.Count().ToString()));
            var firstPages = new FindService(dataAccess).Find(query.Top(selectedPage * pageSize));
            return firstPages.Skip((selectedPage - 1) * pageSize).ToList();
        }
    }
}
