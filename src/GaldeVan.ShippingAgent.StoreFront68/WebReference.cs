/*
 * Defines the XML data types exchanged with a SOAP web service: a Credentials header sent with
 * calls, order, item, package and update records, and lookup types for providers, statuses, order
 * pages and feature flags. Every type uses one shared XML namespace, so XmlSerializer writes each
 * public field as a child element in that namespace. Replies come wrapped: UpdateResult,
 * OrderResult, ItemResult and PackageResult each pair a Success flag and a Message with their
 * payload. Order and Package nest these wrappers instead of bare items, so every nested entry
 * carries its own outcome. The types hold no logic; all behavior comes from the serializer
 * attributes.
 */
using System.Xml.Serialization;
using System.Web.Services.Protocols;
using System;
using System.ComponentModel;

namespace GaldeVan.ShippingAgent {
    /// <summary>
    /// XmlRoot is needed because a SOAP header is serialized as a standalone element rather than as
    /// a field of another type.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://www.codeplex.com/ShippingAgent", IsNullable=false)]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.codeplex.com/ShippingAgent")]
    public class Credentials : System.Web.Services.Protocols.SoapHeader {
        public string Username;
        
        public string Password;
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.codeplex.com/ShippingAgent")]
    public class UpdateResult {
        public string Message;
        
        public OrderResult OrderResult;
        
        public PackageResult PackageResult;
        
        /// <summary>
        /// Success is a value type, so it is always written; if the element is missing on read, it
        /// stays false.
        /// </summary>
        public bool Success;
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.codeplex.com/ShippingAgent")]
    public class OrderResult {
        public string Message;
        
        public Order Order;
        
        public bool Success;
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.codeplex.com/ShippingAgent")]
    public class Order {
        /// <summary>
        /// The declared type is Address, but because of the XmlInclude on Address, a
        /// ShippingAddress can also appear here, tagged with xsi:type.
        /// </summary>
        public Address BillingAddress;
        
        /// <summary>
        /// IsNullable=false on the array items means a null entry is skipped rather than written as
        /// an xsi:nil element. The other arrays in these types follow the same rule.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItemAttribute(IsNullable=false)]
        public NamedAmount[] Charges;
        
        public Customer Customer;
        
        public string CustomerUrl;
        
        [System.Xml.Serialization.XmlArrayItemAttribute(IsNullable=false)]
        public ItemResult[] Items;
        
        /// <summary>
        /// The DateTime fields here have no Specified partner, so they are always written, as
        /// DateTime.MinValue if they were never set.
        /// </summary>
        public System.DateTime LastUpdated;
        
        public string MerchantUrl;
        
        public System.DateTime OrderDate;
        
        public string OrderId;
        
        public string OrderNumber;
        
        public string OrderStatus;
        
        /// <summary>
        /// Money fields such as this one are decimal, while weights, dimensions and quantities
        /// elsewhere are double.
        /// </summary>
        public decimal OrderTotal;
        
        [System.Xml.Serialization.XmlArrayItemAttribute(IsNullable=false)]
        public PackageResult[] Packages;
        
        [System.Xml.Serialization.XmlArrayItemAttribute(IsNullable=false)]
        public NamedAmount[] Payments;
        
        public string PaymentStatus;
        
        [System.Xml.Serialization.XmlArrayItemAttribute(IsNullable=false)]
        public Property[] Properties;
        
        public string ShippingStatus;
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.codeplex.com/ShippingAgent")]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(ShippingAddress))]
    public class Address {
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

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.codeplex.com/ShippingAgent")]
    public class ShippingAddress : Address {
        /// <summary>
        /// Residential exists only on the derived type; Package.Destination and Update.Destination
        /// declare ShippingAddress directly.
        /// </summary>
        public bool Residential;
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.codeplex.com/ShippingAgent")]
    public class NamedAmount {
        public decimal Amount;
        
        public string Description;
        
        public string Name;
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.codeplex.com/ShippingAgent")]
    public class Customer {
        public string CustomerId;
        
        public string CustomerUrl;
        
        public string Email;
        
        public string FirstName;
        
        public string LastName;
        
        public string MerchantUrl;
        
        public string UserName;
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.codeplex.com/ShippingAgent")]
    public class ItemResult {
        public string Message;
        
        public Item Item;
        
        public bool Success;
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.codeplex.com/ShippingAgent")]
    public class Item {
        public string Code;
        
        /// <summary>
        /// Inventory and Quantity are double, so fractional amounts such as 2.5 survive the round
        /// trip.
        /// </summary>
        public double Inventory;
        
        public string ItemId;
        
        public decimal LineTotal;
        
        /// <summary>
        /// Manufacturer and Vendor share the Supplier type and are independent references, either
        /// of which may be null and then omitted.
        /// </summary>
        public Supplier Manufacturer;
        
        public string Name;
        
        public decimal Price;
        
        [System.Xml.Serialization.XmlArrayItemAttribute(IsNullable=false)]
        public Property[] Properties;
        
        public double Quantity;
        
        public bool Shippable;
        
        public Supplier Vendor;
        
        public double Weight;
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.codeplex.com/ShippingAgent")]
    public class Supplier {
        public string Email;
        
        public string Name;
        
        public string SupplierId;
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.codeplex.com/ShippingAgent")]
    public class Property {
        public string Name;
        
        public string Value;
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.codeplex.com/ShippingAgent")]
    public class PackageResult {
        public string Message;
        
        public Package Package;
        
        public bool Success;
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.codeplex.com/ShippingAgent")]
    public class Package {
        [System.Xml.Serialization.XmlArrayItemAttribute(IsNullable=false)]
        public NamedAmount[] Charges;
        
        public string CustomerUrl;
        
        public ShippingAddress Destination;
        
        public double Height;
        
        public string Instructions;
        
        public decimal InsuranceValue;
        
        [System.Xml.Serialization.XmlArrayItemAttribute(IsNullable=false)]
        public ItemResult[] Items;
        
        public double Length;
        
        public string RateOptionName;
        
        public string MerchantUrl;
        
        public string OrderId;
        
        public string PackageId;
        
        [System.Xml.Serialization.XmlArrayItemAttribute(IsNullable=false)]
        public Property[] Properties;
        
        public string RateProviderName;
        
        public System.DateTime ShipDate;
        
        /// <summary>
        /// XmlSerializer pairs this with ShipDate by name. When it is false, ShipDate is left out
        /// on write. On read, it becomes true only if a ShipDate element was present. For example,
        /// an unshipped package with this flag false produces no ShipDate element at all.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool ShipDateSpecified;
        
        public bool Shipped;
        
        public string TrackingNumber;
        
        public string TrackingProviderId;
        
        public string TrackingProviderName;
        
        /// <summary>
        /// Warehouse is typed Address, so through the XmlInclude it may also arrive as a
        /// ShippingAddress.
        /// </summary>
        public Address Warehouse;
        
        public double Weight;
        
        public double Width;
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.codeplex.com/ShippingAgent")]
    public class Update {
        public ShippingAddress Destination;
        
        public string OrderId;
        
        public string PackageId;
        
        public System.DateTime ShipDate;
        
        /// <summary>
        /// When false, ShipDate is not sent, so a default DateTime is not transmitted as if it were
        /// a real date.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool ShipDateSpecified;
        
        public decimal ShippingCost;
        
        /// <summary>
        /// When false, ShippingCost is omitted. This keeps an unset cost apart from an explicit
        /// 0.00, which a decimal alone could not express.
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

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.codeplex.com/ShippingAgent")]
    public class RateProvider {
        public string Name;
        
        /// <summary>
        /// Each string becomes a Name element, so two options serialize as a RateOptions element
        /// holding two Name children.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItemAttribute("Name", IsNullable=false)]
        public string[] RateOptions;
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.codeplex.com/ShippingAgent")]
    public class PaymentStatus {
        public string Name;
        
        public string PaymentStatusId;
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.codeplex.com/ShippingAgent")]
    public class OrderStatus {
        public string Name;
        
        public string OrderStatusId;
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.codeplex.com/ShippingAgent")]
    public class OrderPage {
        public string Key;
        
        /// <summary>
        /// Each string becomes an OrderId element inside Orders, so a page carries identifiers
        /// only, not full Order records.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItemAttribute("OrderId", IsNullable=false)]
        public string[] Orders;
        
        /// <summary>
        /// Remaining is an int with no Specified partner, so it is always written and reads as 0
        /// when absent.
        /// </summary>
        public int Remaining;
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.codeplex.com/ShippingAgent")]
    public class Features {
        public bool CanSearchByOrderDate;
        
        public bool CanSearchByOrderNumber;
        
        public bool CanSearchByOrderStatus;
        
        public bool CanSearchByPaymentStatus;
        
        public bool CanSetOrderStatus;
    }
}
