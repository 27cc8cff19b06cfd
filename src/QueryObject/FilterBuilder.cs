/*
 * Builds one filter condition for a Query<T> in fluent style. The builder is constructed with the
 * parent query and a property name. Each comparison method stores its operator and value, appends
 * a FilterExpression to the query's Filters, and returns that same query so calls chain. IsNull
 * and IsNotNull store no value, because their rendered SQL has none.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Dorm.QueryObject
{
    public class FilterBuilder<T>
    {
        private Query<T> parentQuery;
        string propertyName;
        FilterOptions filterOption;
        object compareValue;

        public FilterBuilder(Query<T> _parentQuery, string _propertyName)
        {
            this.parentQuery = _parentQuery;
            this.propertyName = _propertyName;
        }

        public Query<T> Equals(Object CompareValue)
        {
            this.filterOption = FilterOptions.Equals;
            this.compareValue = CompareValue;

            return ReturnQuery();
        }

        public Query<T> NotEquals(Object CompareValue)
        {
            this.filterOption = FilterOptions.NotEquals;
            this.compareValue = CompareValue;

            return ReturnQuery();
        }

        public Query<T> StartsWith(Object CompareValue)
        {
            this.filterOption = FilterOptions.StartsWith;
            this.compareValue = CompareValue;

            return ReturnQuery();
        }

        public Query<T> EndsWith(Object CompareValue)
        {
            this.filterOption = FilterOptions.EndsWith;
            this.compareValue = CompareValue;

            return ReturnQuery();
        }

        public Query<T> Contains(Object CompareValue)
        {
            this.filterOption = FilterOptions.Contains;
            this.compareValue = CompareValue;

            return ReturnQuery();
        }

        public Query<T> IsNull()
        {
            this.filterOption = FilterOptions.IsNull;

            return ReturnQuery();
        }

        public Query<T> IsNotNull()
        {
            this.filterOption = FilterOptions.IsNotNull;

            return ReturnQuery();
        }

        public Query<T> GreatherThan(object CompareValue)
        {
            this.filterOption = FilterOptions.GreatherThan;
            this.compareValue = CompareValue;

            return ReturnQuery();
        }

        public Query<T> GreatherThanOrEqual(object CompareValue)
        {
            this.filterOption = FilterOptions.GreatherThanOrEqual;
            this.compareValue = CompareValue;

            return ReturnQuery();
        }

        public Query<T> LessThan(object CompareValue)
        {
            this.filterOption = FilterOptions.LessThan;
            this.compareValue = CompareValue;

            return ReturnQuery();
        }

        public Query<T> LessThanOrEqual(object CompareValue)
        {
            this.filterOption = FilterOptions.LessThanOrEqual;
            this.compareValue = CompareValue;

            return ReturnQuery();
        }

        /// <summary>
        /// The text is placed inside the IN parentheses by FilterExpression as given, without going
        /// through GetDbValue.
        /// </summary>
        public Query<T> In(String subQuery)
        {
            this.filterOption = FilterOptions.In;
            this.compareValue = subQuery;

            return ReturnQuery();
        }

        /// <summary>
        /// Builds a comma-separated list. An item with an ID property contributes that ID, and any
        /// other item contributes itself, each passed through Parameter.GetDbValue. For entities
        /// with IDs 5 and 7, the two converted IDs are joined by ", " and the trailing ", " is cut
        /// off.
        /// </summary>
        public Query<T> In(IEnumerable compareValues)
        {
            foreach (var x in compareValues)
            {
                if (x.GetType().GetProperty("ID") != null)
                {
                    this.compareValue += Parameter.GetDbValue(x.GetType().GetProperty("ID").GetValue(x,null)) + ", ";
                }
                else
                {
                    this.compareValue += Parameter.GetDbValue(x) + ", ";
                }
            }

            // An empty sequence leaves compareValue null, so a subquery that returns no rows is
            // used instead. IN over it matches nothing and keeps the SQL valid, which an empty IN
            // () would not.
            this.compareValue = this.compareValue == null ? "SELECT NULL WHERE 1 = 0" : this.compareValue.ToString().Remove(this.compareValue.ToString().Length - 2, 2);
            this.filterOption = FilterOptions.In;
            
            return ReturnQuery();
        }

        public Query<T> NotIn(String subQuery)
        {
            this.filterOption = FilterOptions.NotIn;
            this.compareValue = subQuery;

            return ReturnQuery();
        }

        public Query<T> NotIn(IEnumerable compareValues)
        {
            foreach (var x in compareValues)
            {
                if (x.GetType().GetProperty("ID") != null)
                {
                    this.compareValue += Parameter.GetDbValue(x.GetType().GetProperty("ID").GetValue(x, null)) + ", ";
                }
                else
                {
                    this.compareValue += Parameter.GetDbValue(x) + ", ";
                }
            }

            // With an empty sequence, NOT IN over the empty subquery is true for every row, so
            // this filter excludes nothing.
            this.compareValue = this.compareValue == null ? "SELECT NULL WHERE 1 = 0" : this.compareValue.ToString().Remove(this.compareValue.ToString().Length - 2, 2);

            this.filterOption = FilterOptions.NotIn;

            return ReturnQuery();
        }

        /// <summary>
        /// Creates the Filters list on first use, then appends. Every comparison call adds a new
        /// entry, so two comparison calls on one builder add two expressions.
        /// </summary>
        private Query<T> ReturnQuery()
        {
            if (this.parentQuery.Filters == null)
            {
                this.parentQuery.Filters = new List<FilterExpression>();
            }

            var expression = new FilterExpression
                {
                    PropertyName = this.propertyName,
                    CompareValue = this.compareValue,
                    Comparison = this.filterOption,
                };
            this.parentQuery.Filters.Add(expression);

            return parentQuery;

        }
    }
}
