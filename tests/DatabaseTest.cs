/*
 * Every test uses the same tests.db file, so the assembly turns off parallel runs. The static
 * constructor registers the provider once, before any Database opens. Each test's constructor
 * rebuilds the file and the fixture rows, and Dispose releases the Database afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using SqlServerStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dorm.Tests
{
    /// <summary>
    ///     Each test starts on an empty database, its tables made by ScriptAll, and a customer, two tags and an invoice saved
    /// </summary>
    public abstract class DatabaseTest : IDisposable
    {
        protected readonly Database db;
        protected readonly Customer ann;
        protected readonly Tag urgent;
        protected readonly Tag export;
        protected readonly Invoice invoice;

        static DatabaseTest()
        {
            DbProviderFactories.RegisterFactory("SqlServerStandIn", SqlServerStandInFactory.Instance);
        }

        protected DatabaseTest()
        {
            // File.Delete ignores a missing file, and a new file restarts every identity, so each
            // test sees the same IDs.
            File.Delete("tests.db");
            this.db = new Database();
            this.db.ExecuteNonQuery(this.db.ScriptAll());

            this.ann = new Customer { Name = "Ann", Home = new Address { Street = "Main St 1", City = "Oslo" } };
            this.urgent = new Tag { Name = "urgent" };
            this.export = new Tag { Name = "export" };
            this.db.Save(this.ann);
            this.db.Save(this.urgent);
            this.db.Save(this.export);
            // The invoice touches every mapping kind: simple values of five types, the Buyer
            // reference, two Address components (InvoiceTo without a Street), cascaded lines and
            // one tag link.
            this.invoice = new Invoice
            {
                Number = 7,
                Total = 120.5m,
                Paid = true,
                Date = new DateTime(2024, 3, 1, 10, 30, 0),
                Status = InvoiceStatus.Sent,
                Buyer = this.ann,
                ShipTo = new Address { Street = "Dock 4", City = "Bergen" },
                InvoiceTo = new Address { City = "Molde" },
                Lines = new List<Line> { new Line { Product = "Bolt", Quantity = 3 }, new Line { Product = "Nut", Quantity = 5 } },
                Tags = new List<Tag> { this.urgent },
            };
            // Saved after ann and urgent, which it refers to, it gets ID 1 and its lines get IDs 1
            // and 2.
            this.db.Save(this.invoice);
        }

        public void Dispose()
        {
            this.db.Dispose();
        }
    }
}
