/*
 * One join from the queried entity to a referenced entity, LEFT unless changed, keyed by a naming
 * rule.
 */
using System;

namespace Dorm.QueryObject
{
    public class JoinExpression
    {
        public JoinExpression()
        {
            JoinType = JoinType.LEFT;
        }

        public JoinType JoinType { get; set; }
        public Type ForeignEntityType { get; set; }
        public string PropertyName { get; set; }
        public string ParentKeyName {get { return "ID"; } }
        /// <summary>
        /// Foreign key column is the property name plus "ID", so Customer gives CustomerID, which
        /// is matched against the target's ID.
        /// </summary>
        public string ForeignKeyName { get { return PropertyName + "ID"; } }
    }
}
