/*
 * Builds a DELETE statement as text. From and Where return the same object so calls chain, and
 * ToString adds the WHERE part only once a clause is set, inserting it unchanged. For example,
 * From("InvoiceTag").Where("InvoiceID = 4") gives "DELETE FROM InvoiceTag\nWHERE\nInvoiceID =
 * 4\n".
 */
using System.Text;

namespace Dorm.QueryObject
{
    public class Delete
    {
        protected string EntityName { get; set; }
        protected string WhereClause { get; set; }

        public Delete From(string entityName)
        {
            this.EntityName = entityName;
            return this;
        }

        public Delete Where(string whereClause)
        {
            this.WhereClause = whereClause;
            return this;
        }

        public override string ToString()
        {
            var stringBuilder = new StringBuilder();

            stringBuilder.AppendLine("DELETE FROM " + this.EntityName);

            if (this.WhereClause != null)
            {
                stringBuilder.AppendLine("WHERE");
                stringBuilder.AppendLine(this.WhereClause);
            }

            return stringBuilder.ToString();
        }
    }
}
