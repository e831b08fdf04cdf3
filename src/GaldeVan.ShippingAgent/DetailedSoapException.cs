/*
 * SOAP fault exception that carries diagnostics about the underlying error in its detail element.
 * The constructor passes the message and fault code through and sets the fault actor to the
 * executing assembly's full name. It builds the detail from the inner exception inside the base
 * constructor call, which is why CreateDetailNode is static. AgentServiceBase throws it from its
 * list-returning web methods.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Web;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;

namespace GaldeVan.ShippingAgent
{
    public class DetailedSoapException : SoapException
    {
        public DetailedSoapException(string message, XmlQualifiedName code,
            Exception innerException)
            : base(message, code, Assembly.GetExecutingAssembly().FullName,
                CreateDetailNode(innerException), innerException)
        { }

        /// <summary>
        /// Builds a detail element with children url, innerExceptionType, innerExceptionMessage,
        /// innerExceptionString and assemblies, in that order. innerException must not be null,
        /// since its GetType() is called unguarded.
        /// </summary>
        private static XmlNode CreateDetailNode(Exception innerException)
        {
            XmlDocument document = new XmlDocument();
            // URL
            XmlNode urlNode = document.CreateElement("url");
            // If in an ASP.Net environment, then include the URL
            if (HttpContext.Current != null)
                urlNode.InnerText = HttpContext.Current.Request.Url.ToString();
            // Exception type
            XmlNode typeNode = document.CreateElement("innerExceptionType");
            typeNode.InnerText = innerException.GetType().ToString();
            // Exception message
            XmlNode messageNode = document.CreateElement("innerExceptionMessage");
            // Walks to the deepest InnerException, so the message is the root cause's while the
            // type above is the outermost one's. For example, an ApplicationException wrapping an
            // IOException reports ApplicationException with the IOException message.
            Exception e = innerException;
            while (e.InnerException != null) e = e.InnerException;
            messageNode.InnerText = e.Message;
            // Stack trace
            XmlNode stackTraceNode = document.CreateElement("innerExceptionString");
            stackTraceNode.InnerText = innerException.ToString();
            // Create assemblies node
            XmlNode assembliesNode = document.CreateElement("assemblies");
            // If in an ASP.Net environment, then get list of assemblies
            string path = null;
            // Outside ASP.NET there is no HttpContext, so path stays null and the assemblies
            // element stays empty, as the url element does.
            if (HttpContext.Current != null && HttpContext.Current.Request != null)
            {
                path = HttpContext.Current.Request.PhysicalApplicationPath;
            }
            if (!String.IsNullOrEmpty(path))
            {
                // Any failure reading the bin folder or a file version is swallowed, so the fault
                // is still raised, possibly with a partial assembly list.
                try
                {
                    foreach (string fn in Directory.GetFiles(Path.Combine(path,
                        "bin")))
                    {
                        // The extension test ignores case, so Foo.DLL is listed too; each entry
                        // pairs the file name with its file version.
                        if (Path.GetExtension(fn).ToLower().EndsWith(".dll"))
                        {
                            XmlNode node = document.CreateElement("assembly");
                            assembliesNode.AppendChild(node);
                            node.InnerText = String.Format("{0}: {1}",
                                Path.GetFileName(fn), FileVersionInfo.GetVersionInfo(fn).
                                FileVersion);
                        }
                    }
                }
                catch
                {
                }
            }
            // Create parent node
            XmlNode detailNode = document.CreateElement("detail");
            // Add child nodes
            detailNode.AppendChild(urlNode);
            detailNode.AppendChild(typeNode);
            detailNode.AppendChild(messageNode);
            detailNode.AppendChild(stackTraceNode);
            detailNode.AppendChild(assembliesNode);
            // Return parent node
            return detailNode;
        }
    }
}
