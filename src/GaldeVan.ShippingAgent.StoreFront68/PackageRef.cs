/*
 * Pairs an order ID with a package ID for XML serialization.
 */
using System.Xml.Serialization;

namespace GaldeVan.ShippingAgent
{
    [XmlType(Namespace = "http://www.codeplex.com/ShippingAgent")]
    public class PackageRef
    {
        public string OrderId;
        public string PackageId;

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to deserialize.
        /// </summary>
        public PackageRef() {}
    }
}
