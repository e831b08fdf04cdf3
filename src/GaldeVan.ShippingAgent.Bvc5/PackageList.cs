/*
 * Sums, over every item in every package of this list, the quantities that belong to one line
 * item.
 */
using System;
using System.Collections.Generic;


using GaldeVan.ShippingAgent;
using BVSoftware.Bvc5.Core.Shipping;

namespace GaldeVan.ShippingAgent.Bvc5
{
    using Package = BVSoftware.Bvc5.Core.Shipping.Package;
    public class PackageList : List<Package>
    {
        /// <summary>
        /// Returns 0 when nothing matches; a line item split over two packages, with quantities 2
        /// and 3, yields 5.
        /// </summary>
        public decimal GetTotalQuantity(string bvin)
        {
            decimal totalQuantity = 0;
            foreach (Package p in this)
            {
                foreach (PackageItem pi in p.Items)
                {
                    // Letter case is ignored, so IDs that differ only in case count as the same
                    // line item.
                    if (pi.LineItemBvin.Equals(bvin, StringComparison.InvariantCultureIgnoreCase))
                    {
                        totalQuantity += pi.Quantity;
                    }
                }
            }
            return totalQuantity;
        }
    }
}
