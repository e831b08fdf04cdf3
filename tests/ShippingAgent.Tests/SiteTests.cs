/*
 * Calls the deployed agent pages over HTTP with hand-built SOAP 1.1 requests and checks a few
 * fields of each response, one test for each agent page. Call does all the transport. It takes the
 * site's base address from the environment, sends one method element in the agents' XML namespace,
 * and returns the method's response element for the test to walk.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace GaldeVan.ShippingAgent.Tests
{
    // Calls the agents through the running site (./test.sh starts it and sets SHIPPING_AGENT_SITE).
    public class SiteTests
    {
        /// <summary>
        /// Every request and response element lives in this namespace, and the SOAPAction header is
        /// built from it too.
        /// </summary>
        private static readonly XNamespace Ns = "http://galdevan.net/ShippingAgent/2008-09-18";

        private static XElement Call(string page, string method, params object[] arguments)
        {
            string site = Environment.GetEnvironmentVariable("SHIPPING_AGENT_SITE");
            // Fails the test with a clear message when the variable is missing, instead of an
            // error from building the Uri.
            Assert.False(string.IsNullOrEmpty(site), "SHIPPING_AGENT_SITE is not set: run ./test.sh");
            // Each argument is expected to be an XElement in Ns named after one of the web
            // method's parameters.
            var body = new XElement(Ns + method, arguments);
            var envelope = new XElement(XName.Get("Envelope", "http://schemas.xmlsoap.org/soap/envelope/"),
                new XElement(XName.Get("Body", "http://schemas.xmlsoap.org/soap/envelope/"), body));
            var request = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(site), page));
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            // The SOAPAction value is the namespace and the method name joined by a slash and
            // wrapped in quotes.
            request.Headers.Add("SOAPAction", "\"" + Ns.NamespaceName + "/" + method + "\"");
            byte[] bytes = Encoding.UTF8.GetBytes(envelope.ToString());
            using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            // GetResponse throws a WebException on an HTTP error status, so a failed call or a
            // SOAP fault fails the test here.
            using (var response = (HttpWebResponse)request.GetResponse())
                return XDocument.Load(response.GetResponseStream()).Root.Element(
                    XName.Get("Body", "http://schemas.xmlsoap.org/soap/envelope/")).Element(Ns + (method + "Response"));
        }

        [Fact]
        public void MockAnswersGetOrder()
        {
            var order = Call("Mock.asmx", "GetOrder", new XElement(Ns + "orderId", "5"))
                .Element(Ns + "GetOrderResult").Element(Ns + "Order");
            // Over the wire the mock numbers order 5 as I1005, just as it does when called
            // directly.
            Assert.Equal("I1005", (string)order.Element(Ns + "OrderNumber"));
        }

        [Fact]
        public void Bvc5AnswersGetPackageFromItsDataFile()
        {
            var package = Call("Bvc5.asmx", "GetPackage", new XElement(Ns + "orderId", "order-1"),
                new XElement(Ns + "packageId", "package-1")).Element(Ns + "GetPackageResult").Element(Ns + "Package");
            Assert.Equal("UPS Ground", (string)package.Element(Ns + "MethodName"));
            Assert.Equal("Example Store", (string)package.Element(Ns + "Warehouse").Element(Ns + "Company"));
        }

        [Fact]
        public void AbleCommerce7AnswersGetOrderFromItsDataFile()
        {
            var order = Call("AbleCommerce7.asmx", "GetOrder", new XElement(Ns + "orderId", "1002"))
                .Element(Ns + "GetOrderResult").Element(Ns + "Order");
            Assert.Equal("Seattle", (string)order.Element(Ns + "Packages").Element(Ns + "Package").Element(Ns + "Destination").Element(Ns + "City"));
            // Casting an element to string reads its text, so numbers are compared as they appear
            // in the XML.
            Assert.Equal("3", (string)order.Element(Ns + "ShippingCharge"));
        }

        [Fact]
        public void StoreFront72AnswersGetPackageFromItsDataFile()
        {
            var package = Call("StoreFront72.asmx", "GetPackage", new XElement(Ns + "orderId", "1001"),
                new XElement(Ns + "packageId", "b11")).Element(Ns + "GetPackageResult").Element(Ns + "Package");
            Assert.Equal("2", (string)package.Element(Ns + "Items").Element(Ns + "Item").Element(Ns + "Quantity"));
            Assert.Equal("UPS Ground", (string)package.Element(Ns + "MethodName"));
        }
    }
}
