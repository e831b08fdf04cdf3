/*
 * Exposes a Commerce Server order store as a SOAP web service. A shipping client uses it to list
 * orders, read one order or package, change an order's status and record package updates. Each
 * public web method checks its arguments and hands off to a store method. List methods report
 * errors as DetailedSoapException faults, while per-order methods return a result with Success
 * false and a message. Store methods parse the composite order ID made by BuildOrderId, load the
 * purchase order through the cached OrderContext, and pass forms or shipments to the Build
 * converters. Four properties lazily create static Commerce Server contexts from the shippingAgent
 * configuration section.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Services;
using System.Web.Services.Protocols;

using CatalogContext = Microsoft.CommerceServer.Catalog.CatalogContext;
using CatalogSiteAgent = Microsoft.CommerceServer.Catalog.CatalogSiteAgent;
using CommerceException = Microsoft.CommerceServer.CommerceException;
using CommerceResourceCollection = Microsoft.CommerceServer.Runtime.Configuration.CommerceResourceCollection;
using DebugContext = Microsoft.CommerceServer.Runtime.Diagnostics.DebugContext;
using DebugMode = Microsoft.CommerceServer.Runtime.Diagnostics.DebugMode;
using DiscountApplicationRecord = Microsoft.CommerceServer.Runtime.Orders.DiscountApplicationRecord;
using ExplicitComparisonOperator = Microsoft.CommerceServer.ExplicitComparisonOperator;
using InventoryCatalog = Microsoft.CommerceServer.Inventory.InventoryCatalog;
using InventoryContext = Microsoft.CommerceServer.Inventory.InventoryContext;
using LineItem = Microsoft.CommerceServer.Runtime.Orders.LineItem;
using Order = GaldeVan.ShippingAgent.Order;
using OrderContext = Microsoft.CommerceServer.Runtime.Orders.OrderContext;
using OrderForm = Microsoft.CommerceServer.Runtime.Orders.OrderForm;
using OrderGroup = Microsoft.CommerceServer.Runtime.Orders.OrderGroup;
using OrderManagementContext = Microsoft.CommerceServer.Orders.OrderManagementContext;
using OrderSiteAgent = Microsoft.CommerceServer.Orders.OrderSiteAgent;
using ProfileContext = Microsoft.CommerceServer.Runtime.Profiles.ProfileContext;
using PurchaseOrder = Microsoft.CommerceServer.Runtime.Orders.PurchaseOrder;
using PurchaseOrderManager = Microsoft.CommerceServer.Orders.PurchaseOrderManager;
using SearchClause = Microsoft.CommerceServer.SearchClause;
using SearchClauseFactory = Microsoft.CommerceServer.SearchClauseFactory;
using SearchOptions = Microsoft.CommerceServer.SearchOptions;
using Shipment = Microsoft.CommerceServer.Runtime.Orders.Shipment;
using ShippingDiscountRecord = Microsoft.CommerceServer.Runtime.Orders.ShippingDiscountRecord;
using ShippingMethod = Microsoft.CommerceServer.Orders.ShippingMethod;
using WebDebugContext = Microsoft.CommerceServer.Runtime.Diagnostics.WebDebugContext;

namespace GaldeVan.ShippingAgent
{
    /// <summary>
    /// Commerce Server 2007 implementation of the Shipping Agent.
    /// </summary>
    [WebService(Namespace = "http://www.codeplex.com/ShippingAgent",
        Description = "Shipping Agent for CommerceServer 2007 and 2009")]
    public class ShippingAgentImpl : ShippingAgentService
    {
        /// <summary>
        /// Interface version string that GetVersion returns to callers unchanged.
        /// </summary>
        public const string VERSION = "3.9.0";
        /// <summary>
        /// Names under which BuildOrderCharges and BuildPackageCharges add handling, shipping,
        /// shipping-discount and tax amounts into a NamedAmountList. Shipping and shipping-discount
        /// entries are requested with a second argument, the shipping method name or the discount's
        /// basket message.
        /// </summary>
        private const string HANDLING = "Handling";
        private const string SHIPPING = "Shipping";
        private const string SHIPPING_DISCOUNT = "Shipping Discount";
        private const string TAXES = "Taxes";
        /// <summary>
        /// Discount type labels passed to BuildItemResult and placed as the last part of a discount
        /// item's ID. This keeps an item-level and an order-level application of the same discount
        /// on one line under different IDs.
        /// </summary>
        private const string ITEM_DISCOUNT_NAME = "Line Discount";
        private const string ORDER_DISCOUNT_NAME = "Order Discount";
        /// <summary>
        /// Commerce Server contexts cached in static fields, so every request served by this class
        /// in the same application domain reuses the same instances. Each is filled on first access
        /// by its matching property at the end of the class and is not reset anywhere in this
        /// class.
        /// </summary>
        private static CatalogContext _catalogContext;
        private static OrderContext _orderContext;
        private static OrderManagementContext _orderManagementContext;
        private static ProfileContext _profileContext;

        #region Shipping Agent Interface

        /// <summary>
        /// Retrieve a list of the supported features up to a certain version.
        /// </summary>
        ///
        /// <returns>A list of supported features.</returns>
        ///
        [WebMethod(Description=
            "Retrieve the features supported by this implementation of Shipping Agent.")]
        public override Features GetFeatures()
        {
            // Reports a fixed capability set. Searches by date, number and order status are
            // advertised, along with status changes; payment-status search is not, which agrees
            // with GetPaymentStatuses returning null. The catch branches only matter if building
            // Features throws: an ApplicationException keeps its own message, and anything else
            // gets a generic fault text with the exception attached.
            try
            {
                Features features = new Features();
                features.CanSearchByOrderDate = true;
                features.CanSearchByOrderNumber = true;
                features.CanSearchByOrderStatus = true;
                features.CanSearchByPaymentStatus = false;
                features.CanSetOrderStatus = true;
                return features;
            }
            catch (System.ApplicationException exception)
            {
                throw new DetailedSoapException(exception.Message, SoapException.ServerFaultCode, exception);
            }
            catch (System.Exception exception)
            {
                throw new DetailedSoapException(
                    "Cannot retrieve features.", SoapException.ServerFaultCode, exception);
            }
        } // GetFeatures

        /// <summary>
        /// Retrieve a page of orders that have been created or have been modified
        /// since their exported status.
        /// </summary>
        ///
        /// <param name="orderStatusList">
        /// Semi-colon delimited list of acceptable order statuses.
        /// </param>
        ///
        /// <param name="paymentStatusList">
        /// Semi-colon delimited list of acceptable payment statuses.
        /// </param>
        ///
        /// <param name="pageKey">
        /// Paging key obtained as a result of the previous call to GetNewOrders
        /// or null to get the first page.
        /// </param>
        ///
        /// <param name="maxCount">
        /// Maximum number of orders to retrieve.
        /// </param>
        ///
        /// <returns>
        /// New and updated orders. GetNextPage and Count values are
        /// filled out as applicable.
        /// </returns>
        ///
        [WebMethod(Description="Retrieve orders created or updated since pageKey.")]
        public override OrderPage GetNewOrders(
            string orderStatusList,
            string paymentStatusList,
            string pageKey,
            int maxCount)
        {
            // Only the order status list, page key and count reach the store query. The first page
            // is requested with a null or empty pageKey, and each later call passes back the Key
            // of the OrderPage returned before. ApplicationException messages, such as a malformed
            // paging key, reach the client as the fault text; other exceptions are wrapped under a
            // generic message.
            try
            {
                return GetNewAndUpdatedOrdersFromStore(
                    orderStatusList,
                    pageKey,
                    maxCount);
            }
            catch (System.ApplicationException exception)
            {
                throw new DetailedSoapException(exception.Message, SoapException.ServerFaultCode, exception);
            }
            catch (System.Exception exception)
            {
                throw new DetailedSoapException(
                    "Cannot retrieve new and updated orders.", SoapException.ServerFaultCode, exception);
            }
        } // GetNewOrders

        /// <summary>
        /// Retrieve an order.
        /// </summary>
        ///
        /// <param name="orderId">
        /// ID of the order to retrieve.
        /// </param>
        ///
        /// <returns>
        /// Order retrieved on success, null on failure.
        /// </returns>
        ///
        [WebMethod(Description="Retrieve one order.")]
        public override OrderResult GetOrder(
            string orderId)
        {
            try
            {
                // An empty or null ID is rejected here so the store method can assume a string to
                // split. The ApplicationException lands in the first catch and becomes a failed
                // OrderResult.
                if (string.IsNullOrEmpty(orderId))
                {
                    throw new System.ApplicationException(
                        "Missing order ID.");
                }

                // GetOrderFromStore checks the ID's format, finds the order form and returns it
                // converted by BuildOrderResult.
                return GetOrderFromStore(orderId);
            }
            catch (System.ApplicationException exception)
            {
                // Unlike the paging methods, failures here come back as an OrderResult with
                // Success false instead of a SOAP fault. Expected errors carry just their message;
                // unexpected ones carry the full ToString text, including the stack trace.
                OrderResult orderResult = new OrderResult();
                orderResult.Success = false;
                orderResult.Message = exception.Message;
                return orderResult;
            }
            catch (System.Exception exception)
            {
                OrderResult orderResult = new OrderResult();
                orderResult.Success = false;
                orderResult.Message = exception.ToString();
                return orderResult;
            }
        } // GetOrder

        /// <summary>
        /// Retrieve orders by range.
        /// </summary>
        ///
        /// <param name="startOrderNumber">
        /// Starting order number (can be null to not specify a starting order number).
        /// </param>
        ///
        /// <param name="endOrderNumber">
        /// Ending order number (can be null to not specify an ending order number).
        /// </param>
        ///
        /// <param name="startOrderDate">
        /// Starting order date (can be null to not specify a starting order date).
        /// </param>
        ///
        /// <param name="startOrderDateSpecified">
        /// True only if a order date should be used as a constraint.
        /// </param>
        ///
        /// <param name="endOrderDate">
        /// Ending order date (can be null to not specify a ending order date).
        /// </param>
        ///
        /// <param name="endOrderDateSpecified">
        /// True only if a order date should be used as a constraint.
        /// </param>
        ///
        /// <param name="orderStatusList">
        /// Acceptable order statuses.
        /// </param>
        ///
        /// <param name="paymentStatusList">
        /// Acceptable payment statuses.
        /// </param>
        ///
        /// <param name="pageKey">
        /// Paging key obtained as a result of the previous call to GetOrdersByRange
        /// or null to get the first page.
        /// </param>
        ///
        /// <param name="maxCount">
        /// Maximum number of orders to retrieve.
        /// </param>
        ///
        /// <returns>
        /// Page of orders that meet the range criteria.
        /// </returns>
        ///
        [WebMethod(Description=
            "Return the list of orders that fall on and within the specified ranges.")]
        public override OrderPage GetOrdersByRange(
            string startOrderNumber,
            string endOrderNumber,
            System.DateTime startOrderDate,
            bool startOrderDateSpecified,
            System.DateTime endOrderDate,
            bool endOrderDateSpecified,
            string orderStatusList,
            string paymentStatusList,
            string pageKey,
            int maxCount)
        {
            try
            {
                // Each date counts only together with its Specified flag;
                // ConvertWebServiceNullable combines the pair into a nullable. A null bound adds
                // no date clause in GetOrdersByRangeFromStore, leaving that side of the range
                // open.
                System.Nullable<System.DateTime> startDate =
                    ShippingAgentHelper.ConvertWebServiceNullable<System.DateTime>(startOrderDate, startOrderDateSpecified);
                System.Nullable<System.DateTime> endDate =
                    ShippingAgentHelper.ConvertWebServiceNullable<System.DateTime>(endOrderDate, endOrderDateSpecified);
                // The same paging protocol applies as for GetNewOrders: null for the first page,
                // then the previous page's Key. Here that key is a tracking number rather than an
                // encoded date.
                return GetOrdersByRangeFromStore(startOrderNumber, endOrderNumber, startDate, endDate, orderStatusList, paymentStatusList,
                    pageKey, maxCount);
            }
            catch (System.ApplicationException exception)
            {
                throw new DetailedSoapException(exception.Message, SoapException.ServerFaultCode, exception);
            }
            catch (System.Exception exception)
            {
                throw new DetailedSoapException(
                    "Cannot retrieve orders by range.", SoapException.ServerFaultCode, exception);
            }
        } // GetOrdersByRange

        /// <summary>
        /// Retrieve order statuses.
        /// </summary>
        ///
        /// <returns>
        /// The list of order statuses.
        /// </returns>
        ///
        [WebMethod(Description="Retrieve the list of all searchable order statuses.")]
        public override OrderStatus[] GetOrderStatuses()
        {
            try
            {
                List<OrderStatus> orderStatusList = new List<OrderStatus>();
                // GetAllowedStatus returns a DataSet that is disposed when the using block ends.
                // The status strings are copied into new OrderStatus objects inside the block, so
                // nothing returned refers to the DataSet.
                using (System.Data.DataSet orderStatusDataSet = OrderContext.GetAllowedStatus())
                {
                    // A missing DataSet, or a missing AllowedStatusTable below, yields null rather
                    // than an empty array.
                    if (orderStatusDataSet == null)
                    {
                        return null;
                    } // if

                    System.Data.DataTable orderStatusTable = orderStatusDataSet.Tables["AllowedStatusTable"];

                    if (orderStatusTable == null)
                    {
                        return null;
                    } // if

                    foreach (System.Data.DataRow orderStatusRow in orderStatusTable.Rows)
                    {
                        // The first column holds the raw status string. It becomes the
                        // OrderStatusId unchanged, the value SetOrderStatus later writes to the
                        // order group, while the display Name is that string passed through
                        // SplitCompoundName.
                        orderStatusList.Add(new OrderStatus
                                        {
                                            Name = ShippingAgentHelper.SplitCompoundName(
                                                System.Convert.ToString(orderStatusRow[0])),
                                            OrderStatusId = System.Convert.ToString(orderStatusRow[0])
                                        } );
                    } // foreach
                } // using

                return orderStatusList.ToArray();
            }
            catch (System.ApplicationException exception)
            {
                throw new DetailedSoapException(exception.Message, SoapException.ServerFaultCode, exception);
            }
            catch (System.Exception exception)
            {
                throw new DetailedSoapException(
                    "Cannot retrieve order statuses.", SoapException.ServerFaultCode, exception);
            }
        } // GetOrderStatuses

        /// <summary>
        /// Retrieve a package.
        /// </summary>
        ///
        /// <param name="orderId">
        /// ID of the order containing the package.
        /// </param>
        ///
        /// <param name="packageId">
        /// ID of the package to retrieve.
        /// </param>
        ///
        /// <returns>
        /// Package retrieved on success, null on failure.
        /// </returns>
        ///
        [WebMethod(Description="Retrieve one package.")]
        public override PackageResult GetPackage(
            string orderId,
            string packageId)
        {
            try
            {
                // Both IDs are checked for presence here. Their format is checked by
                // GetPackageFromStore, which turns malformed GUIDs into ApplicationExceptions that
                // also end up as a failed PackageResult.
                if (string.IsNullOrEmpty(orderId))
                {
                    throw new System.ApplicationException(
                        "Invalid order ID.");
                } // if

                if (string.IsNullOrEmpty(packageId))
                {
                    throw new System.ApplicationException(
                        "Invalid package ID.");
                } // if

                return GetPackageFromStore(orderId, packageId);
            }
            catch (System.ApplicationException exception)
            {
                PackageResult packageResult = new PackageResult();
                packageResult.Success = false;
                packageResult.Message = exception.Message;
                return packageResult;
            }
            catch (System.Exception exception)
            {
                PackageResult packageResult = new PackageResult();
                packageResult.Success = false;
                packageResult.Message = exception.ToString();
                return packageResult;
            } // try catch
        } // GetPackage

        /// <summary>
        /// Retrieve OPTIONAL order payment statuses.
        /// </summary>
        ///
        /// <returns>
        /// OPTIONAL list of order payment statuses.
        /// </returns>
        ///
        [WebMethod(Description="Retrieve the list of all searchable order payment statuses.")]
        public override PaymentStatus[] GetPaymentStatuses()
        {
            // Returns null, so no payment statuses are offered; GetFeatures correspondingly
            // reports CanSearchByPaymentStatus as false.
            return null;
        } // GetPaymentStatuses

        /// <summary>
        /// Retrieve OPTIONAL shipping rate providers.
        /// </summary>
        ///
        /// <returns>
        /// OPTIONAL list of shipping rate providers.
        /// </returns>
        ///
        [WebMethod(Description="Retrieve the list of shipping rate providers.")]
        public override RateProvider[] GetRateProviders()
        {
            try
            {
                // Errors while reading shipping methods reach the client as SOAP faults, in the
                // same way as the other list methods.
                return GetRateProvidersFromStore();
            }
            catch (System.ApplicationException exception)
            {
                throw new DetailedSoapException(exception.Message, SoapException.ServerFaultCode, exception);
            }
            catch (System.Exception exception)
            {
                throw new DetailedSoapException(
                    "Cannot retrieve rate providers.", SoapException.ServerFaultCode, exception);
            }
        } // GetRateProviders

        /// <summary>
        /// Retrieve OPTIONAL package tracking providers.
        /// </summary>
        ///
        /// <returns>
        /// OPTIONAL list of package tracking providers.
        /// </returns>
        ///
        [WebMethod(Description="Retrieve the list of package tracking providers.")]
        public override TrackingProvider[] GetTrackingProviders()
        {
            try
            {
                // GetTrackingProvidersFromStore returns null, so this reports no tracking
                // providers.
                return GetTrackingProvidersFromStore();
            }
            catch (System.ApplicationException exception)
            {
                throw new DetailedSoapException(exception.Message, SoapException.ServerFaultCode, exception);
            }
            catch (System.Exception exception)
            {
                throw new DetailedSoapException(
                    "Cannot retrieve tracking providers.", SoapException.ServerFaultCode, exception);
            }
        } // GetTrackingProviders

        /// <summary>
        /// Retrieve the WSDL version implemented by this agent.
        /// </summary>
        ///
        /// <returns>
        /// WSDL version.
        /// </returns>
        ///
        [WebMethod(Description="Retrieve the WSDL interface version implemented by this Shipping Agent.")]
        public override string GetVersion()
        {
            return VERSION;
        } // GetVersion

        /// <summary>
        /// Change the order status.
        /// </summary>
        ///
        /// <param name="orderId">
        /// ID of the order whose status should be changed.
        /// </param>
        ///
        /// <param name="orderStatusId">
        /// ID of the new order status.
        /// </param>
        ///
        /// <returns>
        /// Order with new status on success, null on failure.
        /// </returns>
        ///
        [WebMethod(Description="Set the order status.")]
        public override OrderResult SetOrderStatus(
            string orderId,
            string orderStatusId)
        {
            try
            {
                // The checks run in order, so a request missing both values reports only the
                // missing order ID.
                if (string.IsNullOrEmpty(orderId))
                {
                    throw new System.ApplicationException(
                        "Missing order ID.");
                }
                else
                if (string.IsNullOrEmpty(orderStatusId))
                {
                    throw new System.ApplicationException(
                        "Missing order status ID.");
                } // if

                // The store method parses the ID, writes the new status, saves and returns the
                // rebuilt order. Its ApplicationExceptions, including the wrapped save failure,
                // surface as the message of a failed OrderResult.
                return SetOrderStatusInStore(orderId, orderStatusId);
            }
            catch (System.ApplicationException exception)
            {
                OrderResult orderResult = new OrderResult();
                orderResult.Success = false;
                orderResult.Message = exception.Message;
                return orderResult;
            }
            catch (System.Exception exception)
            {
                OrderResult orderResult = new OrderResult();
                orderResult.Success = false;
                orderResult.Message = exception.ToString();
                return orderResult;
            }
        } // SetOrderStatus

        /// <summary>
        /// Update a shipment.
        /// </summary>
        ///
        /// <param name="update">
        /// Package update.
        /// </param>
        ///
        /// <returns>
        /// OPTIONAL message.
        /// </returns>
        ///
        [WebMethod(Description="Record package information.")]
        public override UpdateResult UpdatePackage(Update update)
        {
            try
            {
                // A null update yields null rather than a failed UpdateResult. The ID checks that
                // follow run only when an update object is present.
                if (update == null)
                {
                    return null;
                }
                else
                if (string.IsNullOrEmpty(update.OrderId))
                {
                    throw new System.ApplicationException(
                        "Invalid order ID.");
                }
                else
                if (string.IsNullOrEmpty(update.PackageId))
                {
                    throw new System.ApplicationException(
                        "Invalid package ID.");
                } // if

                // UpdatePackageInStore locates the shipment, and BuildUpdateResult applies and
                // saves the changes. A failed save there already returns its own failed
                // UpdateResult, so these catch branches handle lookup errors and anything
                // unexpected.
                return UpdatePackageInStore(update);
            }
            catch (System.ApplicationException exception)
            {
                UpdateResult updateResult = new UpdateResult();
                updateResult.Success = false;
                updateResult.Message = exception.Message;
                return updateResult;
            }
            catch (System.Exception exception)
            {
                UpdateResult updateResult = new UpdateResult();
                updateResult.Success = false;
                updateResult.Message = exception.ToString();
                return updateResult;
            } // try catch
        } // UpdatePackage

        #endregion Shipping Agent Interface

        #region Commerce Server 2007 Methods

        /// <summary>
        /// Get NEW orders from a CS2007 store.
        /// </summary>
        ///
        /// <param name="orderStatusList">
        /// List of allowable order statuses.
        /// </param>
        ///
        /// <param name="pageKey">
        /// Paging key obtained as a result of the previous call to GetNewOrders
        /// or null to get the first page.
        /// </param>
        ///
        /// <param name="maxCount">
        /// Maximum number of orders to retrieve.
        /// </param>
        ///
        /// <returns>
        /// New orders from the CS2007 store.
        /// </returns>
        ///
        private static OrderPage GetNewAndUpdatedOrdersFromStore(string orderStatusList, string pageKey, int maxCount)
        {
            // Searches purchase orders that are new today or changed since the previous page,
            // optionally limited to a set of statuses, and expands each matching purchase order
            // into one order ID per order form. The clause factory is built from the purchase
            // order properties that are searchable in the current UI culture.
            PurchaseOrderManager purchaseOrderManager = OrderManagementContext.PurchaseOrderManager;
            System.Data.DataSet searchProperties = purchaseOrderManager.GetSearchableProperties(CultureInfo.CurrentUICulture.ToString());
            SearchClauseFactory searchClauseFactory = purchaseOrderManager.GetSearchClauseFactory(searchProperties, "PurchaseOrder");

            SearchClause searchClause;
            long pageKeyLong;
            // Without a key, the first page covers purchase orders created on or after midnight of
            // the current local day (DateTime.Today). Orders created earlier and modified today
            // are not part of it.
            if (string.IsNullOrEmpty(pageKey))
            {
                searchClause = searchClauseFactory.CreateClause(ExplicitComparisonOperator.OnOrAfter, "Created", System.DateTime.Today);
            }
            else
            {
                // A later page's key is the Int64 produced by DateTime.ToBinary on the previous
                // page, and anything that does not parse is rejected with a message naming the
                // key. FromBinary restores the date with its Kind, and the clause asks for
                // LastModified strictly after it, so the previous page's last record is not
                // returned again.
                if (!System.Int64.TryParse(pageKey, out pageKeyLong))
                {
                    throw new System.ApplicationException(
                        string.Format("Invalid paging key '{0}'.", pageKey));
                } // if

                searchClause = searchClauseFactory.CreateClause(ExplicitComparisonOperator.After,
                    "LastModified", System.DateTime.FromBinary(pageKeyLong));
            } // if

            // Statuses may be separated by semicolons or commas, and blank entries are dropped.
            // The statuses are OR-ed together and the result is AND-ed with the date clause. For
            // example, "New;Released" gives (date clause) AND (Status = New OR Status = Released).
            if (!string.IsNullOrEmpty(orderStatusList))
            {
                string[] orderStatuses = orderStatusList.Split(new char[] {';', ','}, System.StringSplitOptions.RemoveEmptyEntries);
                SearchClause orderStatusClause = searchClauseFactory.CreateClause(
                    ExplicitComparisonOperator.Equal, "Status", orderStatuses[0]);

                for (int orderStatusIndex = 1; orderStatusIndex < orderStatuses.Length; orderStatusIndex++)
                {
                    orderStatusClause = searchClauseFactory.UnionClauses(orderStatusClause,
                        searchClauseFactory.CreateClause(ExplicitComparisonOperator.Equal, "Status", orderStatuses[orderStatusIndex]));
                } // for

                searchClause = searchClauseFactory.IntersectClauses(searchClause, orderStatusClause);
            } // if

            // Results are sorted by LastModified ascending and capped at maxCount purchase orders.
            // Only the three columns the loop reads are requested.
            SearchOptions searchOptions = new SearchOptions();
            searchOptions.PropertiesToReturn = "OrderGroupId,SoldToId,LastModified";
            searchOptions.NumberOfRecordsToReturn = maxCount;
            searchOptions.SortDescending = false;
            searchOptions.SortProperties = "LastModified";

            List<string> orders = new List<string>();
            // Overwritten by every row. Because rows arrive in ascending LastModified order, it
            // ends as the newest modification time on the page, which becomes the next key. The
            // UtcNow start value never becomes a key: with no rows, orders stays empty and the
            // method returns null.
            System.DateTime latestDate = System.DateTime.UtcNow;

            int found;
            int purchaseOrderCount = 0;
            using (System.Data.DataSet purchaseOrdersDataSet =
                purchaseOrderManager.SearchPurchaseOrders(searchClause, searchOptions, out found))
            {
                foreach (System.Data.DataRow purchaseOrdersRow in purchaseOrdersDataSet.Tables["PurchaseOrders"].Rows)
                {
                    // Each row only identifies the purchase order, and the full object is loaded
                    // to enumerate its order forms. A purchase order with several forms therefore
                    // adds several IDs but counts once toward purchaseOrderCount.
                    System.Guid soldToId = (System.Guid)purchaseOrdersRow["SoldToId"];
                    System.Guid orderGroupId = (System.Guid)purchaseOrdersRow["OrderGroupId"];
                    latestDate = (System.DateTime)purchaseOrdersRow["LastModified"];
                    PurchaseOrder purchaseOrder = OrderContext.GetPurchaseOrder(soldToId, orderGroupId);
                    purchaseOrderCount++;

                    foreach (OrderForm orderForm in purchaseOrder.OrderForms)
                    {
                        orders.Add(BuildOrderId(orderForm));
                    } // foreach
                } // foreach
            } // using

            // An empty page is reported as null, not as an OrderPage with no orders; this also
            // happens when matching purchase orders have no forms.
            if (orders.Count == 0)
            {
                return null;
            } // if

            OrderPage orderPage = new OrderPage();
            // The key is latestDate.ToBinary() written as a decimal integer string, the same form
            // the else branch above parses back with Int64.TryParse.
            orderPage.Key = latestDate.ToBinary().ToString();
            orderPage.Orders = orders.ToArray();
            // Remaining counts purchase orders, not order IDs. With found = 250 and maxCount =
            // 100, a full page leaves 150, even if those 100 purchase orders produced more than
            // 100 order IDs.
            orderPage.Remaining = found - purchaseOrderCount;
            return orderPage;
        } // GetNewAndUpdatedOrdersFromStore

        /// <summary>
        /// Get an order from a CS2007 store.
        /// </summary>
        ///
        /// <param name="orderId">
        /// ID of the order to retrieve.
        /// </param>
        ///
        /// <returns>
        /// Order retrieved on success, null on failure.
        /// </returns>
        ///
        protected static OrderResult GetOrderFromStore(string orderId)
        {
            // The order ID has the form SoldToId,OrderGroupId,OrderFormId, as written by
            // BuildOrderId. Fewer than three comma-separated parts are rejected, and parts beyond
            // the third are ignored.
            System.Guid userId, groupId, formId;
            try
            {
                string[] parts = orderId.Split(new char[] { ',' });
                if (parts.Length < 3)
                {
                    throw new System.ApplicationException("Invalid order ID.");
                }

                // Each part must be a GUID string. FormatException or OverflowException from the
                // Guid constructor is re-thrown below as the same "Invalid order ID."
                // ApplicationException, so callers see one plain message.
                userId = new System.Guid(parts[0]);
                groupId = new System.Guid(parts[1]);
                formId = new System.Guid(parts[2]);
            }
            catch (System.FormatException)
            {
                throw new System.ApplicationException("Invalid order ID.");
            }
            catch (System.OverflowException)
            {
                throw new System.ApplicationException("Invalid order ID.");
            }

            // The purchase order is looked up by both the user and the group ID, and a null result
            // becomes an ApplicationException.
            PurchaseOrder purchaseOrder = OrderContext.GetPurchaseOrder(userId, groupId);
            if (purchaseOrder == null)
            {
                throw new System.ApplicationException("Invalid user or purchase order ID.");
            }

            // IndexOf with the form GUID gives -1 when the purchase order has no such form, which
            // is turned into a named error before any indexing.
            int formIndex = purchaseOrder.OrderForms.IndexOf(formId);
            if (formIndex == -1)
            {
                throw new System.ApplicationException("Invalid order form ID.");
            }

            return BuildOrderResult(purchaseOrder.OrderForms[formIndex]);
        } // GetOrderFromStore

        /// <summary>
        /// Get orders from a CS2007 store within the specified range.
        /// </summary>
        ///
        /// <param name="startOrderNumber">
        /// Starting order number (can be null to not specify a starting order number).
        /// </param>
        ///
        /// <param name="endOrderNumber">
        /// Ending order number (can be null to not specify an ending order number).
        /// </param>
        ///
        /// <param name="startOrderDate">
        /// Starting order date (can be null to not specify a starting order date).
        /// </param>
        ///
        /// <param name="endOrderDate">
        /// Ending order date (can be null to not specify a ending order date).
        /// </param>
        ///
        /// <param name="orderStatusList">
        /// Acceptable order statuses.
        /// </param>
        ///
        /// <param name="paymentStatusList">
        /// Acceptable payment statuses.
        /// </param>
        ///
        /// <param name="pageKey">
        /// Paging key obtained as a result of the previous call to GetOrdersByRange
        /// or null to get the first page.
        /// </param>
        ///
        /// <param name="maxCount">
        /// Maximum number of orders to retrieve.
        /// </param>
        ///
        /// <returns>
        /// Page of orders that meet the specified range constraint.
        /// </returns>
        ///
        protected static OrderPage GetOrdersByRangeFromStore(
            string startOrderNumber,
            string endOrderNumber,
            System.Nullable<System.DateTime> startOrderDate,
            System.Nullable<System.DateTime> endOrderDate,
            string orderStatusList,
            string paymentStatusList,
            string pageKey,
            int maxCount)
        {
            // Builds an AND of whichever number, date, status and paging constraints are given.
            // Each block starts the clause while it is still null, or otherwise intersects with
            // it, so any subset of criteria can be supplied.
            PurchaseOrderManager purchaseOrderManager = OrderManagementContext.PurchaseOrderManager;
            System.Data.DataSet searchProperties = purchaseOrderManager.GetSearchableProperties(CultureInfo.CurrentUICulture.ToString());
            SearchClauseFactory searchClauseFactory = purchaseOrderManager.GetSearchClauseFactory(searchProperties, "PurchaseOrder");

            SearchClause searchClause = null;
            if (!string.IsNullOrEmpty(startOrderNumber))
            {
                // The start bound is inclusive: TrackingNumber greater than the start OR equal to
                // it.
                SearchClause startAscii
                    = searchClauseFactory.CreateClause(ExplicitComparisonOperator.GreaterThan,
                    "TrackingNumber", startOrderNumber);
                SearchClause startUnicode
                    = searchClauseFactory.CreateClause(ExplicitComparisonOperator.Equal,
                    "TrackingNumber", startOrderNumber);
                searchClause = searchClauseFactory.UnionClauses(startAscii, startUnicode);
            } // if

            if (!string.IsNullOrEmpty(endOrderNumber))
            {
                // The end bound is likewise inclusive, LessThan OR Equal. With start 1000 and end
                // 1999, both 1000 and 1999 themselves are returned.
                SearchClause endAscii
                    = searchClauseFactory.CreateClause(ExplicitComparisonOperator.LessThan,
                    "TrackingNumber", endOrderNumber);
                SearchClause endUnicode
                    = searchClauseFactory.CreateClause(ExplicitComparisonOperator.Equal,
                    "TrackingNumber", endOrderNumber);
                SearchClause end = searchClauseFactory.UnionClauses(endAscii, endUnicode);
                searchClause = (searchClause == null ? end : searchClauseFactory.IntersectClauses(searchClause, end));
            } // if

            // Date bounds apply to the Created property and are inclusive on both ends: OnOrAfter
            // for the start and OnOrBefore for the end.
            if (startOrderDate != null)
            {
                SearchClause startDateClause = searchClauseFactory.CreateClause(ExplicitComparisonOperator.OnOrAfter,
                    "Created", startOrderDate.Value);
                searchClause = (searchClause == null ? startDateClause :
                    searchClauseFactory.IntersectClauses(searchClause, startDateClause));
            } // if

            if (endOrderDate != null)
            {
                SearchClause endDateClause = searchClauseFactory.CreateClause(ExplicitComparisonOperator.OnOrBefore,
                    "Created", endOrderDate.Value);
                searchClause = (searchClause == null ? endDateClause :
                    searchClauseFactory.IntersectClauses(searchClause, endDateClause));
            } // if

            // Same status parsing as in GetNewAndUpdatedOrdersFromStore: split on ';' or ',', with
            // blanks removed. The statuses are OR-ed and then intersected with the other criteria.
            if (!string.IsNullOrEmpty(orderStatusList))
            {
                string[] orderStatuses = orderStatusList.Split(new char[] {';', ','}, System.StringSplitOptions.RemoveEmptyEntries);
                SearchClause orderStatusClause = searchClauseFactory.CreateClause(
                    ExplicitComparisonOperator.Equal, "Status", orderStatuses[0]);

                for (int orderStatusIndex = 1; orderStatusIndex < orderStatuses.Length; orderStatusIndex++)
                {
                    orderStatusClause = searchClauseFactory.UnionClauses(orderStatusClause,
                        searchClauseFactory.CreateClause(ExplicitComparisonOperator.Equal, "Status", orderStatuses[orderStatusIndex]));
                } // for

                searchClause = (searchClause == null ? orderStatusClause :
                    searchClauseFactory.IntersectClauses(searchClause, orderStatusClause));
            } // if

            // For later pages the key is the last tracking number of the previous page.
            // GreaterThan excludes it, so the next page continues just after it in TrackingNumber
            // order.
            if (!string.IsNullOrEmpty(pageKey))
            {
                SearchClause pageKeyClause = searchClauseFactory.CreateClause(ExplicitComparisonOperator.GreaterThan,
                    "TrackingNumber", pageKey);
                searchClause = (searchClause == null) ? pageKeyClause :
                    searchClauseFactory.IntersectClauses(searchClause, pageKeyClause);
            } // if

            // The ascending TrackingNumber sort is what makes the tracking-number page key line up
            // with the order of results. Only the two ID columns are requested because each
            // purchase order is loaded in full below.
            SearchOptions searchOptions = new SearchOptions();
            searchOptions.PropertiesToReturn = "OrderGroupId,SoldToId";
            searchOptions.NumberOfRecordsToReturn = maxCount;
            searchOptions.SortDescending = false;
            searchOptions.SortProperties = "TrackingNumber";

            List<string> orders = new List<string>();
            string lastTrackingNumber = null;
            int found;
            int purchaseOrderCount = 0;
            using (System.Data.DataSet purchaseOrdersDataSet =
                purchaseOrderManager.SearchPurchaseOrders(searchClause, searchOptions, out found))
            {
                foreach (System.Data.DataRow purchaseOrdersRow in purchaseOrdersDataSet.Tables["PurchaseOrders"].Rows)
                {
                    System.Guid soldToId = (System.Guid)purchaseOrdersRow["SoldToId"];
                    System.Guid orderGroupId = (System.Guid)purchaseOrdersRow["OrderGroupId"];
                    PurchaseOrder purchaseOrder = OrderContext.GetPurchaseOrder(soldToId, orderGroupId);
                    purchaseOrderCount++;
                    // Overwritten per row and taken from the loaded purchase order, so after the
                    // loop it holds the tracking number of the last, highest-sorted purchase
                    // order, which becomes the next page's key.
                    lastTrackingNumber = purchaseOrder.TrackingNumber;

                    foreach (OrderForm orderForm in purchaseOrder.OrderForms)
                    {
                        orders.Add(BuildOrderId(orderForm));
                    } // foreach
                } // foreach
            } // using

            if (orders.Count == 0)
            {
                return null;
            } // if

            OrderPage orderPage = new OrderPage();
            // Remaining again counts purchase orders: found minus those read on this page.
            orderPage.Key = lastTrackingNumber;
            orderPage.Orders = orders.ToArray();
            orderPage.Remaining = found - purchaseOrderCount;
            return orderPage;
        } // GetOrdersByRangeFromStore

        /// <summary>
        /// Get a package from a CS2007 store.
        /// </summary>
        ///
        /// <param name="orderId">
        /// ID of the order containing the package.
        /// </param>
        ///
        /// <param name="packageId">
        /// ID of the package to retrieve.
        /// </param>
        ///
        /// <returns>
        /// Package retrieved on success, null on failure.
        /// </returns>
        ///
        protected static PackageResult GetPackageFromStore(string orderId, string packageId)
        {
            // Parses the order ID exactly as GetOrderFromStore does, then the package ID, which is
            // the shipment GUID that BuildPackageResult writes as PackageId.
            System.Guid userId, groupId, formId;
            try
            {
                string[] parts = orderId.Split(new char[] { ',' });
                if (parts.Length < 3)
                {
                    throw new System.ApplicationException("Invalid order ID.");
                }

                userId = new System.Guid(parts[0]);
                groupId = new System.Guid(parts[1]);
                formId = new System.Guid(parts[2]);
            }
            catch (System.FormatException)
            {
                throw new System.ApplicationException("Invalid order ID.");
            }
            catch (System.OverflowException)
            {
                throw new System.ApplicationException("Invalid order ID.");
            }

            System.Guid shipmentId;
            try
            {
                shipmentId = new System.Guid(packageId);
            }
            catch (System.FormatException)
            {
                throw new System.ApplicationException("Invalid package ID.");
            }
            catch (System.OverflowException)
            {
                throw new System.ApplicationException("Invalid package ID.");
            }

            // The lookup descends from purchase order to order form to shipment. Each miss raises
            // its own ApplicationException, so the message names the level that was not found.
            PurchaseOrder purchaseOrder = OrderContext.GetPurchaseOrder(userId, groupId);
            if (purchaseOrder == null)
            {
                throw new System.ApplicationException("Invalid user or purchase order ID.");
            }

            int formIndex = purchaseOrder.OrderForms.IndexOf(formId);
            if (formIndex == -1)
            {
                throw new System.ApplicationException("Invalid order form ID.");
            }

            OrderForm orderForm = purchaseOrder.OrderForms[formIndex];
            int shipmentIndex = orderForm.Shipments.IndexOf(shipmentId);
            if (shipmentIndex == -1)
            {
                throw new System.ApplicationException("Invalid shipment ID.");
            }

            return BuildPackageResult(orderForm.Shipments[shipmentIndex]);
        } // GetPackageFromStore

        /// <summary>
        /// Get OPTIONAL shipping rate providers from a store.
        /// </summary>
        ///
        /// <returns>
        /// OPTIONAL shipping rate providers.
        /// </returns>
        ///
        protected static RateProvider[] GetRateProvidersFromStore()
        {
            // Groups shipping methods by their description, which serves as the rate provider
            // name, and lists each method's name as a rate option under it. Methods with an empty
            // description are skipped, and a repeated method name under one provider is kept once.
            // For example, methods Ground and Air both described as Parcel give one provider,
            // Parcel, with options Ground and Air.
            Dictionary<string, List<string>> rateProviders =
                new Dictionary<string, List<string>>();
            foreach (ShippingMethod shipMethod in OrderManagementContext.ShippingMethodManager.ShippingMethods)
            {
                string rateProviderName = shipMethod.GetDescription();
                if (!string.IsNullOrEmpty(rateProviderName))
                {
                    if (!rateProviders.ContainsKey(rateProviderName))
                    {
                        rateProviders.Add(rateProviderName, new List<string>());
                    } // if

                    List<string> rateOptions = rateProviders[rateProviderName];
                    string rateOptionName = shipMethod.GetShippingMethodName();
                    if (!rateOptions.Contains(rateOptionName))
                    {
                        rateOptions.Add(rateOptionName);
                    } // if
                } // if
            } // foreach

            List<RateProvider> rateProviderList = new List<RateProvider>();
            foreach (KeyValuePair<string, List<string>> rateProviderItem in rateProviders)
            {
                RateProvider rateProvider = new RateProvider();
                rateProvider.Name = rateProviderItem.Key;
                rateProvider.RateOptions = rateProviderItem.Value.ToArray();
                rateProviderList.Add(rateProvider);
            } // foreach

            // No qualifying methods gives null rather than an empty array. Providers appear in the
            // dictionary's enumeration order.
            return (rateProviderList.Count == 0) ? null : rateProviderList.ToArray();
        } // GetRateProvidersFromStore

        /// <summary>
        /// Get OPTIONAL package tracking providers from a store.
        /// </summary>
        ///
        /// <returns>
        /// OPTIONAL package tracking providers.
        /// </returns>
        ///
        protected static TrackingProvider[] GetTrackingProvidersFromStore()
        {
            // Returns null, and packages built here also leave TrackingProviderId and
            // TrackingProviderName null.
            return null;
        } // GetTrackingProvidersFromStore

        /// <summary>
        /// Set the status of an order in a CS2007 store.
        /// </summary>
        ///
        /// <param name="orderId">
        /// ID of the order whose status should be changed.
        /// </param>
        ///
        /// <param name="orderStatusId">
        /// ID of the new order status.
        /// </param>
        ///
        /// <returns>
        /// Order with new status on success, null on failure.
        /// </returns>
        ///
        protected OrderResult SetOrderStatusInStore(string orderId, string orderStatusId)
        {
            // Parses the composite order ID the same way GetOrderFromStore does, including mapping
            // GUID parse errors to "Invalid order ID.".
            System.Guid userId, groupId, formId;
            try
            {
                string[] parts = orderId.Split(new char[] { ',' });
                if (parts.Length < 3)
                {
                    throw new System.ApplicationException("Invalid order ID.");
                }

                userId = new System.Guid(parts[0]);
                groupId = new System.Guid(parts[1]);
                formId = new System.Guid(parts[2]);
            }
            catch (System.FormatException)
            {
                throw new System.ApplicationException("Invalid order ID.");
            }
            catch (System.OverflowException)
            {
                throw new System.ApplicationException("Invalid order ID.");
            }

            PurchaseOrder purchaseOrder = OrderContext.GetPurchaseOrder(userId, groupId);
            if (purchaseOrder == null)
            {
                throw new System.ApplicationException("Invalid user or purchase order ID.");
            }

            int formIndex = purchaseOrder.OrderForms.IndexOf(formId);

            if (formIndex == -1)
            {
                throw new System.ApplicationException("Invalid order form ID.");
            }

            OrderForm orderForm = purchaseOrder.OrderForms[formIndex];
            // Status lives on the parent order group, so setting it through one order form changes
            // it for every form of the same purchase order. The value is stored as given and is
            // not checked against GetOrderStatuses.
            orderForm.ParentOrderGroup.Status = orderStatusId;
            // Save is called with the configured ApplicationId. Any exception is wrapped in an
            // ApplicationException that keeps the original as inner exception, so SetOrderStatus
            // reports "Cannot change order status." as its message.
            try
            {
                ((PurchaseOrder)orderForm.ParentOrderGroup).Save(ShippingAgentConfig.ApplicationId);
            }
            catch (System.Exception exception)
            {
                throw new System.ApplicationException("Cannot change order status.", exception);
            } // try catch

            // The returned order is rebuilt from the in-memory form after the save, so it already
            // shows the new status.
            return BuildOrderResult(orderForm);
        } // SetOrderStatusInStore

        /// <summary>
        /// Update a shipment in a CS2007 store.
        /// </summary>
        ///
        /// <param name="update">
        /// Package update.
        /// </param>
        ///
        /// <returns>
        /// Data from updated package.
        /// </returns>
        ///
        protected static UpdateResult UpdatePackageInStore(Update update)
        {
            // Resolves the order and shipment named in the update with the same ID parsing and
            // lookups as GetPackageFromStore; nothing is changed until BuildUpdateResult runs.
            System.Guid userId, groupId, formId;
            try
            {
                string[] parts = update.OrderId.Split(new char[] { ',' });
                if (parts.Length < 3)
                {
                    throw new System.ApplicationException("Invalid order ID.");
                }

                userId = new System.Guid(parts[0]);
                groupId = new System.Guid(parts[1]);
                formId = new System.Guid(parts[2]);
            }
            catch (System.FormatException)
            {
                throw new System.ApplicationException("Invalid order ID.");
            }
            catch (System.OverflowException)
            {
                throw new System.ApplicationException("Invalid order ID.");
            }

            System.Guid shipmentId;
            try
            {
                shipmentId = new System.Guid(update.PackageId);
            }
            catch (System.FormatException)
            {
                throw new System.ApplicationException("Invalid package ID.");
            }
            catch (System.OverflowException)
            {
                throw new System.ApplicationException("Invalid package ID.");
            }

            PurchaseOrder purchaseOrder = OrderContext.GetPurchaseOrder(userId, groupId);
            if (purchaseOrder == null)
            {
                throw new System.ApplicationException("Invalid user or purchase order ID.");
            }

            int formIndex = purchaseOrder.OrderForms.IndexOf(formId);
            if (formIndex == -1)
            {
                throw new System.ApplicationException("Invalid order form ID.");
            }

            OrderForm orderForm = purchaseOrder.OrderForms[formIndex];
            int shipmentIndex = orderForm.Shipments.IndexOf(shipmentId);
            if (shipmentIndex == -1)
            {
                throw new System.ApplicationException("Invalid shipment ID.");
            }

            // BuildUpdateResult makes the changes and saves through the shipment's parent purchase
            // order.
            return BuildUpdateResult(update, orderForm.Shipments[shipmentIndex]);
        } // UpdatePackageInStore

        #endregion Commerce Server 2007 Methods

        #region Support Methods

        /// <summary>
        /// Check to see if two CS2007 addresses have exactly the same values.
        /// </summary>
        ///
        /// <param name="csAddress">
        /// CS address.
        /// </param>
        ///
        /// <param name="shippingAddress">
        /// Shipping address.
        /// </param>
        ///
        /// <returns>
        /// TRUE if the addresses are the same.
        /// </returns>
        ///
        private static bool AddressesAreEqual(Microsoft.CommerceServer.Runtime.Orders.OrderAddress csAddress, ShippingAddress shippingAddress)
        {
            // Compares the same address fields that BuildUpdateResult can overwrite, passing
            // StringComparison.CurrentCulture, a case-sensitive mode. A change in letter case
            // alone therefore makes the addresses differ. The first mismatch returns false without
            // checking the remaining fields.
            if (!ShippingAgentHelper.StringsAreEqual(csAddress.City, shippingAddress.City, StringComparison.CurrentCulture))
            {
                return false;
            }

            if (!ShippingAgentHelper.StringsAreEqual(csAddress.CountryCode, shippingAddress.Country, StringComparison.CurrentCulture))
            {
                return false;
            }

            if (!ShippingAgentHelper.StringsAreEqual(csAddress.DaytimePhoneNumber, shippingAddress.Phone, StringComparison.CurrentCulture))
            {
                return false;
            }

            if (!ShippingAgentHelper.StringsAreEqual(csAddress.Email, shippingAddress.Email, StringComparison.CurrentCulture))
            {
                return false;
            }

            if (!ShippingAgentHelper.StringsAreEqual(csAddress.FaxNumber, shippingAddress.Fax, StringComparison.CurrentCulture))
            {
                return false;
            }

            if (!ShippingAgentHelper.StringsAreEqual(csAddress.FirstName, shippingAddress.FirstName, StringComparison.CurrentCulture))
            {
                return false;
            }

            if (!ShippingAgentHelper.StringsAreEqual(csAddress.LastName, shippingAddress.LastName, StringComparison.CurrentCulture))
            {
                return false;
            }

            if (!ShippingAgentHelper.StringsAreEqual(csAddress.Line1, shippingAddress.Line1, StringComparison.CurrentCulture))
            {
                return false;
            }

            if (!ShippingAgentHelper.StringsAreEqual(csAddress.Line2, shippingAddress.Line2, StringComparison.CurrentCulture))
            {
                return false;
            }

            if (!ShippingAgentHelper.StringsAreEqual(csAddress.Organization, shippingAddress.Company, StringComparison.CurrentCulture))
            {
                return false;
            }

            if (!ShippingAgentHelper.StringsAreEqual(csAddress.PostalCode, shippingAddress.PostalCode, StringComparison.CurrentCulture))
            {
                return false;
            }

            if (!ShippingAgentHelper.StringsAreEqual(csAddress.RegionCode, shippingAddress.Region, StringComparison.CurrentCulture))
            {
                return false;
            }

            // The residential flag is read from a weakly typed address property named in
            // configuration, with false as the fallback passed to ConvertToBoolean, and is
            // compared with the incoming flag last.
            bool residential = ShippingAgentHelper.ConvertToBoolean(
                csAddress[ShippingAgentConfig.OrderAddressProperties.Residential], false);
            return residential == shippingAddress.Residential;
        } // AddressesAreEqual

        /// <summary>
        /// Convert a CS2007 order address to a Shipping Agent order address.
        /// </summary>
        ///
        /// <param name="csAddress">
        /// CS2007 order address.
        /// </param>
        ///
        /// <param name="email">
        /// Email address, or null to use the CS address email.
        /// </param>
        ///
        /// <returns>
        /// Address.
        /// </returns>
        ///
        private static Address BuildAddress(Microsoft.CommerceServer.Runtime.Orders.OrderAddress csAddress, string email)
        {
            // AddressId carries the Commerce Server address key, and each text field goes through
            // StringOrNull. Email is taken only from the email argument, not from csAddress, and
            // both calls in BuildOrderResult pass null.
            Address address = new Address();
            address.AddressId = csAddress.OrderAddressId;
            address.City = ShippingAgentHelper.StringOrNull(csAddress.City);
            address.Company = ShippingAgentHelper.StringOrNull(csAddress.Organization);
            address.Country = ShippingAgentHelper.StringOrNull(csAddress.CountryCode);
            address.Email = ShippingAgentHelper.StringOrNull(email);
            address.Fax = ShippingAgentHelper.StringOrNull(csAddress.FaxNumber);
            address.FirstName = ShippingAgentHelper.StringOrNull(csAddress.FirstName);
            address.LastName = ShippingAgentHelper.StringOrNull(csAddress.LastName);
            address.Line1 = ShippingAgentHelper.StringOrNull(csAddress.Line1);
            address.Line2 = ShippingAgentHelper.StringOrNull(csAddress.Line2);
            address.Phone = ShippingAgentHelper.StringOrNull(csAddress.DaytimePhoneNumber);
            address.PostalCode = ShippingAgentHelper.StringOrNull(csAddress.PostalCode);
            address.Region = ShippingAgentHelper.StringOrNull(csAddress.RegionCode);
            return address;
        } // BuildAddress

        /// <summary>
        /// Convert a CS2007 order to a Shipping Agent customer.
        /// </summary>
        ///
        /// <param name="csUserId">
        /// CS2007 user ID.
        /// </param>
        ///
        /// <returns>
        /// Customer.
        /// </returns>
        ///
        private static Customer BuildCustomer(System.Guid csUserId)
        {
            // The profile key is the user GUID in "B" format, wrapped in braces, while CustomerId
            // below uses the default hyphenated form without braces. A missing profile gives a
            // null customer instead of an error.
            Microsoft.CommerceServer.Runtime.Profiles.Profile profile = ProfileContext.GetProfile(csUserId.ToString("B"), "UserObject");
            if (profile == null)
            {
                return null;
            }

            Customer customer = new Customer();
            customer.CustomerId = csUserId.ToString();
            // Email and names come from the GeneralInfo property group, with each value cast
            // directly to string.
            customer.Email = (string)profile.PropertyGroups["GeneralInfo"]["email_address"].Value;
            customer.FirstName = (string)profile.PropertyGroups["GeneralInfo"]["first_name"].Value;
            customer.LastName = (string)profile.PropertyGroups["GeneralInfo"]["last_name"].Value;
            return customer;
        } // BuildCustomer

        /// <summary>
        /// Determine the insurance value of the shippable items in a CS2007 shipment.
        /// </summary>
        ///
        /// <param name="csItems">
        /// Pertint items to consider.
        /// </param>
        ///
        /// <returns>
        /// Insurance value.
        /// </returns>
        ///
        private static decimal BuildInsuranceValue(IEnumerable<LineItem> csItems)
        {
            // Sums Quantity × PlacedPrice over shippable lines. A line counts as shippable unless
            // its configured Shippable property converts to false, because true is the fallback
            // passed in. Example: 2 × 10.00 on a shippable line plus 1 × 5.00 on a line marked not
            // shippable gives 20.00.
            decimal insuranceValue = 0M;
            foreach (LineItem csItem in csItems)
            {
                bool shippable = ShippingAgentHelper.ConvertToBoolean(
                    csItem[ShippingAgentConfig.LineItemProperties.Shippable], true);

                if (shippable)
                {
                    insuranceValue += (csItem.Quantity * csItem.PlacedPrice);
                } // if
            } // foreach

            return insuranceValue;
        } // BuildInsuranceValue

        /// <summary>
        /// Convert a CS2007 line item to a Shipping Agent item result.
        /// </summary>
        ///
        /// <param name="csItem">
        /// CS2007 line item.
        /// </param>
        ///
        /// <returns>
        /// Item result.
        /// </returns>
        ///
        private static ItemResult BuildItemResult(LineItem csItem)
        {
            // Maps one line item: LineTotal is Quantity × PlacedPrice (3 × 4.50 gives 13.50), and
            // Quantity is converted to double. Weight and Shippable come from configured weakly
            // typed properties. Inventory is read via BuildProductInventory for each line
            // converted, so an inventory lookup happens per line when an inventory system exists.
            ItemResult itemResult = new ItemResult();
            itemResult.Item = new Item()
                              {
                                  Code = ShippingAgentHelper.StringOrNull(csItem.ProductId),
                                  Inventory = BuildProductInventory(csItem),
                                  ItemId = csItem.LineItemId.ToString(),
                                  LineTotal = csItem.Quantity * csItem.PlacedPrice,
                                  Manufacturer = null,
                                  Name = ShippingAgentHelper.StringOrNull(csItem.DisplayName),
                                  Price = csItem.PlacedPrice,
                                  Quantity = System.Convert.ToDouble(csItem.Quantity),
                                  Shippable = ShippingAgentHelper.ConvertToBoolean(
                                  csItem[ShippingAgentConfig.LineItemProperties.Shippable], true),
                                  Vendor = null,
                                  Weight = ShippingAgentHelper.ConvertToDouble(csItem[ShippingAgentConfig.LineItemProperties.Weight])
                              } ;
            itemResult.Success = true;
            return itemResult;
        } // BuildItemResult

        /// <summary>
        /// Convert a CS2007 discount to a Shipping Agent item result.
        /// </summary>
        ///
        /// <param name="csDiscount">
        /// CS2007 discount.
        /// </param>
        ///
        /// <param name="csDiscountType">
        /// CS2007 type.
        /// </param>
        ///
        /// <returns>
        /// Item result.
        /// </returns>
        ///
        private static ItemResult BuildItemResult(DiscountApplicationRecord csDiscount, string csDiscountType)
        {
            // Turns a discount application into a negative, non-shippable pseudo-item, so summing
            // LineTotal over the items nets out discounts. A DiscountAmount of 5.00 becomes a
            // Price and LineTotal of -5.00 with Quantity 1. Code is Coupon when the discount came
            // with a promo code, and Discount otherwise.
            ItemResult itemResult = new ItemResult();
            itemResult.Item = new Item()
                              {
                                  Code = (string.IsNullOrEmpty(csDiscount.PromoCode) ? "Discount" : "Coupon"),
                                  ItemId = BuildItemId(csDiscount.LineItemId, csDiscount.DiscountId, csDiscountType),
                                  LineTotal = -csDiscount.DiscountAmount,
                                  Name = csDiscount.BasketDisplayMessage,
                                  Price = -csDiscount.DiscountAmount,
                                  Quantity = 1,
                                  Shippable = false
                              } ;
            itemResult.Success = true;
            return itemResult;
        } // BuildItemResult

        /// <summary>
        /// Build item ID from related CS2007 values.
        /// </summary>
        ///
        /// <param name="csLineItemId">
        /// CS2007 line item ID.
        /// </param>
        ///
        /// <param name="csDiscountId">
        /// CS2007 discount ID.
        /// </param>
        ///
        /// <param name="csDiscountType">
        /// Discount type.
        /// </param>
        ///
        /// <returns>
        /// Augmented item ID.
        /// </returns>
        ///
        private static string BuildItemId(System.Guid csLineItemId, int csDiscountId, string csDiscountType)
        {
            // Joins the line item GUID, discount ID and type with commas, for example "<line
            // guid>,7,Line Discount". A discount row's ID therefore differs from its line item's
            // plain GUID ID, and item-level and order-level entries for one discount stay apart.
            return string.Format(
                "{0},{1},{2}", csLineItemId, csDiscountId, csDiscountType);
        } // BuildItemId

        /// <summary>
        /// Convert an collection of CS2007 line items to Shipping Agent item results.
        /// </summary>
        ///
        /// <param name="csLineItems">
        /// CS2007 line items.
        /// </param>
        ///
        /// <returns>
        /// Item results.
        /// </returns>
        ///
        private static ItemResult[] BuildItemResults(Microsoft.CommerceServer.Runtime.Orders.LineItemCollection csLineItems)
        {
            // Copies the Commerce Server collection into a List<LineItem> so it can go to the
            // IEnumerable overload, which BuildPackageResult also uses with the subset of lines in
            // one shipment.
            List<LineItem> lineItems = new List<LineItem>();
            foreach (LineItem csLineItem in csLineItems)
            {
                lineItems.Add(csLineItem);
            } // foreach

            return BuildItemResults(lineItems);
        } // BuildItemResults

        /// <summary>
        /// convert a list of CS2007 line items to Shipping Agent items results.
        /// </summary>
        ///
        /// <param name="csLineItems">
        /// CS2007 line items.
        /// </param>
        ///
        /// <returns>
        /// Item results.
        /// </returns>
        ///
        private static ItemResult[] BuildItemResults(IEnumerable<LineItem> csLineItems)
        {
            // Each line is followed by its item-level discount entries and then its order-level
            // ones, so discounts appear directly under the line they were applied to. No lines
            // gives null, not an empty array.
            List<ItemResult> itemResults = new List<ItemResult>();
            foreach (LineItem csLineItem in csLineItems)
            {
                itemResults.Add(BuildItemResult(csLineItem));

                foreach (DiscountApplicationRecord item in csLineItem.ItemLevelDiscountsApplied)
                {
                    itemResults.Add(BuildItemResult(item, ITEM_DISCOUNT_NAME));
                } // foreach

                foreach (DiscountApplicationRecord item in csLineItem.OrderLevelDiscountsApplied)
                {
                    itemResults.Add(BuildItemResult(item, ORDER_DISCOUNT_NAME));
                } // foreach
            } // foreach

            return (itemResults.Count == 0) ? null : itemResults.ToArray();
        } // BuildItemResults

        /// <summary>
        /// Convert a CS2007 order form to a Shipping Agent order result.
        /// </summary>
        ///
        /// <param name="csOrderForm">
        /// CS2007 order form.
        /// </param>
        ///
        /// <returns>
        /// Order result.
        /// </returns>
        ///
        private static OrderResult BuildOrderResult(OrderForm csOrderForm)
        {
            // The Order is created and given its ID before the try block. Even when a later
            // conversion fails, the result still carries the order with whatever fields were
            // filled by then.
            Order order = new Order();
            Microsoft.CommerceServer.Runtime.Orders.OrderAddressCollection csAddresses = csOrderForm.ParentOrderGroup.Addresses;

            order.OrderId = BuildOrderId(csOrderForm);

            try
            {
                // The billing address comes from the first payment's BillingAddressId when the
                // form has payments, and otherwise from the order group's sold-to address.
                order.BillingAddress = csOrderForm.Payments.Count > 0 ? BuildAddress(
                    csAddresses[csOrderForm.Payments[0].BillingAddressId], null) : BuildAddress(
                    csAddresses[csOrderForm.ParentOrderGroup.SoldToAddressId], null);
                order.Charges = BuildOrderCharges(csOrderForm);
                order.Customer = BuildCustomer(csOrderForm.ParentOrderGroup.SoldToId);
                order.CustomerUrl = null;
                order.Items = BuildItemResults(csOrderForm.LineItems);
                order.LastUpdated = csOrderForm.LastModified;
                order.MerchantUrl = null;
                order.OrderDate = csOrderForm.Created;
                order.OrderNumber = BuildOrderNumber(csOrderForm);
                // OrderStatus is the display form from SplitCompoundName, not the raw status ID
                // that SetOrderStatus accepts.
                order.OrderStatus = ShippingAgentHelper.SplitCompoundName(
                    csOrderForm.ParentOrderGroup.Status);
                order.OrderTotal = csOrderForm.Total;
                order.Packages = BuildPackageResults(csOrderForm);
                order.Payments = BuildPayments(csOrderForm);
                // Must stay after the OrderTotal and Payments assignments, because
                // BuildOrderPaymentStatus reads both from the order object, not from the form.
                order.PaymentStatus = BuildOrderPaymentStatus(order);
                order.ShippingStatus = BuildOrderShippingStatus(csOrderForm);

                OrderResult orderResult = new OrderResult();
                orderResult.Success = true;
                orderResult.Order = order;
                return orderResult;
            }
            catch (System.ApplicationException exception)
            {
                // Conversion errors produce Success false with the partly built order attached. An
                // ApplicationException supplies its message; anything else supplies its full
                // ToString text.
                OrderResult orderResult = new OrderResult();
                orderResult.Success = false;
                orderResult.Message = exception.Message;
                orderResult.Order = order;
                return orderResult;
            }
            catch (System.Exception exception)
            {
                OrderResult orderResult = new OrderResult();
                orderResult.Success = false;
                orderResult.Message = exception.ToString();
                orderResult.Order = order;
                return orderResult;
            } // try catch
        } // BuildOrderResult

        /// <summary>
        /// Convert a CS2007 order form to Shipping Agent order charges.
        /// </summary>
        ///
        /// <param name="csOrderForm">
        /// CS2007 order form.
        /// </param>
        ///
        /// <returns>
        /// Order charges.
        /// </returns>
        ///
        private static NamedAmount[] BuildOrderCharges(OrderForm csOrderForm)
        {
            // Builds order-level charges: handling and tax when non-zero, and for each shipment a
            // shipping entry requested with the method name plus one negative entry per shipping
            // discount, requested with its basket message.
            NamedAmountList charges = new NamedAmountList();

            if (csOrderForm.HandlingTotal != 0M)
            {
                charges[HANDLING].Amount += csOrderForm.HandlingTotal;
            } // if

            foreach (Shipment shipment in csOrderForm.Shipments)
            {
                // ShippingDiscountAmount is added onto ShipmentTotal before it becomes the
                // shipping entry, and the discount records are listed separately as negatives.
                // Example: ShipmentTotal 8.00 and ShippingDiscountAmount 2.00 give Shipping 10.00,
                // and a discount record of 2.00 adds -2.00.
                decimal shipmentTotal = shipment.ShipmentTotal + shipment.ShippingDiscountAmount;
                if (shipmentTotal != 0M)
                {
                    charges[SHIPPING, shipment.ShippingMethodName].Amount += shipmentTotal;
                }

                foreach (ShippingDiscountRecord shippingDiscount in shipment.ShippingDiscounts)
                {
                    charges[SHIPPING_DISCOUNT, shippingDiscount.BasketDisplayMessage].Amount += -shippingDiscount.DiscountAmount;
                } // foreach
            } // foreach

            if (csOrderForm.TaxTotal != 0M)
            {
                charges[TAXES].Amount += csOrderForm.TaxTotal;
            } // if

            // A form with no non-zero charges and no shipping discount records yields null.
            return charges.Count > 0 ? charges.ToArray() : null;
        } // BuildOrderCharges

        /// <summary>
        /// Build the Shipping Agent order ID.
        /// </summary>
        ///
        /// <param name="csOrderForm">
        /// CS2007 order.
        /// </param>
        ///
        /// <returns>
        /// Order ID.
        /// </returns>
        ///
        private static string BuildOrderId(OrderForm csOrderForm)
        {
            // Produces "SoldToId,OrderGroupId,OrderFormId" with default GUID formatting.
            // GetOrderFromStore, GetPackageFromStore, SetOrderStatusInStore and
            // UpdatePackageInStore split this string on commas, so the three parts must stay in
            // this order.
            return string.Format(
                "{0},{1},{2}",
                csOrderForm.ParentOrderGroup.SoldToId,
                csOrderForm.OrderGroupId,
                csOrderForm.OrderFormId);
        } // BuildOrderId

        /// <summary>
        /// Construct a order number using the CS2007 order and order form tracking numbers.
        /// </summary>
        ///
        /// <param name="csOrderForm">
        /// CS2007 order form.
        /// </param>
        ///
        /// <returns>
        /// Order number.
        /// </returns>
        ///
        private static string BuildOrderNumber(OrderForm csOrderForm)
        {
            // Example: tracking number 1001 and form name Gifts give "1001 / Gifts", while an
            // unnamed form gives just the tracking number.
            return csOrderForm.ParentOrderGroup.TrackingNumber +
                    (string.IsNullOrEmpty(csOrderForm.Name) ? string.Empty : " / " + csOrderForm.Name);
        } // BuildOrderNumber

        /// <summary>
        /// Determine the overall payment status of an order.
        /// </summary>
        ///
        /// <param name="order">
        /// Order under consideration.
        /// </param>
        ///
        /// <returns>
        /// One of the predefined OrderPaymentStatuses.
        /// </returns>
        ///
        private static string BuildOrderPaymentStatus(Order order)
        {
            // Compares OrderTotal with the sum of the payments listed on the order, which
            // BuildPayments limits to accepted ones; null or no payments gives Unpaid. With a
            // total of 100.00, payments of 60.00 leave 40.00 and give PartiallyPaid. Payments of
            // 120.00 leave -20.00 and give OverPaid, and exactly 100.00 gives FullyPaid.
            if (order.Payments == null || order.Payments.Length == 0)
            {
                return ShippingAgentConfig.OrderPaymentStatuses.Unpaid;
            } // if

            decimal remaining = order.OrderTotal;
            foreach (NamedAmount payment in order.Payments)
            {
                remaining -= payment.Amount;
            } // foreach

            if (remaining < 0M)
            {
                return ShippingAgentConfig.OrderPaymentStatuses.OverPaid;
            } // if

            if (remaining != 0M)
            {
                return ShippingAgentConfig.OrderPaymentStatuses.PartiallyPaid;
            } // if

            return ShippingAgentConfig.OrderPaymentStatuses.FullyPaid;
        } // BuildOrderPaymentStatus

        /// <summary>
        /// Determine the overall shipping status of a CS2007 order.
        /// </summary>
        ///
        /// <param name="csOrderForm">
        /// CS2007 order form.
        /// </param>
        ///
        /// <returns>
        /// One of the predefined OrderShipmentStatuses.
        /// </returns>
        ///
        private static string BuildOrderShippingStatus(OrderForm csOrderForm)
        {
            // A shipment with an empty status or the configured Unshipped status counts as not
            // shipped, and one matching Shipped counts as shipped. Any other status returns
            // Unknown at once. All comparisons ignore case.
            int countShipments = 0;
            int countShipped = 0;
            foreach (Shipment shipment in csOrderForm.Shipments)
            {
                ++countShipments;
                if (!string.IsNullOrEmpty(shipment.Status)
                    && !shipment.Status.Equals(ShippingAgentConfig.ShipmentStatuses.Unshipped, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (shipment.Status.Equals(ShippingAgentConfig.ShipmentStatuses.Shipped, StringComparison.InvariantCultureIgnoreCase))
                    {
                        ++countShipped;
                    }
                    else
                    {
                        return ShippingAgentConfig.OrderShipmentStatuses.Unknown;
                    } // if
                } // if
            } // foreach

            // An order form with no shipments is reported as FullyShipped.
            if (countShipments == 0)
            {
                return ShippingAgentConfig.OrderShipmentStatuses.FullyShipped;
            } // if

            if (countShipped == 0)
            {
                return ShippingAgentConfig.OrderShipmentStatuses.Unshipped;
            } // if

            // Example: three shipments with two shipped give PartiallyShipped, and three of three
            // give FullyShipped.
            return (countShipped == countShipments) ? ShippingAgentConfig.OrderShipmentStatuses.FullyShipped
                : ShippingAgentConfig.OrderShipmentStatuses.PartiallyShipped;
        } // BuildOrderShippingStatus

        /// <summary>
        /// Convert a CS2007 shipment to Shipping Agent package charges.
        /// </summary>
        ///
        /// <param name="csShipment">
        /// CS2007 shipment.
        /// </param>
        ///
        /// <returns>
        /// Package charges.
        /// </returns>
        ///
        private static NamedAmount[] BuildPackageCharges(Shipment csShipment)
        {
            // Per-shipment counterpart of the shipping part of BuildOrderCharges, except that the
            // shipping entry is requested under SHIPPING alone, without the method name. Handling
            // and taxes are not split onto packages.
            NamedAmountList charges = new NamedAmountList();

            decimal shipmentTotal = csShipment.ShipmentTotal + csShipment.ShippingDiscountAmount;
            if (shipmentTotal != 0M)
            {
                charges[SHIPPING].Amount += shipmentTotal;
            }

            foreach (ShippingDiscountRecord shippingDiscount in csShipment.ShippingDiscounts)
            {
                charges[SHIPPING_DISCOUNT, shippingDiscount.BasketDisplayMessage].Amount += -shippingDiscount.DiscountAmount;
            } // foreach

            return charges.Count > 0 ? charges.ToArray() : null;
        } // BuildPackageCharges

        /// <summary>
        /// Convert a CS2007 shipment to a Shipping Agent package result.
        /// </summary>
        ///
        /// <param name="csShipment">
        /// CS2007 shipment.
        /// </param>
        ///
        /// <returns>
        /// Package result.
        /// </returns>
        ///
        private static PackageResult BuildPackageResult(Shipment csShipment)
        {
            // OrderId and PackageId are set before the try block, so a failed conversion still
            // identifies the package in the returned result.
            Package package = new Package();
            package.OrderId = BuildOrderId(csShipment.ParentOrderForm);
            package.PackageId = csShipment.ShipmentId.ToString();

            try
            {
                // The destination address is looked up on the parent order group by the shipment's
                // ShippingAddressId.
                Microsoft.CommerceServer.Runtime.Orders.OrderAddress csAddress = csShipment.ParentOrderForm.ParentOrderGroup.Addresses[csShipment.ShippingAddressId];

                List<LineItem> csItems = new List<LineItem>();
                // A shipment refers to its lines by index into the parent form's LineItems. The
                // selected lines feed the insurance value, the item list and the fallback weight.
                foreach (int csItemIndex in csShipment.LineItemIndexes)
                {
                    csItems.Add(csShipment.ParentOrderForm.LineItems[csItemIndex]);
                } // foreach

                package.Charges = BuildPackageCharges(csShipment);
                package.CustomerUrl = null;
                package.Destination = BuildShippingAddress(csAddress);
                package.Height = ShippingAgentHelper.ConvertToDouble(csShipment[ShippingAgentConfig.ShipmentProperties.Height]);
                package.Instructions = null;
                package.InsuranceValue = BuildInsuranceValue(csItems);
                package.Items = BuildItemResults(csItems);
                package.Length = ShippingAgentHelper.ConvertToDouble(csShipment[ShippingAgentConfig.ShipmentProperties.Length]);
                package.MerchantUrl = null;
                package.RateOptionName = ShippingAgentHelper.StringOrNull(csShipment.ShippingMethodName);
                package.RateProviderName = BuildRateProviderName(csShipment);
                // The ship date is a weakly typed shipment property. When it is absent,
                // ShipDateSpecified is false, so XML serialization omits ShipDate instead of
                // sending a default DateTime.
                System.Nullable<System.DateTime> shipDate = ShippingAgentHelper.ConvertToNullableDateTime(csShipment[ShippingAgentConfig.ShipmentProperties.ShipDate]);
                if (shipDate != null)
                {
                    package.ShipDate = shipDate.Value;
                    package.ShipDateSpecified = true;
                }
                else
                {
                    package.ShipDateSpecified = false;
                }
                package.Shipped = string.Equals(csShipment.Status, ShippingAgentConfig.ShipmentStatuses.Shipped, StringComparison.InvariantCultureIgnoreCase);
                package.TrackingNumber = csShipment.ShipmentTrackingNumber;
                package.TrackingProviderId = null;
                package.TrackingProviderName = null;
                package.Warehouse = null;
                package.Weight = ShippingAgentHelper.ConvertToDouble(csShipment[ShippingAgentConfig.ShipmentProperties.Weight]);
                // A shipment weight of exactly 0.0 is replaced by the sum of its lines' weights
                // from BuildPackageWeight.
                if (package.Weight == 0.0)
                {
                    package.Weight = BuildPackageWeight(csItems);
                } // if
                package.Width = ShippingAgentHelper.ConvertToDouble(csShipment[ShippingAgentConfig.ShipmentProperties.Width]);

                PackageResult packageResult = new PackageResult();
                packageResult.Success = true;
                packageResult.Package = package;
                return packageResult;
            }
            catch (System.ApplicationException exception)
            {
                // Failures keep the partly filled package in the result. An ApplicationException
                // supplies its message; anything else supplies its full ToString text.
                PackageResult packageResult = new PackageResult();
                packageResult.Success = false;
                packageResult.Message = exception.Message;
                packageResult.Package = package;
                return packageResult;
            }
            catch (System.Exception exception)
            {
                PackageResult packageResult = new PackageResult();
                packageResult.Success = false;
                packageResult.Message = exception.ToString();
                packageResult.Package = package;
                return packageResult;
            } // try catch
        } // BuildPackageResult

        /// <summary>
        /// Convert a CS2007 order form to Shipping Agent package results.
        /// </summary>
        ///
        /// <param name="csOrderForm">
        /// CS2007 order form.
        /// </param>
        ///
        /// <returns>
        /// Package results.
        /// </returns>
        ///
        private static PackageResult[] BuildPackageResults(OrderForm csOrderForm)
        {
            // One PackageResult per shipment, in the form's shipment order. A shipment whose
            // conversion failed is still added with Success false, so one bad shipment does not
            // drop the others.
            List<PackageResult> packageResults = new List<PackageResult>();
            foreach (Shipment csShipment in csOrderForm.Shipments)
            {
                PackageResult packageResult = BuildPackageResult(csShipment);
                packageResults.Add(packageResult);
            } // foreach

            return (packageResults.Count == 0) ? null : packageResults.ToArray();
        } // BuildPackageResults

        /// <summary>
        /// Build actual package weight from the weight of its items.
        /// </summary>
        ///
        /// <param name="csItems">
        /// Package items.
        /// </param>
        ///
        /// <returns>
        /// Package weight.
        /// </returns>
        ///
        private static double BuildPackageWeight(IEnumerable<LineItem> csItems)
        {
            // Adds each line's configured Weight property once, without multiplying by Quantity;
            // lines weighing 1.5 and 2.0 give 3.5.
            double weight = 0;
            foreach (LineItem csItem in csItems)
            {
                weight += ShippingAgentHelper.ConvertToDouble(csItem[ShippingAgentConfig.LineItemProperties.Weight]);
            } // foreach

            return weight;
        } // BuildPackageWeight

        /// <summary>
        /// Convert a CS2007 order form to Shipping Agent payments.
        /// </summary>
        ///
        /// <param name="csOrderForm">
        /// CS2007 order form.
        /// </param>
        ///
        /// <returns>
        /// Payments.
        /// </returns>
        ///
        private static NamedAmount[] BuildPayments(OrderForm csOrderForm)
        {
            // Keeps payments whose status is empty or equals the configured Paid status, ignoring
            // case; other payments are left out of the list and so out of
            // BuildOrderPaymentStatus's sum. Name is the derived class name passed through
            // SplitCompoundName, and Description is the payment method name. No accepted payments
            // gives null.
            NamedAmountList payments = new NamedAmountList();

            foreach (Microsoft.CommerceServer.Runtime.Orders.Payment csPayment in csOrderForm.Payments)
            {
                if (string.IsNullOrEmpty(csPayment.Status) || csPayment.Status.Equals(ShippingAgentConfig.PaymentStatuses.Paid, StringComparison.InvariantCultureIgnoreCase))
                {
                    NamedAmount checkPayment = new NamedAmount();
                    checkPayment.Amount = csPayment.Amount;
                    checkPayment.Description = csPayment.PaymentMethodName;
                    checkPayment.Name = ShippingAgentHelper.SplitCompoundName(
                        csPayment.DerivedClassName);
                    payments.Add(checkPayment);
                } // if
            } // foreach

            return payments.Count > 0 ? payments.ToArray() : null;
        } // BuildPayments

        /// <summary>
        /// Determine the inventory of a CS2007 product.
        /// </summary>
        ///
        /// <param name="csItem">
        /// CS2007 line item.
        /// </param>
        ///
        /// <returns>
        /// Inventory.
        /// </returns>
        ///
        private static double BuildProductInventory(LineItem csItem)
        {
            // When the catalog context reports an inventory system, finds the inventory catalog
            // associated with the line's product catalog. It then reads the SKU by product ID,
            // adding the variant ID when the line has one. Without an inventory system the
            // inventory is reported as 0.
            if (CatalogContext.InventorySystemExists)
            {
                string catalogName = csItem.ProductCatalog;
                string productId = csItem.ProductId;
                string variantId = csItem.ProductVariantId;
                InventoryCatalog inventoryCatalog = CatalogContext.InventoryContext.GetAssociatedInventoryCatalog(catalogName);
                Microsoft.CommerceServer.Inventory.InventorySku inventorySku = string.IsNullOrEmpty(variantId) ?
                    inventoryCatalog.GetSku(catalogName, productId) :
                    inventoryCatalog.GetSku(catalogName, productId, variantId);
                return System.Convert.ToDouble(inventorySku.Quantity);
            } // if

            return 0;
        } // BuildProductInventory

        /// <summary>
        /// Determine the name of the shipping rate provider for a CS2007 shipment.
        /// </summary>
        ///
        /// <param name="csShipment">
        /// CS2007 shipment.
        /// </param>
        ///
        /// <returns>
        /// Rate provider name.
        /// </returns>
        ///
        private static string BuildRateProviderName(Shipment csShipment)
        {
            // The shipping method ID is read from the shipment's ShippingGroupId property. If it
            // is a GUID matching a configured shipping method, that method's description is
            // returned, the same text GetRateProvidersFromStore uses as provider name. A missing,
            // non-GUID or unknown value yields null.
            object shippingGroupId = csShipment["ShippingGroupId"];
            if (shippingGroupId == null)
            {
                return null;
            } // if

            if (shippingGroupId is System.Guid)
            {
                int shipMethodIndex = OrderManagementContext.ShippingMethodManager.ShippingMethods.IndexOf(
                    (System.Guid)shippingGroupId);
                if (shipMethodIndex == -1)
                {
                    return null;
                }
                else
                {
                    ShippingMethod shipMethod = OrderManagementContext.ShippingMethodManager.ShippingMethods[shipMethodIndex];
                    return shipMethod.GetDescription();
                } // if
            }
            else
            {
                return null;
            } // if
        } // BuildRateProviderName

        /// <summary>
        /// Convert a CS2007 order address to a Shipping Agent address.
        /// </summary>
        ///
        /// <param name="csAddress">
        /// CS2007 order address.
        /// </param>
        ///
        /// <returns>
        /// Shipping Agent address.
        /// </returns>
        ///
        private static ShippingAddress BuildShippingAddress(Microsoft.CommerceServer.Runtime.Orders.OrderAddress csAddress)
        {
            // Mirrors BuildAddress but returns a ShippingAddress with Email set to null. The
            // Residential flag is read from the configured address property, with false as
            // fallback.
            ShippingAddress shippingAddress = new ShippingAddress();
            shippingAddress.AddressId = csAddress.OrderAddressId;
            shippingAddress.City = ShippingAgentHelper.StringOrNull(csAddress.City);
            shippingAddress.Company = ShippingAgentHelper.StringOrNull(csAddress.Organization);
            shippingAddress.Country = ShippingAgentHelper.StringOrNull(csAddress.CountryCode);
            shippingAddress.Email = null;
            shippingAddress.Fax = ShippingAgentHelper.StringOrNull(csAddress.FaxNumber);
            shippingAddress.FirstName = ShippingAgentHelper.StringOrNull(csAddress.FirstName);
            shippingAddress.LastName = ShippingAgentHelper.StringOrNull(csAddress.LastName);
            shippingAddress.Line1 = ShippingAgentHelper.StringOrNull(csAddress.Line1);
            shippingAddress.Line2 = ShippingAgentHelper.StringOrNull(csAddress.Line2);
            shippingAddress.Phone = ShippingAgentHelper.StringOrNull(csAddress.DaytimePhoneNumber);
            shippingAddress.PostalCode = ShippingAgentHelper.StringOrNull(csAddress.PostalCode);
            shippingAddress.Region = ShippingAgentHelper.StringOrNull(csAddress.RegionCode);
            shippingAddress.Residential = ShippingAgentHelper.ConvertToBoolean(
                csAddress[ShippingAgentConfig.OrderAddressProperties.Residential],
                false);
            return shippingAddress;
        } // BuildShippingAddress

        /// <summary>
        /// Record a provided update to a shipment in a CS2007 store.
        /// </summary>
        ///
        /// <param name="update">
        /// Package update.
        /// </param>
        ///
        /// <param name="csShipment">
        /// CS2007 destination shipment.
        /// </param>
        ///
        /// <returns>
        /// OPTIONAL update result.
        /// </returns>
        ///
        private static UpdateResult BuildUpdateResult(Update update, Shipment csShipment)
        {
            // Applies up to three changes from the update (address, tracking number and ship
            // date), each saved with its own Save call, then reports a shipping cost without
            // storing it. A failed save returns a failed result at once, and changes already saved
            // by earlier steps remain saved.
            List<string> messages = new List<string>();

            // The address is rewritten only when some compared field differs. Because
            // AddressesAreEqual is case-sensitive, a change in letter case alone also triggers a
            // rewrite.
            if (update.Destination != null)
            {
                Microsoft.CommerceServer.Runtime.Orders.OrderAddress csAddress =
                    csShipment.ParentOrderForm.ParentOrderGroup.Addresses[csShipment.ShippingAddressId];
                if (!AddressesAreEqual(csAddress, update.Destination))
                {
                    // When a country or region code changes other than in letter case, the stored
                    // display name is cleared so it does not keep naming the old code. A case-only
                    // change keeps the name.
                    if (!csAddress.CountryCode.Equals(update.Destination.Country, StringComparison.CurrentCultureIgnoreCase))
                    {
                        csAddress.CountryName = string.Empty;
                    } // if
                    if (!csAddress.RegionCode.Equals(update.Destination.Region, StringComparison.CurrentCultureIgnoreCase))
                    {
                        csAddress.RegionName = string.Empty;
                    } // if
                    // Every compared field is overwritten from the update, including Email and the
                    // Residential property.
                    csAddress.Line1 = update.Destination.Line1;
                    csAddress.Line2 = update.Destination.Line2;
                    csAddress.City = update.Destination.City;
                    csAddress.Organization = update.Destination.Company;
                    csAddress.CountryCode = update.Destination.Country;
                    csAddress.Email = update.Destination.Email;
                    csAddress.FaxNumber = update.Destination.Fax;
                    csAddress.FirstName = update.Destination.FirstName;
                    csAddress.LastName = update.Destination.LastName;
                    csAddress.DaytimePhoneNumber = update.Destination.Phone;
                    csAddress.PostalCode = update.Destination.PostalCode;
                    csAddress.RegionCode = update.Destination.Region;
                    csAddress[ShippingAgentConfig.OrderAddressProperties.Residential] =
                        update.Destination.Residential;
                    try
                    {
                        ((PurchaseOrder)csShipment.ParentOrderForm.ParentOrderGroup).Save(ShippingAgentConfig.ApplicationId);
                        messages.Add(string.Format("Updated shipping address for shipment '{0}'.", csShipment.ShipmentId));
                    }
                    catch (System.Exception exception)
                    {
                        return new UpdateResult()
                        {
                            Success = false,
                            Message = "Cannot save shipping address. " + exception.Message
                        } ;
                    } // try catch
                } // if
            } // if

            // A null tracking number leaves the shipment alone. Otherwise the number is stored and
            // saved only when it differs ignoring case, so re-sending the same number in another
            // case produces no message.
            if (update.TrackingNumber != null)
            {
                if (!string.Equals(csShipment.ShipmentTrackingNumber, update.TrackingNumber, StringComparison.InvariantCultureIgnoreCase))
                {
                    try
                    {
                        csShipment.ShipmentTrackingNumber = update.TrackingNumber;
                        ((PurchaseOrder)csShipment.ParentOrderForm.ParentOrderGroup).Save(ShippingAgentConfig.ApplicationId);
                        messages.Add(string.Format("Added tracking number {0}.", update.TrackingNumber));
                    }
                    catch (System.Exception exception)
                    {
                        return new UpdateResult()
                        {
                            Success = false,
                            Message = "Cannot save shipping address. " + exception.Message
                        } ;
                    } // try catch
                } // if
            } // if

            // Setting a ship date both stores it in the configured ShipDate property and marks the
            // shipment Shipped. Re-sending the date already stored changes nothing.
            if (update.ShipDateSpecified)
            {
                System.Nullable<System.DateTime> shipDate =
                    ShippingAgentHelper.ConvertToNullableDateTime(csShipment[ShippingAgentConfig.ShipmentProperties.ShipDate]);

                if (shipDate == null || shipDate != update.ShipDate)
                {
                    csShipment[ShippingAgentConfig.ShipmentProperties.ShipDate] = update.ShipDate;
                    csShipment.Status = ShippingAgentConfig.ShipmentStatuses.Shipped;

                    try
                    {
                        ((PurchaseOrder)csShipment.ParentOrderForm.ParentOrderGroup).Save(ShippingAgentConfig.ApplicationId);
                        messages.Add(string.Format("Shipped shipment {0}.", csShipment.ShipmentId));
                    }
                    catch (System.Exception exception)
                    {
                        return new UpdateResult()
                        {
                            Success = false,
                            Message = "Cannot ship shipment. " + exception.Message
                        } ;
                    } // try catch
                } // if
            } // if

            // The actual shipping cost is only echoed in the message, formatted as currency for
            // the current culture, and is not written to the shipment. On its own it still yields
            // a success result with a rebuilt order and package.
            if (update.ShippingCostSpecified)
            {
                messages.Add(string.Format("Actual shipping cost is {0:c}.", update.ShippingCost));
            } // if

            // When any step produced a message, the order and package are rebuilt from the
            // modified in-memory objects and the messages are joined with spaces. Otherwise only
            // "No change." is returned, without order or package.
            if (messages.Count > 0)
            {
                return new UpdateResult()
                {
                    OrderResult = BuildOrderResult(csShipment.ParentOrderForm),
                    PackageResult = BuildPackageResult(csShipment),
                    Message = string.Join(" ", messages.ToArray()),
                    Success = true
                } ;
            }
            else
            {
                return new UpdateResult()
                {
                    Success = true,
                    Message = "No change."
                } ;
            } // if
        } // BuildUpdateResult

        /// <summary>
        /// Settings specific to this Shipping Agent instance.
        /// </summary>
        ///
        private static ShippingAgentSection ShippingAgentConfig
        {
            get
            {
                // Reads the shippingAgent configuration section on every access. A missing section
                // throws a plain Exception, so the public methods handle it in their general catch
                // branches: the list methods give a generic fault text, and the per-order methods
                // give the full exception text.
                ShippingAgentSection settings =
                    (ShippingAgentSection)System.Configuration.ConfigurationManager.GetSection(
                    "shippingAgent");
                if (settings == null)
                {
                    throw new System.Exception(
                        "The <shippingAgent> section was not found in web.config");
                }

                return settings;
            }
        } // ShippingAgentConfig

        /// <summary>
        /// Get catalog context.
        /// </summary>
        ///
        private static CatalogContext CatalogContext
        {
            get
            {
                // Built on first access while the static field is null, passing the configured
                // site name and IgnoreInventorySystem setting to the CatalogSiteAgent.
                // BuildProductInventory depends on this context to decide whether an inventory
                // system exists.
                if (_catalogContext == null)
                {
                    CatalogSiteAgent agent = new CatalogSiteAgent();
                    agent.SiteName = ShippingAgentConfig.SiteName;
                    agent.IgnoreInventorySystem = ShippingAgentConfig.IgnoreInventorySystem;
                    _catalogContext = CatalogContext.Create(agent);
                } // if

                return _catalogContext;
            }
        } // CatalogContext

        /// <summary>
        /// Get order context.
        /// </summary>
        ///
        private static OrderContext OrderContext
        {
            get
            {
                if (_orderContext == null)
                {
                    // Created from the configured site name on first access and reused for every
                    // later purchase order load and for the allowed status list.
                    _orderContext = OrderContext.Create(ShippingAgentConfig.SiteName);
                }

                return _orderContext;
            }
        } // OrderContext

        /// <summary>
        /// Get order management context.
        /// </summary>
        ///
        private static OrderManagementContext OrderManagementContext
        {
            get
            {
                if (_orderManagementContext == null)
                {
                    // Supplies the PurchaseOrderManager used for order searches and the
                    // ShippingMethodManager used for rate providers and rate provider names.
                    OrderSiteAgent orderSite = new OrderSiteAgent(ShippingAgentConfig.SiteName);
                    _orderManagementContext = OrderManagementContext.Create(orderSite);
                } // if

                return _orderManagementContext;
            }
        } // OrderManagementContext

        /// <summary>
        /// Get profile context.
        /// </summary>
        ///
        private static ProfileContext ProfileContext
        {
            get
            {
                if (_profileContext == null)
                {
                    // The profile connection string comes from the site's "Biz Data Service"
                    // resource, property s_ProfileServiceConnectionString, and the context gets a
                    // WebDebugContext in Production mode.
                    CommerceResourceCollection resources = new CommerceResourceCollection(ShippingAgentConfig.SiteName);
                    string connectionString = (string)resources["Biz Data Service"]["s_ProfileServiceConnectionString"];
                    _profileContext = new ProfileContext(
                        connectionString,
                        new WebDebugContext(DebugMode.Production));
                }

                return _profileContext;
            }
        } // ProfileContext

        #endregion Support Methods
    } // ShippingAgentImpl
} // namespace
