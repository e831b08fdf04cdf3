/*
 * Supplies static helpers that turn values that may be null or DBNull into booleans, dates and
 * strings, and that normalize text; it also declares the abstract SOAP service contract for the
 * shipping agent. The converters map null and Convert.DBNull to a default (false,
 * DateTime.MinValue or an empty string) and otherwise defer to Convert. StringsAreEqual builds on
 * StringOrNull so that missing and blank text compare alike. ShippingAgentSoap fixes each
 * operation's SOAP action, namespace and document/literal wrapped binding, and leaves the method
 * bodies to a concrete subclass.
 */
using System;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;
using System.Text.RegularExpressions;

namespace GaldeVan.ShippingAgent
{
    public class ShippingAgentHelper
    {
        /// <summary>
        /// Null and DBNull give false. Anything else goes to Convert.ToBoolean, which throws on
        /// values it cannot parse, such as the string "yes".
        /// </summary>
        public static bool ConvertToBoolean(object value)
        {
            if (value == null
                || value == Convert.DBNull)
            {
                return false;
            }
            else
            {
                return Convert.ToBoolean(value);
            }
        }

        /// <summary>
        /// Null and DBNull both map to DateTime.MinValue, so a caller cannot tell a missing date
        /// from an actual MinValue.
        /// </summary>
        public static DateTime ConvertToDateTime(object value)
        {
            if (value == null)
            {
                return DateTime.MinValue;
            }
            else if (value != Convert.DBNull)
            {
                return Convert.ToDateTime(value);
            }
            else
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Null and DBNull both give an empty string, so the result is never null.
        /// </summary>
        public static string ConvertToString(object value)
        {
            if (value == null)
            {
                return string.Empty;
            }
            else if (value != Convert.DBNull)
            {
                return Convert.ToString(value);
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The pattern removes any tag whose name starts with a word character after an optional
        /// slash, so "&lt;b&gt;Hi&lt;/b&gt;&amp;nbsp;there" becomes "Hi there". Markup such as
        /// "&lt;!-- --&gt;" does not match and stays in the text. The double-space replace is a
        /// single pass, so four spaces become two, not one. value must not be null, because
        /// Regex.Replace rejects null input.
        /// </summary>
        public static string RemoveHtmlTags(string value)
        {
            string returnString = Regex.Replace(value, @"</?\w+[^>]*>", string.Empty);
            returnString = returnString.Replace("&nbsp;", " ");
            returnString = returnString.Replace("  ", " ");
            return returnString;
        }

        // Returns a trimed string or null
        public static string StringOrNull(string value)
        {
            if (value == null)
            {
                return null;
            }

            string result = value.Trim();

            if (result == string.Empty)
            {
                return null;
            }

            return result;
        }

        /// <summary>
        /// Both values are trimmed first, and blank ones become null, so null, "" and "  " all
        /// count as equal, and " abc" equals "abc". When only one side is null, string.Compare
        /// ranks null below any string and the result is false.
        /// </summary>
        public static bool StringsAreEqual(string s1, string s2, bool ignoreCase)
        {
            string a = StringOrNull(s1);
            string b = StringOrNull(s2);

            if (a == null
                && b == null)
            {
                return true;
            }

            return string.Compare(a, b, ignoreCase) == 0;
        }
    }

    /// <summary>
    /// Concrete services derive from this class and implement every operation. The attributes
    /// publish the operations under the shipping agent namespace with literal, wrapped parameters.
    /// </summary>
    [WebServiceBinding(Name = "ShippingAgentSoap", Namespace = "http://www.codeplex.com/ShippingAgent")]
    public abstract class ShippingAgentSoap : WebService
    {

        [WebMethod]
        [SoapDocumentMethod("http://www.codeplex.com/ShippingAgent/GetNewOrders", RequestNamespace = "http://www.codeplex.com/ShippingAgent", ResponseNamespace = "http://www.codeplex.com/ShippingAgent", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public abstract OrderResultsPage GetNewOrders(string pageKey, int maxCount);

        [WebMethod]
        [SoapDocumentMethod("http://www.codeplex.com/ShippingAgent/GetOrder", RequestNamespace = "http://www.codeplex.com/ShippingAgent", ResponseNamespace = "http://www.codeplex.com/ShippingAgent", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public abstract OrderResult GetOrder(string orderId);

        [WebMethod]
        [SoapDocumentMethod("http://www.codeplex.com/ShippingAgent/GetOrderInventory", RequestNamespace = "http://www.codeplex.com/ShippingAgent", ResponseNamespace = "http://www.codeplex.com/ShippingAgent", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public abstract InventoryResult GetOrderInventory(string orderId);

        /// <summary>
        /// XmlIgnore keeps the two Specified flags out of the XML. They follow XmlSerializer's
        /// Specified naming pattern and report whether the matching date element was sent, so an
        /// unset date can be told apart from DateTime.MinValue.
        /// </summary>
        [WebMethod]
        [SoapDocumentMethod("http://www.codeplex.com/ShippingAgent/GetOrdersByRange", RequestNamespace = "http://www.codeplex.com/ShippingAgent", ResponseNamespace = "http://www.codeplex.com/ShippingAgent", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public abstract OrderResultsPage GetOrdersByRange(string startOrderNumber, string endOrderNumber, System.DateTime startOrderDate, [XmlIgnore()] bool startOrderDateSpecified, System.DateTime endOrderDate, [XmlIgnore()] bool endOrderDateSpecified, string pageKey, int maxCount);

        [WebMethod]
        [SoapDocumentMethod("http://www.codeplex.com/ShippingAgent/GetPackage", RequestNamespace = "http://www.codeplex.com/ShippingAgent", ResponseNamespace = "http://www.codeplex.com/ShippingAgent", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public abstract PackageResult GetPackage(string orderId, string packageId);

        /// <summary>
        /// Each returned provider is serialized as an element named TrackingProviders, and the
        /// array may not contain null entries.
        /// </summary>
        [WebMethod]
        [SoapDocumentMethod("http://www.codeplex.com/ShippingAgent/GetTrackingProviders", RequestNamespace = "http://www.codeplex.com/ShippingAgent", ResponseNamespace = "http://www.codeplex.com/ShippingAgent", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlArrayItemAttribute("TrackingProviders", IsNullable = false)]
        public abstract TrackingProvider[] GetTrackingProviders();

        [WebMethod]
        [SoapDocumentMethod("http://www.codeplex.com/ShippingAgent/GetVersion", RequestNamespace = "http://www.codeplex.com/ShippingAgent", ResponseNamespace = "http://www.codeplex.com/ShippingAgent", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public abstract string GetVersion();

        [WebMethod]
        [SoapDocumentMethod("http://www.codeplex.com/ShippingAgent/UpdatePackage", RequestNamespace = "http://www.codeplex.com/ShippingAgent", ResponseNamespace = "http://www.codeplex.com/ShippingAgent", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public abstract UpdateResult UpdatePackage(Update update);
    }
}
