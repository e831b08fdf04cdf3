<%@ WebService Language="C#" Class="GaldeVan.ShippingAgent.StoreFront72.AgentService" %>
