using System.Xml.Serialization;

namespace GaldeVan.ShippingAgent
{
    public class OrderResult
    {
        [XmlElement(IsNullable = false)]
        public string Message { get; set; }
        [XmlElement(IsNullable = false)]
        public Order Order { get; set; }
        /// <summary>
        /// Always written, false included, unlike Message and Order, which are omitted when null.
        /// </summary>
        public bool Success { get; set; }
    }
}
