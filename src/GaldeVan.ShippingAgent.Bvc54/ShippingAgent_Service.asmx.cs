/*
 * Exposes a store's orders, packages, statuses and shipping providers as SOAP web methods, and
 * writes order status, shipping address, tracking and ship date changes back to the store. Every
 * public web method first runs AuthenticateUser against the credentials SOAP header and then calls
 * a protected store method. List-style calls turn failures into DetailedSoapException faults,
 * while single-record calls return a result object with Success false and a message. Order reads
 * go through BuildOrderResult, which assembles addresses, charges, customer, items, packages and
 * payments, and package reads go through BuildPackageResult. Paged searches build one SQL WHERE
 * clause and one parameter list, shared by a count query and a TOP query, and return a key the
 * caller passes back to get the next page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Web.Services;
using System.Web.Services.Protocols;
using BVSoftware.Bvc5.Core;

using BVSoftware.Bvc5.Core.BusinessRules;
using BVSoftware.Bvc5.Core.Catalog;
using BVSoftware.Bvc5.Core.Contacts;
using BVSoftware.Bvc5.Core.Content;
using BVSoftware.Bvc5.Core.Datalayer;
using BVSoftware.Bvc5.Core.Membership;
using BVSoftware.Bvc5.Core.Orders;
using BVSoftware.Bvc5.Core.Services;
using BVSoftware.Bvc5.Core.Shipping;

using StoreAddress = BVSoftware.Bvc5.Core.Contacts.Address;
using StoreOrder = BVSoftware.Bvc5.Core.Orders.Order;
using StorePackage = BVSoftware.Bvc5.Core.Shipping.Package;

namespace GaldeVan.ShippingAgent
{
    /// <summary>
    /// Shipping Agent for BVC 5.4 and Above
    /// </summary>
    [WebService(Namespace = "http://www.codeplex.com/ShippingAgent", Description = "Shipping Agent for BVC 5.4 and Above")]
    public class ShippingAgentImpl : ShippingAgentService
    {
        #region Protected Static Methods

        /// <summary>
        /// Returns one page of placed orders whose LastUpdated is later than the page key, oldest
        /// first, or null when nothing matches. The key is a DateTime serialized with ToBinary, and
        /// an empty key makes the search start at the beginning of today.
        /// </summary>
        protected static OrderPage GetNewAndUpdatedOrdersFromStore(string orderStatusList, string paymentStatusList, string pageKey, int maxCount)
        {
            // A null payment status list throws. An empty one is accepted and adds no payment
            // filter, and the order status list may be null.
            if (paymentStatusList == null)
                throw new ArgumentNullException("paymentStatusList");

            // convert pageKey to binary and select it
            List<DataRequestParameter> parameterList = new List<DataRequestParameter>();
            // BuildOrderQuery returns the shared FROM/WHERE text and fills parameterList with its
            // status parameters. The LastUpdated clause goes onto the same builder, so both
            // queries below filter in the same way.
            StringBuilder commandBuilder = BuildOrderQuery(orderStatusList, paymentStatusList, parameterList);

            commandBuilder.Append(" AND [LastUpdated] > @LastUpdated ");
            // With no key the window starts at midnight today, local time.
            if (String.IsNullOrEmpty(pageKey))
                parameterList.Add(new DataRequestParameter("@LastUpdated", DateTime.Today));
            else
            {
                long pageValue;
                // A key that does not parse as a 64-bit integer is rejected rather than treated as
                // a fresh start.
                if (!Int64.TryParse(pageKey, out pageValue))
                    throw new ApplicationException(
                        String.Format("Invalid paging key '{0}'.", pageKey));

                // DateTime.FromBinary reverses the ToBinary encoding used for the returned Key,
                // which restores the exact timestamp including its Kind.
                parameterList.Add(new DataRequestParameter("@LastUpdated", DateTime.FromBinary(pageValue)));
            }

            DataRequest dataRequest = new DataRequest();
            // The count runs over the whole filtered set from the key onward, not just this page,
            // so Remaining can report how many matches lie beyond the page.
            dataRequest.Command = "SELECT COUNT(*) AS [total] " + commandBuilder.ToString();
            dataRequest.CommandType = System.Data.CommandType.Text;
            // Every gathered parameter must be attached, because the command text refers to each
            // @StatusCode name and to @LastUpdated.
            foreach (DataRequestParameter parameter in parameterList)
                dataRequest.Parameters.Add(parameter);

            // select count(*) reflecting whole search
            Int32 total = SqlDataHelper.ExecuteAndReadInteger(dataRequest, "total");
            // With no matching orders the method returns null rather than an empty page.
            if (total <= 0)
                return null;

            // select all id and lastUpdated after (>) lastUpdated order by lastUpdated
            dataRequest = new DataRequest();
            // maxCount is written into the SQL text as an integer and caps the page. Ordering by
            // LastUpdated makes the last row read the newest one on the page. A maxCount of 0
            // selects no rows, and the method then returns null below.
            dataRequest.Command = String.Concat(
                "SELECT TOP ", maxCount, " [bvin], [LastUpdated] ",
                commandBuilder.ToString(),
                " ORDER BY [LastUpdated]");

            dataRequest.CommandType = System.Data.CommandType.Text;
            // The fresh DataRequest gets the same parameter objects that the count query used.
            foreach (DataRequestParameter parameter in parameterList)
                dataRequest.Parameters.Add(parameter);

            // return id, return latest lastUpdated
            List<string> idList = new List<string>();
            // UtcNow is only a starting value. It ends up in the key only when every returned row
            // has a null LastUpdated.
            DateTime lastUpdated = DateTime.UtcNow;
            using (System.Data.IDataReader dataReader = SqlDataHelper.ExecuteReader(dataRequest))
            {
                while (dataReader.Read())
                {
                    // Column 0 is bvin and column 1 is LastUpdated, in the order of the SELECT
                    // list.
                    idList.Add(dataReader.GetString(0));
                    // Rows arrive in LastUpdated order, so the last non-null value read is the
                    // newest timestamp on the page and becomes the next key.
                    if (!dataReader.IsDBNull(1))
                        lastUpdated = dataReader.GetDateTime(1);
                }
            }

            if (idList.Count == 0)
                return null;

            // Example of Remaining: with a total of 25 and a maxCount of 10, 10 ids come back and
            // Remaining is 15. If only 7 ids come back, which is fewer than maxCount, the page
            // used up all matches and Remaining is 0.
            return new OrderPage
            {
                Key = lastUpdated.ToBinary().ToString(),
                Orders = idList.ToArray(),
                Remaining = (idList.Count < maxCount) ? 0 : total - idList.Count
            };
        }

        /// <summary>
        /// Loads the order and converts it with BuildOrderResult. A missing order, or one whose
        /// Bvin differs from the requested ID when case is ignored, throws ApplicationException,
        /// and GetOrder turns that into a failed OrderResult.
        /// </summary>
        protected static OrderResult GetOrderResult(string orderId)
        {
            StoreOrder bvOrder = StoreOrder.FindByBvin(orderId);
            if (bvOrder == null || !bvOrder.Bvin.Equals(orderId, StringComparison.InvariantCultureIgnoreCase))
                throw new ApplicationException("Invalid order ID.");

            return BuildOrderResult(bvOrder);
        }

        /// <summary>
        /// Returns one page of placed orders sorted by OrderNumber, filtered by optional date and
        /// order number bounds and by the status lists. The key is the last OrderNumber on the
        /// page, and the next call fetches only higher order numbers.
        /// </summary>
        protected static OrderPage GetOrdersByRangeFromStore(string startOrderNumber, string endOrderNumber,
            DateTime? startOrderDate, DateTime? endOrderDate, string orderStatusList, string paymentStatusList, 
            string pageKey, int maxCount)
        {
            List<DataRequestParameter> parameterList = new List<DataRequestParameter>();
            StringBuilder commandBuilder = BuildOrderQuery(orderStatusList, paymentStatusList, parameterList);

            // Date bounds are inclusive (>= and <=) and apply to TimeOfOrder. A null bound adds no
            // clause.
            if (startOrderDate.HasValue)
            {
                commandBuilder.Append(" AND [TimeOfOrder] >= @StartOrderDate ");
                parameterList.Add(new DataRequestParameter("@StartOrderDate", startOrderDate.Value));
            }

            if (endOrderDate.HasValue)
            {
                commandBuilder.Append(" AND [TimeOfOrder] <= @EndOrderDate ");
                parameterList.Add(new DataRequestParameter("@EndOrderDate", endOrderDate.Value));
            }

            // Order number bounds are inclusive as well. A null or empty bound adds no clause.
            if (!String.IsNullOrEmpty(startOrderNumber))
            {
                commandBuilder.Append(" AND [OrderNumber] >= @StartOrderNumber ");
                parameterList.Add(new DataRequestParameter("@StartOrderNumber", startOrderNumber));
            }

            if (!String.IsNullOrEmpty(endOrderNumber))
            {
                commandBuilder.Append(" AND [OrderNumber] <= @EndOrderNumber ");
                parameterList.Add(new DataRequestParameter("@EndOrderNumber", endOrderNumber));
            }

            // The page key comparison is strict (>), so the order whose number equals the key,
            // which was the last one on the previous page, is not returned again.
            if (!String.IsNullOrEmpty(pageKey))
            {
                commandBuilder.Append(" AND [OrderNumber] > @PageKey ");
                parameterList.Add(new DataRequestParameter("@PageKey", pageKey));
            }

            DataRequest dataRequest = new DataRequest();
            // The count includes the page-key filter, so total covers only the orders from this
            // page onward, which is what Remaining needs.
            dataRequest.Command = "SELECT COUNT(*) AS [total] " + commandBuilder.ToString();
            dataRequest.CommandType = System.Data.CommandType.Text;
            foreach (DataRequestParameter parameter in parameterList)
                dataRequest.Parameters.Add(parameter);

            // select count(*) 
            Int32 total = SqlDataHelper.ExecuteAndReadInteger(dataRequest, "total");
            if (total <= 0)
                return null;

            // select all max orders with key greater than
            dataRequest = new DataRequest();
            // Selects the first maxCount ids with their order numbers in ascending order, so the
            // last row read holds the highest order number on the page.
            dataRequest.Command = String.Concat(
                "SELECT TOP ", maxCount, " [bvin], [OrderNumber] ",
                commandBuilder.ToString(),
                " ORDER BY [OrderNumber]");
            dataRequest.CommandType = System.Data.CommandType.Text;
            foreach (DataRequestParameter parameter in parameterList)
                dataRequest.Parameters.Add(parameter);

            List<string> idList = new List<string>();
            // The key stays empty only when every returned row has a null OrderNumber.
            string lastOrderNumber = String.Empty;
            using (System.Data.IDataReader dataReader = SqlDataHelper.ExecuteReader(dataRequest))
            {
                while (dataReader.Read())
                {
                    idList.Add(dataReader.GetString(0));
                    if (!dataReader.IsDBNull(1))
                        lastOrderNumber = dataReader.GetString(1);
                }
            }

            if (idList.Count == 0)
                return null;

            // Remaining follows the same rule as in GetNewAndUpdatedOrdersFromStore: total minus
            // this page when the page is full, otherwise 0.
            return new OrderPage
            {
                Key = lastOrderNumber,
                Orders = idList.ToArray(),
                Remaining = (idList.Count < maxCount) ? 0 : total - idList.Count
            };
        }

        /// <summary>
        /// Lists every available shipping provider whose SupportsTracking is true, in
        /// AvailableProviders order, as name and ID pairs for GetTrackingProviders.
        /// </summary>
        protected static List<TrackingProvider> GetTrackingProvidersFromStore()
        {
            List<TrackingProvider> result = new List<TrackingProvider>();
            foreach (ShippingProvider provider in AvailableProviders.Providers)
            {
                if (provider.SupportsTracking)
                {
                    result.Add(
                        new TrackingProvider
                        {
                            Name = provider.Name,
                            TrackingProviderId = provider.ProviderId
                        });
                }
            }

            return result;
        }

        /// <summary>
        /// Sets an order's status from a status code ID and returns the rebuilt order. Both IDs
        /// must load records whose Bvin matches when case is ignored, otherwise
        /// ApplicationException is thrown.
        /// </summary>
        protected OrderResult SetOrderStatusInStore(string orderId, string orderStatusId)
        {
            StoreOrder order = StoreOrder.FindByBvin(orderId);
            if (order == null || !order.Bvin.Equals(orderId, StringComparison.InvariantCultureIgnoreCase))
                throw new ApplicationException("Invalid order ID.");

            OrderStatusCode orderStatusCode = OrderStatusCode.FindByBvin(orderStatusId);
            if (orderStatusCode == null || !orderStatusCode.Bvin.Equals(orderStatusId, StringComparison.InvariantCultureIgnoreCase))
                throw new ApplicationException("Invalid order status ID.");

            // The order is saved only when the status actually changes. Setting the current status
            // again skips the save and just rebuilds the result.
            if (order.StatusCode != orderStatusCode.Bvin)
            {
                // StatusName is copied along with StatusCode, so the stored order carries the
                // display name that BuildOrderResult reports.
                order.StatusCode = orderStatusCode.Bvin;
                order.StatusName = orderStatusCode.StatusName;
                // A false result from Update becomes an exception. On success the order is
                // reloaded, so the result shows what was saved.
                if (!StoreOrder.Update(order))
                    throw new ApplicationException("Cannot save order with new order status. See store error log for details.");

                // refresh the instance
                order = StoreOrder.FindByBvin(orderId);
            }

            return BuildOrderResult(order);
        }

        /// <summary>
        /// Loads the package named in the update, checks that its Bvin matches when case is
        /// ignored, and passes both to BuildUpdateResult, which applies and reports each change.
        /// </summary>
        protected UpdateResult UpdatePackageInStore(Update update)
        {
            StorePackage bvPackage = StorePackage.FindByBvin(update.PackageId);
            if (bvPackage == null || !bvPackage.Bvin.Equals(update.PackageId, StringComparison.InvariantCultureIgnoreCase))
                throw new ApplicationException("Invalid package ID.");

            return BuildUpdateResult(update, bvPackage);
        }

        #endregion Protected Static Methods

        #region Private Static Methods

        /// <summary>
        /// Compares a stored address with an incoming one field by field and stops at the first
        /// difference. Text fields use current-culture comparison, while country and region compare
        /// Bvins with case ignored. For that reason callers pass the looked-up IDs, not the
        /// incoming names. Email is not compared.
        /// </summary>
        private static bool AddressesAreEqual(StoreAddress bvAddress, ShippingAddress shippingAddress,
            string shippingCountryId, string shippingRegionId)
        {
            if (!ShippingAgentHelper.StringsAreEqual(bvAddress.City, shippingAddress.City, StringComparison.CurrentCulture))
                return false;
            if (!ShippingAgentHelper.StringsAreEqual(bvAddress.Company, shippingAddress.Company, StringComparison.CurrentCulture))
                return false;
            if (!ShippingAgentHelper.StringsAreEqual(bvAddress.CountryBvin, shippingCountryId, StringComparison.InvariantCultureIgnoreCase))
                return false;
            if (!ShippingAgentHelper.StringsAreEqual(bvAddress.Fax, shippingAddress.Fax, StringComparison.CurrentCulture))
                return false;
            if (!ShippingAgentHelper.StringsAreEqual(bvAddress.FirstName, shippingAddress.FirstName, StringComparison.CurrentCulture))
                return false;
            if (!ShippingAgentHelper.StringsAreEqual(bvAddress.LastName, shippingAddress.LastName, StringComparison.CurrentCulture))
                return false;
            if (!ShippingAgentHelper.StringsAreEqual(bvAddress.Line1, shippingAddress.Line1, StringComparison.CurrentCulture))
                return false;
            if (!ShippingAgentHelper.StringsAreEqual(bvAddress.Line2, shippingAddress.Line2, StringComparison.CurrentCulture))
                return false;
            if (!ShippingAgentHelper.StringsAreEqual(bvAddress.Phone, shippingAddress.Phone, StringComparison.CurrentCulture))
                return false;
            if (!ShippingAgentHelper.StringsAreEqual(bvAddress.PostalCode, shippingAddress.PostalCode, StringComparison.CurrentCulture))
                return false;
            if (!ShippingAgentHelper.StringsAreEqual(bvAddress.RegionBvin, shippingRegionId, StringComparison.InvariantCultureIgnoreCase))
                return false;
            // Residential is compared as a plain value, so a change in that flag alone still
            // counts as a different address.
            if (bvAddress.Residential != shippingAddress.Residential)
                return false;
            
            // done
            return true;
        }

        /// <summary>
        /// Throws ApplicationException unless the credentials header holds a username and password
        /// that validate and belong to an account with the required permission. Every public web
        /// method calls this before doing any work. The caller then turns the exception into a SOAP
        /// fault or a failed result.
        /// </summary>
        private void AuthenticateUser()
        {
            // CredentialsValue is filled from the incoming SOAP header that each web method's
            // SoapHeader attribute names. A missing header, or an empty username or password,
            // stops here before the store is called.
            if (CredentialsValue == null || String.IsNullOrEmpty(CredentialsValue.Username) || String.IsNullOrEmpty(CredentialsValue.Password))
                throw new ApplicationException("You must supply a valid username and password.");

            BVOperationResult result = UserAccount.ValidateUser(CredentialsValue.Username, CredentialsValue.Password);
            if (!result.Success)
                throw new ApplicationException(result.Message);

            const string READ_WRITE_MODIFY_ORDERS_DETAILS_ID = "6C049663-35F2-4b6f-89DE-02FD33AF3E39";

            UserAccount user = UserAccount.FindByUserName(CredentialsValue.Username);
            if (user == null || String.IsNullOrEmpty(user.Bvin))
                throw new ApplicationException("You must supply a valid username and password");

            // The account is loaded again by name because the permission check takes the account's
            // Bvin, not the username.
            if (!UserAccount.DoesUserHavePermission(user.Bvin, READ_WRITE_MODIFY_ORDERS_DETAILS_ID))
                throw new ApplicationException("The username and password are not authorized to access Shipping Agent.");
        }

        /// <summary>
        /// Converts a store address to the service's Address, or returns null for a null input. An
        /// address with no Bvin gets a content-derived ID from GetUniqueAddressId, so the same
        /// address text gives the same ID on every call.
        /// </summary>
        private static Address BuildAddress(StoreAddress bvAddress, string email)
        {
            if (bvAddress == null)
                return null;

            Address result = new Address();
            result.AddressId = String.IsNullOrEmpty(bvAddress.Bvin) ? GetUniqueAddressId(bvAddress) : bvAddress.Bvin;
            result.City = ShippingAgentHelper.StringOrNull(bvAddress.City);
            result.Company = ShippingAgentHelper.StringOrNull(bvAddress.Company);
            // CountryName is the fallback. When CountryBvin loads a country whose Bvin matches,
            // that country's IsoCode replaces it.
            result.Country = ShippingAgentHelper.StringOrNull(bvAddress.CountryName);
            if (!String.IsNullOrEmpty(bvAddress.CountryBvin))
            {
                Country country = Country.FindByBvin(bvAddress.CountryBvin);
                if (country != null && country.Bvin.Equals(bvAddress.CountryBvin, StringComparison.InvariantCultureIgnoreCase))
                    result.Country = country.IsoCode;
            }
            // The email comes from the caller, for example the order's user email or the warehouse
            // contact email.
            result.Email = ShippingAgentHelper.StringOrNull(email);
            result.Fax = ShippingAgentHelper.StringOrNull(bvAddress.Fax);
            result.FirstName = ShippingAgentHelper.StringOrNull(bvAddress.FirstName);
            result.LastName = ShippingAgentHelper.StringOrNull(bvAddress.LastName);
            result.Line1 = ShippingAgentHelper.StringOrNull(bvAddress.Line1);
            result.Line2 = ShippingAgentHelper.StringOrNull(bvAddress.Line2);
            result.Phone = ShippingAgentHelper.StringOrNull(bvAddress.Phone);
            result.PostalCode = ShippingAgentHelper.StringOrNull(bvAddress.PostalCode);
            // Region is copied from the stored RegionName with no lookup, unlike Country.
            result.Region = ShippingAgentHelper.StringOrNull(bvAddress.RegionName);

            // done
            return result;
        }

        /// <summary>
        /// Collects non-zero order totals into named charges. Both tax totals feed the single
        /// "Taxes" entry, so a TaxTotal of 5 and a TaxTotal2 of 2 contribute 7 under one name.
        /// Returns null when the list ends up empty.
        /// </summary>
        private static NamedAmount[] BuildCharges(StoreOrder bvOrder)
        {
            NamedAmountList list = new NamedAmountList();

            if (bvOrder.HandlingTotal != 0)
                list["Handling"].Amount += bvOrder.HandlingTotal;

            if (bvOrder.ShippingTotal != 0)
                list["Shipping"].Amount += bvOrder.ShippingTotal;

            if (bvOrder.TaxTotal != 0)
                list["Taxes"].Amount += bvOrder.TaxTotal;

            if (bvOrder.TaxTotal2 != 0)
                list["Taxes"].Amount += bvOrder.TaxTotal2;

            if (list.Count <= 0)
                return null;
            return list.ToArray();
        }

        /// <summary>
        /// Builds the customer block from the order's user account, or returns null when the order
        /// has no user. CustomerUrl points to the account's order list, and MerchantUrl points to
        /// the admin user editor with the user's Bvin as id.
        /// </summary>
        private static Customer BuildCustomer(UserAccount user)
        {
            if (user == null)
                return null;

            Customer result = new Customer();
            result.CustomerId = user.Bvin;
            result.CustomerUrl = BuildCustomerUrl("MyAccount_Orders.aspx", "");
            result.Email = ShippingAgentHelper.StringOrNull(user.Email);
            result.FirstName = ShippingAgentHelper.StringOrNull(user.FirstName);
            result.LastName = ShippingAgentHelper.StringOrNull(user.LastName);
            result.MerchantUrl = BuildMerchantUrl("BVAdmin/People/users_edit.aspx", "id=" + user.Bvin);
            result.UserName = user.UserName;

            // done
            return result;
        }

        /// <summary>
        /// Joins a path and a query onto the store's standard root URL. The path is appended to the
        /// root's own path, so a root path of /shop/ with Orders.aspx gives /shop/Orders.aspx. Any
        /// failure returns an empty string instead of throwing, so a bad URL setting leaves the
        /// link blank rather than failing the whole order.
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
                // Something is wrong with the store URL settings.
                return String.Empty;
            }
        }

        /// <summary>
        /// Sums the insured value of package items that have a positive quantity, an existing line
        /// item, an associated product and a defined shipping mode. Example: 2 units with an
        /// AdjustedPrice of 12.50 add 25.00 under the default rate.
        /// </summary>
        private static decimal BuildInsuranceValue(IEnumerable<PackageItem> bvPackageItems)
        {
            decimal total = 0;
            foreach (PackageItem bvPackageItem in bvPackageItems)
            {
                if (bvPackageItem.Quantity <= 0)
                    continue;

                LineItem bvLineItem = LineItem.FindByBvin(bvPackageItem.LineItemBvin);
                if (bvLineItem == null)
                    continue;

                if (bvLineItem.AssociatedProduct == null)
                    continue;

                if (bvLineItem.AssociatedProduct.ShippingMode == ShippingMode.Undefined)
                    continue;

                const string INSURANCE_VALUE_ADJUSTED_PRICE = "ADJUSTEDPRICE";
                const string INSURANCE_VALUE_SITE_COST = "SITECOST";

                // The InsuranceValue setting is normalized with spaces removed and upper-cased, so
                // "site cost" and "SiteCost" both select SiteCost. ADJUSTEDPRICE, and any value
                // that is not recognized, uses the line item's AdjustedPrice.
                switch (Properties.Settings.Default.InsuranceValue.Replace(" ", "").ToUpperInvariant())
                {
                    case INSURANCE_VALUE_SITE_COST:
                        {
                            if (bvLineItem.AssociatedProduct != null)
                                total += bvPackageItem.Quantity * bvLineItem.AssociatedProduct.SiteCost;
                        }
                        break;

                    case INSURANCE_VALUE_ADJUSTED_PRICE:
                    default:
                        {
                            total += bvPackageItem.Quantity * bvLineItem.AdjustedPrice;
                        }
                        break;
                }
            }

            return total;
        }

        /// <summary>
        /// Collects a line item's customer-visible inputs, selected modifier options and kit parts
        /// as name/value properties, in that order. Returns null when there are none.
        /// </summary>
        private static Property[] BuildItemProperties(LineItem bvLineItem)
        {
            List<Property> properties = new List<Property>();

            // input
            foreach (LineItemInput input in bvLineItem.Inputs)
            {
                if (!input.DisplayToCustomer)
                    continue;

                Property result = new Property();
                result.Name = input.InputName;
                result.Value = input.InputDisplayValue;
                properties.Add(result);
            }

            // modifiers
            foreach (LineItemModifier modifier in bvLineItem.Modifiers)
            {
                if (!modifier.DisplayToCustomer)
                    continue;

                // The modifier definition supplies the list of options, and its Bvin must match
                // the line's ModifierBvin when case is ignored.
                ProductModifier bvModifierDefinition = ProductModifier.FindByBvin(modifier.ModifierBvin);
                if (bvModifierDefinition != null && bvModifierDefinition.Bvin.Equals(modifier.ModifierBvin, StringComparison.InvariantCultureIgnoreCase))
                {
                    foreach (ProductModifierOption option in bvModifierDefinition.ModifierOptions)
                    {
                        // ModifierValue holds the Bvin of the chosen option. Only the first
                        // matching option is reported, and a value with no matching option adds
                        // nothing.
                        if (!option.Bvin.Equals(modifier.ModifierValue, StringComparison.InvariantCultureIgnoreCase))
                            continue;

                        Property result = new Property();
                        result.Name = modifier.ModifierName;
                        result.Value = option.DisplayText;
                        properties.Add(result);
                        break;
                    }
                }
            }

            // kit
            if (bvLineItem.KitSelections != null && !bvLineItem.KitSelections.IsEmpty)
            {
                // Kit parts are listed only for a non-null, non-empty selection, each as the
                // component display name and the part description. They are not filtered by
                // DisplayToCustomer, unlike the inputs and modifiers above.
                var kitParts = KitService.GetKitPartsForKitSelections(bvLineItem.KitSelections);
                foreach (KitPart part in kitParts)
                {
                    Property result = new Property();
                    result.Name = part.Component.DisplayName;
                    result.Value = part.Description;
                    properties.Add(result);
                }
            }

            if (properties.Count <= 0)
                return null;

            // done
            return properties.ToArray();
        }

        /// <summary>
        /// Describes one line item at a given quantity. That is the full line quantity for order
        /// items, or a package item's quantity for packages. The basic fields are set before the
        /// try, so if a later lookup throws, the result still names the item but has Success false
        /// and the error text.
        /// </summary>
        private static ItemResult BuildItemResult(LineItem bvLineItem, decimal quantity)
        {
            ItemResult result = new ItemResult();
            Item item = new Item();
            result.Item = item;

            item.Code = bvLineItem.ProductSku;
            item.ItemId = bvLineItem.Bvin;
            // LineTotal and Price always come from the line item, even when quantity is only part
            // of it, as in a package.
            item.LineTotal = bvLineItem.LineTotal;
            item.Name = bvLineItem.ProductName;
            item.Price = bvLineItem.AdjustedPrice;
            item.Quantity = Convert.ToDouble(quantity);

            try
            {
                item.Properties = BuildItemProperties(bvLineItem);
                // Weight scales with the quantity passed in: 3 units at a single-item weight of
                // 0.5 give 1.5.
                item.Weight = Convert.ToDouble(quantity * bvLineItem.GetSingleItemWeight());
                if (bvLineItem.AssociatedProduct != null)
                {
                    // An item counts as shippable unless its product's ShippingMode is Undefined.
                    // With no associated product, Shippable keeps its default.
                    item.Shippable = (bvLineItem.AssociatedProduct.ShippingMode != ShippingMode.Undefined);
                    if (bvLineItem.AssociatedProduct.TrackInventory)
                    {
                        // Inventory is reported only for products that track it, and is looked up
                        // by the line's ProductId.
                        ProductInventory inventory = ProductInventory.FindByBvin(bvLineItem.ProductId);
                        item.Inventory = Convert.ToDouble(inventory.QuantityAvailable);
                    }
                    if (!String.IsNullOrEmpty(bvLineItem.AssociatedProduct.ManufacturerId))
                    {
                        // The manufacturer and vendor blocks are filled only when the stored ID
                        // loads a record whose Bvin matches when case is ignored.
                        Manufacturer manufacturer = Manufacturer.FindByBvin(bvLineItem.AssociatedProduct.ManufacturerId);
                        if (manufacturer != null && manufacturer.Bvin.Equals(bvLineItem.AssociatedProduct.ManufacturerId, StringComparison.InvariantCultureIgnoreCase))
                        {
                            item.Manufacturer = new Supplier();
                            item.Manufacturer.Email = ShippingAgentHelper.StringOrNull(manufacturer.EmailAddress);
                            item.Manufacturer.Name = ShippingAgentHelper.StringOrNull(manufacturer.DisplayName);
                            item.Manufacturer.SupplierId = manufacturer.Bvin;
                        }
                    }
                    if (!String.IsNullOrEmpty(bvLineItem.AssociatedProduct.VendorId))
                    {
                        Vendor vendor = Vendor.FindByBvin(bvLineItem.AssociatedProduct.VendorId);
                        if (vendor != null && vendor.Bvin.Equals(bvLineItem.AssociatedProduct.VendorId, StringComparison.InvariantCultureIgnoreCase))
                        {
                            item.Vendor = new Supplier();
                            item.Vendor.Email = ShippingAgentHelper.StringOrNull(vendor.EmailAddress);
                            item.Vendor.Name = ShippingAgentHelper.StringOrNull(vendor.DisplayName);
                            item.Vendor.SupplierId = vendor.Bvin;
                        }
                    }
                }

                // done
                result.Success = true;
            }
            catch (ApplicationException exception)
            {
                // ApplicationException messages are passed on as written. Any other exception is
                // reported in full through ToString, including the stack trace.
                result.Message = exception.Message;
                result.Success = false;
            }
            catch (Exception exception)
            {
                result.Message = exception.ToString();
                result.Success = false;
            }

            return result;
        }

        /// <summary>
        /// Works like BuildCustomerUrl but starts from the store's secure root, and is used for
        /// admin pages.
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
                // Something is wrong with the store URL settings.
                return String.Empty;
            }
        }

        /// <summary>
        /// Lists every order line item at its full quantity, then adds extra items for non-zero
        /// order and shipping discounts. Each discount item has a fixed ItemId, a quantity of 1, a
        /// price and line total equal to the discount amount, and Shippable set to false.
        /// </summary>
        private static ItemResult[] BuildOrderItemResults(StoreOrder bvOrder)
        {
            List<ItemResult> result = new List<ItemResult>();

            foreach (LineItem bvLineItem in bvOrder.Items)
            {
                result.Add(BuildItemResult(bvLineItem, bvLineItem.Quantity));
            }

            const string ORDER_DISCOUNT_ITEM_CODE = "Discount";
            const string ORDER_DISCOUNT_ITEM_NAME = "Order Discount";

            // A discount is added only when it is non-zero, and the sign of the amount is passed
            // through unchanged.
            if (bvOrder.OrderDiscounts != 0)
            {
                result.Add(
                    new ItemResult
                    {
                        Item = new Item
                        {
                            Code = ORDER_DISCOUNT_ITEM_CODE,
                            ItemId = ORDER_DISCOUNT_ID,
                            LineTotal = bvOrder.OrderDiscounts,
                            Name = ORDER_DISCOUNT_ITEM_NAME,
                            Price = bvOrder.OrderDiscounts,
                            Quantity = 1,
                            Shippable = false
                        },
                        Success = true
                    });
            }

            const string SHIPPING_DISCOUNT_ITEM_CODE = "Discount";
            const string SHIPPING_DISCOUNT_ITEM_NAME = "Shipping Discount";

            if (bvOrder.ShippingDiscounts != 0)
            {
                result.Add(
                    new ItemResult
                    {
                        Item = new Item
                        {
                            Code = SHIPPING_DISCOUNT_ITEM_CODE,
                            ItemId = SHIPPING_DISCOUNT_ID,
                            LineTotal = bvOrder.ShippingDiscounts,
                            Name = SHIPPING_DISCOUNT_ITEM_NAME,
                            Price = bvOrder.ShippingDiscounts,
                            Quantity = 1,
                            Shippable = false
                        },
                        Success = true
                    });
            }

            // done
            if (result.Count <= 0)
                return null;
            return result.ToArray();
        }

        private static StringBuilder BuildOrderQuery(string orderStatusList, string paymentStatusList, List<DataRequestParameter> parameterList)
        {
            // [IsPlaced] = 1 limits every search to placed orders. The leading and trailing spaces
            // let later clauses be appended directly.
            StringBuilder result = new StringBuilder(" FROM [bvc_Order] WHERE [IsPlaced] = 1 ");
            if (!String.IsNullOrEmpty(orderStatusList))
            {
                // Commas and semicolons both separate order status IDs, and empty entries are
                // dropped, so "A;B,,C" gives three parameters. If only separators are given, such
                // as ",;", the filter becomes IN ('') and matches only an empty StatusCode.
                string[] split = orderStatusList.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                if (split.Length == 0)
                {
                    result.Append(" AND [StatusCode] IN ('')");
                }
                else
                {
                    List<string> parameterNames = new List<string>();
                    for (int index = 0; index < split.Length; index++)
                    {
                        string parameterName = "@StatusCode" + index;
                        parameterNames.Add(parameterName);
                        parameterList.Add(new DataRequestParameter(parameterName, split[index]));
                    }
                    result.AppendFormat(" AND [StatusCode] IN ({0})", String.Join(",", parameterNames.ToArray()));
                }
            }
            if (!String.IsNullOrEmpty(paymentStatusList))
            {
                List<string> paymentStatuses = new List<string>();
                // Payment statuses are split on commas only, and each entry must parse as an
                // integer or the whole call fails. Parsed values are written back in invariant
                // form and placed directly in the SQL text, so only formatted integers appear
                // there. For example, "1, 3" becomes IN (1,3), while "1,,3" throws on the empty
                // entry.
                foreach (string value in paymentStatusList.Split(','))
                {
                    int paymentStatus;
                    if (!Int32.TryParse(value, out paymentStatus))
                        throw new ApplicationException(
                            String.Format("Invalid payment status list '{0}'.", paymentStatusList));
                    paymentStatuses.Add(paymentStatus.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                result.AppendFormat(" AND [PaymentStatus] IN ({0})", String.Join(",", paymentStatuses.ToArray()));
            }

            // done
            return result;
        }

        /// <summary>
        /// Assembles the full order view. Identity, totals, statuses and links are set first, and
        /// the nested parts are built inside a try. If one of them throws, the result has Success
        /// false and the message, with the order filled in only up to the step that failed.
        /// </summary>
        private static OrderResult BuildOrderResult(StoreOrder bvOrder)
        {
            Order order = new Order();
            order.CustomerUrl = BuildCustomerUrl("Myaccount_Orders_Details.aspx", "id=" + bvOrder.Bvin);
            order.MerchantUrl = BuildMerchantUrl("BVAdmin/Orders/ViewOrder.aspx", "id=" + bvOrder.Bvin);
            order.OrderDate = bvOrder.TimeOfOrder;
            order.LastUpdated = bvOrder.LastUpdated;
            order.OrderId = bvOrder.Bvin;
            order.OrderNumber = bvOrder.OrderNumber;
            order.OrderStatus = bvOrder.StatusName;
            order.OrderTotal = bvOrder.GrandTotal;
            // PaymentStatus is the enum member name passed through SplitCompoundName, the same
            // naming that GetPaymentStatuses uses for its list.
            order.PaymentStatus = ShippingAgentHelper.SplitCompoundName(bvOrder.PaymentStatus.ToString());
            order.ShippingStatus = BuildShippingStatus(bvOrder.ShippingStatus);

            try
            {
                // properties
                order.BillingAddress = BuildAddress(bvOrder.BillingAddress, bvOrder.UserEmail);
                order.Charges = BuildCharges(bvOrder);
                order.Customer = BuildCustomer(bvOrder.User);
                order.Items = BuildOrderItemResults(bvOrder);
                // BuildPackageResults goes through GetPackages. That can throw
                // ApplicationException when shipping groups cannot be built, and it can add
                // generated packages to the order for quantities not yet shipped.
                order.Packages = BuildPackageResults(bvOrder);
                order.Payments = BuildPayments(bvOrder);

                // done
                return new OrderResult
                {
                    Success = true,
                    Order = order
                };
            }
            catch (ApplicationException exception)
            {
                return new OrderResult
                {
                    Success = false,
                    Message = exception.Message,
                    Order = order
                };
            }
            catch (Exception exception)
            {
                return new OrderResult
                {
                    Success = false,
                    Message = exception.ToString(),
                    Order = order
                };
            }
        }

        /// <summary>
        /// Lists the line items in a package at each package item's quantity. Items with a quantity
        /// of zero or less are skipped, as are items whose line item cannot be found with a
        /// matching Bvin. Returns null when nothing remains.
        /// </summary>
        private static ItemResult[] BuildPackageItemResults(StorePackage bvPackage)
        {
            List<ItemResult> result = new List<ItemResult>();

            foreach (PackageItem bvPackageItem in bvPackage.Items)
            {
                if (bvPackageItem.Quantity <= 0)
                    continue;

                LineItem bvLineItem = LineItem.FindByBvin(bvPackageItem.LineItemBvin);
                if (bvLineItem == null || !bvLineItem.Bvin.Equals(bvPackageItem.LineItemBvin, StringComparison.InvariantCultureIgnoreCase))
                    continue;

                result.Add(BuildItemResult(bvLineItem, bvPackageItem.Quantity));
            }

            // done
            if (result.Count <= 0)
                return null;
            return result.ToArray();
        }

        /// <summary>
        /// Builds the service view of one package, whether it is stored or generated by
        /// GetPackages. IDs and links are set before the try, so a failure still returns them along
        /// with Success false and the message.
        /// </summary>
        private static PackageResult BuildPackageResult(StorePackage bvPackage)
        {
            const string UNKNOWN_STRING = "(unknown)";

            Package package = new Package();
            package.CustomerUrl = BuildCustomerUrl("Myaccount_Orders_Details.aspx", "id=" + bvPackage.OrderId);
            package.MerchantUrl = BuildMerchantUrl("BVAdmin/Orders/ShipOrder.aspx", "id=" + bvPackage.OrderId);
            package.OrderId = bvPackage.OrderId;
            package.PackageId = bvPackage.Bvin;

            try
            {
                // An unshipped package whose three dimensions are all 0 gets its dimensions from a
                // temporary ShippingGroup holding its line items, and gets its weight there too
                // when the weight is 0. These values are written only to the package object in
                // memory, so the fields below report them, and nothing here saves them.
                if (!bvPackage.HasShipped
                    && bvPackage.Height == 0
                    && bvPackage.Width == 0
                    && bvPackage.Length == 0)
                {
                    ShippingGroup tempGroup = new ShippingGroup();
                    foreach (PackageItem item in bvPackage.Items)
                    {
                        tempGroup.Items.Add(LineItem.FindByBvin(item.LineItemBvin));
                    }
                    tempGroup.GenerateDimensions();
                    bvPackage.Height = tempGroup.Height;
                    bvPackage.Length = tempGroup.Length;
                    bvPackage.Width = tempGroup.Width;
                    if (bvPackage.Weight == 0)
                        bvPackage.Weight = tempGroup.Weight;
                }

                // The order is loaded by the package's OrderId to supply the destination, the
                // instructions and the shipping method.
                StoreOrder bvOrder = StoreOrder.FindByBvin(bvPackage.OrderId);

                package.Destination = BuildShippingAddress(bvOrder.ShippingAddress, bvOrder.UserEmail);
                package.Height = GetDimensionInInches(bvPackage.Height, bvPackage.SizeUnits);
                package.Instructions = ShippingAgentHelper.StringOrNull(bvOrder.Instructions);
                package.InsuranceValue = BuildInsuranceValue(bvPackage.Items);
                package.Items = BuildPackageItemResults(bvPackage);
                package.Length = GetDimensionInInches(bvPackage.Length, bvPackage.SizeUnits);
                package.RateOptionName = ShippingAgentHelper.StringOrNull(bvOrder.ShippingMethodDisplayName);
                // An empty shipping method display name is reported as "(unknown)".
                if (String.IsNullOrEmpty(package.RateOptionName))
                    package.RateOptionName = UNKNOWN_STRING;
                // No provider name is set when the order has no provider ID or has
                // NULL_PROVIDER_ID. If the provider found by the lookup itself carries
                // NULL_PROVIDER_ID, the name is "(unknown)".
                if (!String.IsNullOrEmpty(bvOrder.ShippingProviderId)
                    && !bvOrder.ShippingProviderId.Equals(NULL_PROVIDER_ID, StringComparison.InvariantCultureIgnoreCase))
                {
                    ShippingProvider bvProvider = AvailableProviders.FindProviderById(bvOrder.ShippingProviderId);
                    package.RateProviderName = bvProvider.ProviderId.Equals(NULL_PROVIDER_ID, StringComparison.InvariantCultureIgnoreCase)
                        ? UNKNOWN_STRING
                        : ShippingAgentHelper.StringOrNull(bvProvider.Name);
                }
                // ShipDateSpecified tells the SOAP serializer whether ShipDate is present, so
                // unshipped packages leave it out.
                if (bvPackage.HasShipped)
                {
                    package.ShipDate = bvPackage.ShipDate;
                    package.ShipDateSpecified = true;
                }
                else
                {
                    package.ShipDateSpecified = false;
                }
                package.Shipped = bvPackage.HasShipped;
                package.TrackingNumber = bvPackage.TrackingNumber;
                // The tracking provider fields are set only for a real provider that supports
                // tracking. Otherwise they stay unset, even if a tracking number exists.
                if (!String.IsNullOrEmpty(bvPackage.ShippingProviderId)
                    && !bvPackage.ShippingProviderId.Equals(NULL_PROVIDER_ID, StringComparison.InvariantCultureIgnoreCase))
                {
                    ShippingProvider bvProvider = AvailableProviders.FindProviderById(bvPackage.ShippingProviderId);
                    if (bvProvider.SupportsTracking)
                    {
                        package.TrackingProviderId = bvPackage.ShippingProviderId;
                        package.TrackingProviderName = bvProvider.Name;
                    }
                }

                // warehouse
                StoreAddress warehouse = WebAppSettings.SiteShippingAddress;
                // The ship-from address starts as the store's shipping address and contact email.
                string warehouseEmail = WebAppSettings.ContactEmail;
                // Only the first package item decides drop-shipping. If its product is
                // SupplierDropShip or VendorDropShip, and that manufacturer or vendor loads with a
                // matching Bvin, its address and email replace the store's for the whole package.
                if (bvPackage.Items.Count > 0)
                {
                    LineItem lineItem = LineItem.FindByBvin(bvPackage.Items[0].LineItemBvin);
                    if (lineItem != null && lineItem.Bvin.Equals(bvPackage.Items[0].LineItemBvin, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // determine dropship branch
                        if (lineItem.AssociatedProduct != null)
                        {
                            if (lineItem.AssociatedProduct.ShippingMode == ShippingMode.SupplierDropShip)
                            {
                                Manufacturer manufacturer = Manufacturer.FindByBvin(lineItem.AssociatedProduct.ManufacturerId);
                                if (manufacturer != null && manufacturer.Bvin.Equals(lineItem.AssociatedProduct.ManufacturerId, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    warehouse = manufacturer.Address;
                                    warehouseEmail = manufacturer.EmailAddress;
                                }
                            }
                            if (lineItem.AssociatedProduct.ShippingMode == ShippingMode.VendorDropShip)
                            {
                                Vendor vendor = Vendor.FindByBvin(lineItem.AssociatedProduct.VendorId);
                                if (vendor != null && vendor.Bvin.Equals(lineItem.AssociatedProduct.VendorId, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    warehouse = vendor.Address;
                                    warehouseEmail = vendor.EmailAddress;
                                }
                            }
                        }
                    }
                }
                package.Warehouse = BuildAddress(warehouse, warehouseEmail);

                package.Weight = GetWeightInPounds(bvPackage.Weight, bvPackage.WeightUnits);
                package.Width = GetDimensionInInches(bvPackage.Width, bvPackage.SizeUnits);

                return new PackageResult
                {
                    Success = true,
                    Package = package
                };
            }
            catch (ApplicationException exception)
            {
                return new PackageResult
                {
                    Success = false,
                    Message = exception.Message,
                    Package = package
                };
            }
            catch (Exception exception)
            {
                return new PackageResult
                {
                    Success = false,
                    Message = exception.ToString(),
                    Package = package
                };
            }
        }

        /// <summary>
        /// Builds one result per package returned by GetPackages, stored packages first and
        /// generated ones after, or returns null when there are none. A failure in one package
        /// stays in that package's PackageResult and does not stop the others.
        /// </summary>
        private static PackageResult[] BuildPackageResults(StoreOrder bvOrder)
        {
            List<PackageResult> result = new List<PackageResult>();

            // include virtual packages
            foreach (StorePackage bvPackage in GetPackages(bvOrder))
            {
                PackageResult packageResult = BuildPackageResult(bvPackage);
                result.Add(packageResult);
            }

            // done
            if (result.Count <= 0)
                return null;
            return result.ToArray();
        }

        /// <summary>
        /// Sums the non-zero charged amounts for each pair of payment method name and friendly
        /// status. Two payments of 10 and 15 with the same method name and status appear as one
        /// entry of 25. Returns null if the list is empty.
        /// </summary>
        private static NamedAmount[] BuildPayments(StoreOrder bvOrder)
        {
            NamedAmountList list = new NamedAmountList();
            foreach (OrderPayment bvPayment in bvOrder.Payments)
            {
                if (bvPayment.AmountCharged == 0)
                    continue;

                list[bvPayment.PaymentMethodName, bvPayment.FriendlyStatus].Amount += bvPayment.AmountCharged;
            }

            if (list.Count <= 0)
                return null;
            return list.ToArray();
        }

        /// <summary>
        /// Works like BuildAddress but produces a ShippingAddress and adds Residential. The email
        /// is stored exactly as passed, without StringOrNull.
        /// </summary>
        private static ShippingAddress BuildShippingAddress(StoreAddress bvAddress, string email)
        {
            if (bvAddress == null)
                return null;

            ShippingAddress result = new ShippingAddress();
            result.AddressId = String.IsNullOrEmpty(bvAddress.Bvin) ? GetUniqueAddressId(bvAddress) : bvAddress.Bvin;
            result.City = ShippingAgentHelper.StringOrNull(bvAddress.City);
            result.Company = ShippingAgentHelper.StringOrNull(bvAddress.Company);
            result.Country = ShippingAgentHelper.StringOrNull(bvAddress.CountryName);
            if (!String.IsNullOrEmpty(bvAddress.CountryBvin))
            {
                Country country = Country.FindByBvin(bvAddress.CountryBvin);
                if (country != null && country.Bvin.Equals(bvAddress.CountryBvin, StringComparison.InvariantCultureIgnoreCase))
                    result.Country = country.IsoCode;
            }
            result.Email = email;
            result.Fax = ShippingAgentHelper.StringOrNull(bvAddress.Fax);
            result.FirstName = ShippingAgentHelper.StringOrNull(bvAddress.FirstName);
            result.LastName = ShippingAgentHelper.StringOrNull(bvAddress.LastName);
            result.Line1 = ShippingAgentHelper.StringOrNull(bvAddress.Line1);
            result.Line2 = ShippingAgentHelper.StringOrNull(bvAddress.Line2);
            result.Phone = ShippingAgentHelper.StringOrNull(bvAddress.Phone);
            result.PostalCode = ShippingAgentHelper.StringOrNull(bvAddress.PostalCode);
            result.Region = ShippingAgentHelper.StringOrNull(bvAddress.RegionName);
            result.Residential = bvAddress.Residential;

            // done
            return result;
        }

        /// <summary>
        /// Maps the order shipping status to display text. Any value other than the four handled
        /// ones gives an empty string.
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
                    return String.Empty;
            }
        }

        /// <summary>
        /// Applies an Update to a package and its order in a fixed order: shipping address,
        /// tracking number, tracking provider, ship date and shipped flag, then cost. Each change
        /// is saved at once and adds a sentence to updateActions. The first failed save returns
        /// Success false, and the steps already saved stay in place. If anything was done, a note
        /// and a workflow run follow, and fresh order and package results are returned.
        /// </summary>
        private static UpdateResult BuildUpdateResult(Update update, StorePackage bvPackage)
        {
            StoreOrder bvOrder = StoreOrder.FindByBvin(bvPackage.OrderId);
            if (bvOrder == null || !bvOrder.Bvin.Equals(bvPackage.OrderId, StringComparison.InvariantCultureIgnoreCase))
                return new UpdateResult
                {
                    Success = false,
                    Message = "Invalid order ID."
                };

            List<string> updateActions = new List<string>();

            // update shipping address
            if (update.Destination != null)
            {
                // The country is matched by ISO code or display name, and the region by
                // abbreviation or name within that country. A lookup with no match returns an
                // object with an empty Bvin, and that empty Bvin is what the address then stores.
                Country country = GetCountryByName(update.Destination.Country);
                Region region = GetRegionByName(country.Bvin, update.Destination.Region);
                if (!AddressesAreEqual(bvOrder.ShippingAddress, update.Destination, country.Bvin, region.Bvin))
                {
                    // The hash of the address is taken before it is edited, so entries in the
                    // user's address book that equal the old address can still be found
                    // afterwards.
                    int oldShippingAddressHashCode = GetAddressHashCode(bvOrder.ShippingAddress);

                    bvOrder.ShippingAddress.City = update.Destination.City;
                    bvOrder.ShippingAddress.Company = update.Destination.Company;
                    bvOrder.ShippingAddress.CountryBvin = country.Bvin;
                    // CountryName uses the ISO code if there is one, otherwise the display name.
                    // For a country with no match, the display name is the incoming text.
                    bvOrder.ShippingAddress.CountryName = String.IsNullOrEmpty(country.IsoCode) ? country.DisplayName : country.IsoCode;
                    bvOrder.ShippingAddress.Fax = update.Destination.Fax;
                    bvOrder.ShippingAddress.FirstName = update.Destination.FirstName;
                    bvOrder.ShippingAddress.LastName = update.Destination.LastName;
                    // Line3 is cleared only when Line1 or Line2 changes. An update that keeps both
                    // lines leaves Line3 as it was stored.
                    if (bvOrder.ShippingAddress.Line1 != update.Destination.Line1
                        || bvOrder.ShippingAddress.Line2 != update.Destination.Line2)
                    {
                        bvOrder.ShippingAddress.Line1 = update.Destination.Line1;
                        bvOrder.ShippingAddress.Line2 = update.Destination.Line2;
                        bvOrder.ShippingAddress.Line3 = String.Empty;
                    }
                    bvOrder.ShippingAddress.Phone = update.Destination.Phone;
                    bvOrder.ShippingAddress.PostalCode = update.Destination.PostalCode;
                    bvOrder.ShippingAddress.RegionBvin = region.Bvin;
                    // RegionName uses the abbreviation if there is one, otherwise the full name.
                    bvOrder.ShippingAddress.RegionName = String.IsNullOrEmpty(region.Abbreviation) ? region.Name : region.Abbreviation;
                    bvOrder.ShippingAddress.Residential = update.Destination.Residential;
                    if (StoreOrder.Update(bvOrder))
                    {
                        updateActions.Add("Updated order shipping address.");
                    }
                    else
                    {
                        return new UpdateResult
                        {
                            Success = false,
                            Message = "Cannot update order shipping address."
                        };
                    }

                    // For an order tied to a user, each of the user's billing, shipping and saved
                    // addresses whose hash equals the old order address gets a copy of the new
                    // one. Because the hash upper-cases every field, a saved address that differed
                    // from the old one only in letter case is updated too.
                    if (!String.IsNullOrEmpty(bvOrder.UserID))
                    {
                        UserAccount user = UserAccount.FindByBvin(bvOrder.UserID);
                        if (oldShippingAddressHashCode == GetAddressHashCode(user.BillingAddress))
                            bvOrder.ShippingAddress.CopyTo(user.BillingAddress);
                        if (oldShippingAddressHashCode == GetAddressHashCode(user.ShippingAddress))
                            bvOrder.ShippingAddress.CopyTo(user.ShippingAddress);
                        foreach (StoreAddress bvAddress in user.Addresses)
                        {
                            if (oldShippingAddressHashCode == GetAddressHashCode(bvAddress))
                                bvOrder.ShippingAddress.CopyTo(bvAddress);
                        }
                        // The user is saved even when no address matched. A failed save returns
                        // failure after the order's address has already been saved.
                        if (UserAccount.Update(user))
                        {
                            updateActions.Add("Updated user address book.");
                        }
                        else
                        {
                            return new UpdateResult
                            {
                                Success = false,
                                Message = "Cannot update user address book."
                            };
                        }
                    }
                }
            }

            // update tracking number
            if (update.TrackingNumber != null
                && !bvPackage.TrackingNumber.Equals(update.TrackingNumber, StringComparison.InvariantCultureIgnoreCase))
            {
                // A null TrackingNumber means no change, and a value that differs from the stored
                // one only in letter case is also treated as unchanged. An empty string counts as
                // a real change and clears the number.
                bvPackage.TrackingNumber = update.TrackingNumber;
                if (StorePackage.Update(bvPackage))
                {
                    updateActions.Add(String.Format("Changed package tracking number to {0}.",
                        update.TrackingNumber));
                }
                else
                {
                    return new UpdateResult
                    {
                        Success = false,
                        Message = "Cannot update package tracking number."
                    };
                }
            }

            // update shipping provider
            if (update.TrackingProviderId != null
                && !bvPackage.ShippingProviderId.Equals(update.TrackingProviderId, StringComparison.InvariantCultureIgnoreCase))
            {
                // The provider ID follows the same null and case rules as the tracking number. The
                // provider name used in the message is looked up only after the save succeeds.
                bvPackage.ShippingProviderId = update.TrackingProviderId;
                if (StorePackage.Update(bvPackage))
                {
                    ShippingProvider bvProvider = AvailableProviders.FindProviderById(update.TrackingProviderId);
                    updateActions.Add(String.Format("Changed package tracking provider to {0}.", bvProvider.Name));
                }
                else
                {
                    return new UpdateResult
                    {
                        Success = false,
                        Message = "Cannot update package tracking provider."
                    };
                }
            }

            // update ship date
            if (update.ShipDateSpecified)
            {
                // When a ship date is specified, the date is saved only if it differs. The package
                // is still marked shipped below even when the date was already current.
                if (bvPackage.ShipDate != update.ShipDate)
                {
                    bvPackage.ShipDate = update.ShipDate;
                    if (StorePackage.Update(bvPackage))
                    {
                        updateActions.Add(String.Format("Changed package ship date {0}.", update.ShipDate));
                    }
                    else
                    {
                        return new UpdateResult
                        {
                            Success = false,
                            Message = "Cannot update package ship date."
                        };
                    }
                }

                if (!bvPackage.HasShipped)
                {
                    // Ship() is called only for packages not yet shipped. If it returns false, the
                    // method fails after the date change above has already been saved.
                    if (bvPackage.Ship())
                    {
                        updateActions.Add("Changed package to shipped.");
                    }
                    else
                    {
                        return new UpdateResult
                        {
                            Success = false,
                            Message = "Cannot ship package."
                        };
                    }
                }
            }
            // specify actual cost
            if (update.ShippingCostSpecified)
            {
                // The shipping cost appears only in the message and the note, formatted as
                // currency in the current culture. It is not written to the package or the order.
                updateActions.Add(String.Format("Actual shipping cost is {0:c}.", update.ShippingCost));
            }

            // A cost-only update still counts as an action and triggers the note and the workflow.
            // When updateActions is empty, the reply is just "No change." and nothing else is
            // produced.
            if (updateActions.Count > 0)
            {
                const string ORDER_UPDATED_WORKFLOW_ID = "0bd9414e-00a0-414e-8eb7-61121358a609";

                // The action sentences are joined with spaces into one message, which is used both
                // as the reply Message and inside the order note.
                string workflowMessage = String.Join(" ", updateActions.ToArray());
                string orderMessage = String.Format("This order has been changed by Shipping Agent: {0}", workflowMessage);
                OrderNote orderNote = new OrderNote();
                orderNote.Note = orderMessage;
                orderNote.NoteType = OrderNoteType.System;
                bvOrder.AddNote(orderNote);

                // The workflow gets a freshly loaded order rather than bvOrder, and the order is
                // loaded again afterwards, so the returned OrderResult shows any changes the
                // workflow made.
                var workflowContext = new OrderTaskContext();
                workflowContext.Order = StoreOrder.FindByBvin(bvPackage.OrderId);
                workflowContext.UserId = bvOrder.UserID;
                Workflow.RunByBvin(workflowContext, ORDER_UPDATED_WORKFLOW_ID);

                bvOrder = StoreOrder.FindByBvin(bvPackage.OrderId);

                // PackageResult is built from the in-memory bvPackage, which already holds the
                // saved changes.
                return new UpdateResult
                {
                    Message = workflowMessage,
                    OrderResult = BuildOrderResult(bvOrder),
                    PackageResult = BuildPackageResult(bvPackage),
                    Success = true
                };
            }
            else
            {
                return new UpdateResult
                {
                    Success = true,
                    Message = "No change."
                };
            }
        }

        /// <summary>
        /// Builds a comparison key for an address. City, company, country ID, names, address lines,
        /// phone, postal code and region ID are joined with no separator, upper-cased in the
        /// current culture, then hashed. Fax and Residential are left out, so addresses that differ
        /// only in those fields get the same key. The keys are compared only within one
        /// BuildUpdateResult call.
        /// </summary>
        private static int GetAddressHashCode(StoreAddress address)
        {
            return String.Concat(
                address.City,
                address.Company,
                address.CountryBvin,
                address.FirstName,
                address.LastName,
                address.Line1,
                address.Line2,
                address.Phone,
                address.PostalCode,
                address.RegionBvin).ToUpper(System.Globalization.CultureInfo.CurrentCulture).GetHashCode();
        }

        /// <summary>
        /// Finds a country by ISO code first, then by display name with case ignored. When neither
        /// matches, it returns a new Country with an empty Bvin and the given name as DisplayName,
        /// instead of null, so callers can read Bvin and DisplayName without a null check.
        /// </summary>
        private static Country GetCountryByName(string name)
        {
            Country result = Country.FindByISOCode(name);
            // The ISO code result is accepted only when its IsoCode equals the name with case
            // ignored.
            if (result != null && result.IsoCode.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                return result;

            foreach (Country country in Country.FindAll())
            {
                if (country.DisplayName.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                    return country;
            }

            // No match
            result = new Country();
            result.Bvin = String.Empty;
            result.DisplayName = name;
            return result;
        }

        /// <summary>
        /// English lengths are returned unchanged, and any other LengthType is multiplied by
        /// 0.393700787, so 10 becomes 3.93700787. The decimal result is then converted to double.
        /// </summary>
        private static double GetDimensionInInches(decimal dimension, LengthType lengthType)
        {
            return Convert.ToDouble((lengthType == LengthType.English) ? dimension : dimension * 0.393700787M);
        }

        /// <summary>
        /// Loads a package by its Bvin and builds its result. Throws ApplicationException when no
        /// package with that Bvin is found.
        /// </summary>
        protected static PackageResult GetPackageResult(string orderId, string packageId)
        {
            StorePackage bvPackage = StorePackage.FindByBvin(packageId);
            if (bvPackage == null || !bvPackage.Bvin.Equals(packageId, StringComparison.InvariantCultureIgnoreCase))
                throw new ApplicationException("Invalid package ID.");

            return BuildPackageResult(bvPackage);
        }

        /// <summary>
        /// Returns the order's stored packages plus generated packages for quantities not yet
        /// shipped or packed. For each shipping group, each line item contributes its quantity
        /// minus QuantityShipped, minus what the collected packages already hold for it. A group
        /// with anything left over becomes one new package.
        /// </summary>
        private static IEnumerable<StorePackage> GetPackages(StoreOrder bvOrder)
        {
            // collect all actual packages
            PackageList result = new PackageList();
            result.AddRange(bvOrder.FindPackages());

            // add virtual packages for unshipped items
            Collection<ShippingGroup> bvShippingGroups;
            try
            {
                // If GetShippingGroups fails for any reason, the failure is reported as a single
                // ApplicationException naming the order number. BuildOrderResult passes that
                // message on in its failed result.
                bvShippingGroups = bvOrder.GetShippingGroups();
            }
            catch
            {
                throw new ApplicationException(
                    String.Concat(
                        "Order ",
                        bvOrder.OrderNumber,
                        " contains at least 1 deleted product or product variation. ",
                        "Use BV Admin to remove the corresponding item from the order."));
            }

            foreach (ShippingGroup bvShippingGroup in bvShippingGroups)
            {
                StorePackage bvPackage = new StorePackage();

                foreach (LineItem bvLineItem in bvShippingGroup.Items)
                {
                    // Example: a quantity of 5 with 1 shipped leaves 4 to ship. If the stored
                    // packages already hold 2, a package item for the other 2 is added. When the
                    // packaged quantity meets or exceeds what can be shipped, nothing is added.
                    decimal shippableQuantity = bvLineItem.Quantity - bvLineItem.QuantityShipped;
                    // The lookup runs over result, which at this point also includes the packages
                    // generated for earlier groups.
                    decimal packagedQuantity = result.GetTotalQuantity(bvLineItem.Bvin);
                    if (packagedQuantity < shippableQuantity)
                    {
                        bvPackage.Items.Add(new PackageItem(bvLineItem.ProductId, bvLineItem.Bvin, shippableQuantity - packagedQuantity));
                    }
                }

                if (bvPackage.Items.Count > 0)
                {
                    // Dimensions and weight come from the whole shipping group, even when the
                    // package holds only the part of its quantities not yet covered.
                    bvShippingGroup.GenerateDimensions();
                    bvPackage.Bvin = Guid.NewGuid().ToString();
                    // The CreatedBy custom property and the description mark the package as one
                    // generated here.
                    bvPackage.CustomProperties.Add("GaldeVan", "CreatedBy", "Shipping Agent");
                    bvPackage.Description = "This package was created by Shipping Agent.";
                    bvPackage.HasShipped = false;
                    bvPackage.Height = bvShippingGroup.Height;
                    bvPackage.Length = bvShippingGroup.Length;
                    bvPackage.OrderId = bvOrder.Bvin;
                    bvPackage.ShippingProviderId = bvOrder.ShippingProviderId;
                    bvPackage.ShippingProviderServiceCode = bvOrder.ShippingProviderServiceCode;
                    bvPackage.SizeUnits = WebAppSettings.SiteShippingLengthType;
                    bvPackage.Weight = bvShippingGroup.Weight;
                    bvPackage.WeightUnits = WebAppSettings.SiteShippingWeightType;
                    bvPackage.Width = bvShippingGroup.Width;

                    // add virtual package to group and results
                    if (bvOrder.AddPackage(bvPackage))
                    {
                        // A generated package is returned only when the order accepts it through
                        // AddPackage.
                        result.Add(bvPackage);
                    }
                }
            }

            // done
            return result;
        }

        /// <summary>
        /// Derives a repeatable ID for an address that has no Bvin. The text fields are written in
        /// sequence, hashed with MD5 and base64-encoded into a 24-character string. The same field
        /// values always give the same ID.
        /// </summary>
        private static string GetUniqueAddressId(StoreAddress bvAddress)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            using (StreamWriter streamWriter = new StreamWriter(memoryStream))
            {
                streamWriter.Write(bvAddress.FirstName);
                streamWriter.Write(bvAddress.LastName);
                streamWriter.Write(bvAddress.Company);
                streamWriter.Write(bvAddress.Line1);
                streamWriter.Write(bvAddress.Line2);
                streamWriter.Write(bvAddress.City);
                streamWriter.Write(bvAddress.RegionName);
                streamWriter.Write(bvAddress.CountryName);
                streamWriter.Write(bvAddress.PostalCode);
                streamWriter.Write(bvAddress.Phone);
                streamWriter.Write(bvAddress.Fax);
                // Flush pushes the buffered text into the stream and Seek rewinds it. Without both
                // steps the hash would be computed over missing data or over nothing.
                streamWriter.Flush();
                memoryStream.Seek(0, SeekOrigin.Begin);
                using (System.Security.Cryptography.MD5CryptoServiceProvider serviceProvider
                    = new System.Security.Cryptography.MD5CryptoServiceProvider())
                {
                    return Convert.ToBase64String(serviceProvider.ComputeHash(memoryStream));
                }
            }
        }

        /// <summary>
        /// English weights are returned unchanged, and any other WeightType is multiplied by
        /// 2.20462262, so 2 becomes 4.40924524.
        /// </summary>
        private static double GetWeightInPounds(decimal weight, WeightType weightType)
        {
            return Convert.ToDouble((weightType == WeightType.English) ? weight : weight * 2.20462262M);
        }

        #endregion Private Static Methods

        #region Public Methods

        /// <summary>
        /// Reports a fixed set of supported features after authentication. As in the other
        /// list-style methods, an ApplicationException becomes a server-fault DetailedSoapException
        /// with its own message. Any other error gets a generic message and is kept as the inner
        /// exception.
        /// </summary>
        [WebMethod(Description = "Retrieve the features supported by this implementation of Shipping Agent.")]
        [SoapHeader("CredentialsValue", Direction = SoapHeaderDirection.In)]
        public override Features GetFeatures()
        {
            try
            {
                AuthenticateUser();

                Features result = new Features();
                result.CanSearchByOrderDate = true;
                result.CanSearchByOrderNumber = true;
                result.CanSearchByOrderStatus = true;
                result.CanSearchByPaymentStatus = true;
                result.CanSetOrderStatus = true;

                return result;
            }
            catch (ApplicationException exception)
            {
                throw new DetailedSoapException(exception.Message, SoapException.ServerFaultCode, exception);
            }
            catch (Exception exception)
            {
                throw new DetailedSoapException("Cannot retrieve features.", SoapException.ServerFaultCode, exception);
            }
        }

        /// <summary>
        /// Pages through orders by LastUpdated (see GetNewAndUpdatedOrdersFromStore for the key
        /// format). A null page comes back when nothing matches.
        /// </summary>
        [WebMethod(Description = "Retrieve orders placed since lastOrderNumber.")]
        [SoapHeader("CredentialsValue", Direction = SoapHeaderDirection.In)]
        public override OrderPage GetNewOrders(string orderStatusList, string paymentStatusList, string pageKey, int maxCount)
        {
            try
            {
                AuthenticateUser();

                return GetNewAndUpdatedOrdersFromStore(orderStatusList, paymentStatusList, pageKey, maxCount);
            }
            catch (ApplicationException exception)
            {
                throw new DetailedSoapException(exception.Message, SoapException.ServerFaultCode, exception);
            }
            catch (Exception exception)
            {
                throw new DetailedSoapException("Cannot retrieve new orders.", SoapException.ServerFaultCode, exception);
            }
        }

        /// <summary>
        /// Single-record methods like this one report errors, including failed authentication, in
        /// the returned OrderResult instead of as a SOAP fault.
        /// </summary>
        [WebMethod(Description = "Retrieve one order.")]
        [SoapHeader("CredentialsValue", Direction = SoapHeaderDirection.In)]
        public override OrderResult GetOrder(string orderId)
        {
            try
            {
                AuthenticateUser();

                if (String.IsNullOrEmpty(orderId))
                    throw new ApplicationException("Invalid order ID.");

                return GetOrderResult(orderId);
            }
            catch (ApplicationException exception)
            {
                return new OrderResult
                {
                    Success = false,
                    Message = exception.Message
                };
            }
            catch (Exception exception)
            {
                return new OrderResult
                {
                    Success = false,
                    Message = exception.ToString()
                };
            }
        }

        /// <summary>
        /// The paired Specified flags carry the optional dates through the SOAP interface.
        /// ConvertWebServiceNullable turns each pair into a nullable date for the range query.
        /// </summary>
        [WebMethod(Description = "Return the list of orders that fall on and within the specified ranges.")]
        [SoapHeader("CredentialsValue", Direction = SoapHeaderDirection.In)]
        public override OrderPage GetOrdersByRange(string startOrderNumber, string endOrderNumber,
            DateTime startOrderDate, bool startOrderDateSpecified, DateTime endOrderDate, bool endOrderDateSpecified,
            string orderStatusList, string paymentStatusList, string pageKey, int maxCount)
        {
            try
            {
                AuthenticateUser();

                DateTime? startOrderDateNullable = ShippingAgentHelper.ConvertWebServiceNullable(startOrderDate, startOrderDateSpecified);
                DateTime? endOrderDateNullable = ShippingAgentHelper.ConvertWebServiceNullable(endOrderDate, endOrderDateSpecified);
                return GetOrdersByRangeFromStore(startOrderNumber, endOrderNumber,
                    startOrderDateNullable, endOrderDateNullable,
                    orderStatusList, paymentStatusList, pageKey, maxCount);
            }
            catch (ApplicationException exception)
            {
                throw new DetailedSoapException(exception.Message, SoapException.ServerFaultCode, exception);
            }
            catch (Exception exception)
            {
                throw new DetailedSoapException("Cannot retrieve orders by range.", SoapException.ServerFaultCode, exception);
            }
        }

        /// <summary>
        /// Lists every order status code. The OrderStatusId values are the IDs that orderStatusList
        /// filters and SetOrderStatus expect.
        /// </summary>
        [WebMethod(Description = "Retrieve the list of all searchable order statuses.")]
        [SoapHeader("CredentialsValue", Direction = SoapHeaderDirection.In)]
        public override OrderStatus[] GetOrderStatuses()
        {
            try
            {
                AuthenticateUser();

                List<OrderStatus> result = new List<OrderStatus>();
                foreach (OrderStatusCode bvStatus in OrderStatusCode.FindAll())
                {
                    result.Add(new OrderStatus
                    {
                        Name = bvStatus.StatusName,
                        OrderStatusId = bvStatus.Bvin
                    });
                }

                return result.ToArray();
            }
            catch (ApplicationException exception)
            {
                throw new DetailedSoapException(exception.Message, SoapException.ServerFaultCode, exception);
            }
            catch (Exception exception)
            {
                throw new DetailedSoapException("Cannot retrieve order statuses.", SoapException.ServerFaultCode, exception);
            }
        }

        /// <summary>
        /// Both IDs must be non-empty before the package is looked up.
        /// </summary>
        [WebMethod(Description = "Retrieve one package.")]
        [SoapHeader("CredentialsValue", Direction = SoapHeaderDirection.In)]
        public override PackageResult GetPackage(string orderId, string packageId)
        {
            try
            {
                AuthenticateUser();

                if (String.IsNullOrEmpty(orderId))
                    throw new ApplicationException("Invalid order ID.");

                if (String.IsNullOrEmpty(packageId))
                    throw new ApplicationException("Invalid package ID.");

                return GetPackageResult(orderId, packageId);
            }
            catch (ApplicationException exception)
            {
                return new PackageResult
                {
                    Success = false,
                    Message = exception.Message
                };
            }
            catch (Exception exception)
            {
                return new PackageResult
                {
                    Success = false,
                    Message = exception.ToString()
                };
            }
        }

        /// <summary>
        /// Lists each OrderPaymentStatus member with its integer value as the ID, which is the form
        /// BuildOrderQuery parses from paymentStatusList.
        /// </summary>
        [WebMethod(Description = "Retrieve the list of all searchable order payment statuses.")]
        [SoapHeader("CredentialsValue", Direction = SoapHeaderDirection.In)]
        public override PaymentStatus[] GetPaymentStatuses()
        {
            try
            {
                AuthenticateUser();

                List<PaymentStatus> result = new List<PaymentStatus>();
                foreach (OrderPaymentStatus bvStatus in Enum.GetValues(typeof(OrderPaymentStatus)))
                {
                    result.Add(new PaymentStatus
                    {
                        Name = ShippingAgentHelper.SplitCompoundName(bvStatus.ToString()),
                        PaymentStatusId = ((int)bvStatus).ToString()
                    });
                }

                return result.ToArray();
            }
            catch (ApplicationException exception)
            {
                throw new DetailedSoapException(exception.Message, SoapException.ServerFaultCode, exception);
            }
            catch (Exception exception)
            {
                throw new DetailedSoapException("Cannot retrieve payment statuses.", SoapException.ServerFaultCode, exception);
            }
        }

        /// <summary>
        /// GetRateProvidersFromStore groups the store's shipping methods into rate providers.
        /// </summary>
        [WebMethod(Description = "Retrieve the list of shipping rate providers.")]
        [SoapHeader("CredentialsValue", Direction = SoapHeaderDirection.In)]
        public override RateProvider[] GetRateProviders()
        {
            try
            {
                AuthenticateUser();

                return GetRateProvidersFromStore().ToArray();
            }
            catch (ApplicationException exception)
            {
                throw new DetailedSoapException(exception.Message, SoapException.ServerFaultCode, exception);
            }
            catch (Exception exception)
            {
                throw new DetailedSoapException("Cannot retrieve rate providers.", SoapException.ServerFaultCode, exception);
            }
        }

        [WebMethod(Description = "Retrieve the list of package tracking providers.")]
        [SoapHeader("CredentialsValue", Direction = SoapHeaderDirection.In)]
        public override TrackingProvider[] GetTrackingProviders()
        {
            try
            {
                AuthenticateUser();

                return GetTrackingProvidersFromStore().ToArray();
            }
            catch (ApplicationException exception)
            {
                throw new DetailedSoapException(exception.Message, SoapException.ServerFaultCode, exception);
            }
            catch (Exception exception)
            {
                throw new DetailedSoapException("Cannot retrieve tracking providers.", SoapException.ServerFaultCode, exception);
            }
        }
        
        /// <summary>
        /// Returns the VERSION constant once the caller is authenticated.
        /// </summary>
        [WebMethod(Description = "Retrieve the WSDL interface version implemented by this Shipping Agent.")]
        [SoapHeader("CredentialsValue", Direction = SoapHeaderDirection.In)]
        public override string GetVersion()
        {
            try
            {
                AuthenticateUser();

                return VERSION;
            }
            catch (ApplicationException exception)
            {
                throw new DetailedSoapException(exception.Message, SoapException.ServerFaultCode, exception);
            }
            catch (Exception exception)
            {
                throw new DetailedSoapException("Cannot retrieve version.", SoapException.ServerFaultCode, exception);
            }
        }

        /// <summary>
        /// Missing IDs are rejected here, before the store lookup. IDs that do not match a record
        /// are rejected by SetOrderStatusInStore.
        /// </summary>
        [WebMethod(Description = "Set the order status.")]
        [SoapHeader("CredentialsValue", Direction = SoapHeaderDirection.In)]
        public override OrderResult SetOrderStatus(string orderId, string orderStatusId)
        {
            try
            {
                AuthenticateUser();

                if (String.IsNullOrEmpty(orderId))
                    throw new ApplicationException("Missing order ID.");

                if (String.IsNullOrEmpty(orderStatusId))
                    throw new ApplicationException("Missing order status ID.");

                return SetOrderStatusInStore(orderId, orderStatusId);
            }
            catch (ApplicationException exception)
            {
                return new OrderResult
                {
                    Success = false,
                    Message = exception.Message
                };
            }
            catch (Exception exception)
            {
                return new OrderResult
                {
                    Success = false,
                    Message = exception.ToString()
                };
            }
        }

        /// <summary>
        /// A null update returns null after authentication rather than a failed result. Missing
        /// order or package IDs return Success false.
        /// </summary>
        [WebMethod(Description = "Record package information.")]
        [SoapHeader("CredentialsValue", Direction = SoapHeaderDirection.In)]
        public override UpdateResult UpdatePackage(Update update)
        {
            try
            {
                AuthenticateUser();

                if (update == null)
                    return null;

                if (String.IsNullOrEmpty(update.OrderId))
                    throw new ApplicationException("Invalid order ID.");

                if (String.IsNullOrEmpty(update.PackageId))
                    throw new ApplicationException("Invalid package ID.");

                return UpdatePackageInStore(update);
            }
            catch (ApplicationException exception)
            {
                return new UpdateResult
                {
                    Success = false,
                    Message = exception.Message
                };
            }
            catch (Exception exception)
            {
                return new UpdateResult
                {
                    Success = false,
                    Message = exception.ToString()
                };
            }
        }

        #endregion Public Methods

        /// <summary>
        /// The interface version string returned by GetVersion.
        /// </summary>
        private const string VERSION = "3.9.0";

        #region Business Rule Constants

        // business rules
        const string NULL_PROVIDER_ID = "0567206B-9AFA-4063-BF6F-B8C096706E92";
        /// <summary>
        /// Fixed ItemId values for the discount items added by BuildOrderItemResults.
        /// </summary>
        const string ORDER_DISCOUNT_ID = "OrderDiscount";
        const string SHIPPING_DISCOUNT_ID = "ShippingDiscount";

        /// <summary>
        /// Groups every shipping method under its provider's name and lists each method name once
        /// per provider. Methods whose provider cannot be found, or carries NULL_PROVIDER_ID, are
        /// skipped, so a provider with no usable methods does not appear.
        /// </summary>
        protected static List<RateProvider> GetRateProvidersFromStore()
        {
            Dictionary<string, List<String>> dictionary = new Dictionary<string, List<String>>();
            foreach (ShippingMethod bvShippingMethod in ShippingMethod.FindAll())
            {
                ShippingProvider bvProvider = AvailableProviders.FindProviderById(bvShippingMethod.ShippingProviderId);
                if (bvProvider == null)
                    continue;

                if (bvProvider.ProviderId.Equals(NULL_PROVIDER_ID, StringComparison.InvariantCultureIgnoreCase))
                    continue;

                // Providers are keyed by Name, so two providers with the same name merge into one
                // entry.
                if (!dictionary.ContainsKey(bvProvider.Name))
                    dictionary.Add(bvProvider.Name, new List<String>());
                List<String> bvRateOptions = dictionary[bvProvider.Name];
                if (!bvRateOptions.Contains(bvShippingMethod.Name))
                    bvRateOptions.Add(bvShippingMethod.Name);
            }

            List<RateProvider> result = new List<RateProvider>();
            foreach (KeyValuePair<String, List<string>> pair in dictionary)
            {
                RateProvider rateProvider = new RateProvider();
                rateProvider.Name = pair.Key;
                rateProvider.RateOptions = pair.Value.ToArray();
                result.Add(rateProvider);
            }

            return result;
        }

        /// <summary>
        /// Finds a region of the given country whose abbreviation or name equals the text with case
        /// ignored, checking the abbreviation before the name for each region. With an empty
        /// country ID, or no match, it returns a new Region with an empty Bvin and Name set to the
        /// text.
        /// </summary>
        private static Region GetRegionByName(string countryBvin, string name)
        {
            if (!String.IsNullOrEmpty(countryBvin))
            {
                foreach (Region bvRegion in Region.FindByCountry(countryBvin))
                {
                    if (bvRegion.Abbreviation.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                        return bvRegion;
                    if (bvRegion.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                        return bvRegion;
                }
            }

            // no match
            Region result = new Region();
            result.Bvin = String.Empty;
            result.Name = name;
            return result;
        }

        #endregion Business Rule Constants
    }
}
