/*
 * Manufacturer or vendor record attached to an Item; a null Email or Name is omitted from the XML.
 */
using System.Xml.Serialization;

namespace GaldeVan.ShippingAgent
{
    public class Supplier
    {
        [XmlElement(IsNullable = false)]
        public string Email { get; set; }
        [XmlElement(IsNullable = false)]
        public string Name { get; set; }
        public string SupplierId { get; set; }
    }
}
