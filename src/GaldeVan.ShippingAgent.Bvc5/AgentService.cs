/*
 * Implements the shipping agent web service on top of a BV Commerce 5 store. The protected
 * overrides answer requests for new orders, order ranges, single orders, inventory, packages and
 * tracking providers, and they apply package updates. Each request loads BV Commerce orders,
 * packages and catalog records and converts them into the agent's Order, Package, Item, Address
 * and result types through the private Build helpers, with BuildOrderResult at the centre.
 * Building an order also builds its packages, and GetPackages may add new packages to the store
 * order for quantities not yet packaged, so exporting an order can change it. Exports and updates
 * append system notes to the order, and updates run an order workflow before the order is rebuilt
 * and returned.
 */
using System;
using System.Web;
using System.Web.Services;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Web.UI.WebControls;
using BVSoftware.Bvc5.Core;
using BVSoftware.Bvc5.Core.Content;
using BVSoftware.Bvc5.Core.Contacts;
using BVSoftware.Bvc5.Core.Membership;
using BVSoftware.Bvc5.Core.Orders;

namespace GaldeVan.ShippingAgent.Bvc5
{
    /// <summary>
    /// The web service endpoint for Shipping Agent.
    /// </summary>
    [WebService(Namespace=DefaultNamespace, Description="Shipping Agent for BV Commerce 5 by GaldeVan.")]
    public class AgentService : AgentServiceBase
    {
        /// <summary>
        /// Returns placed orders that come after lastOrderNumber, capped at maxCount and sorted by
        /// order number. With no lastOrderNumber it returns orders placed since midnight today. The
        /// start date comes from the time of the previous order, and order numbers are then
        /// compared as strings to drop that order and any numbered before it.
        /// </summary>
        protected override List<OrderResult> GetNewOrdersFromStore(string lastOrderNumber, int maxCount)
        {
            List<OrderResult> results = new List<OrderResult>();
            OrderSearchCriteria cr = new OrderSearchCriteria();
            cr.IsPlaced = true;

            // Set the start date.
            if (string.IsNullOrEmpty(lastOrderNumber))
            {
                // DateTime.Today is the server's local date at midnight, so only orders placed
                // since the start of the current day are searched.
                cr.StartDate = DateTime.Today;
            }
            else
            {
                OrderSearchCriteria crLast = new OrderSearchCriteria();
                crLast.IsPlaced = true;
                crLast.OrderNumber = lastOrderNumber;

                // Only the first match is used. If no order has that number, StartDate keeps
                // whatever value the new criteria object already holds.
                foreach (BVSoftware.Bvc5.Core.Orders.Order lastOrder in BVSoftware.Bvc5.Core.Orders.Order.FindByCriteria(crLast))
                {
                    cr.StartDate = lastOrder.TimeOfOrder;
                    break;
                }
            }

            foreach (BVSoftware.Bvc5.Core.Orders.Order order in BVSoftware.Bvc5.Core.Orders.Order.FindByCriteria(cr))
            {
                // Order numbers are compared as strings with culture-sensitive ordering, so for
                // example "1000" sorts before "999". Only orders strictly greater than
                // lastOrderNumber are kept, which also drops lastOrderNumber itself.
                if (string.IsNullOrEmpty(lastOrderNumber) || order.OrderNumber.CompareTo(lastOrderNumber) > 0)
                {
                    // Orders whose status code matches this fixed identifier, compared ignoring
                    // case, are left out of the result.
                    if (!order.StatusCode.Equals("88B5B4BE-CA7B-41a9-9242-D96ED3CA3135", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // The order is loaded again by its Bvin, so BuildOrderResult works on the
                        // object FindByBvin returns rather than on the search result.
                        BVSoftware.Bvc5.Core.Orders.Order bvOrder = BVSoftware.Bvc5.Core.Orders.Order.FindByBvin(order.Bvin);
                        results.Add(BuildOrderResult(bvOrder));
                        // The cap is applied in the order FindByCriteria yields orders, before
                        // sorting. A maxCount of zero or less never equals the count, so in that
                        // case no cap applies.
                        if (results.Count == maxCount) break;
                    }
                }
            }

            // Sorts ascending by order number, using the same string comparison as the filter
            // above.
            results.Sort(delegate(OrderResult x, OrderResult y) { return x.Order.OrderNumber.CompareTo(y.Order.OrderNumber); });
            return results;
        }

        /// <summary>
        /// Looks up one order by Bvin and builds its full result. The order is accepted only when
        /// it is found and its Bvin equals orderId ignoring case; otherwise an ApplicationException
        /// is thrown. Building the result also writes an export note to the order.
        /// </summary>
        protected override OrderResult GetOrderFromStore(string orderId)
        {
            BVSoftware.Bvc5.Core.Orders.Order bvOrder = BVSoftware.Bvc5.Core.Orders.Order.FindByBvin(orderId);
            if (bvOrder == null || !bvOrder.Bvin.Equals(orderId, StringComparison.InvariantCultureIgnoreCase))
                throw new ApplicationException("Invalid order ID.");
            return BuildOrderResult(bvOrder);
        }

        /// <summary>
        /// Uses the same lookup and check as GetOrderFromStore but returns only the available stock
        /// of the order's inventory-tracked items.
        /// </summary>
        protected override InventoryResult GetOrderInventoryFromStore(string orderId)
        {
            BVSoftware.Bvc5.Core.Orders.Order bvOrder = BVSoftware.Bvc5.Core.Orders.Order.FindByBvin(orderId);
            if (bvOrder == null || !bvOrder.Bvin.Equals(orderId, StringComparison.InvariantCultureIgnoreCase))
                throw new ApplicationException("Invalid order ID.");

            return BuildInventoryResult(bvOrder);
        }

        /// <summary>
        /// Returns placed orders within optional order-number and date bounds, after
        /// lastOrderNumber when one is given, capped at maxCount and sorted by order number. The
        /// date bounds are narrowed by the times of the named orders, and the number bounds are
        /// then enforced for each order while iterating.
        /// </summary>
        protected override List<OrderResult> GetOrdersByRangeFromStore(string startOrderNumber, string endOrderNumber, DateTime? startOrderDate, DateTime? endOrderDate, string lastOrderNumber, int maxCount)
        {
            List<OrderResult> results = new List<OrderResult>();
            OrderSearchCriteria cr = new OrderSearchCriteria();
            cr.IsPlaced = true;

            // Set the start date.
            if (startOrderDate != null)
            {
                cr.StartDate = startOrderDate.Value;
            }
            if (endOrderDate != null)
            {
                cr.EndDate = endOrderDate.Value;
            }

            // Refine the start date based on the start order number.
            if (!string.IsNullOrEmpty(startOrderNumber))
            {
                OrderSearchCriteria crLast = new OrderSearchCriteria();
                crLast.IsPlaced = true;
                crLast.OrderNumber = startOrderNumber;

                foreach (BVSoftware.Bvc5.Core.Orders.Order lastOrder in BVSoftware.Bvc5.Core.Orders.Order.FindByCriteria(crLast))
                {
                    // The later of the given start date and the start order's time wins. With
                    // startOrderDate at 09:00 and the start order placed at 10:30, the search
                    // begins at 10:30.
                    if (lastOrder.TimeOfOrder > cr.StartDate)
                    {
                        cr.StartDate = lastOrder.TimeOfOrder;
                    }
                    break;
                }
            }

            // Refine the end date based on the end order number.
            if (!string.IsNullOrEmpty(endOrderNumber))
            {
                OrderSearchCriteria crLast = new OrderSearchCriteria();
                crLast.IsPlaced = true;
                crLast.OrderNumber = endOrderNumber;
                foreach (BVSoftware.Bvc5.Core.Orders.Order lastOrder in BVSoftware.Bvc5.Core.Orders.Order.FindByCriteria(crLast))
                {
                    // The earlier of the given end date and the end order's time wins, mirroring
                    // the start refinement. When endOrderDate was null, this compares against the
                    // EndDate the criteria object already holds.
                    if (lastOrder.TimeOfOrder < cr.EndDate)
                    {
                        cr.EndDate = lastOrder.TimeOfOrder;
                    }
                    break;
                }
            }

            // Refine the start date based on the last order number.
            if (!string.IsNullOrEmpty(lastOrderNumber))
            {
                OrderSearchCriteria crLast = new OrderSearchCriteria();
                crLast.IsPlaced = true;
                crLast.OrderNumber = lastOrderNumber;

                foreach (BVSoftware.Bvc5.Core.Orders.Order lastOrder in BVSoftware.Bvc5.Core.Orders.Order.FindByCriteria(crLast))
                {
                    // The time of the previous batch's last order moves the start forward only
                    // when it is later than the start already set.
                    if (lastOrder.TimeOfOrder > cr.StartDate)
                    {
                        cr.StartDate = lastOrder.TimeOfOrder;
                    }
                    break;
                }
            }

            // Iterate through the matching orders.
            foreach (BVSoftware.Bvc5.Core.Orders.Order order in BVSoftware.Bvc5.Core.Orders.Order.FindByCriteria(cr))
            {
                // Skip over orders outside the range.
                if (!string.IsNullOrEmpty(startOrderNumber) && order.OrderNumber.CompareTo(startOrderNumber) < 0) continue;
                // Only the exact lastOrderNumber is skipped by number; earlier orders are kept out
                // only by the start date set above. The break that follows stops the whole loop at
                // the first order numbered above endOrderNumber, so no orders after it in query
                // order are examined.
                if (!string.IsNullOrEmpty(lastOrderNumber) && order.OrderNumber.CompareTo(lastOrderNumber) == 0) continue;

                // Break out of the loop if we have exceeded the maximum range.
                if (!string.IsNullOrEmpty(endOrderNumber) && order.OrderNumber.CompareTo(endOrderNumber) > 0) break;

                // Add the order to the result.
                results.Add(BuildOrderResult(order));
                // Unlike GetNewOrdersFromStore, this loop applies no status filter and builds from
                // the search results without reloading by Bvin. The cap is reached in query order,
                // before sorting.
                if (results.Count == maxCount) break;
            }

            // Sort the result.
            results.Sort(delegate(OrderResult x, OrderResult y) { return x.Order.OrderNumber.CompareTo(y.Order.OrderNumber); });
            return results;
        }

        /// <summary>
        /// Loads one package by Bvin, applies the same found-and-matching check as the order
        /// lookups, and builds its result.
        /// </summary>
        protected override PackageResult GetPackageFromStore(string orderId, string packageId)
        {
            BVSoftware.Bvc5.Core.Shipping.Package package = BVSoftware.Bvc5.Core.Shipping.Package.FindByBvin(packageId);
            if (package == null || !package.Bvin.Equals(packageId, StringComparison.InvariantCultureIgnoreCase))
                throw new ApplicationException("Invalid package ID.");

            return BuildPackageResult(package);
        }

        /// <summary>
        /// Lists each available shipping provider that supports tracking, copying its id and name.
        /// </summary>
        protected override List<TrackingProvider> GetTrackingProvidersFromStore()
        {
            List<TrackingProvider> providers = new List<TrackingProvider>();
            foreach (BVSoftware.Bvc5.Core.Shipping.ShippingProvider provider in BVSoftware.Bvc5.Core.Shipping.AvailableProviders.Providers)
            {
                if (!provider.SupportsTracking) continue;
                TrackingProvider tr = new TrackingProvider();
                tr.Name = provider.Name;
                tr.TrackingProviderId = provider.ProviderId;
                providers.Add(tr);
            }
            return providers;
        }

        /// <summary>
        /// Checks that the package exists and that its Bvin matches update.PackageId, then hands
        /// the update to BuildUpdateResult, which saves the changes and returns the rebuilt order.
        /// </summary>
        protected override OrderResult UpdatePackageInStore(Update update)
        {
            // Find the package.
            BVSoftware.Bvc5.Core.Shipping.Package bvPackage = BVSoftware.Bvc5.Core.Shipping.Package.FindByBvin(update.PackageId);
            if (bvPackage == null || !bvPackage.Bvin.Equals(update.PackageId, StringComparison.InvariantCultureIgnoreCase))
                throw new ApplicationException("Invalid package ID.");

            return BuildUpdateResult(update, bvPackage);
        }

        /// <summary>
        /// Decides whether the order's stored address already matches an incoming shipping address,
        /// so that BuildUpdateResult writes only when something differs. Text fields compare with
        /// current-culture, case-sensitive rules, and country and region compare by Bvin ignoring
        /// case, using ids the caller resolved. Residential must match exactly. Line3 and email are
        /// not compared.
        /// </summary>
        private static bool AddressesAreEqual(BVSoftware.Bvc5.Core.Contacts.Address bvAddress, ShippingAddress shippingAddress, string shippingCountryId, string shippingRegionId)
        {
            if (!StringsAreEqual(bvAddress.City, shippingAddress.City, StringComparison.CurrentCulture)) return false;
            if (!StringsAreEqual(bvAddress.Company, shippingAddress.Company, StringComparison.CurrentCulture)) return false;
            if (!StringsAreEqual(bvAddress.CountryBvin, shippingCountryId, StringComparison.InvariantCultureIgnoreCase)) return false;
            if (!StringsAreEqual(bvAddress.Fax, shippingAddress.Fax, StringComparison.CurrentCulture)) return false;
            if (!StringsAreEqual(bvAddress.FirstName, shippingAddress.FirstName, StringComparison.CurrentCulture)) return false;
            if (!StringsAreEqual(bvAddress.LastName, shippingAddress.LastName, StringComparison.CurrentCulture)) return false;
            if (!StringsAreEqual(bvAddress.Line1, shippingAddress.Line1, StringComparison.CurrentCulture)) return false;
            if (!StringsAreEqual(bvAddress.Line2, shippingAddress.Line2, StringComparison.CurrentCulture)) return false;
            if (!StringsAreEqual(bvAddress.Phone, shippingAddress.Phone, StringComparison.CurrentCulture)) return false;
            if (!StringsAreEqual(bvAddress.PostalCode, shippingAddress.PostalCode, StringComparison.CurrentCulture)) return false;
            if (!StringsAreEqual(bvAddress.RegionBvin, shippingRegionId, StringComparison.InvariantCultureIgnoreCase)) return false;
            if (bvAddress.Residential != shippingAddress.Residential) return false;
            return true;
        }

        /// <summary>
        /// Converts a store address to the agent Address and returns null for a null input. The
        /// Country field starts as the stored country name and becomes the ISO code when the
        /// country record is found. The email passes through StringOrNull.
        /// </summary>
        private static Address BuildAddress(BVSoftware.Bvc5.Core.Contacts.Address bvAddress, string email)
        {
            Address address;

            if (bvAddress == null) return null;

            address = new Address();
            // If the address ID is null then generate an address ID.
            if (string.IsNullOrEmpty(bvAddress.Bvin))
            {
                // An address without a Bvin gets an id hashed from its fields, so the same unsaved
                // address receives the same id on each export.
                address.AddressId = GetUniqueAddressId(bvAddress);
            }
            else
            {
                address.AddressId = bvAddress.Bvin;
            }
            address.City = StringOrNull(bvAddress.City);
            address.Company = StringOrNull(bvAddress.Company);
            address.Country = StringOrNull(bvAddress.CountryName);
            if (!string.IsNullOrEmpty(bvAddress.CountryBvin))
            {
                Country bvCountry = Country.FindByBvin(bvAddress.CountryBvin);
                // The ISO code replaces the name only when the lookup returns a record with the
                // same Bvin; otherwise the stored country name remains.
                if (bvCountry != null && bvCountry.Bvin.Equals(bvAddress.CountryBvin, StringComparison.InvariantCultureIgnoreCase))
                {
                    address.Country = bvCountry.IsoCode;
                }
            }
            address.Email = StringOrNull(email);
            address.Fax = StringOrNull(bvAddress.Fax);
            address.FirstName = StringOrNull(bvAddress.FirstName);
            address.LastName = StringOrNull(bvAddress.LastName);
            address.Line1 = StringOrNull(bvAddress.Line1);
            address.Line2 = StringOrNull(bvAddress.Line2);
            address.Phone = StringOrNull(bvAddress.Phone);
            address.PostalCode = StringOrNull(bvAddress.PostalCode);
            address.Region = StringOrNull(bvAddress.RegionName);
            return address;
        }

        /// <summary>
        /// Maps a store user account to a Customer, or returns null when the order has no user.
        /// CustomerUrl points at the storefront order list with no query, and MerchantUrl points at
        /// the admin user editor for this user's Bvin.
        /// </summary>
        private static Customer BuildCustomer(UserAccount user)
        {
            if (user == null) return null;
            return new Customer
            {
                CustomerId = user.Bvin,
                CustomerUrl = BuildCustomerUrl("MyAccount_Orders.aspx", string.Empty),
                Email = StringOrNull(user.Email),
                FirstName = StringOrNull(user.FirstName),
                LastName = StringOrNull(user.LastName),
                MerchantUrl = BuildMerchantUrl("BVAdmin/People/users_edit.aspx", "id=" + user.Bvin),
                UserName = user.UserName
            };
        }

        /// <summary>
        /// Builds a storefront link by appending path to the path of the site's standard root and
        /// setting the query, so a root that ends in a folder keeps that folder. Any failure, such
        /// as an unparsable root setting, returns an empty string instead of throwing.
        /// </summary>
        private static string BuildCustomerUrl(string path, string query)
        {
            try
            {
                UriBuilder builder = new UriBuilder(WebAppSettings.SiteStandardRoot);
                builder.Path += path;
                builder.Query = query;
                return builder.Uri.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Reports available stock for each inventory-tracked line item, keyed by the line item's
        /// Bvin. When at least one item is reported, the export is recorded in an order note.
        /// Success is always true, and Inventory is null when no item qualifies.
        /// </summary>
        private static InventoryResult BuildInventoryResult(BVSoftware.Bvc5.Core.Orders.Order bvOrder)
        {
            List<ItemCount> inventoryList = new List<ItemCount>();

            // When Items is null, nothing is reported and no note is written.
            if (bvOrder.Items != null)
            {
                foreach (LineItem bvItem in bvOrder.Items)
                {
                    if (bvItem.AssociatedProduct != null && bvItem.AssociatedProduct.TrackInventory)
                    {
                        // Inventory is looked up by the line item's product id, and
                        // QuantityAvailable is converted to double for the result.
                        BVSoftware.Bvc5.Core.Catalog.ProductInventory inventory = BVSoftware.Bvc5.Core.Catalog.ProductInventory.FindByBvin(bvItem.ProductId);
                        ItemCount count = new ItemCount();
                        count.ItemId = bvItem.Bvin;
                        count.Count = Convert.ToDouble(inventory.QuantityAvailable);
                        inventoryList.Add(count);
                    }
                }

                // Write to the order note.
                if (inventoryList.Count > 0)
                {
                    // The note records the requesting client's host address, or a fixed
                    // placeholder when the call runs outside an HTTP request.
                    string message = string.Format(OrderInventoryExportedText, HttpContext.Current == null ? "(no IP in request)" : HttpContext.Current.Request.UserHostAddress);
                    bvOrder.AddNote(new OrderNote { Note = message, NoteType = OrderNoteType.System });
                }
            }

            InventoryResult result = new InventoryResult();
            result.Success = true;
            result.Inventory = inventoryList.Count > 0 ? inventoryList : null;
            return result;
        }
        
        /// <summary>
        /// Builds the item as usual, then replaces its quantity with the given one. BuildItems uses
        /// this overload to report the quantity packed in a package instead of the quantity
        /// ordered.
        /// </summary>
        private static Item BuildItem(decimal quantity, LineItem bvItem)
        {
            Item item = BuildItem(bvItem);
            item.Quantity = Convert.ToDouble(quantity);
            return item;
        }

        /// <summary>
        /// Maps a line item to an Item, taking price and totals from the line item and extra detail
        /// from its product. The description joins the customer-visible inputs and the chosen
        /// modifier options with "; ", for example "Color: Red; Size: Large". Shippable, Inventory,
        /// Manufacturer and Vendor stay unset when the line item has no associated product.
        /// </summary>
        private static Item BuildItem(LineItem bvItem)
        {
            Item item = new Item();
            item.Code = bvItem.ProductSku;
            item.ItemId = bvItem.Bvin;
            item.LineTotal = bvItem.LineTotal;
            item.Name = bvItem.ProductName;
            item.Price = bvItem.AdjustedPrice;
            item.Quantity = Convert.ToDouble(bvItem.Quantity);

            List<string> descriptionItems = new List<string>();

            // Append the associated value inputs.
            foreach (LineItemInput input in bvItem.Inputs)
            {
                if (input.DisplayToCustomer)
                {
                    descriptionItems.Add(string.Format("{0}: {1}", input.InputName, input.InputDisplayValue));
                }
            }

            // Append the associated modifiers.
            foreach (LineItemModifier modifier in bvItem.Modifiers)
            {
                if (modifier.DisplayToCustomer)
                {
                    // The modifier's chosen value is an option Bvin, and the option's display text
                    // is found by scanning the modifier's options. Nothing is added when either
                    // the modifier or the option cannot be found.
                    BVSoftware.Bvc5.Core.Catalog.ProductModifier bvModifier = BVSoftware.Bvc5.Core.Catalog.ProductModifier.FindByBvin(modifier.ModifierBvin);
                    {
                        if (bvModifier != null && bvModifier.Bvin.Equals(modifier.ModifierBvin, StringComparison.InvariantCultureIgnoreCase))
                        {
                            foreach (BVSoftware.Bvc5.Core.Catalog.ProductModifierOption option in bvModifier.ModifierOptions)
                            {
                                if (option.Bvin.Equals(modifier.ModifierValue, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    descriptionItems.Add(string.Format("{0}: {1}", modifier.ModifierName, option.DisplayText));
                                    break;
                                }
                            }
                        }
                    }

                }
            }
            // Description stays unset when no input or modifier is visible to the customer.
            if (descriptionItems.Count > 0) item.Description = string.Join("; ", descriptionItems.ToArray());

            if (bvItem.AssociatedProduct != null)
            {
                // Every shipping mode other than NoShipping counts as shippable, including
                // shipping from a manufacturer or a vendor.
                item.Shippable = bvItem.AssociatedProduct.ShippingMode != BVSoftware.Bvc5.Core.Shipping.ShippingMode.NoShipping;
                if (bvItem.AssociatedProduct.TrackInventory)
                {
                    BVSoftware.Bvc5.Core.Catalog.ProductInventory inventory = BVSoftware.Bvc5.Core.Catalog.ProductInventory.FindByBvin(bvItem.ProductId);
                    item.Inventory = Convert.ToDouble(inventory.QuantityAvailable);
                }

                // Manufacturer and vendor are each included only when the id is set and the record
                // found carries that same Bvin.
                if (!string.IsNullOrEmpty(bvItem.AssociatedProduct.ManufacturerId))
                {
                    Manufacturer mfg = Manufacturer.FindByBvin(bvItem.AssociatedProduct.ManufacturerId);
                    if (mfg != null && mfg.Bvin.Equals(bvItem.AssociatedProduct.ManufacturerId, StringComparison.InvariantCultureIgnoreCase))
                    {
                        item.Manufacturer = new Supplier();
                        item.Manufacturer.Email = mfg.EmailAddress;
                        item.Manufacturer.Name = mfg.DisplayName;
                        item.Manufacturer.SupplierId = mfg.Bvin;
                    }
                }

                if (!string.IsNullOrEmpty(bvItem.AssociatedProduct.VendorId))
                {
                    Vendor vnd = Vendor.FindByBvin(bvItem.AssociatedProduct.VendorId);
                    if (vnd != null && vnd.Bvin.Equals(bvItem.AssociatedProduct.VendorId, StringComparison.InvariantCultureIgnoreCase))
                    {
                        item.Vendor = new Supplier();
                        item.Vendor.Email = vnd.EmailAddress;
                        item.Vendor.Name = vnd.DisplayName;
                        item.Vendor.SupplierId = vnd.Bvin;
                    }
                }
            }

            return item;
        }
        
        /// <summary>
        /// Maps every line item of an order using its ordered quantity.
        /// </summary>
        private static List<Item> BuildItems(IEnumerable<LineItem> bvItems)
        {
            List<Item> items = new List<Item>();
            foreach (LineItem bvItem in bvItems)
            {
                items.Add(BuildItem(bvItem));
            }
            return items;
        }

        /// <summary>
        /// Maps package contents into one item per package entry with a positive quantity, using
        /// the packed quantity instead of the line item's quantity.
        /// </summary>
        private static List<Item> BuildItems(IEnumerable<BVSoftware.Bvc5.Core.Shipping.PackageItem> bvPackageItems)
        {
            List<Item> items = new List<Item>();

            foreach (BVSoftware.Bvc5.Core.Shipping.PackageItem bvPackageItem in bvPackageItems)
            {
                if (bvPackageItem.Quantity <= 0) continue;
                LineItem bvItem = LineItem.FindByBvin(bvPackageItem.LineItemBvin);
                items.Add(BuildItem(bvPackageItem.Quantity, bvItem));
            }

            return items;
        }

        /// <summary>
        /// Works like BuildCustomerUrl but is rooted at the site's secure root, and it is used for
        /// admin links.
        /// </summary>
        private static string BuildMerchantUrl(string path, string query)
        {
            try
            {
                UriBuilder builder = new UriBuilder(WebAppSettings.SiteSecureRoot);
                builder.Path += path;
                builder.Query = query;
                return builder.Uri.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Collects handling and tax charges as named amounts. Both tax totals are summed under one
        /// "Taxes" entry, so taxes of 5.00 and 1.50 give a Taxes amount of 6.50. Entries are
        /// touched only for nonzero totals, and null is returned when the list ends up empty.
        /// </summary>
        private static NamedAmountList BuildNonShippingCharges(BVSoftware.Bvc5.Core.Orders.Order bvOrder)
        {
            NamedAmountList charges = new NamedAmountList();
            if (bvOrder.HandlingTotal != 0) charges["Handling"].Amount += bvOrder.HandlingTotal;
            if (bvOrder.TaxTotal != 0) charges["Taxes"].Amount += bvOrder.TaxTotal;
            if (bvOrder.TaxTotal2 != 0) charges["Taxes"].Amount += bvOrder.TaxTotal2;
            if (charges.Count <= 0) return null;
            return charges;
        }

        /// <summary>
        /// Builds the full agent order from its summary fields, addresses, charges, customer,
        /// items, payments and packages, then appends an export note. The summary fields are filled
        /// before the try block, so a failure still returns them, with Success false and the
        /// exception text in Message. BuildPackages goes through GetPackages, so this method may
        /// also add new packages to the store order.
        /// </summary>
        private static OrderResult BuildOrderResult(BVSoftware.Bvc5.Core.Orders.Order bvOrder)
        {
            // Add the basic fields.
            Order order = new Order();
            // Both links pass the order Bvin as the id parameter: the storefront order detail page
            // for the customer and the admin order view for the merchant.
            order.CustomerUrl = BuildCustomerUrl("Myaccount_Orders_Details.aspx", "id=" + bvOrder.Bvin);
            order.MerchantUrl = BuildMerchantUrl("BVAdmin/Orders/ViewOrder.aspx", "id=" + bvOrder.Bvin);
            order.OrderDate = bvOrder.TimeOfOrder;
            order.OrderId = bvOrder.Bvin;
            order.OrderNumber = bvOrder.OrderNumber;
            order.OrderStatus = bvOrder.StatusName;
            order.OrderTotal = bvOrder.GrandTotal;
            order.PaymentStatus = BuildPaymentStatus(bvOrder.PaymentStatus);
            order.ShippingCharge = bvOrder.ShippingTotal;
            order.ShippingStatus = BuildShippingStatus(bvOrder.ShippingStatus);

            try
            {
                // Add the fields that might raise exceptions.
                order.BillingAddress = BuildAddress(bvOrder.BillingAddress, bvOrder.UserEmail);
                order.Charges = BuildNonShippingCharges(bvOrder);
                order.Customer = BuildCustomer(bvOrder.User);
                order.Items = BuildItems(bvOrder.Items);
                order.Payments = BuildPayments(bvOrder);
                order.Packages = BuildPackages(bvOrder.Bvin);

                // Write to the order note.
                string message = string.Format(OrderExportedText, HttpContext.Current == null ? "(no IP in request)" : HttpContext.Current.Request.UserHostAddress);
                // A note is added on every successful build, so each export or re-fetch of an
                // order appends another note. A failure before this point leaves no note.
                bvOrder.AddNote(new OrderNote { Note = message, NoteType = OrderNoteType.System });

                // Compose the result.
                OrderResult result = new OrderResult();
                result.Success = true;
                result.Order = order;
                return result;
            }
            catch (Exception ex)
            {
                // Compose the result.
                OrderResult result = new OrderResult();
                result.Success = false;
                // Exception.ToString includes the exception type and stack trace along with the
                // message.
                result.Message = ex.ToString();
                result.Order = order;
                return result;
            }
        }

        /// <summary>
        /// Builds the agent package with its destination, dimensions, contents, shipping method,
        /// providers and ship-from warehouse. The id and link fields are set before the try block,
        /// so a failure result still identifies the package.
        /// </summary>
        private static PackageResult BuildPackageResult(BVSoftware.Bvc5.Core.Shipping.Package bvPackage)
        {
            // Add the basic fields.
            Package package = new Package();
            package.CustomerUrl = BuildCustomerUrl("Myaccount_Orders_Details.aspx", "id=" + bvPackage.OrderId);
            package.MerchantUrl = BuildMerchantUrl("BVAdmin/Orders/ShipOrder.aspx", "id=" + bvPackage.OrderId);
            package.OrderId = bvPackage.OrderId;
            package.PackageId = bvPackage.Bvin;

            try
            {
                // An unshipped package with no dimensions gets height, length and width from its
                // line items grouped into a ShippingGroup, and it gets a weight too when its own
                // weight is zero. These values are set on bvPackage and used below, but this
                // method makes no Package.Update call.
                if (!bvPackage.HasShipped && bvPackage.Height == 0 && bvPackage.Width == 0 && bvPackage.Length == 0)
                {
                    BVSoftware.Bvc5.Core.Shipping.ShippingGroup shippingGroup = new BVSoftware.Bvc5.Core.Shipping.ShippingGroup();
                    foreach (BVSoftware.Bvc5.Core.Shipping.PackageItem bvPackageItem in bvPackage.Items)
                    {
                        shippingGroup.Items.Add(LineItem.FindByBvin(bvPackageItem.LineItemBvin));
                    }
                    shippingGroup.GenerateDimensions();
                    bvPackage.Height = shippingGroup.Height;
                    bvPackage.Length = shippingGroup.Length;
                    bvPackage.Width = shippingGroup.Width;
                    if (bvPackage.Weight == 0)
                    {
                        bvPackage.Weight = shippingGroup.Weight;
                    }
                }

                // The order supplies the destination, instructions and shipping method. If the
                // order is missing, the code throws here and returns a failure result.
                BVSoftware.Bvc5.Core.Orders.Order bvOrder = BVSoftware.Bvc5.Core.Orders.Order.FindByBvin(bvPackage.OrderId);
                // Add the fields that might raise exceptions.
                package.Destination = BuildShippingAddress(bvOrder.ShippingAddress, bvOrder.UserEmail);
                package.Height = GetDimensionInInches(bvPackage.Height, bvPackage.SizeUnits);
                package.Instructions = StringOrNull(bvOrder.Instructions);
                package.Items = BuildItems(bvPackage.Items);
                package.Length = GetDimensionInInches(bvPackage.Length, bvPackage.SizeUnits);
                package.ShipDate = bvPackage.HasShipped ? (DateTime?)bvPackage.ShipDate : null;
                package.Width = GetDimensionInInches(bvPackage.Width, bvPackage.SizeUnits);
                package.Weight = GetWeightInPounds(bvPackage.Weight, bvPackage.WeightUnits);

                // Resolve the method info.
                BVSoftware.Bvc5.Core.Shipping.ShippingMethod bvMethod = BVSoftware.Bvc5.Core.Shipping.ShippingMethod.FindByBvin(bvOrder.ShippingMethodId);
                if (bvMethod != null)
                {
                    package.MethodId = bvMethod.Bvin;
                    package.MethodName = StringOrNull(bvMethod.Name);
                }

                // Resolve the rate provider info.
                BVSoftware.Bvc5.Core.Shipping.ShippingProvider bvProvider = BVSoftware.Bvc5.Core.Shipping.AvailableProviders.FindProviderById(bvPackage.ShippingProviderId);
                // The same provider serves as the rate provider and, when it supports tracking, as
                // the tracking provider too.
                if (bvProvider != null)
                {
                    package.RateProviderId = StringOrNull(bvProvider.ProviderId);
                    package.RateProviderName = StringOrNull(bvProvider.Name);
                    // When the package's service code matches one that the provider lists, that
                    // code is appended to MethodId after a dot, and MethodName becomes the
                    // service's text. For example, method Bvin "m1" with code "03" gives "m1.03".
                    // If no shipping method was found, MethodId is null and becomes just "."
                    // followed by the code.
                    if (!string.IsNullOrEmpty(bvPackage.ShippingProviderServiceCode))
                    {
                        foreach (ListItem li in bvProvider.ListServiceCodes())
                        {
                            if (li.Value.Equals(bvPackage.ShippingProviderServiceCode, StringComparison.InvariantCultureIgnoreCase))
                            {
                                package.MethodId += "." + bvPackage.ShippingProviderServiceCode;
                                package.MethodName = li.Text;
                                break;
                            }
                        }
                    }
                }

                // Resolve the tracking provider info.
                if (bvProvider != null && bvProvider.SupportsTracking)
                {
                    package.TrackingProviderId = bvPackage.ShippingProviderId;
                    package.TrackingProviderName = bvProvider.Name;
                }

                // Find the shipper address and email.
                BVSoftware.Bvc5.Core.Contacts.Address shipFrom = WebAppSettings.SiteShippingAddress;
                // The ship-from address defaults to the site's shipping address and contact email.
                string shipFromEmail = WebAppSettings.ContactEmail;
                // Only the product of the first package entry decides the origin. If that product
                // ships from its manufacturer or vendor and the record is found, the warehouse
                // switches to that record's address and email.
                if (bvPackage.Items.Count > 0)
                {
                    LineItem bvItem = LineItem.FindByBvin(bvPackage.Items[0].LineItemBvin);
                    if (bvItem != null && bvItem.Bvin.Equals(bvPackage.Items[0].LineItemBvin, StringComparison.InvariantCultureIgnoreCase) && bvItem.AssociatedProduct != null)
                    {
                        if (bvItem.AssociatedProduct.ShippingMode == BVSoftware.Bvc5.Core.Shipping.ShippingMode.ShipFromManufacturer)
                        {
                            Manufacturer mfg = Manufacturer.FindByBvin(bvItem.AssociatedProduct.ManufacturerId);
                            if (mfg != null && mfg.Bvin.Equals(bvItem.AssociatedProduct.ManufacturerId, StringComparison.InvariantCultureIgnoreCase))
                            {
                                shipFrom = mfg.Address;
                                shipFromEmail = mfg.EmailAddress;
                            }
                        }
                        if (bvItem.AssociatedProduct.ShippingMode == BVSoftware.Bvc5.Core.Shipping.ShippingMode.ShipFromVendor)
                        {
                            Vendor vnd = Vendor.FindByBvin(bvItem.AssociatedProduct.VendorId);
                            if (vnd != null && vnd.Bvin.Equals(bvItem.AssociatedProduct.VendorId, StringComparison.InvariantCultureIgnoreCase))
                            {
                                shipFrom = vnd.Address;
                                shipFromEmail = vnd.EmailAddress;
                            }
                        }
                    }
                }
                package.Warehouse = BuildAddress(shipFrom, shipFromEmail);

                // Compose the result.
                PackageResult result = new PackageResult();
                result.Success = true;
                result.Package = package;
                return result;
            }
            catch(Exception ex)
            {
                // Compose the result.
                PackageResult result = new PackageResult();
                result.Success = false;
                result.Message = ex.ToString();
                result.Package = package;
                return result;
            }
        }

        /// <summary>
        /// Builds a result for each existing or newly created package of the order and returns null
        /// instead of an empty list. Exceptions from GetPackages are not caught here, so they reach
        /// the catch in BuildOrderResult.
        /// </summary>
        private static List<PackageResult> BuildPackages(string orderId)
        {
            List<PackageResult> rtn = new List<PackageResult>();
            foreach (BVSoftware.Bvc5.Core.Shipping.Package package in GetPackages(orderId))
            {
                rtn.Add(BuildPackageResult(package));
            }
            return rtn.Count > 0 ? rtn : null;
        }

        /// <summary>
        /// Collects discounts and payments as named amounts. Order and shipping discounts are
        /// summed under "Discounts", and each payment with a nonzero charge carries its method
        /// name, amount and friendly status. Returns null when nothing was added.
        /// </summary>
        private static NamedAmountList BuildPayments(BVSoftware.Bvc5.Core.Orders.Order bvOrder)
        {
            NamedAmountList payments = new NamedAmountList();
            if (bvOrder.OrderDiscounts != 0) payments["Discounts"].Amount += bvOrder.OrderDiscounts;
            if (bvOrder.ShippingDiscounts != 0) payments["Discounts"].Amount += bvOrder.ShippingDiscounts;
            foreach (OrderPayment bvPayment in bvOrder.Payments)
            {
                if (bvPayment.AmountCharged == 0) continue;
                NamedAmount payment = new NamedAmount(bvPayment.PaymentMethodName, bvPayment.AmountCharged);
                payment.Description = bvPayment.FriendlyStatus;
                // Payments are keyed by their Bvin, so two payments with the same method name stay
                // separate entries.
                payments[bvPayment.Bvin] = payment;
            }
            return payments.Count > 0 ? payments : null;
        }

        /// <summary>
        /// Maps the payment status to display text; any value not listed gives an empty string.
        /// </summary>
        private static string BuildPaymentStatus(OrderPaymentStatus orderPaymentStatus)
        {
            switch (orderPaymentStatus)
            {
                case OrderPaymentStatus.Paid:
                    return "Paid";
                case OrderPaymentStatus.Overpaid:
                    return "Overpaid";
                case OrderPaymentStatus.PartiallyPaid:
                    return "Partially Paid";
                case OrderPaymentStatus.Unpaid:
                    return "Unpaid";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Maps the shipping status to display text; any value not listed gives an empty string.
        /// </summary>
        private static string BuildShippingStatus(OrderShippingStatus orderShippingStatus)
        {
            switch (orderShippingStatus)
            {
                case OrderShippingStatus.FullyShipped:
                    return "Fully Shipped";
                case OrderShippingStatus.NonShipping:
                    return "Non Shipping";
                case OrderShippingStatus.PartiallyShipped:
                    return "Partially Shipped";
                case OrderShippingStatus.Unshipped:
                    return "Unshipped";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Performs the same mapping as BuildAddress and adds the Residential flag. The email is
        /// copied as given rather than through StringOrNull.
        /// </summary>
        private static ShippingAddress BuildShippingAddress(BVSoftware.Bvc5.Core.Contacts.Address bvAddress, string email)
        {
            ShippingAddress address;

            if (bvAddress == null) return null;

            address = new ShippingAddress();
            // If the address ID is null then generate an address ID.
            if (string.IsNullOrEmpty(bvAddress.Bvin))
            {
                address.AddressId = GetUniqueAddressId(bvAddress);
            }
            else
            {
                address.AddressId = bvAddress.Bvin;
            }
            address.City = StringOrNull(bvAddress.City);
            address.Company = StringOrNull(bvAddress.Company);
            address.Country = StringOrNull(bvAddress.CountryName);
            if (!string.IsNullOrEmpty(bvAddress.CountryBvin))
            {
                Country bvCountry = Country.FindByBvin(bvAddress.CountryBvin);
                if (bvCountry != null && bvCountry.Bvin.Equals(bvAddress.CountryBvin, StringComparison.InvariantCultureIgnoreCase))
                {
                    address.Country = bvCountry.IsoCode;
                }
            }
            address.Email = email;
            address.Fax = StringOrNull(bvAddress.Fax);
            address.FirstName = StringOrNull(bvAddress.FirstName);
            address.LastName = StringOrNull(bvAddress.LastName);
            address.Line1 = StringOrNull(bvAddress.Line1);
            address.Line2 = StringOrNull(bvAddress.Line2);
            address.Phone = StringOrNull(bvAddress.Phone);
            address.PostalCode = StringOrNull(bvAddress.PostalCode);
            address.Region = StringOrNull(bvAddress.RegionName);
            address.Residential = bvAddress.Residential;
            return address;
        }

        /// <summary>
        /// Applies an agent update to a package and its order in a fixed sequence: shipping
        /// address, tracking numbers, tracking provider, ship date and shipped state. Each step
        /// saves on its own, so a failing step returns a failure result while earlier saved steps
        /// stay in place and no note is written. When anything changed, a summary note is added,
        /// the order workflow runs, and the rebuilt order is returned with the summary as its
        /// message.
        /// </summary>
        private OrderResult BuildUpdateResult(Update update, BVSoftware.Bvc5.Core.Shipping.Package bvPackage)
        {
            // Find the order.
            BVSoftware.Bvc5.Core.Orders.Order bvOrder = BVSoftware.Bvc5.Core.Orders.Order.FindByBvin(bvPackage.OrderId);
            if (bvOrder == null || !bvOrder.Bvin.Equals(bvPackage.OrderId, StringComparison.InvariantCultureIgnoreCase))
                return new OrderResult { Success = false, Message = "Invalid order ID." };

            // Build a collection of change messages.
            List<string> messages = new List<string>();

            // If the shipping address is neither null nor equal to the one we have, replace it with the one given.
            if (update.Destination != null)
            {
                // Country text is matched as an ISO code or a display name, and region text as an
                // abbreviation or a name within that country. Unknown values resolve to
                // placeholder objects with an empty Bvin, and the empty Bvin is then stored on the
                // address.
                Country bvCountry = GetCountryByName(update.Destination.Country);
                Region bvRegion = GetRegionByName(bvCountry.Bvin, update.Destination.Region);
                if (!AddressesAreEqual(bvOrder.ShippingAddress, update.Destination, bvCountry.Bvin, bvRegion.Bvin))
                {
                    bvOrder.ShippingAddress.City = update.Destination.City;
                    bvOrder.ShippingAddress.Company = update.Destination.Company;
                    bvOrder.ShippingAddress.CountryBvin = bvCountry.Bvin;
                    // The stored country name becomes the ISO code when one exists, otherwise the
                    // display name.
                    bvOrder.ShippingAddress.CountryName = string.IsNullOrEmpty(bvCountry.IsoCode) ? bvCountry.DisplayName : bvCountry.IsoCode;
                    bvOrder.ShippingAddress.Fax = update.Destination.Fax;
                    bvOrder.ShippingAddress.FirstName = update.Destination.FirstName;
                    bvOrder.ShippingAddress.LastName = update.Destination.LastName;
                    if (bvOrder.ShippingAddress.Line1 != update.Destination.Line1
                        || bvOrder.ShippingAddress.Line2 != update.Destination.Line2)
                    {
                        bvOrder.ShippingAddress.Line1 = update.Destination.Line1;
                        bvOrder.ShippingAddress.Line2 = update.Destination.Line2;
                        bvOrder.ShippingAddress.Line3 = string.Empty;
                    }
                    bvOrder.ShippingAddress.Phone = update.Destination.Phone;
                    bvOrder.ShippingAddress.PostalCode = update.Destination.PostalCode;
                    bvOrder.ShippingAddress.RegionBvin = bvRegion.Bvin;
                    bvOrder.ShippingAddress.RegionName = bvRegion.Name;
                    bvOrder.ShippingAddress.Residential = update.Destination.Residential;
                    if (BVSoftware.Bvc5.Core.Orders.Order.Update(bvOrder))
                    {
                        messages.Add("Updated order shipping address.");
                    }
                    else
                    {
                        return new OrderResult { Success = false, Message = "Cannot update order shipping address." };
                    }
                }
            }

            // Update the tracking info.
            // Update the package tracking number.
            if (update.TrackingNumbers != null)
            {
                // Tracking numbers are joined with commas, so ["A1", "B2"] becomes "A1,B2", and
                // the result is saved only when it differs from the stored value ignoring case. An
                // empty list produces an empty string, which replaces a stored number.
                string thisTrackingNumber = string.Join(",", update.TrackingNumbers.ToArray());
                if (!bvPackage.TrackingNumber.Equals(thisTrackingNumber, StringComparison.InvariantCultureIgnoreCase))
                {
                    bvPackage.TrackingNumber = thisTrackingNumber;
                    if (BVSoftware.Bvc5.Core.Shipping.Package.Update(bvPackage))
                    {
                        messages.Add(string.Format("Changed package tracking number to {0}.", thisTrackingNumber));
                    }
                    else
                    {
                        return new OrderResult { Success = false, Message = "Cannot update package tracking number." };
                    }
                }
            }
            // A null TrackingProviderId leaves the provider unchanged. A different id is saved,
            // and the message uses the provider name looked up after the save.
            if (update.TrackingProviderId != null && !bvPackage.ShippingProviderId.Equals(update.TrackingProviderId, StringComparison.InvariantCultureIgnoreCase))
            {
                bvPackage.ShippingProviderId = update.TrackingProviderId;
                if (BVSoftware.Bvc5.Core.Shipping.Package.Update(bvPackage))
                {
                    BVSoftware.Bvc5.Core.Shipping.ShippingProvider bvProvider = BVSoftware.Bvc5.Core.Shipping.AvailableProviders.FindProviderById(update.TrackingProviderId);
                    messages.Add(string.Format("Changed package tracking provider to {0}.", bvProvider.Name));
                }
                else
                {
                    return new OrderResult { Success = false, Message = "Cannot update package tracking provider." };
                }
            }
            if (update.ShipDate != null)
            {
                // The date is saved only when it differs. Whenever a ship date is supplied and the
                // package has not shipped yet, it is then marked shipped with Ship(), even if the
                // date itself was unchanged.
                if (bvPackage.ShipDate != update.ShipDate.Value)
                {
                    bvPackage.ShipDate = update.ShipDate.Value;
                    if (BVSoftware.Bvc5.Core.Shipping.Package.Update(bvPackage))
                    {
                        messages.Add(string.Format("Changed package ship date {0}.", update.ShipDate.Value));
                    }
                    else
                    {
                        return new OrderResult { Success = false, Message = "Cannot update package ship date." };
                    }
                }
                if (!bvPackage.HasShipped)
                {
                    if (bvPackage.Ship())
                    {
                        messages.Add("Changed package to shipped.");
                    }
                    else
                    {
                        return new OrderResult { Success = false, Message = "Cannot ship package." };
                    }
                }
            }

            // Write to the order note.
            if (messages.Count > 0)
            {
                // The messages are joined with spaces into one summary, which fills the note
                // through OrderUpdateText and also becomes the returned Message.
                string message = string.Join(" ", messages.ToArray());
                string note = string.Format(OrderUpdateText, message);
                bvOrder.AddNote(new OrderNote { Note = note, NoteType = OrderNoteType.System });

                // Run the order workflow.
                BVSoftware.Bvc5.Core.BusinessRules.OrderTaskContext context = new BVSoftware.Bvc5.Core.BusinessRules.OrderTaskContext();
                // The workflow receives the order reloaded by Bvin, so it sees the saved state
                // rather than the in-memory object changed above.
                context.Order = BVSoftware.Bvc5.Core.Orders.Order.FindByBvin(bvPackage.OrderId);
                context.UserId = bvOrder.UserID;
                // Runs the order workflow identified by this fixed Bvin.
                BVSoftware.Bvc5.Core.BusinessRules.Workflow.RunByBvin(context, "0bd9414e-00a0-414e-8eb7-61121358a609");

                // GetOrder rebuilds the order result, and its Message is replaced with the change
                // summary.
                OrderResult result = GetOrder(bvPackage.OrderId);
                result.Message = message;
                return result;
            }
            else
            {
                // No relevant changes were made.
                return new OrderResult { Success = true, Message = "No change." };
            }
        }

        /// <summary>
        /// Resolves country text by ISO code first, confirmed ignoring case, then by display name
        /// across all countries. Text that matches neither yields a new Country object with an
        /// empty Bvin and the text as its display name, which makes GetRegionByName skip its
        /// lookup.
        /// </summary>
        private static Country GetCountryByName(string name)
        {
            Country bvCountry = Country.FindByISOCode(name);
            if (bvCountry != null && bvCountry.IsoCode.Equals(name, StringComparison.InvariantCultureIgnoreCase)) return bvCountry;
            foreach (Country c in Country.FindAll())
            {
                if (c.DisplayName.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                {
                    return c;
                }
            }
            bvCountry = new Country();
            bvCountry.Bvin = string.Empty;
            bvCountry.DisplayName = name;
            return bvCountry;
        }

        /// <summary>
        /// Converts a length to inches. Any unit other than Inches is treated as centimetres, so 10
        /// cm gives about 3.937 inches.
        /// </summary>
        private static double GetDimensionInInches(decimal dimension, BVSoftware.Bvc5.Core.Shipping.LengthType lengthType)
        {
            return Convert.ToDouble(lengthType == BVSoftware.Bvc5.Core.Shipping.LengthType.Inches ? dimension : dimension * 0.393700787M);
        }

        /// <summary>
        /// Returns the order's packages: first those it already has, then new ones created for each
        /// shipping group to cover line item quantity not yet shipped or packaged. Each new package
        /// is added to the order and, when AddPackage succeeds, to the results, so later groups
        /// count it as packaged. Any exception from GetShippingGroups is replaced by one that names
        /// the order number.
        /// </summary>
        private static IEnumerable<BVSoftware.Bvc5.Core.Shipping.Package> GetPackages(string bvin)
        {
            // Calcluate how many to ship.
            // Add shipping groups.
            BVSoftware.Bvc5.Core.Orders.Order bvOrder = BVSoftware.Bvc5.Core.Orders.Order.FindByBvin(bvin);
            PackageList results = new PackageList();
            results.AddRange(bvOrder.FindPackages());
            Collection<BVSoftware.Bvc5.Core.Shipping.ShippingGroup> shippingGroups;
            try
            {
                shippingGroups = bvOrder.GetShippingGroups();
            }
            catch
            {
                throw new ApplicationException("Order " + bvOrder.OrderNumber + " contains at least 1 deleted product or product variation. Use BV Admin to remove the corresponding item from the order.");
            }
            foreach (BVSoftware.Bvc5.Core.Shipping.ShippingGroup bvGroup in shippingGroups)
            {
                BVSoftware.Bvc5.Core.Shipping.Package bvPackage = new BVSoftware.Bvc5.Core.Shipping.Package();
                foreach (LineItem bvItem in bvGroup.Items)
                {
                    // The remaining quantity is ordered minus shipped, less what packages already
                    // hold. For example, ordering 5, shipping 2 and having 1 already packaged
                    // gives a new package entry of 2.
                    decimal thisQuantity = bvItem.Quantity - bvItem.QuantityShipped;
                    decimal alreadyQuantity = results.GetTotalQuantity(bvItem.Bvin);
                    if (alreadyQuantity < thisQuantity)
                    {
                        bvPackage.Items.Add(new BVSoftware.Bvc5.Core.Shipping.PackageItem(bvItem.ProductId, bvItem.Bvin, thisQuantity - alreadyQuantity));
                    }
                }
                // A group whose items are all covered produces no package.
                if (bvPackage.Items.Count > 0)
                {
                    bvGroup.GenerateDimensions();
                    // Each new package gets a fresh Guid Bvin and is marked as created by Shipping
                    // Agent. It takes its dimensions and weight from the group and its units from
                    // the site settings.
                    bvPackage.Bvin = Guid.NewGuid().ToString();
                    bvPackage.CustomProperties.Add("GaldeVan", "CreatedBy", "Shipping Agent");
                    bvPackage.Description = "This package was created by Shipping Agent.";
                    bvPackage.HasShipped = false;
                    bvPackage.Height = bvGroup.Height;
                    bvPackage.Length = bvGroup.Length;
                    bvPackage.OrderId = bvOrder.Bvin;
                    // The provider and service code are copied from the order so that
                    // BuildPackageResult can resolve the method and providers for this package.
                    bvPackage.ShippingProviderId = bvOrder.ShippingProviderId;
                    bvPackage.ShippingProviderServiceCode = bvOrder.ShippingProviderServiceCode;
                    bvPackage.SizeUnits = WebAppSettings.SiteShippingLengthType;
                    bvPackage.Weight = bvGroup.Weight;
                    bvPackage.WeightUnits = WebAppSettings.SiteShippingWeightType;
                    bvPackage.Width = bvGroup.Width;
                    if (bvOrder.AddPackage(bvPackage))
                    {
                        results.Add(bvPackage);
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Finds a region of the country whose abbreviation or name equals the text ignoring case,
        /// checking both for each region in turn. With an empty country Bvin, or no match, it
        /// returns a new Region with an empty Bvin and the text as its name.
        /// </summary>
        private static Region GetRegionByName(string countryBvin, string name)
        {
            if (!string.IsNullOrEmpty(countryBvin))
            {
                foreach (Region region in Region.FindByCountry(countryBvin))
                {
                    if (region.Abbreviation.Equals(name, StringComparison.InvariantCultureIgnoreCase)) return region;
                    if (region.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase)) return region;
                }
            }
            Region value = new Region();
            value.Bvin = string.Empty;
            value.Name = name;
            return value;
        }
        
        /// <summary>
        /// Derives a repeatable id for an address without a Bvin. It writes the text fields in a
        /// fixed order to a stream, hashes them with MD5, and Base64-encodes the 16-byte hash into
        /// a 24-character string. Identical field values always give the same id, and Residential
        /// and email do not affect it.
        /// </summary>
        private static string GetUniqueAddressId(BVSoftware.Bvc5.Core.Contacts.Address bvAddress)
        {
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
            using (System.IO.StreamWriter writer = new System.IO.StreamWriter(stream))
            {
                // Feed the fields into the hash function.
                writer.Write(bvAddress.FirstName);
                writer.Write(bvAddress.LastName);
                writer.Write(bvAddress.Company);
                writer.Write(bvAddress.Line1);
                writer.Write(bvAddress.Line2);
                writer.Write(bvAddress.City);
                writer.Write(bvAddress.RegionName);
                writer.Write(bvAddress.CountryName);
                writer.Write(bvAddress.PostalCode);
                writer.Write(bvAddress.Phone);
                writer.Write(bvAddress.Fax);
                // Flushing and rewinding make the hash read the written bytes from the start.
                // Without them ComputeHash would see an empty or partial stream.
                writer.Flush();
                stream.Seek(0, System.IO.SeekOrigin.Begin);
                using (System.Security.Cryptography.MD5CryptoServiceProvider md5 = new System.Security.Cryptography.MD5CryptoServiceProvider())
                {
                    return Convert.ToBase64String(md5.ComputeHash(stream));
                }
            }
        }

        /// <summary>
        /// Converts a weight to pounds. Any unit other than Pounds is treated as kilograms, so 5 kg
        /// gives about 11.02 pounds.
        /// </summary>
        private static double GetWeightInPounds(decimal weight, BVSoftware.Bvc5.Core.Shipping.WeightType weightType)
        {
            return Convert.ToDouble(weightType == BVSoftware.Bvc5.Core.Shipping.WeightType.Pounds ? weight : weight * 2.20462262M);
        }
    }
}
