/*
 * Checks the behaviour AgentServiceBase adds around any store, using an agent whose every store
 * method throws. Any answer that is not that error therefore proves the base class replied before
 * reaching the store. The tests cover how empty IDs are refused, how store exceptions become
 * result messages for single-item calls but DetailedSoapException for list calls, and how
 * NamedAmountList indexes by name.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace GaldeVan.ShippingAgent.Tests
{
    public class CoreTests
    {
        // An agent whose store fails every call with the exception it is given.
        private class FailingAgent : AgentServiceBase
        {
            private readonly Exception error;
            public FailingAgent(Exception error) { this.error = error; }
            protected override List<OrderResult> GetNewOrdersFromStore(string lastOrderNumber, int maxCount) { throw error; }
            protected override OrderResult GetOrderFromStore(string orderId) { throw error; }
            protected override InventoryResult GetOrderInventoryFromStore(string orderId) { throw error; }
            protected override List<OrderResult> GetOrdersByRangeFromStore(string startOrderNumber, string endOrderNumber,
                DateTime? startOrderDate, DateTime? endOrderDate, string lastOrderNumber, int maxCount) { throw error; }
            protected override PackageResult GetPackageFromStore(string orderId, string packageId) { throw error; }
            protected override List<TrackingProvider> GetTrackingProvidersFromStore() { throw error; }
            protected override OrderResult UpdatePackageInStore(Update update) { throw error; }
        }

        /// <summary>
        /// ApplicationException messages are passed on unchanged, which the tests below rely on.
        /// </summary>
        private readonly FailingAgent agent = new FailingAgent(new ApplicationException("Store is closed."));

        [Fact]
        public void EmptyIdsAreRefusedBeforeTheStoreIsAsked()
        {
            // Empty and null IDs fail with validation messages instead of the store's message, so
            // the check comes first, and the order ID is checked before the package ID.
            Assert.Equal("Invalid order ID.", agent.GetOrder("").Message);
            Assert.Equal("Invalid order ID.", agent.GetOrderInventory(null).Message);
            Assert.Equal("Invalid order ID.", agent.GetPackage("", "1").Message);
            var package = agent.GetPackage("1", "");
            Assert.False(package.Success);
            Assert.Equal("Invalid package ID.", package.Message);
            Assert.Equal("Invalid order ID.", agent.UpdatePackage(new Update { PackageId = "1" }).Message);
            Assert.Equal("Invalid package ID.", agent.UpdatePackage(new Update { OrderId = "1" }).Message);
            // A null update returns null rather than a failed result.
            Assert.Null(agent.UpdatePackage(null));
        }

        [Fact]
        public void StoreErrorsInSingleResultsBecomeMessages()
        {
            var order = agent.GetOrder("1");
            Assert.False(order.Success);
            // An ApplicationException's message becomes the result message unchanged, while other
            // exceptions are reported with their type name before the message.
            Assert.Equal("Store is closed.", order.Message);
            var other = new FailingAgent(new InvalidOperationException("Broken.")).GetPackage("1", "1");
            Assert.False(other.Success);
            Assert.Contains("InvalidOperationException: Broken.", other.Message);
        }

        [Fact]
        public void StoreErrorsInListsBecomeDetailedSoapExceptions()
        {
            foreach (Action call in new Action[] {
                () => agent.GetNewOrders("1", 1),
                () => agent.GetOrdersByRange(null, null, null, null, null, 1),
                () => agent.GetTrackingProviders() })
            {
                // Each list call throws, keeping the store exception as InnerException and adding
                // its type and message as detail elements.
                var ex = Assert.Throws<DetailedSoapException>(call);
                Assert.Equal("Store is closed.", ex.Message);
                Assert.IsType<ApplicationException>(ex.InnerException);
                Assert.Equal("System.ApplicationException", ex.Detail["innerExceptionType"].InnerText);
                Assert.Equal("Store is closed.", ex.Detail["innerExceptionMessage"].InnerText);
            }
            var other = Assert.Throws<DetailedSoapException>(() =>
                new FailingAgent(new InvalidOperationException("Broken.")).GetNewOrders("1", 1));
            // For exceptions other than ApplicationException the fault message is a fixed one for
            // each call, here the new-orders one.
            Assert.Equal("Cannot retrieve new orders.", other.Message);
            var marked = Assert.Throws<DetailedSoapException>(() =>
                new FailingAgent(new ApplicationException("No <Order> & no package.")).GetNewOrders("1", 1));
            // Angle brackets and ampersands in the message come back unchanged as detail text, and
            // the full exception string is included as well.
            Assert.Equal("No <Order> & no package.", marked.Detail["innerExceptionMessage"].InnerText);
            Assert.StartsWith("System.ApplicationException: No <Order> & no package.", marked.Detail["innerExceptionString"].InnerText);
        }

        [Fact]
        public void NamedAmountListIsIndexedByName()
        {
            var list = new NamedAmountList();
            // The indexer adds a zero entry for an unknown name and matches names regardless of
            // case, so 2 and 3 land on one entry totalling 5.
            list["Taxes"].Amount += 2;
            list["TAXES"].Amount += 3;
            Assert.Equal(5, Assert.Single(list).Amount);
            // Even reading an unknown name adds it, which is why the count becomes 2.
            Assert.Equal(0, list["Handling"].Amount);
            Assert.Equal(2, list.Count);
            // Assigning through a name replaces the matching entry in place, keeping its position
            // and the count.
            list["taxes"] = new NamedAmount("Taxes", 7);
            Assert.Equal(7, list[0].Amount);
            Assert.Equal(2, list.Count);
        }
    }
}
