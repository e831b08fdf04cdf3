<%@ WebService Language="C#" Class="GaldeVan.ShippingAgent.AbleCommerce7.AgentService" %>
