/*
 * One item's stock count for InventoryResult; a zero Count is left out of the XML.
 */
using System.Xml.Serialization;

namespace GaldeVan.ShippingAgent
{
    public class ItemCount
    {
        public double Count { get; set; }
        [XmlIgnore]
        public bool CountSpecified { get { return Count != 0; } }
        public string ItemId { get; set; }
    }
}
