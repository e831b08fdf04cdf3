using System;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace GaldeVan.ShippingAgent {

    /// <remarks/>
    [System.Web.Services.WebServiceBindingAttribute(Name="BasicHttpBinding_ShippingAgentSoap", Namespace="http://www.codeplex.com/ShippingAgent")]
    public abstract partial class ShippingAgentService : System.Web.Services.WebService {
        
        /// <remarks/>
        public Credentials CredentialsValue;
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapHeaderAttribute("CredentialsValue")]
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.codeplex.com/ShippingAgent/GetFeatures", RequestNamespace="http://www.codeplex.com/ShippingAgent", ResponseNamespace="http://www.codeplex.com/ShippingAgent", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [WebMethod]
        public abstract Features GetFeatures();

        /// <remarks/>
        [System.Web.Services.Protocols.SoapHeaderAttribute("CredentialsValue")]
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.codeplex.com/ShippingAgent/GetNewOrders", RequestNamespace="http://www.codeplex.com/ShippingAgent", ResponseNamespace="http://www.codeplex.com/ShippingAgent", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [WebMethod]
        public abstract OrderPage GetNewOrders(string orderStatusList, string paymentStatusList, string pageKey, int maxCount);
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapHeaderAttribute("CredentialsValue")]
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.codeplex.com/ShippingAgent/GetOrder", RequestNamespace="http://www.codeplex.com/ShippingAgent", ResponseNamespace="http://www.codeplex.com/ShippingAgent", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [WebMethod]
        public abstract OrderResult GetOrder(string orderId);
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapHeaderAttribute("CredentialsValue")]
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.codeplex.com/ShippingAgent/GetOrdersByRange", RequestNamespace="http://www.codeplex.com/ShippingAgent", ResponseNamespace="http://www.codeplex.com/ShippingAgent", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [WebMethod]
        public abstract OrderPage GetOrdersByRange(string startOrderNumber, string endOrderNumber, System.DateTime startOrderDate, [System.Xml.Serialization.XmlIgnoreAttribute()] bool startOrderDateSpecified, System.DateTime endOrderDate, [System.Xml.Serialization.XmlIgnoreAttribute()] bool endOrderDateSpecified, string orderStatusList, string paymentStatusList, string pageKey, int maxCount);
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapHeaderAttribute("CredentialsValue")]
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.codeplex.com/ShippingAgent/GetOrderStatuses", RequestNamespace="http://www.codeplex.com/ShippingAgent", ResponseNamespace="http://www.codeplex.com/ShippingAgent", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [WebMethod]
        [return: System.Xml.Serialization.XmlArrayItemAttribute(IsNullable=false)]
        public abstract OrderStatus[] GetOrderStatuses();
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapHeaderAttribute("CredentialsValue")]
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.codeplex.com/ShippingAgent/GetPackage", RequestNamespace="http://www.codeplex.com/ShippingAgent", ResponseNamespace="http://www.codeplex.com/ShippingAgent", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [WebMethod]
        public abstract PackageResult GetPackage(string orderId, string packageId);
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapHeaderAttribute("CredentialsValue")]
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.codeplex.com/ShippingAgent/GetPaymentStatuses", RequestNamespace="http://www.codeplex.com/ShippingAgent", ResponseNamespace="http://www.codeplex.com/ShippingAgent", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [WebMethod]
        [return: System.Xml.Serialization.XmlArrayItemAttribute(IsNullable=false)]
        public abstract PaymentStatus[] GetPaymentStatuses();
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapHeaderAttribute("CredentialsValue")]
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.codeplex.com/ShippingAgent/GetRateProviders", RequestNamespace="http://www.codeplex.com/ShippingAgent", ResponseNamespace="http://www.codeplex.com/ShippingAgent", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [WebMethod]
        [return: System.Xml.Serialization.XmlArrayItemAttribute(IsNullable=false)]
        public abstract RateProvider[] GetRateProviders();
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapHeaderAttribute("CredentialsValue")]
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.codeplex.com/ShippingAgent/GetTrackingProviders", RequestNamespace="http://www.codeplex.com/ShippingAgent", ResponseNamespace="http://www.codeplex.com/ShippingAgent", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [WebMethod]
        [return: System.Xml.Serialization.XmlArrayItemAttribute(IsNullable=false)]
        public abstract TrackingProvider[] GetTrackingProviders();
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapHeaderAttribute("CredentialsValue")]
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.codeplex.com/ShippingAgent/GetVersion", RequestNamespace="http://www.codeplex.com/ShippingAgent", ResponseNamespace="http://www.codeplex.com/ShippingAgent", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [WebMethod]
        public abstract string GetVersion();
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapHeaderAttribute("CredentialsValue")]
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.codeplex.com/ShippingAgent/SetOrderStatus", RequestNamespace="http://www.codeplex.com/ShippingAgent", ResponseNamespace="http://www.codeplex.com/ShippingAgent", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [WebMethod]
        public abstract OrderResult SetOrderStatus(string orderId, string orderStatusId);
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapHeaderAttribute("CredentialsValue")]
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.codeplex.com/ShippingAgent/UpdatePackage", RequestNamespace="http://www.codeplex.com/ShippingAgent", ResponseNamespace="http://www.codeplex.com/ShippingAgent", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [WebMethod]
        public abstract UpdateResult UpdatePackage(Update update);


    }
}
