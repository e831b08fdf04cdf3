/*
 * Builds SOAP faults that carry diagnostic detail, and keeps a list of named amounts looked up by
 * name. DetailedSoapException passes its message, code and inner exception to SoapException and
 * names the executing assembly as the fault actor. It also attaches a detail element that
 * CreateDetailNode builds from the current HTTP request, the exception chain and the DLL versions
 * in the application's bin folder. NamedAmountList stores NamedAmount items in an ArrayList, finds
 * them by case-insensitive name, and creates a zero entry the first time an absent name is read.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Reflection;
using System.Xml;
using System.IO;
using System.Xml.Serialization;

namespace GaldeVan.ShippingAgent
{
    public class DetailedSoapException : SoapException
    {
        /* Constructor for creating a detailed soap exception. */
        public DetailedSoapException(string message, XmlQualifiedName code, Exception innerException)
            : base(message, code, Assembly.GetExecutingAssembly().FullName, DetailedSoapException.CreateDetailNode(innerException), innerException) { }

        /* This private method creates the detail node of the soap fault. */
        private static XmlNode CreateDetailNode(Exception innerException)
        {
            XmlDocument doc = new XmlDocument();

            // create the URL node
            XmlNode urlNode = doc.CreateElement("url");

            // Outside an HTTP request the url element is still added but stays empty.
            if (HttpContext.Current != null)
            {
                urlNode.InnerText = HttpContext.Current.Request.Url.ToString();
            }

            // create the innerExceptionType node
            XmlNode innerExceptionTypeNode = doc.CreateElement("innerExceptionType");
            innerExceptionTypeNode.InnerText = innerException.GetType().ToString();

            // create the innerExceptionMessage node
            XmlNode innerExceptionMessageNode = doc.CreateElement("innerExceptionMessage");
            // Walks to the innermost exception so the message node holds the root cause. For A
            // wrapping B wrapping C it holds C's message, while the type and string nodes still
            // describe A.
            Exception tempException = innerException;

            while (tempException.InnerException != null)
            {
                tempException = tempException.InnerException;
            }

            innerExceptionMessageNode.InnerText = tempException.Message;

            // create the innerExceptionString node
            XmlNode innerExceptionStringNode = doc.CreateElement("innerExceptionString");
            innerExceptionStringNode.InnerText = innerException.ToString();

            // create the assemblies node
            XmlNode assembliesNode = doc.CreateElement("assemblies");
            string applicationPath = null;

            if (HttpContext.Current != null
                && HttpContext.Current.Request != null)
            {
                applicationPath = HttpContext.Current.Request.PhysicalApplicationPath;
            }

            if (applicationPath != null
                && applicationPath != string.Empty)
            {
                // Any failure while listing or versioning the files is swallowed. The assemblies
                // node is then left empty or partly filled, so the fault being built is not
                // replaced by a new error.
                try
                {
                    foreach (var fileName in Directory.GetFiles(Path.Combine(applicationPath, "bin")))
                    {
                        // Lower-casing first lets "Foo.DLL" match as well as "foo.dll".
                        if (Path.GetExtension(fileName).ToLower().EndsWith(".dll"))
                        {
                            XmlNode assemblyNode = doc.CreateElement("assembly");
                            assembliesNode.AppendChild(assemblyNode);
                            assemblyNode.InnerText = string.Format("{0}: {1}", Path.GetFileName(fileName), FileVersionInfo.GetVersionInfo(fileName).FileVersion);
                        }
                    }
                }
                catch
                {
                }
            }

            // create the detail node
            var detailNode = doc.CreateElement("detail");

            detailNode.AppendChild(urlNode);
            detailNode.AppendChild(innerExceptionTypeNode);
            detailNode.AppendChild(innerExceptionMessageNode);
            detailNode.AppendChild(innerExceptionStringNode);
            detailNode.AppendChild(assembliesNode);

            return detailNode;
        }
    }

    public class NamedAmountList : ArrayList
    {
        /// <summary>
        /// Reading an absent name changes the list: it appends a NamedAmount with that name and
        /// amount 0 and returns it, so later reads see that same entry.
        /// </summary>
        public NamedAmount this[string name]
        {
            get
            {
                int index = this.IndexOf(name);

                if (index > -1)
                {
                    return (NamedAmount)this[index];
                }

                var newAmount = new NamedAmount();
                newAmount.Amount = 0.0m;
                newAmount.Name = name;
                Add(newAmount);

                return newAmount;
            }
            set
            {
                // Setting replaces the entry at the matching position, or appends the value when
                // no name matches.
                int index = this.IndexOf(name);

                if (index > -1)
                {
                    this[index] = value;
                }
                else
                {
                    Add(value);
                }
            }
        }

        /// <summary>
        /// Casts every item to NamedAmount, so the list must hold only NamedAmount objects. The
        /// comparison ignores case, so "Tax" finds "TAX". Returns the index of the first match, or
        /// -1.
        /// </summary>
        public int IndexOf(string name)
        {
            for (int i = 0; i < this.Count; i++)
            {
                if (string.Compare(((NamedAmount)this[i]).Name, name, true) == 0)
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
