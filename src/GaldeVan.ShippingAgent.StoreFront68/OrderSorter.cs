/*
 * Compares OrderResult items by their order's OrderNumber, so a non-generic sort puts them in
 * OrderNumber order.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Collections;
using GaldeVan.ShippingAgent;

namespace GaldeVan.ShippingAgent
{
    public class OrderSorter : IComparer
    {
        public int Compare(object x, object y)
        {
            // Both arguments must be OrderResult: another type throws InvalidCastException, and a
            // null argument throws NullReferenceException.
            return ((OrderResult)x).Order.OrderNumber.CompareTo(((OrderResult)y).Order.OrderNumber);
        }
    }
}
