/*
 * Plain data class for a postal and contact address that XmlSerializer writes as XML for the web
 * service. ShippingAddress extends it, and Package uses it directly as the warehouse. Each string
 * except AddressId carries XmlElement(IsNullable = false), so a null value is left out of the
 * output instead of being written as an element marked nil.
 */
using System.Xml.Serialization;

namespace GaldeVan.ShippingAgent
{
    /// <summary>
    /// A generic shipping Destination.
    /// </summary>
    public class Address
    {
        public string AddressId { get; set ;}
        [XmlElement(IsNullable = false)]
        public string City { get; set; }
        [XmlElement(IsNullable = false)]
        public string Company { get; set; }
        [XmlElement(IsNullable = false)]
        public string Country { get; set; }
        [XmlElement(IsNullable = false)]
        public string Email { get; set; }
        [XmlElement(IsNullable = false)]
        public string Fax { get; set; }
        [XmlElement(IsNullable = false)]
        public string FirstName { get; set; }
        [XmlElement(IsNullable = false)]
        public string LastName { get; set; }
        [XmlElement(IsNullable = false)]
        public string Line1 { get; set; }
        [XmlElement(IsNullable = false)]
        public string Line2 { get; set; }
        [XmlElement(IsNullable = false)]
        public string Phone { get; set; }
        [XmlElement(IsNullable = false)]
        public string PostalCode { get; set; }
        [XmlElement(IsNullable = false)]
        public string Region { get; set; }
    }
}
