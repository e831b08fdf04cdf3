/*
 * Serializable shipment for an order, holding destination, origin warehouse, items, dimensions,
 * rate and tracking providers, and ship date.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace GaldeVan.ShippingAgent
{
    public class Package
    {
        #region Order Item

        /// <summary>
        /// Charges entries are written unwrapped as repeated Charges elements; Items, which lacks
        /// XmlElement, sits inside one wrapper element.
        /// </summary>
        [XmlElement(IsNullable = false)]
        public NamedAmountList Charges { get; set; }
        [XmlElement(IsNullable = false)]
        public string CustomerUrl { get; set; }
        /// <summary>
        /// Destination is a ShippingAddress, which adds a Residential flag, while Warehouse is a
        /// plain Address.
        /// </summary>
        [XmlElement(IsNullable = false)]
        public ShippingAddress Destination { get; set; }
        /// <summary>
        /// Height, Length, Weight and Width are each left out of the XML when zero, through their
        /// Specified properties.
        /// </summary>
        public double Height { get; set; }
        [XmlIgnore]
        public bool HeightSpecified { get { return Height != 0; } }
        [XmlElement(IsNullable = false)]
        public string Instructions { get; set; }
        public List<Item> Items { get; set; }
        public double Length { get; set; }
        [XmlIgnore]
        public bool LengthSpecified { get { return Length != 0; } }
        [XmlElement(IsNullable = false)]
        public string MethodId { get; set; }
        [XmlElement(IsNullable = false)]
        public string MethodName { get; set; }
        [XmlElement(IsNullable = false)]
        public string MerchantUrl { get; set; }
        /// <summary>
        /// OrderId and PackageId together identify the package, matching the two IDs that
        /// GetPackage takes.
        /// </summary>
        public string OrderId { get; set; }
        public string PackageId { get; set; }
        [XmlElement(IsNullable = false)]
        public string RateProviderId { get; set; }
        [XmlElement(IsNullable = false)]
        public string RateProviderName { get; set; }
        public DateTime? ShipDate { get; set; }
        [XmlElement(IsNullable = false)]
        public string TrackingProviderId { get; set; }
        [XmlElement(IsNullable = false)]
        public string TrackingProviderName { get; set; }
        [XmlElement(IsNullable = false)]
        public Address Warehouse { get; set; }
        public double Weight { get; set; }
        [XmlIgnore]
        public bool WeightSpecified { get { return Weight != 0; } }
        public double Width { get; set; }
        [XmlIgnore]
        public bool WidthSpecified { get { return Width != 0; } }

        #endregion
    }
}
