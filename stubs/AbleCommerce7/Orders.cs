// Stand-in for AbleCommerce 7's orders (CommerceBuilder.Orders), not the product: see Common.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using CommerceBuilder.Catalog;
using CommerceBuilder.Common;
using CommerceBuilder.Messaging;
using CommerceBuilder.Payments;
using CommerceBuilder.Products;
using CommerceBuilder.Reporting;
using CommerceBuilder.Shipping;
using CommerceBuilder.Users;

namespace CommerceBuilder.Orders
{
    public enum OrderItemType { Product, Shipping, Handling, Tax, Discount, Coupon, GiftWrap, Charge, Credit }

    public enum OrderPaymentStatus { Unspecified, Unpaid, Paid, Problem }

    public enum OrderShipmentStatus { Unspecified, Unshipped, Shipped, NonShippable }

    public class OrderStatus
    {
        public string DisplayName { get; set; }
    }

    public class Order
    {
        public int OrderId { get; set; }
        public DateTime OrderDate { get; set; }
        public int UserId { get; set; }
        public OrderStatus OrderStatus { get; set; } = new OrderStatus();
        public OrderPaymentStatus PaymentStatus { get; set; }
        public OrderShipmentStatus ShipmentStatus { get; set; }
        public string BillToFirstName { get; set; }
        public string BillToLastName { get; set; }
        public string BillToCompany { get; set; }
        public string BillToAddress1 { get; set; }
        public string BillToAddress2 { get; set; }
        public string BillToCity { get; set; }
        public string BillToProvince { get; set; }
        public string BillToPostalCode { get; set; }
        public string BillToCountryCode { get; set; }
        public string BillToPhone { get; set; }
        public string BillToFax { get; set; }
        public string BillToEmail { get; set; }
        public OrderItemCollection Items { get; } = new OrderItemCollection();
        public List<Payment> Payments { get; } = new List<Payment>();
        public List<OrderShipment> Shipments { get; } = new List<OrderShipment>();
        public OrderNoteCollection Notes { get; } = new OrderNoteCollection();

        // The sum of the order's items.
        public LSDecimal TotalCharges
        {
            get { return Items.Sum(i => i.ExtendedPrice.ToDecimal()); }
        }

        public User User
        {
            get { return StandInStore.Data.Users.Find(u => u.UserId == UserId); }
        }
    }

    public class OrderItem
    {
        public int OrderItemId { get; set; }
        public int OrderShipmentId { get; set; }
        public OrderItemType OrderItemType { get; set; }
        public int ProductId { get; set; }
        public string Sku { get; set; }
        public string Name { get; set; }
        public string VariantName { get; set; }
        public LSDecimal Price { get; set; }
        public short Quantity { get; set; }
        public LSDecimal Weight { get; set; }
        public Shippable Shippable { get; set; }
        public int WrapStyleId { get; set; }
        public string GiftMessage { get; set; }

        public LSDecimal ExtendedPrice
        {
            get { return Price.ToDecimal() * Quantity; }
        }

        public Product Product
        {
            get { return StandInStore.Data.Products.Find(p => p.ProductId == ProductId); }
        }

        public WrapStyle WrapStyle
        {
            get { return StandInStore.Data.WrapStyles.Find(w => w.WrapStyleId == WrapStyleId); }
        }
    }

    public class OrderItemCollection : List<OrderItem>
    {
    }

    public class OrderNote
    {
        public OrderNote()
        {
        }

        public OrderNote(int orderId, int userId, DateTime createdDate, string comment, NoteType noteType)
        {
            OrderId = orderId;
            UserId = userId;
            CreatedDate = createdDate;
            Comment = comment;
            NoteType = noteType;
        }

        public int OrderId { get; set; }
        public int UserId { get; set; }
        public DateTime CreatedDate { get; set; }
        public string Comment { get; set; }
        public NoteType NoteType { get; set; }
    }

    // An order's notes; Add puts a note on the order's record, so Save has nothing left to write.
    public class OrderNoteCollection : List<OrderNote>
    {
        public bool Save()
        {
            return true;
        }
    }

    public class OrderShipment
    {
        public int OrderShipmentId { get; set; }
        public int ShipmentNumber { get; set; }
        public int ShipMethodId { get; set; }
        public string ShipMethodName { get; set; }
        public int WarehouseId { get; set; }
        public string ShipMessage { get; set; }
        public DateTime ShipDate { get; set; }
        public string ShipToFirstName { get; set; }
        public string ShipToLastName { get; set; }
        public string ShipToCompany { get; set; }
        public string ShipToAddress1 { get; set; }
        public string ShipToAddress2 { get; set; }
        public string ShipToCity { get; set; }
        public string ShipToProvince { get; set; }
        public string ShipToPostalCode { get; set; }
        public string ShipToCountryCode { get; set; }
        public string ShipToPhone { get; set; }
        public string ShipToFax { get; set; }
        public string ShipToEmail { get; set; }
        public bool ShipToResidence { get; set; }
        public List<TrackingNumber> TrackingNumbers { get; } = new List<TrackingNumber>();

        public bool IsShipped
        {
            get { return ShipDate > DateTime.MinValue; }
        }

        // The order that holds the shipment.
        public Order Order
        {
            get { return StandInStore.Data.Orders.Find(o => o.Shipments.Contains(this)); }
        }

        public int OrderId
        {
            get { return Order == null ? 0 : Order.OrderId; }
        }

        // The order's items that go in this shipment.
        public OrderItemCollection OrderItems
        {
            get
            {
                OrderItemCollection items = new OrderItemCollection();
                items.AddRange(Order.Items.Where(i => i.OrderShipmentId == OrderShipmentId));
                return items;
            }
        }

        public ShipMethod ShipMethod
        {
            get { return StandInStore.Data.ShipMethods.Find(m => m.ShipMethodId == ShipMethodId); }
        }

        public Warehouse Warehouse
        {
            get { return StandInStore.Data.Warehouses.Find(w => w.WarehouseId == WarehouseId); }
        }

        // Numbers the tracking numbers added since the last save; fails for a shipment the store does not hold.
        public SaveResult Save()
        {
            if (Order == null) return SaveResult.Failed;
            // The new numbers stay only in memory and are lost when the site restarts, because
            // this stub writes nothing back to the XML file; AbleCommerce saves the shipment to
            // its database.
            int last = StandInStore.Data.Orders.SelectMany(o => o.Shipments).SelectMany(s => s.TrackingNumbers)
                .Select(t => t.TrackingNumberId).DefaultIfEmpty(0).Max();
            foreach (TrackingNumber trackingNumber in TrackingNumbers)
            {
                trackingNumber.OrderShipmentId = OrderShipmentId;
                if (trackingNumber.TrackingNumberId == 0) trackingNumber.TrackingNumberId = ++last;
            }
            return SaveResult.RecordUpdated;
        }

        // Marks the shipment shipped on the date, and the order shipped once all its shipments are.
        public void Ship(DateTime shipDate)
        {
            ShipDate = shipDate;
            Order order = Order;
            if (order != null && order.Shipments.TrueForAll(s => s.IsShipped))
                order.ShipmentStatus = OrderShipmentStatus.Shipped;
        }
    }

    public static class OrderShipmentDataSource
    {
        /// <summary>
        /// The useCache argument is ignored and the shipment always comes from the in-memory
        /// records, whereas AbleCommerce reads it from its database or cache.
        /// </summary>
        public static OrderShipment Load(int orderShipmentId, bool useCache)
        {
            return StandInStore.Data.Orders.SelectMany(o => o.Shipments)
                .FirstOrDefault(s => s.OrderShipmentId == orderShipmentId);
        }
    }

    public class OrderDataSource
    {
        public static Order Load(int orderId, bool useCache)
        {
            return StandInStore.Data.Orders.Find(o => o.OrderId == orderId);
        }

        // The orders within the criteria's bounds, sorted by "Property [ASC|DESC]".
        public List<Order> Search(OrderSearchCriteria criteria, string sortExpression)
        {
            IEnumerable<Order> orders = StandInStore.Data.Orders.Where(o =>
                (criteria.OrderIdStart == 0 || o.OrderId >= criteria.OrderIdStart)
                && (criteria.OrderIdEnd == 0 || o.OrderId <= criteria.OrderIdEnd)
                && (criteria.OrderDateStart == DateTime.MinValue || o.OrderDate >= criteria.OrderDateStart)
                && (criteria.OrderDateEnd == DateTime.MinValue || o.OrderDate <= criteria.OrderDateEnd));
            if (!string.IsNullOrEmpty(sortExpression))
            {
                string[] parts = sortExpression.Split(' ');
                System.Reflection.PropertyInfo property = typeof(Order).GetProperty(parts[0]);
                if (parts.Length > 1 && parts[1].Equals("DESC", StringComparison.OrdinalIgnoreCase))
                    orders = orders.OrderByDescending(o => property.GetValue(o));
                else
                    orders = orders.OrderBy(o => property.GetValue(o));
            }
            return orders.ToList();
        }
    }
}
