/*
 * Reply of GetPackage: a Package on success, otherwise Success false and a Message.
 */
using System.Xml.Serialization;

namespace GaldeVan.ShippingAgent
{
    public class PackageResult
    {
        [XmlElement(IsNullable = false)]
        public string Message { get; set; }
        [XmlElement(IsNullable = false)]
        public Package Package { get; set; }
        public bool Success { get; set; }
    }
}
