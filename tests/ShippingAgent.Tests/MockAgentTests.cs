/*
 * Exercises the agent in the Mock namespace, which loads no data file and derives orders from
 * their IDs. Order ID n maps to order number "I" followed by 1000 + n, so 42 becomes I1042, and
 * the mock refuses every update.
 */
using System;
using System.Linq;
using GaldeVan.ShippingAgent.Mock;
using Xunit;

namespace GaldeVan.ShippingAgent.Tests
{
    public class MockAgentTests
    {
        private readonly AgentService agent = new AgentService();

        [Fact]
        public void GetNewOrdersReturnsTheOrdersAfterTheLastOne()
        {
            var results = agent.GetNewOrders("I1005", 2);
            // The two orders after I1005 come back, and the first one's package ID matches its
            // order ID, 6.
            Assert.Equal(new[] { "I1006", "I1007" }, results.Select(r => r.Order.OrderNumber));
            Assert.Equal("6", results[0].Order.Packages[0].Package.PackageId);
        }

        [Fact]
        public void GetOrderNumbersTheOrderFromItsId()
        {
            var result = agent.GetOrder("42");
            Assert.True(result.Success);
            Assert.Equal("42", result.Order.OrderId);
            Assert.Equal("I1042", result.Order.OrderNumber);
        }

        [Fact]
        public void GetOrderInventoryIsASuccess()
        {
            var result = agent.GetOrderInventory("3");
            Assert.True(result.Success);
            // The inventory call succeeds with a single item counted at 10.
            Assert.Equal(10, result.Inventory.Single().Count);
        }

        [Fact]
        public void GetOrdersByRangeReturnsTheOrdersBetweenTheNumbers()
        {
            var results = agent.GetOrdersByRange("I1003", "I1005", null, null, null, 10);
            Assert.Equal(new[] { "I1003", "I1004", "I1005" }, results.Select(r => r.Order.OrderNumber));
        }

        [Fact]
        public void GetPackageReturnsThePackageAsked()
        {
            var result = agent.GetPackage("7", "7");
            Assert.True(result.Success);
            Assert.Equal("7", result.Package.PackageId);
            Assert.Equal(5, result.Package.Weight);
            // The package's order ID follows the order asked for, not the package ID.
            Assert.Equal("3", agent.GetPackage("3", "4").Package.OrderId);
        }

        [Fact]
        public void GetTrackingProvidersListsTheMockProvider()
        {
            Assert.Equal("Mock", agent.GetTrackingProviders().Single().Name);
        }

        [Fact]
        public void UpdatePackageIsRefused()
        {
            var result = agent.UpdatePackage(new Update { OrderId = "1", PackageId = "1" });
            Assert.False(result.Success);
            Assert.Equal("The Mock agent cannot update packages.", result.Message);
        }

        [Fact]
        public void BadOrderNumbersAreFaults()
        {
            var ex = Assert.Throws<DetailedSoapException>(() => agent.GetOrdersByRange("Ixyz", null, null, null, null, 1));
            Assert.Equal("Invalid starting order number 'Ixyz'.", ex.Message);
            // "Ixyz" is quoted whole, but for "I1150" the message quotes 150, the part after "I1",
            // so the ending number is checked after that prefix is removed.
            ex = Assert.Throws<DetailedSoapException>(() => agent.GetOrdersByRange("I1001", "I1150", null, null, null, 1));
            Assert.Equal("Invalid ending order number '150'.", ex.Message);
        }
    }
}
