/*
 * Adapts an AbleCommerce store to the shipping-agent web service: each protected override loads
 * orders, shipments or ship gateways through the store's data sources and turns them into the
 * agent's result objects. Parsing string IDs comes first in every entry point, and an unparsable
 * or unknown ID raises an ApplicationException before anything is read. All order and package
 * output funnels through BuildOrderResult and BuildPackageResult, which call the smaller Build
 * helpers and catch their failures into a result with Success false. Returning an order or
 * inventory adds a private system note to the order, so these reads also write. Updates change a
 * shipment in a fixed order (address, tracking numbers, ship date), then reload the order and
 * return it as an order result.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Services;
using CommerceBuilder.Catalog;
using CommerceBuilder.Common;
using CommerceBuilder.Messaging;
using CommerceBuilder.Orders;
using CommerceBuilder.Payments;
using CommerceBuilder.Products;
using CommerceBuilder.Reporting;
using CommerceBuilder.Shipping;
using CommerceBuilder.Users;
using CommerceBuilder.Utility;
using CommerceBuilder.Stores;
using GaldeVan.ShippingAgent;

namespace GaldeVan.ShippingAgent.AbleCommerce7
{
    /// <summary>
    /// Published as an ASMX web service; DefaultNamespace is not declared in this class, so it
    /// comes from the base type.
    /// </summary>
    [WebService
    (
        Namespace = DefaultNamespace,
        Description = "Shipping Agent for AbleCommerce 7.0 by GaldeVan."
    )]
    public class AgentService : AgentServiceBase
    {
        /// <summary>
        /// Returns orders after lastOrderNumber, or orders placed today when it is null or empty,
        /// in ascending numeric order and capped at maxCount.
        /// </summary>
        protected override List<OrderResult> GetNewOrdersFromStore(string lastOrderNumber, int maxCount)
        {
            List<OrderResult> results = new List<OrderResult>();
            OrderSearchCriteria criteria = new OrderSearchCriteria();
            // With no last order number the search starts at local midnight today, so older
            // unexported orders are not returned on the first call.
            if (string.IsNullOrEmpty(lastOrderNumber))
            {
                criteria.OrderDateStart = DateTime.Today;
            }
            else
            {
                // must be a valid number, fail if invalid
                int lastOrderID;
                // A last number of "1041" sets OrderIdStart to 1042, so the order already
                // processed is excluded.
                if (int.TryParse(lastOrderNumber, out lastOrderID))
                    criteria.OrderIdStart = lastOrderID + 1;
                else
                    throw new ApplicationException(string.Format("Invalid last order number '{0}'.", lastOrderNumber));
            }
            // do search
            OrderDataSource ds = new OrderDataSource();
            // The search is ordered by OrderId ascending, so the cap below keeps the lowest IDs
            // past the start point.
            foreach (CommerceBuilder.Orders.Order cbOrder in ds.Search(criteria, "OrderId ASC"))
            {
                results.Add(BuildOrderResult(cbOrder));
                // The check runs only after an add, so a count of at least 1 can never equal a
                // maxCount of 0 or less; in that case every match is returned.
                if (results.Count == maxCount) break;
            }
            // make sure we are sorted properly
            results.Sort(delegate(OrderResult x, OrderResult y) 
            {
                // OrderId is held as a string, so it is parsed back to int to sort numerically
                // ("9" before "10") rather than by text.
                return Convert.ToInt32(x.Order.OrderId).CompareTo(Convert.ToInt32(y.Order.OrderId));
            });
            return results;
        }

        /// <summary>
        /// Loads a single order by its numeric ID; an unparsable ID and an ID with no order raise
        /// the same message, so callers cannot tell them apart.
        /// </summary>
        protected override OrderResult GetOrderFromStore(string orderId)
        {
            // convert to int
            int intOrderId;
            if (!int.TryParse(orderId, out intOrderId))
                throw new ApplicationException("Invalid order ID.");
            
            // load order, fail if not found
            CommerceBuilder.Orders.Order cbOrder = OrderDataSource.Load(intOrderId, false);
            if (cbOrder == null)
                throw new ApplicationException("Invalid order ID.");

            // return the order result
            return BuildOrderResult(cbOrder);
        }

        /// <summary>
        /// Loads the order the same way as GetOrderFromStore, but returns stock counts rather than
        /// the order; producing the counts also writes an order note.
        /// </summary>
        protected override InventoryResult GetOrderInventoryFromStore(string orderId)
        {
            // convert to int
            int intOrderId;
            if (!int.TryParse(orderId, out intOrderId))
                throw new ApplicationException("Invalid order ID.");

            // load order, fail if not found
            CommerceBuilder.Orders.Order cbOrder = OrderDataSource.Load(intOrderId, false);
            if (cbOrder == null)
                throw new ApplicationException("Invalid order ID.");

            // return the result
            return BuildInventoryResult(cbOrder);
        }

        /// <summary>
        /// Builds one search from any mix of ID range, date range and a last-processed order; each
        /// filter is applied only when supplied, and all given filters combine in the same
        /// criteria.
        /// </summary>
        protected override List<OrderResult> GetOrdersByRangeFromStore(string startOrderNumber, string endOrderNumber, DateTime? startOrderDate, DateTime? endOrderDate, string lastOrderNumber, int maxCount)
        {
            List<OrderResult> results = new List<OrderResult>();
            OrderSearchCriteria criteria = new OrderSearchCriteria();
            // starting order id
            if (!string.IsNullOrEmpty(startOrderNumber))
            {
                int startOrderId;
                // Parsed values are used as given here, unlike the last order number, which is
                // shifted up by one.
                if (int.TryParse(startOrderNumber, out startOrderId))
                    criteria.OrderIdStart = startOrderId;
                else
                    throw new ApplicationException(string.Format("Invalid starting order number '{0}'.", startOrderNumber));
            }
            // end order id
            if (!string.IsNullOrEmpty(endOrderNumber))
            {
                int endOrderId;
                if (int.TryParse(endOrderNumber, out endOrderId))
                    criteria.OrderIdEnd = endOrderId;
                else
                    throw new ApplicationException(string.Format("Invalid ending order number '{0}'.", endOrderNumber));
            }
            // start order date
            if (startOrderDate.HasValue) criteria.OrderDateStart = startOrderDate.Value;
            // end order date
            if (endOrderDate.HasValue) criteria.OrderDateEnd = endOrderDate.Value;
            // last order processed
            if (!string.IsNullOrEmpty(lastOrderNumber))
            {
                int lastOrderID;
                // This assignment runs after the start ID is set, so when both startOrderNumber
                // and lastOrderNumber are given, last + 1 replaces the start; "10" and "25" search
                // from 26.
                if (int.TryParse(lastOrderNumber, out lastOrderID))
                    criteria.OrderIdStart = lastOrderID + 1;
                else
                    throw new ApplicationException(string.Format("Invalid last order number '{0}'.", lastOrderNumber));
            }
            // do search
            OrderDataSource ds = new OrderDataSource();
            // Same collection loop as GetNewOrdersFromStore: ascending by ID, stopping at
            // maxCount, with no limit when maxCount is 0 or less.
            foreach (CommerceBuilder.Orders.Order cbOrder in ds.Search(criteria, "OrderId ASC"))
            {
                results.Add(BuildOrderResult(cbOrder));
                if (results.Count == maxCount) break;
            }
            // make sure we are sorted properly
            results.Sort(delegate(OrderResult x, OrderResult y)
            {
                // Numeric re-sort of the string OrderIds, as in GetNewOrdersFromStore.
                return Convert.ToInt32(x.Order.OrderId).CompareTo(Convert.ToInt32(y.Order.OrderId));
            });
            return results;
        }

        /// <summary>
        /// The package ID is the shipment's OrderShipmentId; orderId plays no part in the lookup.
        /// </summary>
        protected override PackageResult GetPackageFromStore(string orderId, string packageId)
        {
            // convert to int
            int intPackageId;
            if (!int.TryParse(packageId, out intPackageId))
                throw new ApplicationException("Invalid package ID.");
            
            // load shipment, fail if not found
            OrderShipment cbShipment = OrderShipmentDataSource.Load(intPackageId, false);
            if (cbShipment == null)
                throw new ApplicationException("Invalid package ID.");

            // return the shipment result
            return BuildPackageResult(cbShipment);
        }

        /// <summary>
        /// Lists one tracking provider per store ship gateway; its ID is the gateway ID as text,
        /// which UpdatePackageInStore parses back into a tracking number's ShipGatewayId.
        /// </summary>
        protected override List<TrackingProvider> GetTrackingProvidersFromStore()
        {
            List<TrackingProvider> results = new List<TrackingProvider>();
            foreach (ShipGateway cbGateway in ShipGatewayDataSource.LoadForStore())
            {
                TrackingProvider trackingProvider = new TrackingProvider();
                trackingProvider.Name = cbGateway.Name;
                trackingProvider.TrackingProviderId = cbGateway.ShipGatewayId.ToString();
                results.Add(trackingProvider);
            }
            return results;
        }

        /// <summary>
        /// Finds the shipment from the update's PackageId, then hands it to BuildUpdateResult,
        /// which does the saving and returns the refreshed order.
        /// </summary>
        protected override OrderResult UpdatePackageInStore(Update update)
        {
            // get the package ID
            int intPackageId;
            if (!int.TryParse(update.PackageId, out intPackageId))
                throw new ApplicationException("Invalid package ID.");
            
            // load the shipment
            OrderShipment cbShipment = OrderShipmentDataSource.Load(intPackageId, false);
            if (cbShipment == null)
                throw new ApplicationException("Invalid package ID.");

            // build the result
            return BuildUpdateResult(update, cbShipment);
        }

        /// <summary>
        /// Compares stored ship-to fields with an incoming address through StringsAreEqual,
        /// returning false at the first mismatch; BuildUpdateResult overwrites and saves the
        /// shipment only when this returns false.
        /// </summary>
        private static bool AddressesAreEqual(OrderShipment acShipment, ShippingAddress shippingAddress)
        {
            if (!StringsAreEqual(acShipment.ShipToAddress1, shippingAddress.Line1)) return false;
            if (!StringsAreEqual(acShipment.ShipToAddress2, shippingAddress.Line2)) return false;
            if (!StringsAreEqual(acShipment.ShipToCity, shippingAddress.City)) return false;
            if (!StringsAreEqual(acShipment.ShipToCompany, shippingAddress.Company)) return false;
            if (!StringsAreEqual(acShipment.ShipToCountryCode, shippingAddress.Country)) return false;
            if (!StringsAreEqual(acShipment.ShipToEmail, shippingAddress.Email)) return false;
            if (!StringsAreEqual(acShipment.ShipToFirstName, shippingAddress.FirstName)) return false;
            if (!StringsAreEqual(acShipment.ShipToLastName, shippingAddress.LastName)) return false;
            if (!StringsAreEqual(acShipment.ShipToPhone, shippingAddress.Phone)) return false;
            if (!StringsAreEqual(acShipment.ShipToPostalCode, shippingAddress.PostalCode)) return false;
            if (!StringsAreEqual(acShipment.ShipToProvince, shippingAddress.Region)) return false;
            // Residence is a plain boolean comparison, not a string match.
            if (acShipment.ShipToResidence != shippingAddress.Residential) return false;
            // all properties match
            return true;
        }
        
        /// <summary>
        /// Builds the billing address from the order's BillTo fields; the order ID doubles as the
        /// address ID because the order has one billing address.
        /// </summary>
        private static Address BuildAddress(CommerceBuilder.Orders.Order cbOrder)
        {
            Address address = new Address();
            address.AddressId = cbOrder.OrderId.ToString();
            address.City = StringOrNull(cbOrder.BillToCity);
            address.Company = StringOrNull(cbOrder.BillToCompany);
            address.Country = StringOrNull(cbOrder.BillToCountryCode);
            address.Email = StringOrNull(cbOrder.BillToEmail);
            address.Fax = StringOrNull(cbOrder.BillToFax);
            address.FirstName = StringOrNull(cbOrder.BillToFirstName);
            address.LastName = StringOrNull(cbOrder.BillToLastName);
            address.Line1 = StringOrNull(cbOrder.BillToAddress1);
            address.Line2 = StringOrNull(cbOrder.BillToAddress2);
            address.Phone = StringOrNull(cbOrder.BillToPhone);
            address.PostalCode = StringOrNull(cbOrder.BillToPostalCode);
            address.Region = StringOrNull(cbOrder.BillToProvince);
            return address;
        }

        /// <summary>
        /// Maps a warehouse to an address, with the warehouse name filling Company; returns null
        /// when the shipment has no warehouse.
        /// </summary>
        private static Address BuildAddress(Warehouse cbWarehouse)
        {
            if (cbWarehouse == null) return null;
            Address address = new Address();
            address.AddressId = cbWarehouse.WarehouseId.ToString();
            address.City = StringOrNull(cbWarehouse.City);
            address.Company = StringOrNull(cbWarehouse.Name);
            address.Country = StringOrNull(cbWarehouse.CountryCode);
            address.Email = StringOrNull(cbWarehouse.Email);
            address.Fax = StringOrNull(cbWarehouse.Fax);
            address.Line1 = StringOrNull(cbWarehouse.Address1);
            address.Line2 = StringOrNull(cbWarehouse.Address2);
            address.Phone = StringOrNull(cbWarehouse.Phone);
            address.PostalCode = StringOrNull(cbWarehouse.PostalCode);
            address.Region = StringOrNull(cbWarehouse.Province);
            return address;
        }

        /// <summary>
        /// Returns null for an order with no user; first and last names are filled only when the
        /// user has a primary address.
        /// </summary>
        private static Customer BuildCustomer(User user)
        {
            if (user == null) return null;
            Customer customer = new Customer();
            customer.CustomerId = user.UserId.ToString();
            // The customer account page takes no query, so the user ID is not passed.
            customer.CustomerUrl = BuildCustomerUrl("Members/MyAccount.aspx", "");
            customer.Email = user.Email;
            customer.MerchantUrl = BuildMerchantUrl("Admin/People/Users/EditUser.aspx", "UserId=" + user.UserId);
            customer.UserName = user.UserName;
            if (user.PrimaryAddress != null)
            {
                customer.FirstName = user.PrimaryAddress.FirstName;
                customer.LastName = user.PrimaryAddress.LastName;
            }
            return customer;
        }

        /// <summary>
        /// Makes an absolute storefront link from the store URL; any exception (such as a malformed
        /// store URL) yields an empty string rather than failing the export.
        /// </summary>
        private static string BuildCustomerUrl(string path, string query)
        {
            try
            {
                UriBuilder ub = new UriBuilder(Token.Instance.Store.StoreUrl);
                // The path is appended to the store URL's own path, so that path must end with a
                // slash for the page to land under it.
                ub.Path += path;
                ub.Query = query;
                return ub.Uri.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Reports current stock for each order item whose product tracks inventory; Success is
        /// always true, and Inventory is null when nothing qualifies or store inventory is off.
        /// </summary>
        private static InventoryResult BuildInventoryResult(CommerceBuilder.Orders.Order cbOrder)
        {
            InventoryResult result = new InventoryResult();
            result.Success = true;
            List<ItemCount> itemCounts = new List<ItemCount>();
            // process inventory
            if (Token.Instance.Store.EnableInventory && cbOrder.Items != null)
            {
                foreach (OrderItem cbOrderItem in cbOrder.Items)
                {
                    // check for valid product and stock mode
                    if (cbOrderItem.Product != null && cbOrderItem.Product.InventoryMode != InventoryMode.None)
                    {
                        ItemCount itemCount = new ItemCount();
                        itemCount.ItemId = cbOrderItem.OrderItemId.ToString();
                        // This is the product's stock level now, not the quantity ordered.
                        itemCount.Count = cbOrderItem.Product.InStock;
                        // add to list
                        itemCounts.Add(itemCount);
                    }
                }
                // add a note to the order if any inventory was sent
                if (itemCounts.Count > 0)
                {
                    // The note records the caller's IP address, or a placeholder when there is no
                    // HTTP context; no note is written when no counts were returned.
                    string message = string.Format(OrderInventoryExportedText, (HttpContext.Current == null ? "(no IP in request)" : HttpContext.Current.Request.UserHostAddress));
                    cbOrder.Notes.Add(new CommerceBuilder.Orders.OrderNote(cbOrder.OrderId, 0, DateTime.UtcNow, message, NoteType.SystemPrivate));
                    cbOrder.Notes.Save();
                }
            }
            // return the result
            result.Inventory = (itemCounts.Count > 0) ? itemCounts : null;
            return result;
        }

        /// <summary>
        /// Converts only product-type lines into items, skipping tax, shipping and other charge
        /// lines; returns null rather than an empty list when there are none.
        /// </summary>
        private static List<Item> BuildItems(OrderItemCollection orderItems)
        {
            List<Item> products = new List<Item>();
            // get the store
            Store store = Token.Instance.Store;
            // build products
            foreach (OrderItem cbItem in orderItems)
            {
                // Charge lines are read separately by BuildNonShippingCharges, BuildPayments and
                // BuildShippingCharge.
                if (cbItem.OrderItemType == OrderItemType.Product)
                {
                    List<string> descriptionParts = new List<string>();
                    Item item = new Item();
                    item.Code = cbItem.Sku;
                    item.ItemId = cbItem.OrderItemId.ToString();
                    item.LineTotal = cbItem.ExtendedPrice.ToDecimal();
                    item.Name = cbItem.Name;
                    item.Price = cbItem.Price.ToDecimal();
                    item.Quantity = cbItem.Quantity;
                    // Any Shippable value other than No counts as shippable.
                    item.Shippable = cbItem.Shippable != Shippable.No;
                    // variant
                    if (!string.IsNullOrEmpty(cbItem.VariantName)) descriptionParts.Add(cbItem.VariantName);
                    // wrap
                    if (cbItem.WrapStyle != null) descriptionParts.Add("Gift wrap:" + cbItem.WrapStyle.Name);
                    // Variant, wrap style and gift message join with "; ", so "Red; Gift wrap:Box;
                    // Gift wrap message: Hi" comes from all three; Description stays unset when
                    // none is present.
                    if (!string.IsNullOrEmpty(cbItem.GiftMessage)) descriptionParts.Add("Gift wrap message: " + cbItem.GiftMessage);
                    // all
                    if (descriptionParts.Count > 0) item.Description = string.Join("; ", descriptionParts.ToArray());                    
                    // Inventory, manufacturer and vendor need a linked product; an item whose
                    // product is gone still gets its price, name and SKU.
                    if (cbItem.Product != null)
                    {
                        // inventory
                        if (store.EnableInventory && (cbItem.Product.InventoryMode != InventoryMode.None))
                            item.Inventory = cbItem.Product.InStock;
                        // manufacturer
                        if (cbItem.Product.Manufacturer != null)
                        {
                            // Manufacturer and vendor share the Supplier shape, and each is set
                            // only when the product has one.
                            item.Manufacturer = new Supplier();
                            item.Manufacturer.Name = cbItem.Product.Manufacturer.Name;
                            item.Manufacturer.SupplierId = cbItem.Product.Manufacturer.ManufacturerId.ToString();
                        }
                        // vendor
                        if (cbItem.Product.Vendor != null)
                        {
                            item.Vendor = new Supplier();
                            item.Vendor.Email = cbItem.Product.Vendor.Email;
                            item.Vendor.Name = cbItem.Product.Vendor.Name;
                            // The vendor ID comes from the product's VendorId rather than from the
                            // vendor object.
                            item.Vendor.SupplierId = cbItem.Product.VendorId.ToString();
                        }
                    }
                    // add to list
                    products.Add(item);
                }
            }
            // return the list
            return (products.Count > 0) ? products : null;
        }

        /// <summary>
        /// Builds admin links like BuildCustomerUrl, but switches to https when the store has SSL
        /// enabled.
        /// </summary>
        private static string BuildMerchantUrl(string path, string query)
        {
            try
            {
                UriBuilder ub = new UriBuilder(Token.Instance.Store.StoreUrl);
                // Port -1 makes UriBuilder drop the explicit port so the https default applies
                // instead of carrying over the original http port.
                if (Token.Instance.Store.Settings.SSLEnabled) { ub.Scheme = "https"; ub.Port = -1; }
                ub.Path += path;
                ub.Query = query;
                return ub.Uri.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Totals handling, tax and gift-wrap lines into three named buckets, adding each line's
        /// extended price to its bucket, so two tax lines of 1.50 and 2.00 give Taxes 3.50.
        /// </summary>
        private static NamedAmountList BuildNonShippingCharges(OrderItemCollection cbOrderItems)
        {
            NamedAmountList results = new NamedAmountList();
            foreach (OrderItem cbOrderItem in cbOrderItems)
            {
                switch (cbOrderItem.OrderItemType)
                {
                    case OrderItemType.Handling:
                        // Amounts add onto the entry returned by the list's indexer for that name;
                        // other line types are ignored here.
                        results["Handling"].Amount += cbOrderItem.ExtendedPrice.ToDecimal();
                        break;
                    case OrderItemType.Tax:
                        results["Taxes"].Amount += cbOrderItem.ExtendedPrice.ToDecimal();
                        break;
                    case OrderItemType.GiftWrap:
                        results["Gift Wrap"].Amount += cbOrderItem.ExtendedPrice.ToDecimal();
                        break;
                }
            }
            // Null rather than an empty list when no matching charge lines exist.
            return (results.Count > 0) ? results : null;
        }

        /// <summary>
        /// Central conversion of a store order: fills the header fields first, then every nested
        /// part, then records an export note.
        /// </summary>
        private static OrderResult BuildOrderResult(CommerceBuilder.Orders.Order cbOrder)
        {
            // create the result object
            Order order = new Order();
            // Customer and merchant links point to the order pages, carrying the numeric order ID
            // as the query.
            order.CustomerUrl = BuildCustomerUrl("Members/MyOrder.aspx", "OrderId=" + cbOrder.OrderId);
            order.MerchantUrl = BuildMerchantUrl("Admin/Orders/ViewOrder.aspx", "OrderId=" + cbOrder.OrderId);
            order.OrderDate = cbOrder.OrderDate;
            order.OrderId = cbOrder.OrderId.ToString();
            // The store has no separate order number here, so both OrderId and OrderNumber carry
            // the numeric ID.
            order.OrderNumber = cbOrder.OrderId.ToString();
            order.OrderStatus = cbOrder.OrderStatus.DisplayName;
            order.OrderTotal = cbOrder.TotalCharges.ToDecimal();
            order.PaymentStatus = cbOrder.PaymentStatus.ToString();
            order.ShippingStatus = cbOrder.ShipmentStatus.ToString();
            // Anything thrown while building nested parts or saving the note returns Success false
            // with the exception text; the order keeps the header fields set above and any parts
            // built before the failure.
            try
            {
                // Each of these builders reads the same order's Items or related collections, but
                // they do not depend on one another's output.
                order.BillingAddress = BuildAddress(cbOrder);
                order.Charges = BuildNonShippingCharges(cbOrder.Items);                
                order.Customer = BuildCustomer(cbOrder.User);
                order.Items = BuildItems(cbOrder.Items);
                order.Payments = BuildPayments(cbOrder);
                order.Packages = BuildPackages(cbOrder);
                order.ShippingCharge = BuildShippingCharge(cbOrder.Items);
                // add note
                string message = string.Format(OrderExportedText, (HttpContext.Current == null ? "(no IP in request)" : HttpContext.Current.Request.UserHostAddress));
                // Each successful export adds another private note, so exporting one order
                // repeatedly leaves one note per export.
                cbOrder.Notes.Add(new CommerceBuilder.Orders.OrderNote(cbOrder.OrderId, 0, DateTime.UtcNow, message, NoteType.SystemPrivate));
                cbOrder.Notes.Save();
                // return the result
                return new OrderResult() { Success = true, Order = order };
            }
            catch (Exception ex)
            {
                return new OrderResult() { Success = false, Message = ex.ToString(), Order = order };
            }
        }

        /// <summary>
        /// Converts one shipment into a package; package and order IDs and both links are set
        /// before the try, so they survive a failure below.
        /// </summary>
        private static PackageResult BuildPackageResult(OrderShipment cbOrderShipment)
        {
            Package package = new Package();
            package.CustomerUrl = BuildCustomerUrl("Members/MyOrder.aspx", "OrderId=" + cbOrderShipment.OrderId);
            package.MerchantUrl = BuildMerchantUrl("Admin/Orders/Shipments/Default.aspx", "OrderId=" + cbOrderShipment.OrderId);
            package.OrderId = cbOrderShipment.OrderId.ToString();
            package.PackageId = cbOrderShipment.OrderShipmentId.ToString();
            // Errors from any builder are caught and returned as Success false with the partly
            // filled package.
            try
            {
                package.Destination = BuildShippingAddress(cbOrderShipment);
                package.Instructions = StringOrNull(cbOrderShipment.ShipMessage);
                package.Items = BuildItems(cbOrderShipment.OrderItems);
                package.MethodId = cbOrderShipment.ShipMethodId.ToString();
                package.MethodName = StringOrNull(cbOrderShipment.ShipMethodName);
                package.RateProviderId = BuildRateProviderId(cbOrderShipment.ShipMethod);
                package.RateProviderName = BuildRateProviderName(cbOrderShipment.ShipMethod);
                package.ShipDate = (cbOrderShipment.IsShipped) ? new DateTime?(cbOrderShipment.ShipDate) : null;
                // When several tracking numbers have gateways, the last one in the collection sets
                // the provider.
                foreach (TrackingNumber trackNum in cbOrderShipment.TrackingNumbers)
                {
                    if (trackNum.ShipGateway != null)
                    {
                        package.TrackingProviderId = trackNum.ShipGatewayId.ToString();
                        package.TrackingProviderName = trackNum.ShipGateway.Name;
                    }
                }
                // With no tracking number linked to a gateway, the provider falls back to the ship
                // method's gateway, if it has one.
                if (string.IsNullOrEmpty(package.TrackingProviderName) && cbOrderShipment.ShipMethod.ShipGateway != null)
                {
                    package.TrackingProviderId = cbOrderShipment.ShipMethod.ShipGatewayId.ToString();
                    package.TrackingProviderName = cbOrderShipment.ShipMethod.ShipGateway.Name;
                }
                package.Warehouse = BuildAddress(cbOrderShipment.Warehouse);
                package.Weight = BuildWeight(cbOrderShipment.OrderItems);
                // return the result, do not add an order note because this will happen for each
                // package if there are many, so wait until the main order result is returned
                return new PackageResult() { Success = true, Package = package };
            }
            catch (Exception ex)
            {
                // The message holds the full exception text, including the stack trace.
                return new PackageResult() { Success = false, Message = ex.ToString(), Package = package };
            }
        }
        
        /// <summary>
        /// Builds one package result per shipment; the order is still exported when one package
        /// fails, since that result just carries Success false.
        /// </summary>
        private static List<PackageResult> BuildPackages(CommerceBuilder.Orders.Order cbOrder)
        {
            List<PackageResult> packages = new List<PackageResult>();
            // No order note is added here; BuildOrderResult adds a single note for the whole
            // order.
            foreach (OrderShipment cbShipment in cbOrder.Shipments) packages.Add(BuildPackageResult(cbShipment));
            return (packages.Count > 0) ? packages : null;
        }

        /// <summary>
        /// Collects coupon and discount totals alongside the actual payments in one named list.
        /// </summary>
        private static NamedAmountList BuildPayments(CommerceBuilder.Orders.Order cbOrder)
        {
            NamedAmountList payments = new NamedAmountList();
            // coupons and discounts
            foreach (OrderItem cbOrderItem in cbOrder.Items)
            {
                switch (cbOrderItem.OrderItemType)
                {
                    // Coupon and discount lines add into one bucket each, in the same way as
                    // BuildNonShippingCharges.
                    case OrderItemType.Coupon:
                        payments["Coupons"].Amount += cbOrderItem.ExtendedPrice.ToDecimal();
                        break;
                    case OrderItemType.Discount:
                        payments["Discounts"].Amount += cbOrderItem.ExtendedPrice.ToDecimal();
                        break;
                }
            }
            // all the payments
            foreach (Payment cbOrderPayment in cbOrder.Payments)
            {
                // Each payment is keyed by its method name, so a later payment with the same name
                // replaces the earlier one instead of adding to it.
                NamedAmount payment = new NamedAmount(cbOrderPayment.PaymentMethodName, cbOrderPayment.Amount.ToDecimal());
                // The description combines reference number and status, as "ref - status".
                payment.Description = string.Format("{0} - {1}", cbOrderPayment.ReferenceNumber, cbOrderPayment.PaymentStatus);
                payments[cbOrderPayment.PaymentMethodName] = payment;
            }
            // return the results
            return (payments.Count > 0) ? payments : null;
        }

        /// <summary>
        /// The gateway ID is used when the method has a gateway; otherwise the method type ID is
        /// negated, so type 3 gives "-3".
        /// </summary>
        private static string BuildRateProviderId(ShipMethod shipMethod)
        {
            if (shipMethod.ShipGateway != null)
                return shipMethod.ShipGateway.ShipGatewayId.ToString();
            // use negative method type ID
            return (-shipMethod.ShipMethodTypeId).ToString();
        }

        /// <summary>
        /// Gives a readable name for gateway-less methods by type; unlisted types return an empty
        /// string.
        /// </summary>
        private static string BuildRateProviderName(ShipMethod shipMethod)
        {
            if (shipMethod.ShipGateway == null)
            {
                switch (shipMethod.ShipMethodType)
                {
                    case ShipMethodType.FlatRate: return "Flat Rate";
                    case ShipMethodType.WeightBased: return "Vary by Weight";
                    case ShipMethodType.CostBased: return "Vary by Cost";
                    case ShipMethodType.QuantityBased: return "Vary by Quantity";
                    default: return string.Empty;
                }
            }
            return shipMethod.ShipGateway.Name;
        }

        /// <summary>
        /// Maps a shipment's ship-to fields to the destination address, keyed by the shipment ID;
        /// AddressesAreEqual compares against these same fields.
        /// </summary>
        private static ShippingAddress BuildShippingAddress(OrderShipment cbOrderShipment)
        {
            ShippingAddress address = new ShippingAddress();
            address.AddressId = cbOrderShipment.OrderShipmentId.ToString();
            address.City = StringOrNull(cbOrderShipment.ShipToCity);
            address.Company = StringOrNull(cbOrderShipment.ShipToCompany);
            address.Country = StringOrNull(cbOrderShipment.ShipToCountryCode);
            address.Email = StringOrNull(cbOrderShipment.ShipToEmail);
            address.Fax = StringOrNull(cbOrderShipment.ShipToFax);
            address.FirstName = StringOrNull(cbOrderShipment.ShipToFirstName);
            address.LastName = StringOrNull(cbOrderShipment.ShipToLastName);
            address.Line1 = StringOrNull(cbOrderShipment.ShipToAddress1);
            address.Line2 = StringOrNull(cbOrderShipment.ShipToAddress2);
            address.Phone = StringOrNull(cbOrderShipment.ShipToPhone);
            address.PostalCode = StringOrNull(cbOrderShipment.ShipToPostalCode);
            address.Region = StringOrNull(cbOrderShipment.ShipToProvince);
            address.Residential = cbOrderShipment.ShipToResidence;
            return address;
        }

        /// <summary>
        /// Sums every shipping-type line; an order with none yields 0 rather than null.
        /// </summary>
        private static decimal BuildShippingCharge(OrderItemCollection cbOrderItems)
        {
            decimal shippingCharge = 0m;
            foreach (OrderItem cbOrderItem in cbOrderItems)
            {
                if (cbOrderItem.OrderItemType == OrderItemType.Shipping)
                    shippingCharge += cbOrderItem.ExtendedPrice.ToDecimal();
            }
            return shippingCharge;
        }

        /// <summary>
        /// Applies an update to one shipment in order (address, then tracking numbers, then ship
        /// date), recording a sentence for each change.
        /// </summary>
        private static OrderResult BuildUpdateResult(Update update, OrderShipment cbShipment)
        {
            // will be set with notes on what was changed
            List<string> changesMade = new List<string>();
            // check the shipping destination
            if ((update.Destination != null) && !AddressesAreEqual(cbShipment, update.Destination))
            {
                cbShipment.ShipToAddress1 = update.Destination.Line1;
                cbShipment.ShipToAddress2 = update.Destination.Line2;
                cbShipment.ShipToCity = update.Destination.City;
                cbShipment.ShipToCompany = update.Destination.Company;
                cbShipment.ShipToCountryCode = update.Destination.Country;
                cbShipment.ShipToEmail = update.Destination.Email;
                cbShipment.ShipToFax = update.Destination.Fax;
                cbShipment.ShipToFirstName = update.Destination.FirstName;
                cbShipment.ShipToLastName = update.Destination.LastName;
                cbShipment.ShipToPhone = update.Destination.Phone;
                cbShipment.ShipToPostalCode = update.Destination.PostalCode;
                cbShipment.ShipToProvince = update.Destination.Region;
                cbShipment.ShipToResidence = update.Destination.Residential;
                // save or fail on error
                if (cbShipment.Save() != SaveResult.Failed)
                    changesMade.Add(string.Format("Updated shipping address for shipment #{0}.", cbShipment.ShipmentNumber));
                else
                    return new OrderResult() { Success = false, Message = "Cannot order shipping address." }; // error return, no need to save notes
            }
            // check tracking numbers
            if (update.TrackingNumbers != null)
            {
                // Empty entries are skipped and existing numbers are left alone, so repeated
                // updates with the same numbers are harmless.
                foreach (string trackingNumber in update.TrackingNumbers)
                {
                    if (!string.IsNullOrEmpty(trackingNumber))
                    {
                        bool addTrackNum = true;
                        // check if tracking number already exists on the order
                        foreach (TrackingNumber cbTrackNum in cbShipment.TrackingNumbers)
                        {
                            // Matching ignores case by current culture, and a number added earlier
                            // in this loop is already in the collection, so a repeat later in the
                            // same update is skipped.
                            if (cbTrackNum.TrackingNumberData.Equals(trackingNumber, StringComparison.CurrentCultureIgnoreCase))
                            {
                                addTrackNum = false;
                                break;
                            }
                        }
                        // see if we need to add the track num
                        if (addTrackNum)
                        {
                            TrackingNumber cbTrackNum = new TrackingNumber();
                            cbTrackNum.OrderShipmentId = cbShipment.OrderShipmentId;
                            int trackingProviderId;
                            // An empty or unparsable provider ID leaves the gateway ID unset
                            // rather than failing the update.
                            if (!string.IsNullOrEmpty(update.TrackingProviderId) && int.TryParse(update.TrackingProviderId, out trackingProviderId))
                                cbTrackNum.ShipGatewayId = trackingProviderId;
                            cbTrackNum.TrackingNumberData = trackingNumber;
                            cbShipment.TrackingNumbers.Add(cbTrackNum);
                            // fail on error
                            if (cbShipment.Save() != SaveResult.Failed)
                                changesMade.Add(string.Format("Added tracking number {0} to shipment #{1}.", trackingNumber, cbShipment.ShipmentNumber));
                            else
                                return new OrderResult() { Success = false, Message = "Cannot add tracking number." }; // error return, no need to save notes
                        }
                    }
                }
            }
            // process the ship date
            if (update.ShipDate != null)
            {
                // The nullable comparison is lifted, so an equal date counts as unchanged and Ship
                // is not called again.
                if (cbShipment.ShipDate != update.ShipDate)
                {
                    // The result of Ship is not checked here; a new date is always recorded as a
                    // change.
                    cbShipment.Ship(update.ShipDate.Value);
                    changesMade.Add(string.Format("Shipped shipment #{0}.", cbShipment.ShipmentNumber));
                }
            }
            // did we make any changes
            if (changesMade.Count > 0)
            {
                // The sentences join with spaces into one note, which is formatted into the
                // order's update text.
                string note = string.Join(" ", changesMade.ToArray());                
                string message = String.Format(OrderUpdateText, note);
                cbShipment.Order.Notes.Add(new CommerceBuilder.Orders.OrderNote(cbShipment.OrderId, 0, DateTime.UtcNow, message, NoteType.SystemPrivate));
                cbShipment.Order.Notes.Save();
                // return the order result
                CommerceBuilder.Orders.Order cbOrder = OrderDataSource.Load(cbShipment.OrderId, false);
                OrderResult result = BuildOrderResult(cbOrder);
                // Message is replaced with the change summary, including when the build failed and
                // Message held the error.
                result.Message = note; // update the result messages
                return result;
            }
            // no change
            return new OrderResult() { Success = true, Message = "No change." };
        }

        /// <summary>
        /// Sums the weight of each shippable product line, converting from the store's weight unit
        /// to pounds, so the package weight is in pounds whatever unit the store uses.
        /// </summary>
        private static double BuildWeight(OrderItemCollection orderItems)
        {
            double weight = 0;
            foreach (OrderItem cbItem in orderItems)
            {
                // Charge lines and lines marked not shippable add no weight.
                if ((cbItem.OrderItemType == OrderItemType.Product) && (cbItem.Shippable != Shippable.No))
                    weight += LocaleHelper.ConvertWeight(Token.Instance.Store.WeightUnit, cbItem.Weight, WeightUnit.Pounds).ToDouble();
            }
            return weight;
        }
    }
}
