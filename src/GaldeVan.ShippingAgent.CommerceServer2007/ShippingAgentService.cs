/*
 * Declares the SOAP contract as an abstract ASP.NET web service: every operation is an abstract
 * web method, so a concrete subclass supplies all the behaviour while the attributes here fix the
 * wire format. Each operation uses document/literal wrapped messages whose request and response
 * elements share one XML namespace. Each also receives the caller's credentials in a SOAP header,
 * which ASP.NET copies into the public CredentialsValue field before the method body runs, so
 * implementations read that field instead of taking credentials as a parameter.
 */
#region

using System;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

#endregion

namespace GaldeVan.ShippingAgent
{
	/// <summary>
	/// The binding name and namespace appear in the generated service description. This is the same
	/// namespace every method below uses for its SOAP action and its request and response elements.
	/// </summary>
	[WebServiceBinding(Name = "BasicHttpBinding_ShippingAgentSoap", Namespace = "http://www.codeplex.com/ShippingAgent")]
	public abstract class ShippingAgentService : WebService
	{
		#region Declarations

		/// <summary>
		/// Target of every SoapHeader attribute below. ASP.NET finds it by this exact name and it
		/// must stay public, so renaming it means changing each attribute's string. It holds the
		/// header of the current request.
		/// </summary>
		public Credentials CredentialsValue;

		#endregion

		#region Web Methods
		/// <summary>
		/// Takes no parameters, but the wrapped style still puts the empty request inside an
		/// element named after the method.
		/// </summary>
		[SoapDocumentMethod("http://www.codeplex.com/ShippingAgent/GetFeatures",
			RequestNamespace = "http://www.codeplex.com/ShippingAgent", ResponseNamespace = "http://www.codeplex.com/ShippingAgent",
			Use = System.Web.Services.Description.SoapBindingUse.Literal,
			ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
		[WebMethod]
		[System.Web.Services.Protocols.SoapHeader("CredentialsValue")]
		public abstract Features GetFeatures();
		/// <summary>
		/// The two list parameters are plain strings and pageKey and maxCount are plain values;
		/// nothing at this layer checks their contents or limits maxCount.
		/// </summary>
		[WebMethod]
		[System.Web.Services.Protocols.SoapHeader("CredentialsValue")]
		[SoapDocumentMethod("http://www.codeplex.com/ShippingAgent/GetNewOrders",
			RequestNamespace = "http://www.codeplex.com/ShippingAgent", ResponseNamespace = "http://www.codeplex.com/ShippingAgent",
			Use = System.Web.Services.Description.SoapBindingUse.Literal,
			ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
		public abstract OrderPage GetNewOrders(string orderStatusList, string paymentStatusList, string pageKey, int maxCount)
			;

		/// <summary>
		/// Takes the order identifier as a string and returns an OrderResult, the same result type
		/// SetOrderStatus returns.
		/// </summary>
		[WebMethod]
		[System.Web.Services.Protocols.SoapHeader("CredentialsValue")]
		[SoapDocumentMethod("http://www.codeplex.com/ShippingAgent/GetOrder",
			RequestNamespace = "http://www.codeplex.com/ShippingAgent", ResponseNamespace = "http://www.codeplex.com/ShippingAgent",
			Use = System.Web.Services.Description.SoapBindingUse.Literal,
			ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
		public abstract OrderResult GetOrder(string orderId);

		/// <summary>
		/// Each DateTime is paired with a bool named after it plus Specified. The XmlSerializer
		/// sets that bool to false when the date element is missing, and XmlIgnore keeps the flag
		/// out of the message. ShippingAgentHelper.ConvertWebServiceNullable turns each pair into a
		/// DateTime?; for example, any date with false gives null.
		/// </summary>
		[WebMethod]
		[System.Web.Services.Protocols.SoapHeader("CredentialsValue")]
		[SoapDocumentMethod("http://www.codeplex.com/ShippingAgent/GetOrdersByRange",
			RequestNamespace = "http://www.codeplex.com/ShippingAgent", ResponseNamespace = "http://www.codeplex.com/ShippingAgent",
			Use = System.Web.Services.Description.SoapBindingUse.Literal,
			ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
		public abstract OrderPage GetOrdersByRange(string startOrderNumber, string endOrderNumber,
		                                           DateTime startOrderDate, [XmlIgnore] bool startOrderDateSpecified,
		                                           DateTime endOrderDate, [XmlIgnore] bool endOrderDateSpecified,
		                                           string orderStatusList, string paymentStatusList, string pageKey, int maxCount);

		/// <summary>
		/// IsNullable = false makes array items serialize without nil markers, so a null entry in
		/// the returned array produces no element in the response. The three other array-returning
		/// methods behave the same way.
		/// </summary>
		[WebMethod]
		[System.Web.Services.Protocols.SoapHeader("CredentialsValue")]
		[SoapDocumentMethod("http://www.codeplex.com/ShippingAgent/GetOrderStatuses",
			RequestNamespace = "http://www.codeplex.com/ShippingAgent", ResponseNamespace = "http://www.codeplex.com/ShippingAgent",
			Use = System.Web.Services.Description.SoapBindingUse.Literal,
			ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
		[return: XmlArrayItem(IsNullable = false)]
		public abstract OrderStatus[] GetOrderStatuses();

		/// <summary>
		/// Takes both the order and package identifiers as strings and returns a PackageResult.
		/// </summary>
		[WebMethod]
		[System.Web.Services.Protocols.SoapHeader("CredentialsValue")]
		[SoapDocumentMethod("http://www.codeplex.com/ShippingAgent/GetPackage",
			RequestNamespace = "http://www.codeplex.com/ShippingAgent", ResponseNamespace = "http://www.codeplex.com/ShippingAgent",
			Use = System.Web.Services.Description.SoapBindingUse.Literal,
			ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
		public abstract PackageResult GetPackage(string orderId, string packageId);

		[WebMethod]
		[System.Web.Services.Protocols.SoapHeader("CredentialsValue")]
		[SoapDocumentMethod("http://www.codeplex.com/ShippingAgent/GetPaymentStatuses",
			RequestNamespace = "http://www.codeplex.com/ShippingAgent", ResponseNamespace = "http://www.codeplex.com/ShippingAgent",
			Use = System.Web.Services.Description.SoapBindingUse.Literal,
			ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
		[return: XmlArrayItem(IsNullable = false)]
		public abstract PaymentStatus[] GetPaymentStatuses();

		[WebMethod]
		[System.Web.Services.Protocols.SoapHeader("CredentialsValue")]
		[SoapDocumentMethod("http://www.codeplex.com/ShippingAgent/GetRateProviders",
			RequestNamespace = "http://www.codeplex.com/ShippingAgent", ResponseNamespace = "http://www.codeplex.com/ShippingAgent",
			Use = System.Web.Services.Description.SoapBindingUse.Literal,
			ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
		[return: XmlArrayItem(IsNullable = false)]
		public abstract RateProvider[] GetRateProviders();

		[WebMethod]
		[System.Web.Services.Protocols.SoapHeader("CredentialsValue")]
		[SoapDocumentMethod("http://www.codeplex.com/ShippingAgent/GetTrackingProviders",
			RequestNamespace = "http://www.codeplex.com/ShippingAgent", ResponseNamespace = "http://www.codeplex.com/ShippingAgent",
			Use = System.Web.Services.Description.SoapBindingUse.Literal,
			ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
		[return: XmlArrayItem(IsNullable = false)]
		public abstract TrackingProvider[] GetTrackingProviders();

		/// <summary>
		/// Returns a plain string with no array or result wrapper type.
		/// </summary>
		[WebMethod]
		[System.Web.Services.Protocols.SoapHeader("CredentialsValue")]
		[SoapDocumentMethod("http://www.codeplex.com/ShippingAgent/GetVersion",
			RequestNamespace = "http://www.codeplex.com/ShippingAgent", ResponseNamespace = "http://www.codeplex.com/ShippingAgent",
			Use = System.Web.Services.Description.SoapBindingUse.Literal,
			ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
		public abstract string GetVersion();

		[WebMethod]
		[System.Web.Services.Protocols.SoapHeader("CredentialsValue")]
		[SoapDocumentMethod("http://www.codeplex.com/ShippingAgent/SetOrderStatus",
			RequestNamespace = "http://www.codeplex.com/ShippingAgent", ResponseNamespace = "http://www.codeplex.com/ShippingAgent",
			Use = System.Web.Services.Description.SoapBindingUse.Literal,
			ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
		public abstract OrderResult SetOrderStatus(string orderId, string orderStatusId);

		/// <summary>
		/// The only operation whose argument is a complex type: the Update object is deserialized
		/// from the wrapped request element before the implementation runs.
		/// </summary>
		[WebMethod]
		[System.Web.Services.Protocols.SoapHeader("CredentialsValue")]
		[SoapDocumentMethod("http://www.codeplex.com/ShippingAgent/UpdatePackage",
			RequestNamespace = "http://www.codeplex.com/ShippingAgent", ResponseNamespace = "http://www.codeplex.com/ShippingAgent",
			Use = System.Web.Services.Description.SoapBindingUse.Literal,
			ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
		public abstract UpdateResult UpdatePackage(Update update);
		#endregion
	}
}
