/*
 * Defines the SOAP contract of a shipping-agent web service as an abstract ASP.NET (ASMX) base
 * class, plus XmlSerializer data types used by some of its results. A concrete subclass supplies
 * the behaviour for each abstract operation. Every operation is document/literal with wrapped
 * parameters, so a request body is one element named after the method, and the parameters are its
 * child elements in the service namespace. The data classes expose only public fields, which
 * XmlSerializer writes as child elements in declaration order.
 */
namespace GaldeVan.ShippingAgent {
    using System.Web.Services;
    using System.ComponentModel;
    using System.Web.Services.Protocols;
    using System;
    using System.Xml.Serialization;
    
    
    /// <summary>
    /// The SOAP action on each method below is this namespace followed by the method name, so
    /// renaming a method here also changes what clients must send.
    /// </summary>
    [System.Web.Services.WebServiceBindingAttribute(Name="ShippingAgentSoap", Namespace="http://www.codeplex.com/ShippingAgent")]
    public abstract class ShippingAgentSoap : System.Web.Services.WebService {
        /// <summary>
        /// Callers page through results by passing a string key and an upper bound on the count;
        /// the returned page carries its own Key and a Remaining count.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.codeplex.com/ShippingAgent/GetNewOrders", RequestNamespace="http://www.codeplex.com/ShippingAgent", ResponseNamespace="http://www.codeplex.com/ShippingAgent", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [System.Web.Services.WebMethodAttribute()]
        public abstract OrderResultsPage GetNewOrders(string pageKey, int maxCount);
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.codeplex.com/ShippingAgent/GetOrder", RequestNamespace="http://www.codeplex.com/ShippingAgent", ResponseNamespace="http://www.codeplex.com/ShippingAgent", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [System.Web.Services.WebMethodAttribute()]
        public abstract OrderResult GetOrder(string orderId);
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.codeplex.com/ShippingAgent/GetOrderInventory", RequestNamespace="http://www.codeplex.com/ShippingAgent", ResponseNamespace="http://www.codeplex.com/ShippingAgent", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [System.Web.Services.WebMethodAttribute()]
        public abstract InventoryResult GetOrderInventory(string orderId);

        /// <summary>
        /// The XmlIgnore'd bool parameters follow the XmlSerializer "Specified" convention. Each
        /// one reports whether its date element was present in the request. An absent date arrives
        /// as default(DateTime), so implementations should check the flag before using the date.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.codeplex.com/ShippingAgent/GetOrdersByRange", RequestNamespace="http://www.codeplex.com/ShippingAgent", ResponseNamespace="http://www.codeplex.com/ShippingAgent", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [System.Web.Services.WebMethodAttribute()]
        public abstract OrderResultsPage GetOrdersByRange(string startOrderNumber, string endOrderNumber, System.DateTime startOrderDate, [System.Xml.Serialization.XmlIgnoreAttribute()] bool startOrderDateSpecified, System.DateTime endOrderDate, [System.Xml.Serialization.XmlIgnoreAttribute()] bool endOrderDateSpecified, string pageKey, int maxCount);

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.codeplex.com/ShippingAgent/GetPackage", RequestNamespace="http://www.codeplex.com/ShippingAgent", ResponseNamespace="http://www.codeplex.com/ShippingAgent", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [System.Web.Services.WebMethodAttribute()]
        public abstract PackageResult GetPackage(string orderId, string packageId);

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.codeplex.com/ShippingAgent/GetTrackingProviders", RequestNamespace="http://www.codeplex.com/ShippingAgent", ResponseNamespace="http://www.codeplex.com/ShippingAgent", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [System.Web.Services.WebMethodAttribute()]
        [return: System.Xml.Serialization.XmlArrayItemAttribute("TrackingProviders", IsNullable=false)]
        public abstract TrackingProvider[] GetTrackingProviders();

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.codeplex.com/ShippingAgent/GetVersion", RequestNamespace="http://www.codeplex.com/ShippingAgent", ResponseNamespace="http://www.codeplex.com/ShippingAgent", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [System.Web.Services.WebMethodAttribute()]
        public abstract string GetVersion();

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.codeplex.com/ShippingAgent/UpdatePackage", RequestNamespace="http://www.codeplex.com/ShippingAgent", ResponseNamespace="http://www.codeplex.com/ShippingAgent", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [System.Web.Services.WebMethodAttribute()]
        public abstract UpdateResult UpdatePackage(Update update);
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.codeplex.com/ShippingAgent")]
    public class OrderResultsPage {
        
        public string Key;
        
        /// <summary>
        /// XmlElement on an array writes each order as a repeated sibling OrderResults element with
        /// no wrapper element. A null array writes nothing, so clients see an absent element rather
        /// than an empty list.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("OrderResults")]
        public OrderResult[] OrderResults;
        
        public int Remaining;
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.codeplex.com/ShippingAgent")]
    public class ItemCount {
        
        /// <summary>
        /// Count is a double, so fractional quantities such as 2.5 serialize as-is.
        /// </summary>
        public double Count;
        
        public string ItemId;
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.codeplex.com/ShippingAgent")]
    public class InventoryResult {
        
        public string Message;
        
        /// <summary>
        /// As with OrderResults, items appear as repeated ItemCounts elements directly under the
        /// result.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("ItemCounts")]
        public ItemCount[] ItemCounts;
        
        /// <summary>
        /// Success is serialized even when false, because bool fields are always written. Message
        /// is omitted when it is null.
        /// </summary>
        public bool Success;
    }
}
