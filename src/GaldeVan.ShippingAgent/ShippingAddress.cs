using System.Xml.Serialization;

namespace GaldeVan.ShippingAgent
{
    /// <summary>
    /// A generic shipping Destination.
    /// </summary>
    public class ShippingAddress : Address
    {
        /// <summary>
        /// Always written, false included, so there is no unset state.
        /// </summary>
        public bool Residential { get; set ;}
    }
}
