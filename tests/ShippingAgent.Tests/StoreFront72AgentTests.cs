/*
 * Exercises the StoreFront72 shipping agent against an in-memory store loaded from an XML data
 * file, checking order listing, order and package reads, inventory counts, tracking providers and
 * package updates. Each test reads through an AgentService and sometimes edits rows in
 * StandInStore.Data first to force a case, such as a larger order number, markup in a status or an
 * encrypted card number. Because the store is static, the constructor reloads it, and xUnit builds
 * a new class instance for each test, so each test starts from the same file data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using GaldeVan.ShippingAgent.StoreFront72;
using StoreFront.SystemBase;
using Xunit;

namespace GaldeVan.ShippingAgent.Tests
{
    public class StoreFront72AgentTests
    {
        /// <summary>
        /// Created fresh with each test instance; it keeps no data of its own that the assertions
        /// rely on, since every read goes to StandInStore.
        /// </summary>
        private readonly AgentService agent = new AgentService();

        public StoreFront72AgentTests()
        {
            // Needed because earlier tests write into the static tables; without this reload their
            // edits would leak into later tests.
            StandInStore.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "StoreFront72.xml"));
        }

        /// <summary>
        /// Projects results to order numbers in their returned order, so Assert.Equal checks both
        /// membership and sequence.
        /// </summary>
        private static IEnumerable<string> Numbers(List<OrderResult> results)
        {
            return results.Select(r => r.Order.OrderNumber);
        }

        [Fact]
        public void GetNewOrdersTakesPaidOrdersAfterTheLastOne()
        {
            // Order 1003 is expected to be skipped (it is unpaid, see the status test), and a
            // limit of 1 keeps only the first match, 1002.
            Assert.Equal(new[] { "1002", "1004" }, Numbers(agent.GetNewOrders("1001", 10)));
            Assert.Equal(new[] { "1002" }, Numbers(agent.GetNewOrders("1001", 1)));
            // As strings "10004" sorts before "1002", so expecting 1002 then 10004 shows the
            // orders are compared as numbers, not text.
            StandInStore.Data.Tables["Orders"].Select("UID=4")[0]["OrderNumber"] = 10004;
            Assert.Equal(new[] { "1002", "10004" }, Numbers(agent.GetNewOrders("1001", 10)));
        }

        [Fact]
        public void GetOrderMergesItemsAcrossShipments()
        {
            var result = agent.GetOrder("1001");
            Assert.True(result.Success, result.Message);
            var order = result.Order;
            Assert.Equal("Pending", order.OrderStatus);
            Assert.Equal(50m, order.OrderTotal);
            Assert.Equal("Portland", order.BillingAddress.City);
            Assert.Equal("ann@mail.test", order.Customer.UserName);
            Assert.Equal("Lee", order.Customer.LastName);
            var widget = order.Items[0];
            Assert.Equal(3, widget.Quantity);
            Assert.Equal(30m, widget.LineTotal);
            // One line merges the widget rows from both shipments: option values first, then the
            // gift wrap text, all comma-joined.
            Assert.Equal("Color: Red, Engraving: Bob, GIFT WRAP FROM: Bob TO: Ann MESSAGE: Hi", widget.Description);
            Assert.Equal(12, widget.Inventory);
            Assert.Equal("Acme", widget.Manufacturer.Name);
            // Stock items carry a manufacturer and inventory count, while the manual line below
            // carries a vendor and neither of the others.
            Assert.Null(widget.Vendor);
            var manual = order.Items[1];
            Assert.Null(manual.Manufacturer);
            Assert.Equal("Gizmo Supply", manual.Vendor.Name);
            Assert.Null(manual.Inventory);
            Assert.Equal(new[] { "Handling", "Taxes" }, order.Charges.Select(c => c.Name));
            var payment = order.Payments.Single();
            Assert.Equal(30m, payment.Amount);
            Assert.Equal("Visa -1111", payment.Description);
            // Shipment 11 yields two packages: "a" is the in-stock part and "b" is the backorder
            // part.
            Assert.Equal(new[] { "a11", "b11" }, order.Packages.Select(p => p.Package.PackageId));
            Assert.Equal(5m, order.ShippingCharge);
        }

        [Fact]
        public void GetOrderShowsNoMarkupAndNoMoreThanFourCardDigits()
        {
            // The status is wrapped in HTML, and the card field holds a full number; the agent
            // must strip the tags and keep only the last four digits.
            StandInStore.Data.Tables["Orders"].Select("UID=1")[0]["Status"] = "<font color=\"red\">Pending</font>";
            StandInStore.Data.Tables["OrderPayments"].Select("OrderUID=1")[0]["LastFourDigits"] = "4111111111111111";
            var result = agent.GetOrder("1001").Order;
            Assert.Equal("Pending", result.OrderStatus);
            Assert.Equal("Visa -1111", result.Payments.Single().Description);
        }

        [Fact]
        public void GetOrderInventoryCountsTrackedProducts()
        {
            var result = agent.GetOrderInventory("1001");
            Assert.True(result.Success);
            var count = result.Inventory.Single();
            Assert.Equal("101", count.ItemId);
            Assert.Equal(12, count.Count);
        }

        [Fact]
        public void GetOrdersByRangeTakesUnshippedPaidOrdersWithinTheBounds()
        {
            // Within numbers 1001 to 1004, order 1002 is expected to drop out as shipped and 1003
            // as unpaid.
            Assert.Equal(new[] { "1001", "1004" }, Numbers(agent.GetOrdersByRange("1001", "1004", null, null, null, 10)));
            Assert.Equal(new[] { "1001" }, Numbers(agent.GetOrdersByRange(null, null, new DateTime(2008, 9, 15),
                new DateTime(2008, 9, 16, 12, 0, 0), null, 10)));
            // The fifth argument is a starting order number, so only unshipped paid orders after
            // 1001 remain.
            Assert.Equal(new[] { "1004" }, Numbers(agent.GetOrdersByRange(null, null, null, null, "1001", 10)));
            // An end number that matches no order throws instead of returning an empty list.
            Assert.Equal("Invalid end order number.",
                Assert.Throws<DetailedSoapException>(() => agent.GetOrdersByRange(null, "9999", null, null, null, 1)).Message);
            StandInStore.Data.Tables["Orders"].Select("UID=4")[0]["OrderNumber"] = 10004;
            Assert.Equal(new[] { "1001", "10004" }, Numbers(agent.GetOrdersByRange(null, null, null, null, null, 10)));
        }

        [Fact]
        public void GetPackageSplitsTheBackorderFromTheInStockPart()
        {
            var inStock = agent.GetPackage("1001", "a11").Package;
            // The widget's quantity of 3 is split: 1 stays in the in-stock package a11 and 2 go to
            // backorder b11, so its line total of 30 divides into 10 and 20.
            Assert.Equal(new[] { 1.0, 1.0 }, inStock.Items.Select(i => i.Quantity));
            Assert.Equal(10m, inStock.Items[0].LineTotal);
            Assert.Equal(3, inStock.Weight);
            Assert.Equal(new[] { "Taxes", "Shipping", "Gift Wraps" }, inStock.Charges.Select(c => c.Name));
            Assert.Equal("1", inStock.MethodId);
            Assert.Equal("UPS", inStock.TrackingProviderName);
            Assert.Equal("Shop", inStock.Warehouse.Company);
            Assert.True(inStock.Destination.Residential);
            Assert.Null(inStock.ShipDate);
            // The package letter is accepted in upper case, and the returned ID is lower case.
            var backorder = agent.GetPackage("1001", "B11").Package;
            Assert.Equal("b11", backorder.PackageId);
            Assert.Equal(2, backorder.Items.Single().Quantity);
            Assert.Equal(20m, backorder.Items[0].LineTotal);
            Assert.Equal(4, backorder.Weight);
            // The backorder package gets its own share of the taxes.
            Assert.Equal(0.8m, backorder.Charges["Taxes"].Amount);
            Assert.Equal(new DateTime(2008, 9, 17), agent.GetPackage("1002", "a21").Package.ShipDate);
        }

        [Fact]
        public void GetTrackingProvidersLeavesOutNone()
        {
            // Only the two real carriers are expected; no "None" entry appears.
            Assert.Equal(new[] { "UPS", "USPS" }, agent.GetTrackingProviders().Select(p => p.TrackingProviderId));
        }

        [Fact]
        public void UpdatePackageWritesTheShipmentBack()
        {
            var result = agent.UpdatePackage(new Update
            {
                OrderId = "1001",
                PackageId = "a11",
                Destination = new ShippingAddress { FirstName = "Ann", LastName = "Lee", Line1 = "7 Oak Ave", City = "Seattle",
                    Region = "WA", PostalCode = "98101", Country = "US", Residential = true },
                TrackingNumbers = new List<string> { "1Z1", "1Z2" },
                TrackingProviderId = "USPS",
                ShipDate = new DateTime(2008, 9, 20)
            });
            Assert.True(result.Success, result.Message);
            // The message names each changed field in a fixed order, with the tracking numbers
            // comma-joined and the date in month/day/year form.
            Assert.Equal("Changed shipping address. Changed shipment tracking number to 1Z1,1Z2. "
                + "Changed shipment tracking provider code to USPS. Changed shipping date to 9/20/2008.", result.Message);
            // Only a11 now has a ship date and b11 stays null, so the order counts as partly
            // shipped.
            Assert.Equal("Partially Shipped", result.Order.ShippingStatus);
            var package = agent.GetPackage("1001", "a11").Package;
            Assert.Equal("Seattle", package.Destination.City);
            Assert.Equal("US Postal Service", package.TrackingProviderName);
            Assert.Equal(new DateTime(2008, 9, 20), package.ShipDate);
            Assert.Null(agent.GetPackage("1001", "b11").Package.ShipDate);
            // The tracking row is keyed by the shipment number taken from the package ID, 11 from
            // "a11".
            var tracking = StandInStore.Data.Tables["Tracking"].Select("ShipToAddressID=11").Single();
            Assert.Equal("1Z1,1Z2", tracking["TrackingNumber"]);
            Assert.Equal("9/20/2008", tracking["SentDate"]);
        }

        [Fact]
        public void UpdatePackageWithNothingChangedSaysSo()
        {
            // Every value matches what is already stored, and the provider "usps" still matches
            // despite its case, so nothing is reported.
            var result = agent.UpdatePackage(new Update { OrderId = "1002", PackageId = "a21",
                TrackingNumbers = new List<string> { "9400" }, TrackingProviderId = "usps", ShipDate = new DateTime(2008, 9, 17) });
            Assert.True(result.Success);
            Assert.Equal("No change.", result.Message);
            // Only the destination is sent; the other fields stay untouched, and the e-mail lands
            // on the address row for shipment 21.
            result = agent.UpdatePackage(new Update { OrderId = "1002", PackageId = "a21",
                Destination = new ShippingAddress { City = "Tacoma", Email = "ann@mail.test" } });
            Assert.Equal("Changed shipping address.", result.Message);
            Assert.Equal("ann@mail.test", StandInStore.Data.Tables["OrderAddresses"].Select("UID=21").Single()["Email"]);
        }

        [Fact]
        public void PackageIdsNeedAnAOrBAndANumber()
        {
            // "c11" has a letter other than a or b, and "ax" has no number; both reads and updates
            // must reject them.
            foreach (string packageId in new[] { "c11", "ax" })
            {
                Assert.Equal("Invalid package ID.", agent.GetPackage("1001", packageId).Message);
                Assert.Equal("Invalid package ID.", agent.UpdatePackage(new Update { OrderId = "1001", PackageId = packageId }).Message);
            }
            // Shipment 21 belongs to order 1002, so pairing it with 1001 fails.
            Assert.Equal("Invalid order or shipment ID.", agent.GetPackage("1001", "a21").Message);
            Assert.Equal("Invalid order ID.", agent.GetOrder("x").Message);
        }

        [Fact]
        public void PaymentAndShippingStatusFollowThePendingFlags()
        {
            var partly = agent.GetOrder("1001").Order;
            // Order 1001 totals 50 but shows a single payment of 30, and the expected status is
            // partly paid.
            Assert.Equal("Partially Paid", partly.PaymentStatus);
            Assert.Equal("Unshipped", partly.ShippingStatus);
            var shipped = agent.GetOrder("1002").Order;
            Assert.Equal("Paid", shipped.PaymentStatus);
            Assert.Equal("Shipped", shipped.ShippingStatus);
            Assert.Equal("Purchase Order #PO-7", shipped.Payments.Single().Description);
            var unpaid = agent.GetOrder("1003").Order;
            Assert.Equal("Unpaid", unpaid.PaymentStatus);
            // With no payment rows, Payments is expected to be null rather than empty.
            Assert.Null(unpaid.Payments);
        }

        [Fact]
        public void TheLastFourCardDigitsAreDecryptedWhenNotStored()
        {
            // Builds a DES ciphertext of a full card number with the framework's default mode and
            // padding, so the agent must decrypt it to find the last four digits.
            byte[] iv = { 1, 2, 3, 4, 5, 6, 7, 8 }, key = { 11, 22, 33, 44, 55, 66, 77, 88 };
            byte[] cipher;
            using (DES des = DES.Create())
            using (ICryptoTransform encryptor = des.CreateEncryptor(key, iv))
            {
                byte[] plain = Encoding.UTF8.GetBytes("4111111111114242");
                cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
            }
            // The stored value is the IV, then the key, then the ciphertext, written as decimal
            // bytes separated by spaces.
            StandInStore.Data.Tables["OrderPayments"].Select("OrderUID=4")[0]["CreditCardNumber"] =
                string.Join(" ", iv.Concat(key).Concat(cipher));
            Assert.Equal("Visa -4242", agent.GetOrder("1004").Order.Payments.Single().Description);
            // With this flag set in the first settings row, the same DES-built value yields no
            // digits, leaving only the card type and dash.
            StandInStore.Data.Tables["Settings"].Rows[0]["ConvertedFrom3DES"] = true;
            Assert.Equal("Visa -", agent.GetOrder("1004").Order.Payments.Single().Description);
        }
    }
}
