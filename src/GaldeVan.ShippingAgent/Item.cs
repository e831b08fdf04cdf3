/*
 * Serializable order line, used in both Order.Items and Package.Items; the manufacturer and the
 * vendor are separate Supplier records.
 */
using System.Xml.Serialization;

namespace GaldeVan.ShippingAgent
{
    public class Item
    {
        #region Customer Data

        [XmlElement(IsNullable = false)]
        public string Code { get; set; }
        [XmlElement(IsNullable = false)]
        public string Description { get; set; }
        /// <summary>
        /// Nullable, so a missing stock level is kept apart from zero.
        /// </summary>
        public double? Inventory { get; set; }
        public string ItemId { get; set; }
        public decimal LineTotal { get; set; }
        /// <summary>
        /// XmlSerializer checks a bool named after a property plus Specified before writing that
        /// property, so a LineTotal of zero is left out; the same rule drops a zero Price and
        /// Quantity.
        /// </summary>
        [XmlIgnore]
        public bool LineTotalSpecified { get { return LineTotal != 0; } }
        [XmlElement(IsNullable = false)]
        public string Location { get; set; }

        [XmlElement(IsNullable = false)]
        public Supplier Manufacturer { get; set; }

        [XmlElement(IsNullable = false)]
        public string Name { get; set; }
        [XmlElement(IsNullable = false)]
        public decimal Price { get; set; }
        [XmlIgnore]
        public bool PriceSpecified { get { return Price != 0; } }
        public double Quantity { get; set; }
        [XmlIgnore]
        public bool QuantitySpecified { get { return Quantity != 0; } }
        public bool Shippable { get; set; }

        [XmlElement(IsNullable = false)]
        public Supplier Vendor { get; set; }

        #endregion
    }
}
