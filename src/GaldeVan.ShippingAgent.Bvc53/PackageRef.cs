/*
 * Carries an order id and a package id together as one XML-serializable reference.
 */
using System;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace GaldeVan.ShippingAgent
{
    [System.Xml.Serialization.XmlType(Namespace = "http://www.codeplex.com/ShippingAgent")]
    public class PackageRef
    {
        /// <summary>
        /// XmlSerializer writes these public fields as child elements in the type's namespace.
        /// </summary>
        public String OrderId;

        public String PackageId;
    }
}
