/*
 * GetOrderInventory response: item counts on success, otherwise Success false and a Message; the
 * counts are written as repeated Inventory elements.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace GaldeVan.ShippingAgent
{
    public class InventoryResult
    {
        [XmlElement(IsNullable = false)]
        public string Message { get; set; }
        [XmlElement(IsNullable = false)]
        public List<ItemCount> Inventory { get; set; }
        public bool Success { get; set; }
    }
}
