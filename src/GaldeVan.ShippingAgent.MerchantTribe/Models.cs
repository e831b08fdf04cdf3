/*
 * Plain data classes shaped for System.Xml.Serialization, each bound to the same XML namespace so
 * that orders, packages, updates and inventory counts can be read from and written to that schema.
 * They hold only public fields, because XmlSerializer maps public fields and needs the implicit
 * public parameterless constructors these classes keep. Order and Package nest the shared Address,
 * Item, NamedAmount and Property shapes. OrderResult, PackageResult, UpdateResult and
 * InventoryResult wrap a payload with a Success flag and a Message.
 */
using System;
using System.Xml.Serialization;

namespace GaldeVan.ShippingAgent
{
#region from Standard.wsdl

    /// <summary>
    /// Groups a set of OrderResult entries with a Key string and a Remaining count; the code gives
    /// neither field any behaviour.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.codeplex.com/ShippingAgent")]
    public class OrderResultsPage
    {
        
        public string Key;
        
        /// <summary>
        /// XmlElementAttribute on an array writes each entry as a sibling OrderResults element with
        /// no wrapping element; a null array writes nothing and reads back as null.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("OrderResults")]
        public OrderResult[] OrderResults;
        
        /// <summary>
        /// Value-type fields such as this int have no Specified companion, so they are always
        /// written, as 0 when unset.
        /// </summary>
        public int Remaining;
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.codeplex.com/ShippingAgent")]
    public class OrderResult
    {
        
        /// <summary>
        /// Null string fields are left out of the XML, so a missing Message reads back as null.
        /// </summary>
        public string Message;
        
        public Order Order;
        
        /// <summary>
        /// Always serialized, so an unset result reads as false rather than absent.
        /// </summary>
        public bool Success;
    
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.codeplex.com/ShippingAgent")]
    public class Order
    {
        public Address BillingAddress;
        
        /// <summary>
        /// Charges and Payments share the NamedAmount shape, so a reader must tell them apart by
        /// the element they sit under.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("Charges")]
        public NamedAmount[] Charges;
        
        public Customer Customer;
        
        public string CustomerUrl;
        
        [System.Xml.Serialization.XmlElementAttribute("Items")]
        public Item[] Items;
        
        public string MerchantUrl;
        
        /// <summary>
        /// Always written; an order built without a date emits DateTime.MinValue.
        /// </summary>
        public System.DateTime OrderDate;
        
        public string OrderId;
        
        public string OrderNumber;
        
        public string OrderStatus;
        
        /// <summary>
        /// Money is held as decimal throughout, while weights, sizes and quantities use double.
        /// </summary>
        public decimal OrderTotal;
        
        [System.Xml.Serialization.XmlElementAttribute("Packages")]
        public PackageResult[] Packages;
        
        [System.Xml.Serialization.XmlElementAttribute("Payments")]
        public NamedAmount[] Payments;
        
        public string PaymentStatus;
        
        [System.Xml.Serialization.XmlElementAttribute("Properties")]
        public Property[] Properties;
        
        public string ShippingStatus;
    }

    /// <summary>
    /// XmlInclude lets the serializer accept a ShippingAddress wherever an Address is declared,
    /// marking it with an xsi:type attribute so the Residential flag survives a round trip.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.codeplex.com/ShippingAgent")]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(ShippingAddress))]
    public class Address
    {
        
        public string AddressId;
        
        public string City;
        
        public string Company;
        
        public string Country;
        
        public string Email;
        
        public string Fax;
        
        public string FirstName;
        
        public string LastName;
        
        public string Line1;
        
        public string Line2;
        
        public string Phone;
        
        public string PostalCode;
        
        public string Region;
    }

    /// <summary>
    /// Reports one overall Success and Message and can also carry the affected order and package
    /// results.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.codeplex.com/ShippingAgent")]
    public class UpdateResult
    {
        
        public string Message;
        
        public OrderResult OrderResult;
        
        public PackageResult PackageResult;
        
        public bool Success;
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.codeplex.com/ShippingAgent")]
    public class PackageResult
    {
        
        public string Message;
        
        public Package Package;
        
        public bool Success;
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.codeplex.com/ShippingAgent")]
    public class Package
    {
        
        [System.Xml.Serialization.XmlElementAttribute("Charges")]
        public NamedAmount[] Charges;
        
        public string CustomerUrl;
        
        /// <summary>
        /// Declared as ShippingAddress so Residential travels with the destination; Warehouse below
        /// uses plain Address.
        /// </summary>
        public ShippingAddress Destination;
        
        public double Height;
        
        public string Instructions;
        
        public decimal InsuranceValue;
        
        [System.Xml.Serialization.XmlElementAttribute("Items")]
        public Item[] Items;
        
        public double Length;
        
        public string RateOptionName;
        
        public string MerchantUrl;
        
        public string OrderId;
        
        public string PackageId;
        
        [System.Xml.Serialization.XmlElementAttribute("Properties")]
        public Property[] Properties;
        
        public string RateProviderName;
        
        public System.DateTime ShipDate;

        /// <summary>
        /// XmlSerializer reads a bool named after a field plus "Specified" as that field's presence
        /// flag: ShipDate is written only when this is true and is set true on reading when the
        /// element appears. XmlIgnore keeps the flag itself out of the XML.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()] 
        public bool ShipDateSpecified;
        
        public bool Shipped;
        
        public string TrackingNumber;
        
        public string TrackingProviderId;
        
        public string TrackingProviderName;
        
        public Address Warehouse;
        
        public double Weight;
        
        public double Width;
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.codeplex.com/ShippingAgent")]
    public class NamedAmount
    {
        
        public decimal Amount;
        
        public string Description;
        
        public string Name;
    }

    /// <summary>
    /// Adds only Residential; everything else is inherited from Address.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.codeplex.com/ShippingAgent")]
    public class ShippingAddress : Address
    {
        public bool Residential;
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.codeplex.com/ShippingAgent")]
    public class Item
    {
        
        public string Code;
        
        public string Description;
        
        /// <summary>
        /// Inventory and Quantity are doubles, so fractional counts pass through unchanged.
        /// </summary>
        public double Inventory;
        
        public string ItemId;
        
        public decimal LineTotal;
        
        /// <summary>
        /// Manufacturer and Vendor share the Supplier type.
        /// </summary>
        public Supplier Manufacturer;
        
        public string Name;
        
        public int OrderBy;
        
        public decimal Price;
        
        [System.Xml.Serialization.XmlElementAttribute("Properties")]
        public Property[] Properties;
        
        public double Quantity;
        
        public bool Shippable;
        
        public Supplier Vendor;
        
        public double Weight;
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.codeplex.com/ShippingAgent")]
    public class Supplier
    {
        public string Email;
        
        public string Name;
        
        public string SupplierId;
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.codeplex.com/ShippingAgent")]
    public class Property
    {
        
        public string Name;
        
        public string Value;
    }
    /// <summary>
    /// Carries the fields to change on a package, identified by OrderId and PackageId; the
    /// Specified flags let callers send ShipDate or ShippingCost only when set.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.codeplex.com/ShippingAgent")]
    public class Update
    {
        public ShippingAddress Destination;
        
        public string OrderId;
        
        public string PackageId;
        
        public System.DateTime ShipDate;
        [System.Xml.Serialization.XmlIgnoreAttribute()] 
        public bool ShipDateSpecified;

        public decimal ShippingCost;

        /// <summary>
        /// Without this flag set true, a decimal cost of 0 could not be told apart from no cost
        /// being sent; when it is false the ShippingCost element is left out.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()] 
        public bool ShippingCostSpecified;

        public string TrackingNumber;
        
        public string TrackingProviderId;
    }
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.codeplex.com/ShippingAgent")]
    public class TrackingProvider {
    
        public string Name;
        
        public string TrackingProviderId;
    }
    /// <summary>
    /// Pairs an ItemId with a Count held as double, matching Item.Inventory.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.codeplex.com/ShippingAgent")]
    public class ItemCount {
        public double Count;
        
        public string ItemId;
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.codeplex.com/ShippingAgent")]
    public class InventoryResult {
    
        public string Message;
        /// <summary>
        /// Flat repeated ItemCounts elements, as with the other arrays here.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("ItemCounts")]
        public ItemCount[] ItemCounts;
        
        public bool Success;
    }
    /// <summary>
    /// Carries both a CustomerUrl and a MerchantUrl, which Order and Package also hold alongside
    /// it.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.codeplex.com/ShippingAgent")]
    public class Customer
    {
        
        public string CustomerId;
        
        public string CustomerUrl;
        
        public string Email;
        
        public string FirstName;
        
        public string LastName;
        
        public string MerchantUrl;
        
        public string UserName;
    }
#endregion

}
