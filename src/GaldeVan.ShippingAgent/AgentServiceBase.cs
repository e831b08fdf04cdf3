/*
 * Abstract ASMX web service base that exposes order, inventory, package and tracking-provider
 * operations and hands each to an abstract store method that a derived class supplies. Each public
 * method checks its IDs, calls its store method and turns exceptions into one of two failure
 * shapes. Methods returning lists throw a DetailedSoapException SOAP fault, while methods
 * returning a single result object return that object with Success false and a Message. An
 * ApplicationException counts as an expected error whose message is passed on as is; any other
 * exception yields a generic text or the full exception dump. Static helpers at the end convert
 * database values and tidy strings for subclasses.
 */
using System;
using System.Collections.Generic;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace GaldeVan.ShippingAgent
{
    public abstract class AgentServiceBase : WebService
    {
        public const string DefaultNamespace =
            "http://galdevan.net/ShippingAgent/2008-09-18";

        /// <summary>
        /// Composite format templates with one {0} placeholder, for derived classes to fill with
        /// String.Format.
        /// </summary>
        protected const string OrderExportedText =
            "The order has been exported by Shipping Agent to {0}.";
        protected const string OrderInventoryExportedText =
            "The order item inventory has been exported by Shipping Agent to {0}.";
        protected const string OrderUpdateText =
            "The order has been changed by Shipping Agent: {0}";

        /// <summary>
        /// Hooks a derived class implements; each public web method below calls exactly one of them
        /// after its own checks, and an ApplicationException thrown here reaches the caller with
        /// its own message.
        /// </summary>
        protected abstract List<OrderResult> GetNewOrdersFromStore(
            string lastOrderNumber, int maxCount);
        protected abstract OrderResult GetOrderFromStore(string orderId);
        protected abstract InventoryResult GetOrderInventoryFromStore(
            string orderId);
        protected abstract List<OrderResult> GetOrdersByRangeFromStore(
            string startOrderNumber, string endOrderNumber, DateTime? startOrderDate,
            DateTime? endOrderDate, string lastOrderNumber, int maxCount);
        protected abstract PackageResult GetPackageFromStore(
            string orderId, string packageId);
        protected abstract List<TrackingProvider> GetTrackingProvidersFromStore();
        protected abstract OrderResult UpdatePackageInStore(Update update);

        [WebMethod(Description = "Retrieve orders placed since lastOrderNumber.")]
        public virtual List<OrderResult> GetNewOrders(string lastOrderNumber,
            int maxCount)
        {
            try
            {
                return GetNewOrdersFromStore(lastOrderNumber, maxCount);
            }
            catch (ApplicationException ex)
            {
                // The ApplicationException catch must come before the general one, since C#
                // rejects a specific catch after a broader one. Its message becomes the fault
                // string, while other exceptions get a fixed text; the inner exception goes into
                // the fault detail either way.
                throw new DetailedSoapException(ex.Message, SoapException.ServerFaultCode, ex);
            }
            catch (Exception ex)
            {
                throw new DetailedSoapException("Cannot retrieve new orders.",
                SoapException.ServerFaultCode, ex);
            }
        }

        [WebMethod(Description = "Retrieve one order.")]
        public virtual OrderResult GetOrder(string orderId)
        {
            try
            {
                // A null or empty ID fails here through ApplicationException, so the caller gets a
                // result with Success false and "Invalid order ID." rather than a SOAP fault.
                if (String.IsNullOrEmpty(orderId))
                    throw new ApplicationException("Invalid order ID.");
                return GetOrderFromStore(orderId);
            }
            catch (ApplicationException ex)
            {
                OrderResult ret = new OrderResult();
                ret.Success = false;
                ret.Message = ex.Message;
                return ret;
            }
            catch (Exception ex)
            {
                OrderResult ret = new OrderResult();
                ret.Success = false;
                // Unexpected errors return ex.ToString(), which holds the exception type, message
                // and stack trace, inside the result rather than as a fault.
                ret.Message = ex.ToString();
                return ret;
            }
        }

        [WebMethod(Description = "Retrieve the current inventory for all items in one order.")]
        public virtual InventoryResult GetOrderInventory(string orderId)
        {
            try
            {
                if (String.IsNullOrEmpty(orderId))
                    throw new ApplicationException("Invalid order ID.");
                return GetOrderInventoryFromStore(orderId);
            }
            catch (ApplicationException ex)
            {
                InventoryResult ret = new InventoryResult();
                ret.Success = false;
                ret.Message = ex.Message;
                return ret;
            }
            catch (Exception ex)
            {
                InventoryResult ret = new InventoryResult();
                ret.Success = false;
                ret.Message = ex.ToString();
                return ret;
            }
        }

        [WebMethod(Description = "Return the list of orders that fall on and within the specified ranges.")]
        public virtual List<OrderResult> GetOrdersByRange(string startOrderNumber,
            string endOrderNumber, DateTime? startOrderDate, DateTime? endOrderDate,
            string lastOrderNumber, int maxCount)
        {
            try
            {
                // Range values, including null dates, reach the store unchecked, so how open ends
                // are treated is decided there.
                return GetOrdersByRangeFromStore(startOrderNumber, endOrderNumber,
                    startOrderDate, endOrderDate, lastOrderNumber, maxCount);
            }
            catch (ApplicationException ex)
            {
                throw new DetailedSoapException(ex.Message,
                    SoapException.ServerFaultCode, ex);
            }
            catch (Exception ex)
            {
                throw new DetailedSoapException("Cannot retrieve orders by range.",
                    SoapException.ServerFaultCode, ex);
            }
        }

        [WebMethod(Description = "Retrieve one package.")]
        public virtual PackageResult GetPackage(string orderId, string packageId)
        {
            try
            {
                // The order ID is checked before the package ID, so when both are empty the
                // message names the order.
                if (String.IsNullOrEmpty(orderId))
                    throw new ApplicationException("Invalid order ID.");
                if (String.IsNullOrEmpty(packageId))
                    throw new ApplicationException("Invalid package ID.");
                return GetPackageFromStore(orderId, packageId);
            }
            catch (ApplicationException ex)
            {
                PackageResult ret = new PackageResult();
                ret.Success = false;
                ret.Message = ex.Message;
                return ret;
            }
            catch (Exception ex)
            {
                PackageResult ret = new PackageResult();
                ret.Success = false;
                ret.Message = ex.ToString();
                return ret;
            }
        }

        /// <summary>
        /// Unlike the other web methods this one is not virtual, so a derived class can change only
        /// GetTrackingProvidersFromStore, not this wrapper.
        /// </summary>
        [WebMethod(Description = "Retrieve the list of package tracking providers.")]
        public List<TrackingProvider> GetTrackingProviders()
        {
            try
            {
                return GetTrackingProvidersFromStore();
            }
            catch (ApplicationException ex)
            {
                throw new DetailedSoapException(ex.Message,
                    SoapException.ServerFaultCode, ex);
            }
            catch (Exception ex)
            {
                throw new DetailedSoapException("Cannot retrieve tracking providers.",
                    SoapException.ServerFaultCode, ex);
            }
        }

        [WebMethod(Description = "Record package information.")]
        public virtual OrderResult UpdatePackage(Update update)
        {
            try
            {
                // A null update yields a null response carrying no Success flag, rather than a
                // failure result.
                if (update == null) return null;
                if (String.IsNullOrEmpty(update.OrderId))
                    throw new ApplicationException("Invalid order ID.");
                if (String.IsNullOrEmpty(update.PackageId))
                    throw new ApplicationException("Invalid package ID.");
                return UpdatePackageInStore(update);
            }
            catch (ApplicationException ex)
            {
                OrderResult ret = new OrderResult();
                ret.Success = false;
                ret.Message = ex.Message;
                return ret;
            }
            catch (Exception ex)
            {
                OrderResult ret = new OrderResult();
                ret.Success = false;
                ret.Message = ex.ToString();
                return ret;
            }
        }

        protected static bool ConvertToBoolean(object value)
        {
            // Null and DBNull both give false; other values go through Convert.ToBoolean, for
            // example 1 gives true and 0 gives false.
            if (value == null) return false;
            return value != Convert.DBNull && Convert.ToBoolean(value);
        }

        protected static DateTime? ConvertToDateTime(object value)
        {
            // Null and DBNull both map to a null DateTime?, keeping a missing database value
            // distinct from any real date.
            if (value == null) return null;
            return value != Convert.DBNull ? Convert.ToDateTime(value) :
                new DateTime?();
        }

        protected static string ConvertToString(object value)
        {
            if (value == null) return String.Empty;
            return value != Convert.DBNull ? Convert.ToString(value) :
                String.Empty;
        }

        protected static string RemoveHtmlTags(string value)
        {
            // Strips anything shaped like an opening or closing tag, turns &nbsp; into a space,
            // then replaces double spaces with single ones. For example
            // "<b>Red</b>&nbsp;&nbsp;shirt" becomes "Red shirt". A null value makes Regex.Replace
            // throw.
            return System.Text.RegularExpressions.Regex.Replace(value,
                @"</?\w+[^>]*>", String.Empty).Replace("&nbsp;", " ").
                Replace("  ", " ");
        }

        protected static string StringOrNull(string value)
        {
            // Empty becomes null, which the XmlElement(IsNullable = false) properties leave out of
            // the XML, whereas an empty string would be written as an empty element.
            return !String.IsNullOrEmpty(value) ? value : null;
        }

        protected static bool StringsAreEqual(string s1, string s2,
            StringComparison stringComparison = StringComparison.CurrentCulture)
        {
            // Null and empty count as equal, so (null, "") gives true; otherwise the given
            // comparison is used, culture-aware and case-sensitive by default.
            if (String.IsNullOrEmpty(s1) && String.IsNullOrEmpty(s2))
                return true;
            return String.Equals(s1, s2, stringComparison);
        }
    }
}
