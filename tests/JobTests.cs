/*
 * Each test starts from the DatabaseTest fixture: invoice 7 with ID 1, lines Bolt (3) and Nut (5)
 * with IDs 1 and 2, buyer Ann, ship-to Bergen and the tag urgent. Tests add their own rows through
 * SaveInvoice when they need more. SaveInvoice dates an invoice on day number of January 2024 and
 * gives it an empty line list, so Date and Lines filters can tell invoices apart. Numbers reduces
 * a listing to invoice numbers, whose order the asserts compare.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dorm.Maps;
using Dorm.QueryObject;
using Xunit;

namespace Dorm.Tests
{
    /// <summary>
    ///     One test a job of JOBS.md, through Database as a program calls it
    /// </summary>
    public class JobTests : DatabaseTest
    {
        private Invoice SaveInvoice(int number, Customer buyer, string city, params Tag[] tags)
        {
            var saved = new Invoice { Number = number, Date = new DateTime(2024, 1, number), Buyer = buyer, ShipTo = new Address { City = city }, Lines = new List<Line>(), Tags = tags.ToList() };
            this.db.Save(saved);
            return saved;
        }

        private List<int> Numbers(Query<Invoice> query)
        {
            return this.db.List(query).Select(i => i.Number).ToList();
        }

        [Fact]
        public void MapsClassesWithTheirReferencesComponentsAndCascades()
        {
            // The expected order follows the declaration order of the Invoice map, each entry
            // written as type, name and mapping kind; only Lines and Tags carry the cascade flag.
            Assert.Equal(new[]
            {
                "System.Int32 Number (Simple)", "System.Decimal Total (Simple)", "System.Boolean Paid (Simple)",
                "System.DateTime Date (Simple)", "Dorm.Tests.InvoiceStatus Status (Simple)", "System.String Tag (Simple)",
                "Dorm.Tests.Customer Buyer (Reference)", "Dorm.Tests.Address ShipTo (Component)", "Dorm.Tests.Address InvoiceTo (Component)",
                "Dorm.Tests.Line Lines (HasMany) cascade", "Dorm.Tests.Tag Tags (HasManyToMany) cascade",
            }, MapLocator.GetMap<Invoice>().Select(m => m + (m.Cascade ? " cascade" : "")));
        }

        [Fact]
        public void ScriptsTheTablesOfTheMappedEntities()
        {
            // Lines adds no column to Invoice, components are flattened as ShipToStreet and
            // ShipToCity, Buyer becomes BuyerID, and the InvoiceTag link table follows Invoice's
            // own table.
            Assert.Equal(
                "CREATE TABLE Invoice (\n  ID bigint IDENTITY(1,1) PRIMARY KEY\n ,Number int\n ,Total decimal(20)\n ,Paid bit\n" +
                " ,Date smalldatetime\n ,Status int\n ,Tag varchar(200)\n ,BuyerID bigint\n ,ShipToStreet varchar(200)\n ,ShipToCity varchar(200)\n" +
                " ,InvoiceToStreet varchar(200)\n ,InvoiceToCity varchar(200)\n);\n" +
                "CREATE TABLE InvoiceTag (\n  InvoiceID bigint\n ,TagID bigint\n);\n",
                this.db.ScriptTable<Invoice>());
            // Sorted so the assert does not depend on the order in which MapLocator finds the map
            // classes; Address, used only as a component, gets no table.
            var tables = this.db.ScriptAll().Split('\n').Where(l => l.StartsWith("CREATE TABLE")).OrderBy(l => l);
            Assert.Equal(new[] { "CREATE TABLE Customer (", "CREATE TABLE Invoice (", "CREATE TABLE InvoiceTag (", "CREATE TABLE Line (", "CREATE TABLE Tag (" }, tables);
        }

        [Fact]
        public void SavesANewEntityWithItsReferenceComponentChildrenAndLinks()
        {
            var second = new Invoice
            {
                Number = 8, Buyer = this.ann, ShipTo = new Address { Street = "Quay 2", City = "Molde" }, Date = new DateTime(2024, 5, 6),
                Lines = new List<Line> { new Line { Product = "Pin", Quantity = 300 } }, Tags = new List<Tag> { this.urgent, this.export },
            };

            Assert.True(this.db.Save(second));

            Assert.Equal(2, second.ID);
            Assert.Equal(3, second.Lines[0].ID);
            var saved = this.db.First(new Query<Invoice>().GetID(this.invoice.ID).LoadAll());
            // Each value round-trips through its column type, with bit read back as bool,
            // smalldatetime as DateTime and the enum's int as InvoiceStatus; Buyer and ShipTo come
            // back through LoadAll.
            Assert.Equal(new object[] { 7, 120.5m, true, new DateTime(2024, 3, 1, 10, 30, 0), InvoiceStatus.Sent, "Ann", "Dock 4", "Bergen" },
                new object[] { saved.Number, saved.Total, saved.Paid, saved.Date, saved.Status, saved.Buyer.Name, saved.ShipTo.Street, saved.ShipTo.City });
            Assert.Equal(new[] { "Bolt 3", "Nut 5" }, saved.Lines.Select(l => l.Product + " " + l.Quantity));
            Assert.Equal("urgent", saved.Tags.Single().Name);
            var secondSaved = this.db.First(new Query<Invoice>().GetID(second.ID).LoadAll());
            Assert.Equal(new[] { "urgent", "export" }, secondSaved.Tags.Select(t => t.Name));
            // 300 is kept intact; RunsRawSql shows Quantity reads back as a short.
            Assert.Equal(300, secondSaved.Lines[0].Quantity);
        }

        [Fact]
        public void SavesAChangedEntityMergingItsChildren()
        {
            // Changes each kind of mapping at once: a simple value, a cleared reference, an edited
            // child, a removed child, an added child and a replaced link list.
            var loaded = this.db.First(new Query<Invoice>().GetID(this.invoice.ID).LoadAll());
            loaded.Number = 70;
            loaded.Buyer = null;
            loaded.Lines[0].Quantity = 4;
            loaded.Lines.RemoveAt(1);
            loaded.Lines.Add(new Line { Product = "Washer", Quantity = 9 });
            loaded.Tags = new List<Tag> { this.export };

            Assert.True(this.db.Save(loaded));

            var saved = this.db.First(new Query<Invoice>().GetID(this.invoice.ID).LoadAll());
            Assert.Equal(70, saved.Number);
            Assert.Null(saved.Buyer);
            Assert.Equal(new[] { "Bolt 4", "Washer 9" }, saved.Lines.Select(l => l.Product + " " + l.Quantity));
            // Only two Line rows remain in the whole table, so the removed Nut row was deleted
            // rather than left without an invoice.
            Assert.Equal(2, this.db.Count(new Query<Line>()));
            Assert.Equal("export", saved.Tags.Single().Name);
        }

        [Fact]
        public void ListsWithFiltersOnOwnReferencedComponentAndChildProperties()
        {
            var bob = new Customer { Name = "Bob" };
            this.db.Save(bob);
            SaveInvoice(9, bob, "Oslo", this.export);
            SaveInvoice(11, null, "Bergen");
            // The data is now invoice 7 (Ann, ShipTo Bergen, InvoiceTo Molde, March, tag urgent,
            // two lines), 9 (Bob, Oslo, 9 January, tag export) and 11 (no buyer, Bergen, 11
            // January, no tags). Every query orders by Number, so the lists compare in order.
            var order = new Func<Query<Invoice>>(() => new Query<Invoice>().Order(x => x.Number));

            Assert.Equal(new[] { 7 }, Numbers(order().Filter(x => x.Number).Equals(7)));
            Assert.Equal(new[] { 9, 11 }, Numbers(order().Filter(x => x.Number).NotEquals(7)));
            Assert.Equal(new[] { 7, 9 }, Numbers(order().Filter(x => x.Number).LessThan(11)));
            Assert.Equal(new[] { 9, 11 }, Numbers(order().Filter(x => x.Number).GreatherThanOrEqual(9)));
            Assert.Equal(new[] { 7, 11 }, Numbers(order().Filter(x => x.Number).In(new[] { 7, 11 })));
            // Only 9 falls before 10 January: 11 is dated the 11th and 7 is in March.
            Assert.Equal(new[] { 9 }, Numbers(order().Filter(x => x.Date).LessThan(new DateTime(2024, 1, 10))));
            // "b" matches Bob and "GEN" below matches Bergen, so text filters ignore case here.
            Assert.Equal(new[] { 9 }, Numbers(order().Filter(x => x.Buyer.Name).StartsWith("b")));
            // Invoice 11 has no buyer and is not returned either, which leaves only Bob's 9.
            Assert.Equal(new[] { 9 }, Numbers(order().Filter(x => x.Buyer.ID).NotEquals(this.ann.ID)));
            Assert.Equal(new[] { 11 }, Numbers(order().Filter(x => x.Buyer).IsNull()));
            Assert.Equal(new[] { 7, 11 }, Numbers(order().Filter(x => x.ShipTo.City).EndsWith("GEN")));
            Assert.Equal(new[] { 9 }, Numbers(order().Filter(x => x.ShipTo.City).Contains("sl")));
            Assert.Equal(new[] { 7 }, Numbers(order().Filter(x => x.InvoiceTo.City).Equals("Molde")));
            // A child filter finds the parent of the given line: Nut belongs to 7.
            Assert.Equal(new[] { 7 }, Numbers(order().Filter(x => x.Lines).In(new[] { this.invoice.Lines[1] })));
            Assert.Equal(new[] { 9, 11 }, Numbers(order().Filter(x => x.Tags).NotIn(new[] { this.urgent })));
            // IsNull on a many-to-many keeps invoices with no link row; only 11 has no tag.
            Assert.Equal(new[] { 11 }, Numbers(order().Filter(x => x.Tags).IsNull()));
            // The raw Where text applies together with the filter: Number > 7 and Number < 10
            // leaves 9.
            Assert.Equal(new[] { 9 }, Numbers(order().Filter(x => x.Number).GreatherThan(7).Where("Invoice.Number < 10")));
        }

        [Fact]
        public void ListsInOrderAndFindsTheFirstMatch()
        {
            var bob = new Customer { Name = "bob" };
            this.db.Save(bob);
            SaveInvoice(9, bob, "Oslo");
            SaveInvoice(11, this.ann, "Oslo");

            // Buyer names descending put bob's 9 before Ann's 7 and 11, which Number then orders
            // ascending.
            Assert.Equal(new[] { 9, 7, 11 }, Numbers(new Query<Invoice>().Order(x => x.Buyer.Name, false).Order(x => x.Number)));
            Assert.Equal(new[] { 11, 9, 7 }, Numbers(new Query<Invoice>().OrderBy("Number DESC")));
            // Top applies after the order, so it takes the two highest numbers.
            Assert.Equal(new[] { 11, 9 }, Numbers(new Query<Invoice>().OrderBy("Number DESC").Top(2)));
            // Both 9 and 11 ship to Oslo, and the order makes 9 the first match.
            Assert.Equal(9, this.db.First(new Query<Invoice>().Filter(x => x.ShipTo.City).Equals("Oslo").Order(x => x.Number)).Number);
            // No match gives null rather than an exception.
            Assert.Null(this.db.First(new Query<Invoice>().Filter(x => x.Number).Equals(1)));
        }

        [Fact]
        public void CountsAndTellsWhetherAnyOrOneExists()
        {
            Assert.Equal(2, this.db.Count(new Query<Line>()));
            Assert.True(this.db.Any(new Query<Line>().Filter(x => x.Product).Equals("Nut")));
            Assert.False(this.db.Any(new Query<Line>().Filter(x => x.Product).Equals("Gear")));
            // Only ID 1 exists, so ID 2 is reported absent.
            Assert.True(this.db.Exists<Invoice>(this.invoice.ID));
            Assert.False(this.db.Exists<Invoice>(this.invoice.ID + 1));
        }

        [Fact]
        public void LoadsRelatedDataLater()
        {
            var unbought = SaveInvoice(9, null, "Oslo", this.export);
            var found = this.db.List(new Query<Invoice>().Order(x => x.Number));

            // Loading the Buyer reference brings its Home component with it.
            this.db.Load(found[0], x => x.Buyer);
            Assert.Equal("Oslo", found[0].Buyer.Home.City);
            this.db.LoadAll(found);
            // Invoice 7 has its two lines, and 9 has the empty list it was saved with.
            Assert.Equal(new[] { 2, 0 }, found.Select(i => i.Lines.Count));
            Assert.Null(found[1].Buyer);
            Assert.Equal("export", found[1].Tags.Single().Name);

            var withLines = this.db.First(new Query<Invoice>().GetID(this.invoice.ID).Load(x => x.Lines));
            Assert.Equal(2, withLines.Lines.Count);
            // Loading only Lines leaves Tags null, not empty, so null marks a list that was not
            // loaded.
            Assert.Null(withLines.Tags);
            Assert.Equal("export", this.db.First(new Query<Invoice>().GetID(unbought.ID).LoadAll()).Tags.Single().Name);
        }

        [Fact]
        public void DeletesAnEntityAndAllThatAQueryFinds()
        {
            SaveInvoice(9, null, "Oslo", this.urgent);
            var other = new Invoice { Number = 10, Buyer = this.ann, Lines = new List<Line> { new Line { Product = "Cog", Quantity = 1 } } };
            // Invoice 10 has line Cog and no Tags list; 9 has no buyer and links urgent.
            this.db.Save(other);

            // Deleting the loaded invoice 7 removes its lines Bolt and Nut and its urgent link,
            // leaving 9's link as the only InvoiceTag row.
            this.db.Delete(this.db.First(new Query<Invoice>().GetID(this.invoice.ID).LoadAll()));
            Assert.False(this.db.Exists<Invoice>(this.invoice.ID));
            Assert.Equal(new[] { "Cog" }, this.db.List(new Query<Line>()).Select(l => l.Product));
            // COUNT(*) comes back as a long, hence 1L.
            Assert.Equal(1L, this.db.ExecuteScalar("SELECT COUNT(*) FROM InvoiceTag"));

            // Only 10 belongs to Ann now, and its line Cog goes with it.
            this.db.DeleteAll(new Query<Invoice>().Filter(x => x.Buyer.Name).Equals("Ann"));
            Assert.Equal(new[] { 9 }, Numbers(new Query<Invoice>()));
            Assert.Equal(0, this.db.Count(new Query<Line>()));
        }

        [Fact]
        public void DeleteRollsBackItsOwnTransactionWhenAStatementFails()
        {
            // With Line gone, deleting the in-memory invoice, which still holds its two lines,
            // reaches a statement that fails.
            this.db.ExecuteNonQuery("DROP TABLE Line");

            Assert.ThrowsAny<Exception>(() => this.db.Delete(this.invoice));

            // Delete began its own transaction and rolled it back, so the invoice and its link row
            // are still there.
            Assert.True(this.db.Exists<Invoice>(this.invoice.ID));
            Assert.Equal(1L, this.db.ExecuteScalar("SELECT COUNT(*) FROM InvoiceTag"));
        }

        [Fact]
        public void ChecksTheUniquenessOfProperties()
        {
            // An entity counts as unique against itself; "ann" clashes with "Ann" because names
            // compare without regard to case here.
            Assert.True(this.db.IsUnique(this.ann, x => x.Name));
            Assert.False(this.db.IsUnique(new Customer { Name = "ann" }, x => x.Name));
            Assert.True(this.db.IsUnique(new Customer { Name = "Bob" }, x => x.Name));
        }

        [Fact]
        public void ListsOnePageAndTheTotal()
        {
            // Adds invoices 8 to 19, making 13 invoices numbered 7 to 19.
            for (int number = 8; number <= 19; number++)
                SaveInvoice(number, null, "Oslo");
            long total;

            // Page 2 of size 5 skips 7 to 11 and returns 12 to 16, and total counts all 13.
            Assert.Equal(new[] { 12, 13, 14, 15, 16 }, this.db.ListPage(new Query<Invoice>().Order(x => x.Number), 2, 5, out total).Select(i => i.Number));
            Assert.Equal(13, total);
            // The default size of 10 makes page 2 hold 17 to 19.
            Assert.Equal(new[] { 17, 18, 19 }, this.db.ListPage(new Query<Invoice>().Order(x => x.Number), 2, out total).Select(i => i.Number));
            // Only 7 and 8 are below 9, so page 2 is empty while total still reports 2.
            Assert.Empty(this.db.ListPage(new Query<Invoice>().Filter(x => x.Number).LessThan(9), 2, 5, out total));
            Assert.Equal(2, total);
        }

        [Fact]
        public void RunsRawSql()
        {
            // Returns the row count, which is 1 for Nut's line.
            Assert.Equal(1, this.db.ExecuteNonQuery("UPDATE Line SET Quantity = 6 WHERE Product = 'Nut'"));
            // 3 + 6 = 9, and SUM comes back as a long.
            Assert.Equal(9L, this.db.ExecuteScalar("SELECT SUM(Quantity) FROM Line WHERE InvoiceID = " + this.invoice.ID));
            using (var reader = this.db.ExecuteQuery("SELECT Product, Quantity FROM Line ORDER BY ID"))
            {
                Assert.True(reader.Read());
                // The reader returns Quantity's smallint as a short.
                Assert.Equal(new object[] { "Bolt", (short)3 }, new[] { reader["Product"], reader["Quantity"] });
            }
        }

        [Fact]
        public void CommitsOrRollsBackATransactionAndReopensTheConnection()
        {
            // A rolled-back save leaves no tag, while a committed one survives closing and
            // reopening the connection.
            this.db.BeginTransaction();
            this.db.Save(new Tag { Name = "lost" });
            this.db.RollbackTransaction();
            this.db.BeginTransaction();
            this.db.Save(new Tag { Name = "kept" });
            this.db.CommitTransaction();
            this.db.CloseConnection();
            // Any query on a closed connection throws.
            Assert.ThrowsAny<Exception>(() => this.db.Count(new Query<Tag>()));

            this.db.OpenConnection();
            Assert.Equal(new[] { "urgent", "export", "kept" }, this.db.List(new Query<Tag>()).Select(t => t.Name));
        }

        [Fact]
        public void WritesQueryObjectsAsSql()
        {
            // Max still joins Customer under the alias Buyer for the reference, though no filter
            // uses it.
            Assert.Equal("SELECT \nMAX (Number) \nFROM Invoice\nLEFT JOIN Customer Buyer\nON Invoice.BuyerID = Buyer.ID\n",
                new Query<Invoice>().Max(x => x.Number).ToString());
            // Columns are aliased Table_Column, the referenced Invoice's simple columns join the
            // list, the filters are joined with AND and the orders follow the order of the calls.
            Assert.Equal(
                "SELECT \nTOP (3) \n  Line.ID Line_ID\n, Line.Product Line_Product\n, Line.Quantity Line_Quantity\n" +
                ", Invoice.ID Invoice_ID\n, Invoice.Number Invoice_Number\n, Invoice.Total Invoice_Total\n, Invoice.Paid Invoice_Paid\n" +
                ", Invoice.Date Invoice_Date\n, Invoice.Status Invoice_Status\n, Invoice.Tag Invoice_Tag\nFROM Line\nLEFT JOIN Invoice Invoice\nON Line.InvoiceID = Invoice.ID\n" +
                "WHERE\n      Line.Quantity >= 2\n  AND Invoice.Number = 7\nORDER BY\n      Invoice.Number DESC\n     ,Line.Product ASC\n",
                new Query<Line>().Filter(x => x.Quantity).GreatherThanOrEqual(2).Filter(x => x.Invoice.Number).Equals(7)
                    .Order(x => x.Invoice.Number, false).Order(x => x.Product).Top(3).ToString());
            // The quote in O'Neil is doubled, the null Street is left out of the insert, and
            // ReturnID appends SELECT SCOPE_IDENTITY().
            Assert.Equal("INSERT INTO Customer\n (Name\n ,HomeCity\n ) VALUES\n ('O''Neil'\n ,'Cork'\n ) \n SELECT SCOPE_IDENTITY()\n",
                new Insert().Into<Customer>().Values(new Customer { Name = "O'Neil", Home = new Address { City = "Cork" } }).ReturnID().ToString());
            // An update, unlike an insert, writes null component values as NULL.
            Assert.Equal("UPDATE Customer SET\n  Name = 'Eve'\n ,HomeStreet = NULL\n ,HomeCity = NULL\nWHERE\n      ID = 4\n",
                new Update("Customer").Set(new Customer { ID = 4, Name = "Eve", Home = new Address() }).ToString());
            Assert.Equal("DELETE FROM InvoiceTag\nWHERE\nInvoiceID = 4\n", new Delete().From("InvoiceTag").Where("InvoiceID = 4").ToString());
        }
    }
}
