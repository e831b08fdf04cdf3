/*
 * Serves a mock shipping agent web service whose store overrides return fixed sample data instead
 * of reading any store. Order ids are integers, and order numbers are "I" followed by the id plus
 * 1000, so GetOrdersByRangeFromStore can turn order numbers back into ids and build each order in
 * range through GetOrder and GetPackage. Only ids 0 through 100 are accepted by the range lookup.
 * Package updates are always refused with a failure result.
 */
using GaldeVan.ShippingAgent;
using System;
using System.Collections.Generic;
using System.Web.Services;

namespace GaldeVan.ShippingAgent.Mock {

  [WebService(Namespace = DefaultNamespace, Description = "Mock Shipping Agent by GaldeVan.")]
  public class AgentService: AgentServiceBase {

    #region Implementation ----------------------------------
    /// <summary>
    /// Holds the implementation of the web methods.
    /// </summary>
    protected override List<OrderResult> GetNewOrdersFromStore(string lastOrderNumber, int maxCount) {
      // Passes no start or end order number and the widest possible date range, so only
      // lastOrderNumber and maxCount narrow the list.
      return GetOrdersByRange(null, null, DateTime.MinValue, DateTime.MaxValue, lastOrderNumber, maxCount);
    }

    /// <summary>
    /// Holds the implementation of the web methods.
    /// </summary>
    protected override OrderResult GetOrderFromStore(string orderId) {
      // Every field is fixed except those derived from orderId and OrderDate, which is the current
      // day, so repeated calls with the same id give matching orders.
      Order order = new Order();
      order.BillingAddress = new Address();
      order.BillingAddress.AddressId = "1";
      order.BillingAddress.City = "Portland";
      order.BillingAddress.Company = "ACME";
      order.BillingAddress.Country = "US";
      order.BillingAddress.Email = "test@acme.com";
      order.BillingAddress.FirstName = "Major";
      order.BillingAddress.LastName = "Domo";
      order.BillingAddress.Line1 = "100 Example St";
      order.BillingAddress.PostalCode = "97202";
      order.BillingAddress.Region = "OR";
      order.Customer = new Customer();
      order.Customer.CustomerId = "1";
      order.Customer.Email = "customer@acme.com";
      order.Customer.FirstName = "First";
      order.Customer.LastName = "Last";
      order.Customer.UserName = "customer";
      order.Items = new List<Item>(new Item[] {
        new Item() {
          Code = "ABC",
          ItemId = "1",
          LineTotal = 19.98m,
          Name = "Widget",
          Price = 9.99m,
          Quantity = 2,
          Description = "Polished",
        }
      });

      order.OrderDate = DateTime.Today;
      order.OrderId = orderId;
      // int.Parse throws when orderId is not an integer; id "5" gives order number "I1005", the
      // form the range lookup parses back.
      order.OrderNumber = "I" + (1000 + int.Parse(orderId));
      order.OrderStatus = "In Process";
      order.OrderTotal = 13.22m;
      order.CustomerUrl = "http://localhost/mock/order/" + orderId;
      order.Charges = new NamedAmountList();
      order.Charges.Add(new NamedAmount("Taxes", 2));
      order.PaymentStatus = "Paid";
      order.ShippingCharge = 1.23m;
      order.ShippingStatus = "Unshipped";
      return new OrderResult() {
        Success = true,
        Order = order,
      };
    }

    /// <summary>
    /// Holds the implementation of the web methods.
    /// </summary>
    protected override InventoryResult GetOrderInventoryFromStore(string orderId) {
      // Reports one count of 10 for item "1", the only item id used in the mock orders and
      // packages.
      return new InventoryResult() {
        Success = true,
        Inventory = new List<GaldeVan.ShippingAgent.ItemCount>(new GaldeVan.ShippingAgent.ItemCount[] {
          new ItemCount() {
            Count = 10,
            ItemId = "1",
          }
        })
      };
    }

    /// <summary>
    /// Holds the implementation of the web methods.
    /// </summary>
    protected override List<OrderResult> GetOrdersByRangeFromStore(string startOrderNumber, string endOrderNumber, DateTime? startOrderDate, DateTime? endOrderDate, string lastOrderNumber, int maxCount) {
      List<OrderResult> results = new List<OrderResult>();

      // Without any order numbers, the range covers ids 0 through 100 inclusive.
      int first = 0;
      int end = 100;

      if (!string.IsNullOrEmpty(startOrderNumber)) {
        // Substring(1) drops the leading letter: "I1005" parses to 1005, and subtracting 1000
        // gives id 5. A one-character number leaves an empty string, which fails parsing and
        // throws.
        if (!int.TryParse(startOrderNumber.Substring(1), out first)) {
          throw new ApplicationException(string.Format("Invalid starting order number '{0}'.", startOrderNumber));
        } else {
          first -= 1000;
        }
      }

      // Checked after the start number, so a last order number replaces any start given.
      if (!string.IsNullOrEmpty(lastOrderNumber)) {
        int i;
        if (!int.TryParse(lastOrderNumber.Substring(1), out i)) {
          throw new ApplicationException(string.Format("Invalid last order number '{0}'.", lastOrderNumber));
        } else {
          // Starts one past the last order already seen: "I1005" gives 1005 - 999, which is id 6.
          first = i - 999;
        }
      }

      if (!string.IsNullOrEmpty(endOrderNumber)) {
        // "I1050" parses to 1050 and becomes id 50 after the subtraction.
        if (!int.TryParse(endOrderNumber.Substring(1), out end)) {
          throw new ApplicationException(string.Format("Invalid ending order number '{0}'.", endOrderNumber));
        } else {
          end -= 1000;
        }
      }

      // Catches order numbers below "I1000", which would map to negative ids.
      if (first < 0) {
        throw new ApplicationException(string.Format("Invalid starting order number '{0}'.", first));
      }

      // Ids above 100 are rejected; a start past the end is not rejected and yields an empty list.
      if (end > 100) {
        throw new ApplicationException(string.Format("Invalid ending order number '{0}'.", end));
      }

      // The start and end dates are never checked, so only order numbers and maxCount limit the
      // list.
      for (int i = first; i <= end; i++) {
        OrderResult result = GetOrder(i.ToString());
        // Each order gets one package whose package id equals the order id.
        result.Order.Packages = new List<PackageResult>(new PackageResult[] { GetPackage(i.ToString(), i.ToString()) });
        results.Add(result);
        // A maxCount of zero or less never matches, since the count is at least 1 after Add, so
        // the whole range is returned.
        if (results.Count == maxCount) break;
      }
      // Delays every call by one second, whatever the number of results.
      System.Threading.Thread.Sleep(1000);
      return results;
    }

    /// <summary>
    /// Holds the implementation of the web methods.
    /// </summary>
    protected override PackageResult GetPackageFromStore(string orderId, string packageId) {
      // All package data is fixed except the order id, package id and the customer URL built from
      // the package id.
      Package package = new Package();
      package.Charges = new NamedAmountList();
      package.Charges.Add(new NamedAmount("Handling", 1.23m));
      package.Charges.Add(new NamedAmount("Shipping Charge", 1.23m));
      package.Destination = new ShippingAddress();
      package.Destination.AddressId = "2";
      package.Destination.City = "Portland";
      package.Destination.Company = "ACME";
      package.Destination.Country = "US";
      package.Destination.Email = "test@acme.com";
      package.Destination.FirstName = "Shipping";
      package.Destination.LastName = "Department";
      package.Destination.Line1 = "123 Main St.";
      package.Destination.PostalCode = "97202";
      package.Destination.Region = "OR";
      package.Height = 6;
      package.Instructions = "This is a mock package.";
      package.Items = new List<Item>(new Item[] {
        new Item() {
          Code = "ABC",
          ItemId = "1",
          LineTotal = 19.98m,
          Name = "Widget",
          Price = 9.99m,
          Quantity = 2,
          Description = "Polished",
        }
      });
      package.Length = 6;
      package.MethodId = "1";
      package.MethodName = "Standard Shipping";
      package.OrderId = orderId;
      package.RateProviderId = "1";
      package.RateProviderName = "Mock";
      package.ShipDate = null;
      package.PackageId = packageId;
      package.CustomerUrl = "http://localhost/mock/package/" + packageId;
      package.Warehouse = new Address();
      package.Warehouse.AddressId = "3";
      package.Warehouse.City = "Seattle";
      package.Warehouse.Company = "ACME Distributing";
      package.Warehouse.Country = "US";
      package.Warehouse.FirstName = "Shipping";
      package.Warehouse.LastName = "Department";
      package.Warehouse.Line1 = "123 S. Main ST";
      package.Warehouse.PostalCode = "12356";
      package.Warehouse.Region = "WA";
      package.Weight = 5;
      package.Width = 6;
      return new PackageResult() {
        Success = true,
        Package = package,
      };
    }

    /// <summary>
    /// Holds the implementation of the web methods.
    /// </summary>
    protected override List<TrackingProvider> GetTrackingProvidersFromStore() {
      // Returns a single tracking provider, named "Mock", with id "1".
      return new List<TrackingProvider>(new TrackingProvider[] {
        new TrackingProvider() {
          Name = "Mock",
          TrackingProviderId = "1"
        }
      });
    }

    /// <summary>
    /// Holds the implementation of the web methods.
    /// </summary>
    protected override OrderResult UpdatePackageInStore(Update update) {
      // Always reports failure with a message and no order, whatever the update holds.
      return new OrderResult() {
        Success = false,
        Message = "The Mock agent cannot update packages."
      };
    }

    #endregion
  }
}
