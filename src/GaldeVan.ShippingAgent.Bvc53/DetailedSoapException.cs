/*
 * Builds a SOAP fault whose detail element carries diagnostics about a failure: the request URL,
 * the wrapped exception's type, its innermost message, its full text, and the file version of each
 * DLL in the application's bin folder. The constructor sets the executing assembly's full name as
 * the fault actor. It builds the detail node through a static helper, because that node must exist
 * before the base constructor runs.
 */
using System;
using System.IO;
using System.Web;
using System.Xml;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Resources;
using System.Reflection;

using BVSoftware.Bvc5.Core;
using GaldeVan.ShippingAgent;


namespace GaldeVan.ShippingAgent {
    public class DetailedSoapException : System.Web.Services.Protocols.SoapException {

        /// <summary>
        /// The inner exception must not be null, since CreateDetailNode reads its type and chain.
        /// </summary>
        public DetailedSoapException(string message, XmlQualifiedName code, Exception innerException) : base(message, code, Assembly.GetExecutingAssembly().FullName, CreateDetailNode(innerException), innerException) {
        }

        private static XmlNode CreateDetailNode(Exception innerException) {
            var doc = new XmlDocument();

            // URL
            var urlNode = doc.CreateElement("url");
            // Outside an HTTP request the url element stays empty.
            if (HttpContext.Current != null) {
                urlNode.InnerText = HttpContext.Current.Request.Url.ToString();
            }

            // Inner Exception Type
            var innerExceptionTypeNode = doc.CreateElement("innerExceptionType");
            innerExceptionTypeNode.InnerText = innerException.GetType().ToString();

            // Inner Exception Message
            var innerExceptionMessageNode = doc.CreateElement("innerExceptionMessage");
            var ie = innerException;
            while (ie.InnerException != null) {
                ie = ie.InnerException;
            }
            innerExceptionMessageNode.InnerText = ie.Message;


            // Inner Exception String
            var innerExceptionStringNode = doc.CreateElement("innerExceptionString");
            innerExceptionStringNode.InnerText = innerException.ToString();


            // Assemblies
            var assemblies = doc.CreateElement("assemblies");

            string appPath = null;
            if (HttpContext.Current != null && HttpContext.Current.Request != null) {
                appPath = HttpContext.Current.Request.PhysicalApplicationPath;
            }

            if (!string.IsNullOrEmpty(appPath)) {
                // If listing bin or reading a version fails, the catch stops the loop, so
                // assemblies keeps only the entries added so far.
                try {
                    var filenames = Directory.GetFiles(Path.Combine(appPath, "bin"));
                    foreach (var filename in filenames) {
                        // Lowercasing first means a file ending in .DLL also matches.
                        if (Path.GetExtension(filename).ToLower().EndsWith(".dll")) {
                            var node = doc.CreateElement("assembly");
                            assemblies.AppendChild(node);
                            node.InnerText = string.Format("{0}: {1}", Path.GetFileName(filename), FileVersionInfo.GetVersionInfo(filename).FileVersion);
                        }
                    }
                }
                catch { }
            }

            // Detail
            var detail = doc.CreateElement("detail");
            // Children are always added in this fixed order, with assemblies last.
            detail.AppendChild(urlNode);
            detail.AppendChild(innerExceptionTypeNode);
            detail.AppendChild(innerExceptionMessageNode);
            detail.AppendChild(innerExceptionStringNode);
            detail.AppendChild(assemblies);
            return detail;
        }
    }
}
