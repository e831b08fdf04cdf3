// Stand-in for BV Commerce 5's shipping, not the product: see Core.cs.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Web.UI.WebControls;
using BVSoftware.Bvc5.Core.Catalog;
using BVSoftware.Bvc5.Core.Orders;

namespace BVSoftware.Bvc5.Core.Shipping
{
    public enum ShippingMode { ShipFromSite, ShipFromManufacturer, ShipFromVendor, NoShipping }

    public enum LengthType { Inches, Centimeters }

    public enum WeightType { Pounds, Kilograms }

    public class Package
    {
        public string Bvin { get; set; } = string.Empty;
        public string OrderId { get; set; }
        public string Description { get; set; }
        public bool HasShipped { get; set; }
        public DateTime ShipDate { get; set; }
        public string TrackingNumber { get; set; } = string.Empty;
        public string ShippingProviderId { get; set; } = string.Empty;
        public string ShippingProviderServiceCode { get; set; }
        public decimal Length { get; set; }
        public decimal Width { get; set; }
        public decimal Height { get; set; }
        public LengthType SizeUnits { get; set; }
        public decimal Weight { get; set; }
        public WeightType WeightUnits { get; set; }
        public List<PackageItem> Items { get; } = new List<PackageItem>();
        public CustomPropertyCollection CustomProperties { get; } = new CustomPropertyCollection();

        public static Package FindByBvin(string bvin)
        {
            return StandInStore.Find(StandInStore.Data.Packages, p => p.Bvin, bvin);
        }

        // Records are kept in memory, so a package read from the store is already its record.
        public static bool Update(Package package)
        {
            return StandInStore.Data.Packages.Contains(package);
        }

        // Counts the package's items as shipped and brings the order's shipping status up to date.
        public bool Ship()
        {
            Order order = Order.FindByBvin(OrderId);
            if (HasShipped || order.Bvin.Length == 0) return false;
            foreach (PackageItem packageItem in Items)
            {
                LineItem item = order.Items.Find(i => string.Equals(i.Bvin, packageItem.LineItemBvin, StringComparison.InvariantCultureIgnoreCase));
                if (item != null) item.QuantityShipped += packageItem.Quantity;
            }
            HasShipped = true;
            List<LineItem> shippable = order.Items.FindAll(i => i.AssociatedProduct == null || i.AssociatedProduct.ShippingMode != ShippingMode.NoShipping);
            if (shippable.TrueForAll(i => i.QuantityShipped >= i.Quantity))
                order.ShippingStatus = OrderShippingStatus.FullyShipped;
            else
                order.ShippingStatus = shippable.Exists(i => i.QuantityShipped > 0) ? OrderShippingStatus.PartiallyShipped : OrderShippingStatus.Unshipped;
            return true;
        }
    }

    public class PackageItem
    {
        public PackageItem()
        {
        }

        public PackageItem(string productBvin, string lineItemBvin, decimal quantity)
        {
            ProductBvin = productBvin;
            LineItemBvin = lineItemBvin;
            Quantity = quantity;
        }

        public string ProductBvin { get; set; }
        public string LineItemBvin { get; set; }
        public decimal Quantity { get; set; }
    }

    public class CustomProperty
    {
        public string DeveloperId { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class CustomPropertyCollection : List<CustomProperty>
    {
        public void Add(string developerId, string key, string value)
        {
            Add(new CustomProperty { DeveloperId = developerId, Key = key, Value = value });
        }
    }

    public class ShippingGroup
    {
        public List<LineItem> Items { get; } = new List<LineItem>();
        public decimal Length { get; set; }
        public decimal Width { get; set; }
        public decimal Height { get; set; }
        public decimal Weight { get; set; }

        // One box for the items: as long and wide as the largest product, as high as the products stacked.
        public void GenerateDimensions()
        {
            Length = Width = Height = Weight = 0;
            foreach (LineItem item in Items)
            {
                Product product = item == null ? null : item.AssociatedProduct;
                if (product == null) continue;
                Length = Math.Max(Length, product.Length);
                Width = Math.Max(Width, product.Width);
                Height += product.Height * item.Quantity;
                Weight += product.Weight * item.Quantity;
            }
        }
    }

    public class ServiceCode
    {
        public string Code { get; set; }
        public string Text { get; set; }
    }

    public class ShippingProvider
    {
        public string ProviderId { get; set; }
        public string Name { get; set; }
        public bool SupportsTracking { get; set; }
        public List<ServiceCode> ServiceCodes { get; } = new List<ServiceCode>();

        public Collection<ListItem> ListServiceCodes()
        {
            Collection<ListItem> result = new Collection<ListItem>();
            foreach (ServiceCode code in ServiceCodes)
                result.Add(new ListItem(code.Text, code.Code));
            return result;
        }
    }

    public static class AvailableProviders
    {
        public static List<ShippingProvider> Providers
        {
            get { return StandInStore.Data.ShippingProviders; }
        }

        public static ShippingProvider FindProviderById(string providerId)
        {
            return Providers.Find(p => string.Equals(p.ProviderId, providerId, StringComparison.InvariantCultureIgnoreCase));
        }
    }

    public class ShippingMethod
    {
        public string Bvin { get; set; }
        public string Name { get; set; }

        // Null when there is no such method.
        public static ShippingMethod FindByBvin(string bvin)
        {
            return StandInStore.Data.ShippingMethods.Find(m => string.Equals(m.Bvin, bvin, StringComparison.InvariantCultureIgnoreCase));
        }
    }
}
