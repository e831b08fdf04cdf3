/*
 * Serializable record of the customer behind an order, carried in Order.Customer; every string
 * except CustomerId has IsNullable = false, so a null value is omitted from the XML.
 */
using System.Web;
using System.Xml.Serialization;

namespace GaldeVan.ShippingAgent
{
    public class Customer
    {
        public string CustomerId { get; set; }
        [XmlElement(IsNullable = false)]
        public string CustomerUrl { get; set; }
        [XmlElement(IsNullable = false)]
        public string Email { get; set; }
        [XmlElement(IsNullable = false)]
        public string FirstName { get; set; }
        [XmlElement(IsNullable = false)]
        public string LastName { get; set; }
        [XmlElement(IsNullable = false)]
        public string MerchantUrl { get; set; }
        [XmlElement(IsNullable = false)]
        public string UserName { get; set; }
    }
}
