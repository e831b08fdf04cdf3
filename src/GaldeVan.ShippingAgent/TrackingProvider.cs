/*
 * One entry in the GetTrackingProviders list: an ID and a display name.
 */
using System.Web;
using System.Xml.Serialization;

namespace GaldeVan.ShippingAgent
{
    public class TrackingProvider
    {
        [XmlElement(IsNullable = false)]
        public string Name { get; set; }
        public string TrackingProviderId { get; set; }
    }
}
