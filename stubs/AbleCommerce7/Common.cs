// Stand-in for AbleCommerce 7 (CommerceBuilder), not the product: only the types and members that
// Shipping Agent's AbleCommerce 7 agent calls. The store's records live in memory, loaded once from
// the XML file named by the web.config appSettings value AbleCommerce7DataFile (relative to the
// site folder), or from the file given to StandInStore.Load.
using System;
using System.Collections.Generic;
using CommerceBuilder.Catalog;
using CommerceBuilder.Orders;
using CommerceBuilder.Products;
using CommerceBuilder.Shipping;
using CommerceBuilder.Stores;
using CommerceBuilder.Users;
using CommerceBuilder.Utility;

namespace CommerceBuilder.Common
{
    public class StandInStore
    {
        private static StandInStore data;

        public Store Store { get; set; } = new Store();
        public List<Order> Orders { get; } = new List<Order>();
        public List<User> Users { get; } = new List<User>();
        public List<Product> Products { get; } = new List<Product>();
        public List<Manufacturer> Manufacturers { get; } = new List<Manufacturer>();
        public List<Vendor> Vendors { get; } = new List<Vendor>();
        public List<WrapStyle> WrapStyles { get; } = new List<WrapStyle>();
        public List<ShipGateway> ShipGateways { get; } = new List<ShipGateway>();
        public List<ShipMethod> ShipMethods { get; } = new List<ShipMethod>();
        public List<Warehouse> Warehouses { get; } = new List<Warehouse>();

        public static StandInStore Data
        {
            get { return StandInXml.LoadOnce(ref data, "AbleCommerce7DataFile", Load); }
        }

        public static void Load(string path)
        {
            data = StandInXml.Read<StandInStore>(path);
        }
    }

    public enum SaveResult { Failed, NotDirty, RecordInserted, RecordUpdated }

    // The store's money and weight values.
    public struct LSDecimal
    {
        private readonly decimal value;

        public LSDecimal(decimal value)
        {
            this.value = value;
        }

        public static implicit operator LSDecimal(decimal value)
        {
            return new LSDecimal(value);
        }

        public decimal ToDecimal()
        {
            return value;
        }

        public double ToDouble()
        {
            return (double)value;
        }
    }

    public class Token
    {
        public static Token Instance { get; } = new Token();

        public Store Store
        {
            get { return StandInStore.Data.Store; }
        }
    }
}

namespace CommerceBuilder.Stores
{
    public class Store
    {
        public string StoreUrl { get; set; }
        public bool EnableInventory { get; set; }
        public WeightUnit WeightUnit { get; set; }
        public StoreSettings Settings { get; set; } = new StoreSettings();
    }

    public class StoreSettings
    {
        public bool SSLEnabled { get; set; }
    }
}

namespace CommerceBuilder.Utility
{
    public enum WeightUnit { Pounds, Ounces, Kilograms, Grams }

    public static class LocaleHelper
    {
        public static Common.LSDecimal ConvertWeight(WeightUnit from, Common.LSDecimal weight, WeightUnit to)
        {
            return weight.ToDecimal() * Grams(from) / Grams(to);
        }

        private static decimal Grams(WeightUnit unit)
        {
            switch (unit)
            {
                case WeightUnit.Pounds: return 453.59237m;
                case WeightUnit.Ounces: return 28.349523125m;
                case WeightUnit.Kilograms: return 1000m;
                default: return 1m;
            }
        }
    }
}

namespace CommerceBuilder.Users
{
    public class User
    {
        public int UserId { get; set; }
        public string UserName { get; set; }
        public string Email { get; set; }
        public Address PrimaryAddress { get; set; }
    }

    public class Address
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }
}

namespace CommerceBuilder.Catalog
{
    public class WrapStyle
    {
        public int WrapStyleId { get; set; }
        public string Name { get; set; }
    }
}

namespace CommerceBuilder.Products
{
    public enum InventoryMode { None, Product, Variant }

    public class Product
    {
        public int ProductId { get; set; }
        public InventoryMode InventoryMode { get; set; }
        public int InStock { get; set; }
        public int ManufacturerId { get; set; }
        public int VendorId { get; set; }

        public Manufacturer Manufacturer
        {
            get { return Common.StandInStore.Data.Manufacturers.Find(m => m.ManufacturerId == ManufacturerId); }
        }

        public Vendor Vendor
        {
            get { return Common.StandInStore.Data.Vendors.Find(v => v.VendorId == VendorId); }
        }
    }

    public class Manufacturer
    {
        public int ManufacturerId { get; set; }
        public string Name { get; set; }
    }

    public class Vendor
    {
        public int VendorId { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
    }
}

namespace CommerceBuilder.Payments
{
    public enum PaymentStatus { Unprocessed, Authorized, Captured, Refunded, Void }

    public class Payment
    {
        public string PaymentMethodName { get; set; }
        public Common.LSDecimal Amount { get; set; }
        public string ReferenceNumber { get; set; }
        public PaymentStatus PaymentStatus { get; set; }
    }
}

namespace CommerceBuilder.Messaging
{
    public enum NoteType { Public, Private, SystemPublic, SystemPrivate }
}

namespace CommerceBuilder.Reporting
{
    // Unset bounds are 0 and DateTime.MinValue.
    public class OrderSearchCriteria
    {
        public int OrderIdStart { get; set; }
        public int OrderIdEnd { get; set; }
        public DateTime OrderDateStart { get; set; }
        public DateTime OrderDateEnd { get; set; }
    }
}
