using System;
using System.IO;
using System.Linq;
using BVSoftware.Bvc5.Core;
using GaldeVan.ShippingAgent.Bvc5;
using Xunit;

namespace GaldeVan.ShippingAgent.Tests
{
    public class Bvc5AgentTests
    {
        private readonly AgentService agent = new AgentService();

        public Bvc5AgentTests()
        {
            StandInStore.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Bvc5.xml"));
        }

        /// <summary>
        /// Finds the store order by its bvin; Single fails the test if none or several match.
        /// </summary>
        private static BVSoftware.Bvc5.Core.Orders.Order StoreOrder(string bvin)
        {
            return StandInStore.Data.Orders.Single(o => o.Bvin == bvin);
        }

        [Fact]
        public void GetNewOrdersSkipsCancelledUnplacedAndEarlierOrders()
        {
            // Orders 1003 and 1005 are missing even though the range test below returns 1003, so
            // choosing new orders filters on more than the number bound. 1001 itself is excluded.
            var results = agent.GetNewOrders("1001", 10);
            Assert.Equal(new[] { "1002", "1004", "1006" }, results.Select(r => r.Order.OrderNumber));
            // The max count applies after that filtering, so two results are 1002 and 1004, not
            // 1002 and 1003.
            Assert.Equal(new[] { "1002", "1004" }, agent.GetNewOrders("1001", 2).Select(r => r.Order.OrderNumber));
        }

        [Fact]
        public void AnOrderWithADeletedProductIsReportedAsFailed()
        {
            // The first new order still comes back as a result: a problem with one order marks
            // that result failed with a message rather than throwing for the whole list.
            var result = agent.GetNewOrders("1001", 1).Single();
            Assert.False(result.Success);
            Assert.Contains("Order 1002 contains at least 1 deleted product", result.Message);
        }

        [Fact]
        public void GetOrderReadsTheOrderAndPackagesWhatIsNotPackaged()
        {
            // GetOrder takes the bvin, not the order number, yet reports the order number.
            var result = agent.GetOrder("o1");
            Assert.True(result.Success, result.Message);
            var order = result.Order;
            Assert.Equal("1001", order.OrderNumber);
            Assert.Equal("US", order.BillingAddress.Country);
            Assert.Equal("ann", order.Customer.UserName);
            Assert.Equal("https://shop.test/BVAdmin/Orders/ViewOrder.aspx?id=o1", order.MerchantUrl);
            var widget = order.Items[0];
            Assert.Equal("Engraving: Bob; Color: Red", widget.Description);
            Assert.Equal(37, widget.Inventory);
            Assert.Equal("Acme", widget.Manufacturer.Name);
            Assert.Equal("Gizmo Supply", widget.Vendor.Name);
            // An item that cannot ship stays in the item list, flagged rather than dropped.
            Assert.False(order.Items[2].Shippable);
            Assert.Equal(1.25m, order.Charges["Taxes"].Amount);
            // Discounts are listed as a payment ahead of the card payment, which carries the
            // charged description and amount.
            Assert.Equal(new[] { "Discounts", "Credit Card" }, order.Payments.Select(p => p.Name));
            Assert.Equal("Charged", order.Payments[1].Description);
            Assert.Equal(35.23m, order.Payments[1].Amount);
            // There are two packages: the stored one and one the agent builds for the shippable
            // item that no package held.
            Assert.Equal(2, order.Packages.Count);
            var created = order.Packages[1].Package;
            Assert.Equal("Gadget", created.Items.Single().Name);
            Assert.Equal("Tacoma", created.Warehouse.City);
            Assert.Equal(4.409, created.Weight, 3);
            Assert.Contains("The order has been exported by Shipping Agent to (no IP in request).",
                StoreOrder("o1").Notes.Select(n => n.Note));
            // A second read still finds two packages, so the built package is not added again.
            Assert.Equal(2, agent.GetOrder("o1").Order.Packages.Count);
        }

        [Fact]
        public void GetOrderInventoryCountsTrackedItemsAndWritesANote()
        {
            var result = agent.GetOrderInventory("o1");
            Assert.True(result.Success);
            var count = result.Inventory.Single();
            Assert.Equal("i1", count.ItemId);
            Assert.Equal(37, count.Count);
            // Single shows that the inventory export wrote its note and nothing else.
            Assert.Equal("The order item inventory has been exported by Shipping Agent to (no IP in request).",
                StoreOrder("o1").Notes.Single().Note);
        }

        [Fact]
        public void GetOrdersByRangeKeepsToTheNumbersAndDates()
        {
            // Both number bounds are inclusive, so 1003 is returned here although GetNewOrders
            // leaves it out.
            Assert.Equal(new[] { "1002", "1003", "1004" },
                agent.GetOrdersByRange("1002", "1004", null, null, null, 10).Select(r => r.Order.OrderNumber));
            Assert.Equal(new[] { "1003", "1004" }, agent.GetOrdersByRange(null, null,
                new DateTime(2008, 9, 17), new DateTime(2008, 9, 18, 12, 0, 0), null, 10).Select(r => r.Order.OrderNumber));
            // The last order number moves the start past 1003, and 1005 is left out here too,
            // leaving 1004 and 1006.
            Assert.Equal(new[] { "1004", "1006" },
                agent.GetOrdersByRange("1002", null, null, null, "1003", 2).Select(r => r.Order.OrderNumber));
        }

        [Fact]
        public void GetPackageConvertsToInchesAndPounds()
        {
            var result = agent.GetPackage("o1", "k1");
            Assert.True(result.Success, result.Message);
            var package = result.Package;
            // Weight and box sizes come back in pounds and inches, compared to three decimal
            // places.
            Assert.Equal(4.409, package.Weight, 3);
            Assert.Equal(10, package.Length, 3);
            Assert.Equal(5, package.Width, 3);
            Assert.Equal(1, package.Height, 3);
            Assert.Equal("ground.03", package.MethodId);
            Assert.Equal("UPS Ground", package.MethodName);
            Assert.Equal("ups", package.TrackingProviderId);
            Assert.Equal("Portland", package.Destination.City);
            Assert.Equal("Shop", package.Warehouse.Company);
            Assert.Equal(2, package.Items.Single().Quantity);
            Assert.Null(package.ShipDate);
            var k1 = StandInStore.Data.Packages.Single(p => p.Bvin == "k1");
            // Zeroing the stored box sizes makes the agent report other length and width figures,
            // while the weight stays unchanged.
            k1.Length = k1.Width = k1.Height = 0;
            package = agent.GetPackage("o1", "k1").Package;
            Assert.Equal(7.874, package.Length, 3);
            Assert.Equal(3.937, package.Width, 3);
            Assert.Equal(4.409, package.Weight, 3);
        }

        [Fact]
        public void GetTrackingProvidersListsThoseThatTrack()
        {
            // Only one provider is listed, identified by its lower-case ID.
            Assert.Equal("ups", agent.GetTrackingProviders().Single().TrackingProviderId);
        }

        [Fact]
        public void UpdatePackageRecordsTheShipmentAndNotesIt()
        {
            // The country is given by name and the region by code, both differing from the stored
            // destination, together with two tracking numbers and a ship date.
            var result = agent.UpdatePackage(new Update
            {
                OrderId = "o1",
                PackageId = "k1",
                Destination = new ShippingAddress { FirstName = "Ann", LastName = "Lee", Line1 = "7 Oak Ave",
                    City = "Seattle", Region = "WA", Country = "United States", PostalCode = "98101", Residential = true },
                TrackingNumbers = new System.Collections.Generic.List<string> { "1Z1", "1Z2" },
                TrackingProviderId = "ups",
                ShipDate = new DateTime(2008, 9, 20)
            });
            Assert.True(result.Success, result.Message);
            // Changes are reported in a fixed order. The ship date text sits between the start and
            // end checks, so its format is not asserted.
            Assert.StartsWith("Updated order shipping address. Changed package tracking number to 1Z1,1Z2. Changed package ship date ",
                result.Message);
            Assert.EndsWith("Changed package to shipped.", result.Message);
            // Shipping this one package leaves the order only partly shipped.
            Assert.Equal("Partially Shipped", result.Order.ShippingStatus);
            var package = agent.GetPackage("o1", "k1").Package;
            Assert.Equal("Seattle", package.Destination.City);
            // The region code that was sent is stored as the full region name.
            Assert.Equal("Washington", package.Destination.Region);
            Assert.Equal(new DateTime(2008, 9, 20), package.ShipDate);
            // Both tracking numbers are joined with a comma into the package's single tracking
            // field.
            Assert.Equal("1Z1,1Z2", StandInStore.Data.Packages.Single(p => p.Bvin == "k1").TrackingNumber);
            Assert.Contains("The order has been changed by Shipping Agent: " + result.Message,
                StoreOrder("o1").Notes.Select(n => n.Note));
            // Exactly one workflow run is recorded for the update, and its entry ends with the
            // order's bvin.
            Assert.Equal("0bd9414e-00a0-414e-8eb7-61121358a609:o1", StandInStore.Data.WorkflowRuns.Single());
            // A country name the store does not recognise is kept as given rather than refused.
            agent.UpdatePackage(new Update { OrderId = "o1", PackageId = "k1", Destination = new ShippingAddress {
                FirstName = "Ann", LastName = "Lee", Line1 = "7 Oak Ave", City = "Seattle", Country = "Atlantis" } });
            Assert.Equal("Atlantis", agent.GetPackage("o1", "k1").Package.Destination.Country);
        }

        [Fact]
        public void UpdatePackageWithNothingChangedSaysSo()
        {
            // An empty tracking list, and a provider ID that differs from the stored "ups" only in
            // case, count as no change.
            var result = agent.UpdatePackage(new Update { OrderId = "o1", PackageId = "k1",
                TrackingNumbers = new System.Collections.Generic.List<string>(), TrackingProviderId = "UPS" });
            Assert.True(result.Success);
            Assert.Equal("No change.", result.Message);
            // The order gets no note when nothing changes.
            Assert.Empty(StoreOrder("o1").Notes);
        }

        [Fact]
        public void UnknownIdsAreRefused()
        {
            Assert.Equal("Invalid order ID.", agent.GetOrder("nope").Message);
            Assert.Equal("Invalid order ID.", agent.GetOrderInventory("nope").Message);
            var package = agent.GetPackage("o1", "nope");
            Assert.False(package.Success);
            Assert.Equal("Invalid package ID.", package.Message);
            Assert.Equal("Invalid package ID.", agent.UpdatePackage(new Update { OrderId = "o1", PackageId = "nope" }).Message);
        }
    }
}
