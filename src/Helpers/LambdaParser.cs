/*
 * Turns a property-selector lambda into the property's name, for the mapping and loading code. A
 * member one level deep, such as x => x.Address.City, yields "Address.City", and any other body
 * shape yields null.
 */
using System;
using System.Linq.Expressions;

namespace Dorm.Helpers
{
    public class LambdaParser
    {
        public static string GetFieldName<T>(Expression<Func<T, object>> expressionTree)
        {
            // Value-type properties boxed to object arrive wrapped in a Convert node, so the
            // member is read from its operand.
            if (expressionTree.Body is UnaryExpression)
            {
                var operand = ((UnaryExpression)expressionTree.Body).Operand as MemberExpression;
                return (operand.Expression is MemberExpression ? ((MemberExpression)operand.Expression).Member.Name + "." : "") + operand.Member.Name;
            }

            if (expressionTree.Body is MemberExpression)
            {

                if (((MemberExpression) expressionTree.Body).Expression is MemberExpression)
                {
                    var innerMember =( ((MemberExpression) expressionTree.Body).Expression as MemberExpression).Member.Name;
                    var member = (expressionTree.Body as MemberExpression).Member.Name;
                    return innerMember +"." + member;
                }


                return ((MemberExpression)expressionTree.Body).Member.Name;
            }

            return null;
        }
    }
}
