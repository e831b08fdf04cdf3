<%@ WebService Language="C#" Class="GaldeVan.ShippingAgent.Mock.AgentService" %>
