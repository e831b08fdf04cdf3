<%@ WebService Language="C#" Class="GaldeVan.ShippingAgent.Bvc5.AgentService" %>
