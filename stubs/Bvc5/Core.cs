// Stand-in for BV Commerce 5, not the product: only the types and members that Shipping Agent's
// BV Commerce 5 agent calls. The store's records live in memory, loaded once from the XML file
// named by the web.config appSettings value Bvc5DataFile (relative to the site folder), or from the
// file given to StandInStore.Load.
using System;
using System.Collections.Generic;
using BVSoftware.Bvc5.Core.Catalog;
using BVSoftware.Bvc5.Core.Contacts;
using BVSoftware.Bvc5.Core.Content;
using BVSoftware.Bvc5.Core.Membership;
using BVSoftware.Bvc5.Core.Orders;
using BVSoftware.Bvc5.Core.Shipping;

namespace BVSoftware.Bvc5.Core
{
    public class StandInStore
    {
        private static StandInStore data;

        public SiteSettings Settings { get; set; } = new SiteSettings();
        public List<Order> Orders { get; } = new List<Order>();
        public List<Package> Packages { get; } = new List<Package>();
        public List<Product> Products { get; } = new List<Product>();
        public List<ProductInventory> Inventories { get; } = new List<ProductInventory>();
        public List<ProductModifier> Modifiers { get; } = new List<ProductModifier>();
        public List<Manufacturer> Manufacturers { get; } = new List<Manufacturer>();
        public List<Vendor> Vendors { get; } = new List<Vendor>();
        public List<Country> Countries { get; } = new List<Country>();
        public List<Region> Regions { get; } = new List<Region>();
        public List<UserAccount> Users { get; } = new List<UserAccount>();
        public List<ShippingMethod> ShippingMethods { get; } = new List<ShippingMethod>();
        public List<ShippingProvider> ShippingProviders { get; } = new List<ShippingProvider>();
        // Workflow runs, recorded as "workflow bvin:order bvin".
        public List<string> WorkflowRuns { get; } = new List<string>();

        public static StandInStore Data
        {
            get { return StandInXml.LoadOnce(ref data, "Bvc5DataFile", Load); }
        }

        public static void Load(string path)
        {
            data = StandInXml.Read<StandInStore>(path);
        }

        // The record with the given bvin, or a new empty one (the agent checks the bvin of what it finds).
        internal static T Find<T>(IEnumerable<T> records, Func<T, string> bvin, string value) where T : new()
        {
            foreach (T record in records)
                if (string.Equals(bvin(record), value, StringComparison.InvariantCultureIgnoreCase))
                    return record;
            return new T();
        }
    }

    public class SiteSettings
    {
        public string SiteStandardRoot { get; set; }
        public string SiteSecureRoot { get; set; }
        public string ContactEmail { get; set; }
        public LengthType SiteShippingLengthType { get; set; }
        public WeightType SiteShippingWeightType { get; set; }
        public Address SiteShippingAddress { get; set; } = new Address();
    }

    public static class WebAppSettings
    {
        public static string SiteStandardRoot => StandInStore.Data.Settings.SiteStandardRoot;
        public static string SiteSecureRoot => StandInStore.Data.Settings.SiteSecureRoot;
        public static string ContactEmail => StandInStore.Data.Settings.ContactEmail;
        public static LengthType SiteShippingLengthType => StandInStore.Data.Settings.SiteShippingLengthType;
        public static WeightType SiteShippingWeightType => StandInStore.Data.Settings.SiteShippingWeightType;
        public static Address SiteShippingAddress => StandInStore.Data.Settings.SiteShippingAddress;
    }
}

namespace BVSoftware.Bvc5.Core.BusinessRules
{
    public class OrderTaskContext
    {
        public Order Order { get; set; }
        public string UserId { get; set; }
    }

    public static class Workflow
    {
        // Running a workflow's tasks is the store's business; the stand-in records the run.
        public static bool RunByBvin(OrderTaskContext context, string workflowBvin)
        {
            StandInStore.Data.WorkflowRuns.Add(workflowBvin + ":" + context.Order.Bvin);
            return true;
        }
    }
}

namespace BVSoftware.Bvc5.Core.Membership
{
    public class UserAccount
    {
        public string Bvin { get; set; } = string.Empty;
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string UserName { get; set; }
    }
}

namespace BVSoftware.Bvc5.Core.Contacts
{
    public class Address
    {
        public string Bvin { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Company { get; set; }
        public string Line1 { get; set; }
        public string Line2 { get; set; }
        public string Line3 { get; set; }
        public string City { get; set; }
        public string RegionBvin { get; set; }
        public string RegionName { get; set; }
        public string CountryBvin { get; set; }
        public string CountryName { get; set; }
        public string PostalCode { get; set; }
        public string Phone { get; set; }
        public string Fax { get; set; }
        public bool Residential { get; set; }
    }

    public class Manufacturer
    {
        public string Bvin { get; set; } = string.Empty;
        public string DisplayName { get; set; }
        public string EmailAddress { get; set; }
        public Address Address { get; set; } = new Address();

        public static Manufacturer FindByBvin(string bvin)
        {
            return StandInStore.Find(StandInStore.Data.Manufacturers, m => m.Bvin, bvin);
        }
    }

    public class Vendor
    {
        public string Bvin { get; set; } = string.Empty;
        public string DisplayName { get; set; }
        public string EmailAddress { get; set; }
        public Address Address { get; set; } = new Address();

        public static Vendor FindByBvin(string bvin)
        {
            return StandInStore.Find(StandInStore.Data.Vendors, v => v.Bvin, bvin);
        }
    }
}

namespace BVSoftware.Bvc5.Core.Content
{
    public class Country
    {
        public string Bvin { get; set; } = string.Empty;
        public string IsoCode { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;

        public static Country FindByBvin(string bvin)
        {
            return StandInStore.Find(StandInStore.Data.Countries, c => c.Bvin, bvin);
        }

        public static Country FindByISOCode(string isoCode)
        {
            return StandInStore.Find(StandInStore.Data.Countries, c => c.IsoCode, isoCode);
        }

        public static List<Country> FindAll()
        {
            return new List<Country>(StandInStore.Data.Countries);
        }
    }

    public class Region
    {
        public string Bvin { get; set; } = string.Empty;
        public string CountryBvin { get; set; }
        public string Abbreviation { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;

        public static List<Region> FindByCountry(string countryBvin)
        {
            return StandInStore.Data.Regions.FindAll(r =>
                string.Equals(r.CountryBvin, countryBvin, StringComparison.InvariantCultureIgnoreCase));
        }
    }
}

namespace BVSoftware.Bvc5.Core.Catalog
{
    public class Product
    {
        public string Bvin { get; set; } = string.Empty;
        public bool TrackInventory { get; set; }
        public ShippingMode ShippingMode { get; set; }
        public string ManufacturerId { get; set; }
        public string VendorId { get; set; }
        public decimal Weight { get; set; }
        public decimal Length { get; set; }
        public decimal Width { get; set; }
        public decimal Height { get; set; }
    }

    public class ProductInventory
    {
        public string ProductBvin { get; set; } = string.Empty;
        public decimal QuantityAvailable { get; set; }

        // Looked up by the product's bvin.
        public static ProductInventory FindByBvin(string productBvin)
        {
            return StandInStore.Find(StandInStore.Data.Inventories, i => i.ProductBvin, productBvin);
        }
    }

    public class ProductModifier
    {
        public string Bvin { get; set; } = string.Empty;
        public List<ProductModifierOption> ModifierOptions { get; } = new List<ProductModifierOption>();

        public static ProductModifier FindByBvin(string bvin)
        {
            return StandInStore.Find(StandInStore.Data.Modifiers, m => m.Bvin, bvin);
        }
    }

    public class ProductModifierOption
    {
        public string Bvin { get; set; } = string.Empty;
        public string DisplayText { get; set; }
    }
}
