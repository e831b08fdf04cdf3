// Stand-in for AbleCommerce 7's shipping (CommerceBuilder.Shipping), not the product: see Common.cs.
using System.Collections.Generic;
using CommerceBuilder.Common;

namespace CommerceBuilder.Shipping
{
    public enum Shippable { No, Yes, Separately }

    public enum ShipMethodType { FlatRate = 1, WeightBased, CostBased, QuantityBased, IntegratedProvider }

    public class ShipGateway
    {
        public int ShipGatewayId { get; set; }
        public string Name { get; set; }
    }

    public static class ShipGatewayDataSource
    {
        public static List<ShipGateway> LoadForStore()
        {
            return new List<ShipGateway>(StandInStore.Data.ShipGateways);
        }
    }

    public class ShipMethod
    {
        public int ShipMethodId { get; set; }
        public ShipMethodType ShipMethodType { get; set; }
        public int ShipGatewayId { get; set; }

        public int ShipMethodTypeId
        {
            get { return (int)ShipMethodType; }
        }

        public ShipGateway ShipGateway
        {
            get { return StandInStore.Data.ShipGateways.Find(g => g.ShipGatewayId == ShipGatewayId); }
        }
    }

    public class TrackingNumber
    {
        public int TrackingNumberId { get; set; }
        public int OrderShipmentId { get; set; }
        public int ShipGatewayId { get; set; }
        public string TrackingNumberData { get; set; }

        public ShipGateway ShipGateway
        {
            get { return StandInStore.Data.ShipGateways.Find(g => g.ShipGatewayId == ShipGatewayId); }
        }
    }

    public class Warehouse
    {
        public int WarehouseId { get; set; }
        public string Name { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string City { get; set; }
        public string Province { get; set; }
        public string PostalCode { get; set; }
        public string CountryCode { get; set; }
        public string Phone { get; set; }
        public string Fax { get; set; }
        public string Email { get; set; }
    }
}
