/*
 * Declares field-only XML types for packages: PackagePage groups a Key, an array of PackageRef
 * entries and a Remaining count; PackageItem extends Item with order and package ids; and
 * PackageItemResult wraps one PackageItem with a Message and a Success flag.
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
    public class PackagePage
    {
        public string Key;
        /// <summary>
        /// With IsNullable set to false, XmlSerializer skips null entries in Packages instead of
        /// writing them as nil elements.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItemAttribute(IsNullable = false)]
        public PackageRef[] Packages;
        public int Remaining;
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.codeplex.com/ShippingAgent")]
    public class PackageItemResult
    {
        public string Message;
        public PackageItem Item;
        public bool Success;
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.codeplex.com/ShippingAgent")]
    public class PackageItem : Item
    {
        public string OrderId;
        public string PackageId;
    }
}
