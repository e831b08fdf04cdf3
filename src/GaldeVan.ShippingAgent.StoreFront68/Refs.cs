/*
 * Declares id-only reference classes that build on each other: OrderRef holds an order id,
 * OrderItemRef adds an item id, and PackageItemRef adds a package id as well.
 */
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;
using System.Web.SessionState;
using System.Web.Security;
using System.Xml;
using System.Security.Principal;
using StoreFrontSecurity;
using StoreFront.DataAccess;

namespace GaldeVan.ShippingAgent
{
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.codeplex.com/ShippingAgent")]
    public class OrderRef
    {
        /// <summary>
        /// XmlSerializer leaves out a null OrderId rather than writing an empty element.
        /// </summary>
        public string OrderId;
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.codeplex.com/ShippingAgent")]
    public class OrderItemRef
    {
        public string ItemId;
        public string OrderId;
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.codeplex.com/ShippingAgent")]
    public class PackageItemRef
    {
        public string ItemId;
        public string OrderId;
        public string PackageId;
    }
}
