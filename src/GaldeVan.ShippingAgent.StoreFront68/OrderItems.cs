/*
 * Declares two field-only types that XmlSerializer maps to XML: OrderItem extends Item with an
 * OrderId, and OrderItemResult carries one OrderItem with a Message and a Success flag.
 */
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;
using System.Web.SessionState;
using System.Web.Security;
using System.Xml;
using System.Security.Principal;
using System.Diagnostics.CodeAnalysis;
using StoreFrontSecurity;
using System.Xml.Schema;
using System.Xml.Serialization.Advanced;
using Microsoft.CSharp;
using System.CodeDom.Compiler;
using StoreFront.DataAccess;

namespace GaldeVan.ShippingAgent
{
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.codeplex.com/ShippingAgent")]
    public class OrderItem : Item
    {
        public string OrderId;
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.codeplex.com/ShippingAgent")]
    public class OrderItemResult
    {
        public string Message;
        public OrderItem Item;
        /// <summary>
        /// Being a value type, Success is written to the XML even when false.
        /// </summary>
        public bool Success;
    }
}
