/*
 * Runs the mapper once against a new database. It registers the provider, deletes example.db and
 * creates every mapped table from the generated script. It then saves two customers and five
 * invoices with two lines each, lists with a filter and an order, reads one page, loads one
 * invoice fully and deletes it. The four maps set the schema: Address is a component of Customer,
 * Line references Invoice, and Invoice references Customer and cascades to its Lines. The
 * customers are saved before the invoices that refer to them.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using Dorm;
using Dorm.Maps;
using Dorm.QueryObject;
using SqlServerStandIn;

namespace Example
{
    public class Address
    {
        public string City { get; set; }
    }

    public class Customer
    {
        public long ID { get; set; }
        public string Name { get; set; }
        public Address Address { get; set; }
    }

    public class Line
    {
        public long ID { get; set; }
        public string Product { get; set; }
        public Invoice Invoice { get; set; }
    }

    public class Invoice
    {
        public long ID { get; set; }
        public int Number { get; set; }
        public Customer Customer { get; set; }
        public List<Line> Lines { get; set; }
    }

    public class AddressMap : EntityMap<Address>
    {
        public AddressMap() { Map(x => x.City); }
    }

    public class CustomerMap : EntityMap<Customer>
    {
        public CustomerMap() { Map(x => x.Name); HasComponent(x => x.Address); }
    }

    public class LineMap : EntityMap<Line>
    {
        public LineMap() { Map(x => x.Product); References(x => x.Invoice); }
    }

    public class InvoiceMap : EntityMap<Invoice>
    {
        public InvoiceMap() { Map(x => x.Number); References(x => x.Customer); HasMany(x => x.Lines).Cascade(); }
    }

    public static class Program
    {
        public static void Main()
        {
            // Registered before Database is made, since DataAccess finds its factory through
            // DbProviderFactories.GetFactory by the providerName of the "Database" connection
            // string.
            DbProviderFactories.RegisterFactory("SqlServerStandIn", SqlServerStandInFactory.Instance);
            // The connection string names example.db: a file beside the program, new each run
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            // File.Delete does not throw when the file is absent, so the first run works too.
            File.Delete("example.db");

            using (var db = new Database())
            {
                var script = db.ScriptAll();
                db.ExecuteNonQuery(script);
                // Each table line reads like "CREATE TABLE Invoice (", so the third word after
                // splitting on spaces is the table name.
                Console.WriteLine("Created tables: " + string.Join(", ", script.Split('\n').Where(l => l.StartsWith("CREATE TABLE")).Select(l => l.Split(' ')[2])));

                var ann = new Customer { Name = "Ann", Address = new Address { City = "Oslo" } };
                var bob = new Customer { Name = "Bob", Address = new Address { City = "Bergen" } };
                db.Save(ann);
                db.Save(bob);
                for (int number = 1; number <= 5; number++)
                {
                    // number % 2 sends invoices 2 and 4 to Ann and invoices 1, 3 and 5 to Bob.
                    var invoice = new Invoice { Number = number, Customer = number % 2 == 0 ? ann : bob, Lines = new List<Line> { new Line { Product = "Bolt" }, new Line { Product = "Nut" } } };
                    db.Save(invoice);
                    Console.WriteLine("Saved invoice " + invoice.Number + " with ID " + invoice.ID + " and lines " + string.Join(", ", invoice.Lines.Select(l => l.ID)));
                }

                // The filter reaches Name through the Customer reference, and Ascending false
                // orders DESC, so this prints 4, 2.
                var annsInvoices = db.List(new Query<Invoice>().Filter(x => x.Customer.Name).Equals("Ann").Order(x => x.Number, false));
                Console.WriteLine("Ann's invoices, newest first: " + string.Join(", ", annsInvoices.Select(i => i.Number)));

                long total;
                // PageService fetches the first 2 * 2 = 4 invoices in Number order and skips 2,
                // giving 3, 4, and it counts all 5 into total.
                var page = db.ListPage(new Query<Invoice>().Order(x => x.Number), 2, 2, out total);
                Console.WriteLine("Page 2, two a page: " + string.Join(", ", page.Select(i => i.Number)) + " (" + total + " in all)");

                var first = db.First(new Query<Invoice>().Filter(x => x.Number).Equals(1));
                // Delete removes only the cascaded lines present in the loaded Lines list, so
                // loading first is what takes the two Line rows with invoice 1 and leaves 4
                // invoices and 8 lines.
                db.LoadAll(first);
                Console.WriteLine("Invoice 1 goes to " + first.Customer.Name + " in " + first.Customer.Address.City + " with " + first.Lines.Count + " lines");
                db.Delete(first);
                Console.WriteLine("Deleted invoice 1: " + db.Count(new Query<Invoice>()) + " invoices and " + db.Count(new Query<Line>()) + " lines left");
            }
        }
    }
}
