using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommerceBuilder.Common;
using GaldeVan.ShippingAgent.AbleCommerce7;
using Xunit;

namespace GaldeVan.ShippingAgent.Tests
{
    public class AbleCommerce7AgentTests
    {
        private readonly AgentService agent = new AgentService();

        public AbleCommerce7AgentTests()
        {
            // Reloading here gives each test the file's contents as they stand on disk, found
            // beside the test assembly's output.
            StandInStore.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "AbleCommerce7.xml"));
        }

        private static List<string> Notes(int orderId)
        {
            return StandInStore.Data.Orders.Single(o => o.OrderId == orderId).Notes.Select(n => n.Comment).ToList();
        }

        [Fact]
        public void GetNewOrdersStartsAfterTheLastOrderAndStopsAtMaxCount()
        {
            // Orders start strictly after the last order number: with 1 as last and room for ten,
            // orders 2 and 3 come back, and a max count of 1 cuts the same list to its first
            // entry.
            Assert.Equal(new[] { "2", "3" }, agent.GetNewOrders("1", 10).Select(r => r.Order.OrderNumber));
            Assert.Equal(new[] { "2" }, agent.GetNewOrders("1", 1).Select(r => r.Order.OrderNumber));
        }

        [Fact]
        public void GetOrderReadsTheOrder()
        {
            var result = agent.GetOrder("1");
            Assert.True(result.Success, result.Message);
            var order = result.Order;
            Assert.Equal("Payment Pending", order.OrderStatus);
            Assert.Equal(29.25m, order.OrderTotal);
            Assert.Equal("Portland", order.BillingAddress.City);
            Assert.Equal("Ann", order.Customer.FirstName);
            Assert.Equal("https://shop.test/Admin/People/Users/EditUser.aspx?UserId=7", order.Customer.MerchantUrl);
            Assert.Equal(new[] { "Widget", "E-book" }, order.Items.Select(i => i.Name));
            var widget = order.Items[0];
            // Item option text and gift wrap text are joined with "; " into one description, the
            // option value first.
            Assert.Equal("Blue; Gift wrap:Paper; Gift wrap message: Hi", widget.Description);
            Assert.Equal(12, widget.Inventory);
            Assert.Equal(20m, widget.LineTotal);
            Assert.Equal("Acme", widget.Manufacturer.Name);
            Assert.Equal("gizmo@mail.test", widget.Vendor.Email);
            // The second item has no inventory figure at all rather than a zero count.
            Assert.Null(order.Items[1].Inventory);
            Assert.Equal(new[] { "Handling", "Taxes", "Gift Wrap" }, order.Charges.Select(c => c.Name));
            // Payments keep the store's order, with the two negative amounts ahead of the card
            // payment, and the list can also be indexed by payment name.
            Assert.Equal(new[] { -3m, -1m, 29.25m }, order.Payments.Select(p => p.Amount));
            Assert.Equal("1234 - Captured", order.Payments["Visa"].Description);
            // The shipping charge is reported on its own and is not one of the named charges
            // listed above.
            Assert.Equal(4m, order.ShippingCharge);
            Assert.Equal("10", order.Packages.Single().Package.PackageId);
            Assert.Equal("Unshipped", order.ShippingStatus);
            // Reading the order writes one export note back to the store order, and with no IP in
            // the request the note says so.
            Assert.Equal(new[] { "The order has been exported by Shipping Agent to (no IP in request)." }, Notes(1));
        }

        [Fact]
        public void GetOrderInventorySendsStockAndWritesANote()
        {
            var result = agent.GetOrderInventory("1");
            Assert.True(result.Success);
            // Only one item comes back with a count, matching the single item that GetOrder gave
            // an inventory figure.
            var count = result.Inventory.Single();
            Assert.Equal("101", count.ItemId);
            Assert.Equal(12, count.Count);
            // The inventory export writes its own note and not the order-export note, since Notes
            // holds exactly this one entry.
            Assert.Equal(new[] { "The order item inventory has been exported by Shipping Agent to (no IP in request)." }, Notes(1));
        }

        [Fact]
        public void GetOrdersByRangeKeepsToTheBounds()
        {
            // Arguments run: starting and ending order numbers, starting and ending order dates,
            // last order number, max count. Both number bounds are inclusive, so orders 1 and 2
            // come back.
            Assert.Equal(new[] { "1", "2" },
                agent.GetOrdersByRange("1", "2", null, null, null, 10).Select(r => r.Order.OrderNumber));
            // Dates alone select orders 2 and 3, with the ending bound carrying a time of day.
            Assert.Equal(new[] { "2", "3" }, agent.GetOrdersByRange(null, null, new DateTime(2008, 9, 16),
                new DateTime(2008, 9, 17, 12, 0, 0), null, 10).Select(r => r.Order.OrderNumber));
            // The last order number acts as an exclusive floor over the starting number: start 1
            // with last 2 leaves only order 3.
            Assert.Equal(new[] { "3" }, agent.GetOrdersByRange("1", null, null, null, "2", 10).Select(r => r.Order.OrderNumber));
        }

        [Fact]
        public void GetPackageWeighsShippableProductsInPounds()
        {
            var result = agent.GetPackage("1", "10");
            Assert.True(result.Success, result.Message);
            var package = result.Package;
            // The third argument compares the doubles to three decimal places, so the weight in
            // pounds must round to 3.307.
            Assert.Equal(3.307, package.Weight, 3);
            Assert.Equal("Leave at door", package.Instructions);
            Assert.True(package.Destination.Residential);
            Assert.Equal(2, package.Items.Count);
            Assert.Equal("UPS Ground", package.MethodName);
            Assert.Equal("UPS", package.RateProviderName);
            Assert.Equal("1", package.TrackingProviderId);
            Assert.Equal("Main Dock", package.Warehouse.Company);
            // A package that has not shipped reports a null ship date rather than a default date.
            Assert.Null(package.ShipDate);
        }

        [Fact]
        public void AMethodWithoutAGatewayIsNamedByItsType()
        {
            var package = agent.GetPackage("2", "20").Package;
            // With no gateway behind the shipping method, the rate provider ID is -1 and its name
            // comes from the method's type, while no tracking provider name or warehouse is set.
            Assert.Equal("-1", package.RateProviderId);
            Assert.Equal("Flat Rate", package.RateProviderName);
            Assert.Null(package.TrackingProviderName);
            Assert.Null(package.Warehouse);
        }

        [Fact]
        public void GetTrackingProvidersListsTheGateways()
        {
            // Tracking providers come back in the gateways' stored order.
            Assert.Equal(new[] { "UPS", "FedEx" }, agent.GetTrackingProviders().Select(p => p.Name));
        }

        [Fact]
        public void UpdatePackageAddsNewTrackingNumbersOnceAndShips()
        {
            // The destination differs from the stored one, "1z9" matches an existing number in a
            // different case, and tracking provider 2 and a ship date are new.
            var result = agent.UpdatePackage(new Update
            {
                OrderId = "1",
                PackageId = "10",
                Destination = new ShippingAddress { FirstName = "Ann", LastName = "Lee", Line1 = "7 Oak Ave", City = "Seattle",
                    Region = "WA", PostalCode = "98101", Country = "US", Residential = true },
                TrackingNumbers = new List<string> { "1z9", "1Z10" },
                TrackingProviderId = "2",
                ShipDate = new DateTime(2008, 9, 20)
            });
            Assert.True(result.Success, result.Message);
            // The message lists each change in turn: address, then the one new tracking number,
            // then shipping. The lower-case 1z9 is not added again.
            Assert.Equal("Updated shipping address for shipment #1. Added tracking number 1Z10 to shipment #1. Shipped shipment #1.",
                result.Message);
            Assert.Equal("Shipped", result.Order.ShippingStatus);
            var package = agent.GetPackage("1", "10").Package;
            Assert.Equal("Seattle", package.Destination.City);
            Assert.Equal(new DateTime(2008, 9, 20), package.ShipDate);
            Assert.Equal("FedEx", package.TrackingProviderName);
            // The existing entry keeps its stored upper-case text and the new number is appended
            // after it, so the match ignored case.
            Assert.Equal(new[] { "1Z9", "1Z10" }, StandInStore.Data.Orders[0].Shipments[0].TrackingNumbers.Select(t => t.TrackingNumberData));
            // The change note quotes the full result message after a fixed prefix.
            Assert.Contains("The order has been changed by Shipping Agent: " + result.Message, Notes(1));
        }

        [Fact]
        public void UpdatePackageWithNothingNewSaysNoChange()
        {
            // The address equals the stored one, one tracking number is already present, the other
            // is empty, and no provider or ship date is given, so there is nothing to apply.
            var result = agent.UpdatePackage(new Update
            {
                OrderId = "1",
                PackageId = "10",
                Destination = new ShippingAddress { FirstName = "Ann", LastName = "Lee", Line1 = "5 Elm St", City = "Portland",
                    Region = "OR", PostalCode = "97202", Country = "US", Residential = true },
                TrackingNumbers = new List<string> { "1Z9", "" }
            });
            Assert.True(result.Success);
            // With nothing applied the message is "No change." and no note is written at all, not
            // even an export note.
            Assert.Equal("No change.", result.Message);
            Assert.Empty(Notes(1));
        }

        [Fact]
        public void NonNumericOrUnknownIdsAreRefused()
        {
            // Non-numeric and unknown IDs fail with the same message in the result, while the list
            // calls further down throw DetailedSoapException quoting the bad text instead.
            Assert.Equal("Invalid order ID.", agent.GetOrder("x").Message);
            Assert.Equal("Invalid order ID.", agent.GetOrder("99").Message);
            Assert.Equal("Invalid order ID.", agent.GetOrderInventory("x").Message);
            Assert.Equal("Invalid package ID.", agent.GetPackage("1", "x").Message);
            Assert.Equal("Invalid package ID.", agent.GetPackage("1", "99").Message);
            Assert.Equal("Invalid package ID.", agent.UpdatePackage(new Update { OrderId = "1", PackageId = "x" }).Message);
            Assert.Equal("Invalid last order number 'x'.",
                Assert.Throws<DetailedSoapException>(() => agent.GetNewOrders("x", 1)).Message);
            Assert.Equal("Invalid starting order number 'x'.",
                Assert.Throws<DetailedSoapException>(() => agent.GetOrdersByRange("x", null, null, null, null, 1)).Message);
            Assert.Equal("Invalid ending order number 'y'.",
                Assert.Throws<DetailedSoapException>(() => agent.GetOrdersByRange(null, "y", null, null, null, 1)).Message);
        }
    }
}
