// Stand-in for BV Commerce 5's orders, not the product: see Core.cs.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using BVSoftware.Bvc5.Core.Catalog;
using BVSoftware.Bvc5.Core.Contacts;
using BVSoftware.Bvc5.Core.Membership;
using BVSoftware.Bvc5.Core.Shipping;

namespace BVSoftware.Bvc5.Core.Orders
{
    public enum OrderPaymentStatus { Unknown, Unpaid, PartiallyPaid, Paid, Overpaid }

    public enum OrderShippingStatus { Unknown, Unshipped, PartiallyShipped, FullyShipped, NonShipping }

    public enum OrderNoteType { Private, Public, System }

    public class OrderSearchCriteria
    {
        public bool IsPlaced { get; set; }
        public DateTime StartDate { get; set; } = DateTime.MinValue;
        public DateTime EndDate { get; set; } = DateTime.MaxValue;
        public string OrderNumber { get; set; }
    }

    public class Order
    {
        public string Bvin { get; set; } = string.Empty;
        public string OrderNumber { get; set; }
        public bool IsPlaced { get; set; }
        public DateTime TimeOfOrder { get; set; }
        public string StatusCode { get; set; } = string.Empty;
        public string StatusName { get; set; }
        public string UserID { get; set; }
        public string UserEmail { get; set; }
        public string Instructions { get; set; }
        public decimal GrandTotal { get; set; }
        public decimal HandlingTotal { get; set; }
        public decimal ShippingTotal { get; set; }
        public decimal TaxTotal { get; set; }
        public decimal TaxTotal2 { get; set; }
        public decimal OrderDiscounts { get; set; }
        public decimal ShippingDiscounts { get; set; }
        public OrderPaymentStatus PaymentStatus { get; set; }
        public OrderShippingStatus ShippingStatus { get; set; }
        public string ShippingMethodId { get; set; }
        public string ShippingProviderId { get; set; }
        public string ShippingProviderServiceCode { get; set; }
        public Address BillingAddress { get; set; } = new Address();
        public Address ShippingAddress { get; set; } = new Address();
        public List<LineItem> Items { get; } = new List<LineItem>();
        public List<OrderPayment> Payments { get; } = new List<OrderPayment>();
        public List<OrderNote> Notes { get; } = new List<OrderNote>();

        public UserAccount User
        {
            get { return StandInStore.Find(StandInStore.Data.Users, u => u.Bvin, UserID); }
        }

        public static Order FindByBvin(string bvin)
        {
            return StandInStore.Find(StandInStore.Data.Orders, o => o.Bvin, bvin);
        }

        // Matching orders, oldest first.
        public static Collection<Order> FindByCriteria(OrderSearchCriteria criteria)
        {
            return new Collection<Order>(StandInStore.Data.Orders
                .Where(o => (!criteria.IsPlaced || o.IsPlaced)
                    && o.TimeOfOrder >= criteria.StartDate && o.TimeOfOrder <= criteria.EndDate
                    && (string.IsNullOrEmpty(criteria.OrderNumber) || o.OrderNumber == criteria.OrderNumber))
                .OrderBy(o => o.TimeOfOrder).ThenBy(o => o.OrderNumber).ToList());
        }

        // Records are kept in memory, so an order read from the store is already its record.
        public static bool Update(Order order)
        {
            return StandInStore.Data.Orders.Contains(order);
        }

        public void AddNote(OrderNote note)
        {
            Notes.Add(note);
        }

        public List<Package> FindPackages()
        {
            return StandInStore.Data.Packages.FindAll(p =>
                string.Equals(p.OrderId, Bvin, StringComparison.InvariantCultureIgnoreCase));
        }

        public bool AddPackage(Package package)
        {
            package.OrderId = Bvin;
            // The package is kept only in memory and never written back to the XML file, whereas
            // BV Commerce stores it in its database.
            StandInStore.Data.Packages.Add(package);
            return true;
        }

        // The shippable items, grouped by where they ship from.
        public Collection<ShippingGroup> GetShippingGroups()
        {
            Dictionary<string, ShippingGroup> groups = new Dictionary<string, ShippingGroup>();
            Collection<ShippingGroup> result = new Collection<ShippingGroup>();
            foreach (LineItem item in Items)
            {
                Product product = item.AssociatedProduct;
                if (product == null)
                    throw new InvalidOperationException("Product " + item.ProductId + " no longer exists.");
                if (product.ShippingMode == ShippingMode.NoShipping) continue;
                string from = product.ShippingMode == ShippingMode.ShipFromManufacturer ? "M" + product.ManufacturerId
                    : product.ShippingMode == ShippingMode.ShipFromVendor ? "V" + product.VendorId : "S";
                ShippingGroup group;
                if (!groups.TryGetValue(from, out group))
                {
                    groups.Add(from, group = new ShippingGroup());
                    result.Add(group);
                }
                group.Items.Add(item);
            }
            return result;
        }
    }

    public class LineItem
    {
        public string Bvin { get; set; } = string.Empty;
        public string ProductId { get; set; }
        public string ProductSku { get; set; }
        public string ProductName { get; set; }
        public decimal Quantity { get; set; }
        public decimal QuantityShipped { get; set; }
        public decimal AdjustedPrice { get; set; }
        public decimal LineTotal { get; set; }
        public List<LineItemInput> Inputs { get; } = new List<LineItemInput>();
        public List<LineItemModifier> Modifiers { get; } = new List<LineItemModifier>();

        // Null once the product has been deleted.
        public Product AssociatedProduct
        {
            get { return StandInStore.Data.Products.Find(p => string.Equals(p.Bvin, ProductId, StringComparison.InvariantCultureIgnoreCase)); }
        }

        public static LineItem FindByBvin(string bvin)
        {
            return StandInStore.Find(StandInStore.Data.Orders.SelectMany(o => o.Items), i => i.Bvin, bvin);
        }
    }

    public class LineItemInput
    {
        public string InputName { get; set; }
        public string InputDisplayValue { get; set; }
        public bool DisplayToCustomer { get; set; }
    }

    public class LineItemModifier
    {
        public string ModifierBvin { get; set; }
        public string ModifierName { get; set; }
        // The bvin of the chosen option.
        public string ModifierValue { get; set; }
        public bool DisplayToCustomer { get; set; }
    }

    public class OrderPayment
    {
        public string Bvin { get; set; } = string.Empty;
        public string PaymentMethodName { get; set; }
        public decimal AmountCharged { get; set; }
        public string FriendlyStatus { get; set; }
    }

    public class OrderNote
    {
        public string Note { get; set; }
        public OrderNoteType NoteType { get; set; }
    }
}
