/*
 * Defines a small invoicing domain of plain classes and, for each class, an EntityMap subclass
 * whose constructor registers that class's properties through inherited calls. Scalar properties
 * go through Map, Address values through HasComponent, and single related entities through
 * References. Collections go through HasMany or HasManyToMany, and Cascade is chained onto both
 * Invoice collections.
 */
using System;
using System.Collections.Generic;
using Dorm.Maps;

namespace Dorm.Tests
{
    /// <summary>
    /// Draft has underlying value 0 and Sent has 1, which is the number RuleTests expects Sent to
    /// read back as.
    /// </summary>
    public enum InvoiceStatus { Draft, Sent }

    public class Address
    {
        public string Street { get; set; }
        public string City { get; set; }
    }

    public class Customer
    {
        public long ID { get; set; }
        public string Name { get; set; }
        public Address Home { get; set; }
    }

    public class Tag
    {
        public long ID { get; set; }
        public string Name { get; set; }
    }

    public class Line
    {
        public long ID { get; set; }
        public string Product { get; set; }
        public short Quantity { get; set; }
        /// <summary>
        /// Back-reference to the owning invoice: LineMap registers this side with References, while
        /// InvoiceMap registers the other side through HasMany on Invoice.Lines.
        /// </summary>
        public Invoice Invoice { get; set; }
    }

    public class Invoice
    {
        public long ID { get; set; }
        public int Number { get; set; }
        public decimal Total { get; set; }
        public bool Paid { get; set; }
        public DateTime Date { get; set; }
        public InvoiceStatus Status { get; set; }
        /// <summary>
        /// A plain string value, distinct from the Tags collection of Tag entities below, so
        /// InvoiceMap maps it with Map rather than as a relation.
        /// </summary>
        public string Tag { get; set; }
        public Customer Buyer { get; set; }
        /// <summary>
        /// ShipTo and InvoiceTo share the Address type, so InvoiceMap registers each with its own
        /// HasComponent call.
        /// </summary>
        public Address ShipTo { get; set; }
        public Address InvoiceTo { get; set; }
        public List<Line> Lines { get; set; }
        public List<Tag> Tags { get; set; }
    }

    public class AddressMap : EntityMap<Address>
    {
        public AddressMap()
        {
            Map(x => x.Street);
            Map(x => x.City);
        }
    }

    public class CustomerMap : EntityMap<Customer>
    {
        public CustomerMap()
        {
            Map(x => x.Name);
            HasComponent(x => x.Home);
        }
    }

    public class TagMap : EntityMap<Tag>
    {
        public TagMap()
        {
            Map(x => x.Name);
        }
    }

    public class LineMap : EntityMap<Line>
    {
        public LineMap()
        {
            Map(x => x.Product);
            Map(x => x.Quantity);
            References(x => x.Invoice);
        }
    }

    public class InvoiceMap : EntityMap<Invoice>
    {
        public InvoiceMap()
        {
            Map(x => x.Number);
            Map(x => x.Total);
            Map(x => x.Paid);
            Map(x => x.Date);
            Map(x => x.Status);
            Map(x => x.Tag);
            References(x => x.Buyer);
            HasComponent(x => x.ShipTo);
            HasComponent(x => x.InvoiceTo);
            HasMany(x => x.Lines).Cascade();
            HasManyToMany(x => x.Tags).Cascade();
        }
    }
}
