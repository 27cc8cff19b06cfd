/*
 * Tests with xUnit how query-object values become SQL Server text: Parameter converts single
 * values to literals, and each filter in a Query<Tag> chain renders its comparison through
 * ToString.
 */
using System;
using System.Globalization;
using System.Linq;
using Dorm.QueryObject;
using Xunit;

namespace Dorm.Tests
{
    public class RuleTests
    {
        [Fact]
        public void ParametersReadBackAsSqlServerLiterals()
        {
            var culture = CultureInfo.CurrentCulture;
            // A comma decimal separator means the expected "12.5" passes only if number formatting
            // ignores the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("") { NumberFormat = { NumberDecimalSeparator = "," } };
            try
            {
                // Traced: null gives NULL, apostrophes are doubled, dates use ISO 8601 to the
                // second, booleans become 1 or 0, and InvoiceStatus.Sent gives its underlying
                // value 1.
                Assert.Equal(new[] { "NULL", "'O''Neil'", "'2024-03-01T10:30:05'", "1", "0", "1", "12.5", "-3" },
                    new object[] { null, "O'Neil", new DateTime(2024, 3, 1, 10, 30, 5), true, false, InvoiceStatus.Sent, 12.5m, -3L }.Select(Parameter.GetDbValue));
                Assert.Equal("'it''s'", new Parameter { PropertyValue = "it's" }.PropertyValue);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void FiltersWriteTheirComparisons()
        {
            var query = new Query<Tag>()
                .Filter(x => x.Name).StartsWith("a").Filter(x => x.Name).EndsWith("b").Filter(x => x.Name).Contains("c")
                .Filter(x => x.Name).IsNotNull().Filter(x => x.ID).LessThanOrEqual(4)
                .Filter(x => x.ID).In(new[] { new Tag { ID = 1 }, new Tag { ID = 2 } }).Filter(x => x.Name).NotIn(new[] { "d", "e" })
                .Filter("Tag.ID").In("SELECT TagID FROM InvoiceTag");

            // The exact text includes the trailing space after IS NOT NULL, the CRLF after IN, and
            // the Tag array rendered as its IDs 1 and 2.
            Assert.Equal(new[]
            {
                "Tag.Name LIKE 'a' + '%'", "Tag.Name LIKE '%' + 'b'", "Tag.Name LIKE '%' + 'c' + '%'", "Tag.Name IS NOT NULL ",
                "Tag.ID <= 4", "Tag.ID IN \r\n(1, 2)", "Tag.Name NOT IN \r\n('d', 'e')", "Tag.ID IN \r\n(SELECT TagID FROM InvoiceTag)",
            }, query.Filters.Select(f => f.ToString()));
        }
    }
}
