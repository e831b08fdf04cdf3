/*
 * Builds a SOAP fault whose detail element carries diagnostics about a failing exception: the
 * request URL, the exception's type, the message of its deepest inner exception, its full text,
 * and the file versions of DLLs in the web application's bin folder. The constructor passes the
 * executing assembly's full name as the fault actor and builds the detail through CreateDetailNode
 * before the base SoapException is set up. Outside an HTTP request the url element stays empty and
 * no assemblies are listed.
 */
using System;
using System.Web;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Diagnostics;
using System.Reflection;

namespace GaldeVan.ShippingAgent
{
    public class DetailedSoapException : SoapException
    {
        public DetailedSoapException(string message, XmlQualifiedName code, Exception innerException) : base(message, code, Assembly.GetExecutingAssembly().FullName, CreateDetailNode(innerException), innerException)
        {
        }

        /// <summary>
        /// Creates a detail node containing detailed information about an exception
        /// </summary>
        /// <param name="innerException"></param>
        /// <returns></returns>
        private static XmlNode CreateDetailNode(Exception innerException)
        {
            XmlDocument doc = new XmlDocument();
            //add the url from the context
            XmlNode urlNode = doc.CreateElement("url");
            if (HttpContext.Current != null)
            {
                urlNode.InnerText = HttpContext.Current.Request.Url.ToString();
            }
            //add the inner exception data
            XmlNode innerExceptionType = doc.CreateElement("innerExceptionType");
            // innerException must be non-null, since it is dereferenced here; the type recorded is
            // the outermost exception's, not the deepest one's.
            innerExceptionType.InnerText = innerException.GetType().ToString();
            XmlNode innerExceptionMessage = doc.CreateElement("innerExceptionMessage");
            Exception inner = innerException;
            // Walks the chain to its end, so if A wraps B which wraps C, the message comes from C
            // while the type above is A's.
            while (inner.InnerException != null)
            {
                inner = inner.InnerException;
            }
            innerExceptionMessage.InnerText = inner.Message;
            XmlNode exStringNode = doc.CreateElement("innerExceptionString"); ;
            exStringNode.InnerText = innerException.ToString();
            //add assembly data
            XmlNode assemblyNode = doc.CreateElement("assemblies");
            string strPath = null;
            if (HttpContext.Current != null && HttpContext.Current.Request != null)
            {
                strPath = HttpContext.Current.Request.PhysicalApplicationPath;
            }
            if (!String.IsNullOrEmpty(strPath))
            {
                // Any failure while listing bin or reading a file version is swallowed, so the
                // assemblies element may be empty or hold only the entries added before the
                // failure.
                try
                {
                    string[] assemblyPaths = Directory.GetFiles(Path.Combine(strPath, "bin"));
                    foreach (string filepath in assemblyPaths)
                    {
                        // Lowercasing makes the match case-insensitive, so both .DLL and .dll
                        // files are listed.
                        if (Path.GetExtension(filepath).ToLower().EndsWith(".dll"))
                        {
                            XmlNode assemblyFileNode = doc.CreateElement("assembly");
                            assemblyNode.AppendChild(assemblyFileNode);
                            assemblyFileNode.InnerText = string.Format("{0}: {1}", Path.GetFileName(filepath), FileVersionInfo.GetVersionInfo(filepath).FileVersion);
                        }
                    }
                }
                catch { }
            }
            //build the detail node
            XmlNode detailNode = doc.CreateElement("detail");
            // All five children are always appended in this fixed order, even when url or
            // assemblies are empty.
            detailNode.AppendChild(urlNode);
            detailNode.AppendChild(innerExceptionType);
            detailNode.AppendChild(innerExceptionMessage);
            detailNode.AppendChild(exStringNode);
            detailNode.AppendChild(assemblyNode);
            return detailNode;
        }
    }
}
