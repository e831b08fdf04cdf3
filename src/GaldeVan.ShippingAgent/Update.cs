/*
 * Input to UpdatePackage; OrderId and PackageId must be non-empty, or the call returns a failure
 * result.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace GaldeVan.ShippingAgent
{
    public class Update
    {
        [XmlElement(IsNullable = false)]
        public ShippingAddress Destination { get; set; }
        public string OrderId { get; set; }
        public DateTime? ShipDate { get; set; }
        public string PackageId { get; set; }
        public decimal? ShippingCost { get; set; }
        /// <summary>
        /// TrackingNumbers is written as repeated TrackingNumbers elements.
        /// </summary>
        [XmlElement(IsNullable = false)]
        public List<string> TrackingNumbers { get; set; }
        [XmlElement(IsNullable = false)]
        public string TrackingProviderId { get; set; }
    }
}
