/*
 * Renders one ORDER BY term as the property name plus ASC or DESC, for example "Number DESC".
 */
namespace Dorm.QueryObject
{
    public class OrderByExpression
    {
        public string PropertyName { get; set; }

        public bool Ascending { get; set; }

        public override string ToString()
        {
            return this.PropertyName + (this.Ascending ? " ASC" : " DESC");
        }
    }
}
