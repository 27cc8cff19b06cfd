/*
 * Holds one filter condition and renders it as a SQL fragment of column, operator and value. The
 * value goes through Parameter.GetDbValue, except for IN and NOT IN, whose list or subquery text
 * is inserted as given. The result uses the property name directly as the column.
 */
using System;

namespace Dorm.QueryObject
{
    public class FilterExpression
    {
        public string PropertyName { get; set; }

        public FilterOptions Comparison { get; set; }

        public Object CompareValue { get; set; }

        public string Concatenate { get; set; }

        public override string ToString()
        {
            string blurb = string.Empty;

            blurb += this.PropertyName;

            switch (Comparison)
            {
                case FilterOptions.Equals:
                    blurb += " = ";
                    break;

                case FilterOptions.NotEquals:
                    blurb += " <> ";
                    break;

                case FilterOptions.StartsWith:
                    blurb += " LIKE ";
                    break;

                // LIKE patterns are built by SQL string concatenation around the value. EndsWith
                // gives Name LIKE '%' + value, Contains also appends + '%' below, and StartsWith
                // gets only the trailing wildcard.
                case FilterOptions.EndsWith:
                    blurb += " LIKE '%' + ";
                    break;

                case FilterOptions.Contains:
                    blurb += " LIKE '%' + ";
                    break;

                case FilterOptions.IsNull:
                    blurb += " IS NULL ";
                    break;

                case FilterOptions.IsNotNull:
                    blurb += " IS NOT NULL ";
                    break;
                case FilterOptions.GreatherThan:
                    blurb += " > ";
                    break;
                case FilterOptions.GreatherThanOrEqual:
                    blurb += " >= ";
                    break;
                case FilterOptions.LessThan:
                    blurb += " < ";
                    break;
                case FilterOptions.LessThanOrEqual:
                    blurb += " <= ";
                    break;
                case FilterOptions.In:
                    // This opening parenthesis is closed after the list or subquery text in the
                    // value step below.
                    blurb += " IN \r\n(";
                    break;
                case FilterOptions.NotIn:
                    blurb += " NOT IN \r\n(";
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // IsNull and IsNotNull render no value, so any CompareValue left on them is ignored.
            if (Comparison != FilterOptions.IsNull && Comparison != FilterOptions.IsNotNull)
            {
                if (Comparison == FilterOptions.In || Comparison == FilterOptions.NotIn)
                {
                    blurb += CompareValue +")";   
                } else
                {
                    blurb += Parameter.GetDbValue(CompareValue);
                }
                
            }

            if (Comparison == FilterOptions.Contains || Comparison == FilterOptions.StartsWith)
            {
                blurb += " + '%'";
            }

            return blurb;
        }

    }
}
