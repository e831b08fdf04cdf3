using System;
using System.Collections;
using System.Configuration;
using System.Data;
using System.Web.Services;
using System.Web.Services.Protocols;
using StoreFront;
using StoreFront.BusinessRule;
using StoreFront.BusinessRule.Management;
using StoreFront.BusinessRule.Orders;
using StoreFront.DataAccess;
using StoreFront.SystemBase;
using StoreFrontSecurity;

namespace GaldeVan.ShippingAgent {
    #region ShippingAgentImpl Definition

    /// <summary>
    /// <c>ShippingAgentImpl</c> implements the Shipping Agent service version 3.9.0
    /// for the StoreFront 6.8 E-Commerce Site.
    /// </summary>
    [WebService(Description="Shipping Agent for StoreFront 6.8",
                Namespace="http://www.codeplex.com/ShippingAgent")]
    public class ShippingAgentImpl : ShippingAgentService {

        /// <summary>
        /// Names of order- and package-level NamedAmount entries. NamedAmountList matches names
        /// without case, so amounts added under the same constant accumulate in one entry.
        /// </summary>
        private const string COD = "COD";
        private const string DISCOUNTS = "Discounts";
        private const string GIFT_CERTIFICATES = "Gift Certificates";
        private const string GIFTWRAPS = "Gift Wraps";
        private const string HANDLING = "Handling";
        private const string SHIPPING = "Shipping";

        /// <summary>
        /// Each of these is both the name and the id that GetOrderStatuses and GetPaymentStatuses
        /// publish. They are also the exact trimmed tokens the store searches recognize, so
        /// changing one changes the value clients filter on.
        /// </summary>
        private const string ORDER_STATUS_PENDING = "Shipment Pending";
        private const string ORDER_STATUS_SHIPPED = "Shipped";
        private const string PAYMENT_STATUS_PAID = "Paid";
        private const string PAYMENT_STATUS_PENDING = "Payment Pending";

        /// <summary>
        /// Country, state and local taxes all accumulate under this one name.
        /// </summary>
        private const string TAXES = "Taxes";

        /// <summary>
        /// <c>VERSION</c> specifies the version of the Shipping Agent service
        /// that is implemented by this set of methods.
        /// </summary>
        public const string VERSION = "3.9.0";


        #region ShippingAgentImpl Methods

        /// <summary>
        /// <c>GetFeatures</c> is a web method that retrieves the features supported
        /// by the Shipping Agent implementation.
        /// </summary>
        [WebMethod(Description="Retrieve the features supported by this implementation of Shipping Agent.")]
        public override Features GetFeatures() {
          // Define a new features structure.
          try {
            // CanSetOrderStatus is false, matching SetOrderStatus, which always reports failure.
            Features features = new Features();
            features.CanSearchByOrderDate = true;
            features.CanSearchByOrderNumber = true;
            features.CanSearchByOrderStatus = true;
            features.CanSearchByPaymentStatus = true;
            features.CanSetOrderStatus = false;

            return features;

              // Return customer-generated errors:
          } catch (ApplicationException e) {
            // An ApplicationException message is meant for the caller and becomes the fault
            // string. Anything else gets a fixed message, and the original stays in the fault
            // detail.
            throw new DetailedSoapException(e.Message, SoapException.ServerFaultCode, e);
              // Return unexpected errors:
          } catch (Exception e) {
            throw new DetailedSoapException("Cannot retrieve features.", SoapException.ServerFaultCode, e);
          }
        }

        /// <summary>
        /// <c>GetNewOrders</c> is a web method that retrieves recent orders.
        /// </summary>
        /// <param name="orderStatusList">
        /// Specifies a merchant-defined list of order status codes to search.
        /// The merchant can determine how orders are filtered based on 
        /// possible permutations of the status codes.
        /// </param>
        /// <param name="paymentStatusList">
        /// Specifies a merchant-defined list of payment status codes to search.
        /// The merchant can determine how orders are filtered based on 
        /// possible permutations of the status codes.
        /// </param>
        /// <param name="pageKey">
        /// Specifies the key to the last order processed.
        /// If either no value or an empty value is specified, the search begins with
        /// the NEW orders, which are the orders on the same date.
        /// </param>
        /// <param name="maxCount">
        /// Specifies the maximum number of orders to be returned.
        /// Valid values are positive integers. 
        /// </param>
        [WebMethod(Description="Retrieve new orders.")]
        public override OrderPage GetNewOrders(string orderStatusList, string paymentStatusList, 
                                               string pageKey, int maxCount) {
          // List and page methods report errors as SOAP faults, while single-record methods such
          // as GetOrder return a result with Success false. A search with no matching orders
          // returns a null page.
          try {
            // Perform the search.
            OrderPage page = GetNewOrdersFromStore(orderStatusList, paymentStatusList, pageKey, maxCount);
            // Return the currently searched orders.
            return page;

              // Return customer-generated errors:
          } catch (ApplicationException e) {
            throw new DetailedSoapException(e.Message, SoapException.ServerFaultCode, e);
              // Return unexpected errors:
          } catch (Exception e) {
            throw new DetailedSoapException("Cannot retrieve new orders.", SoapException.ServerFaultCode, e);
          }
        }

        /// <summary>
        /// <c>GetOrder</c> is a web method that retrieves one order.
        /// </summary>
        /// <param name="orderId">
        /// Specifies the identifier of an order. 
        /// This is the value returned by 
        /// the <see cref="GetNewOrders">GetNewOrders</see> method 
        /// in its <see cref="OrderPage.Orders">Orders</see> property.
        /// </param>
        [WebMethod(Description="Retrieve one order.")]
        public override OrderResult GetOrder(string orderId) {
          // Retrieve the order.
          try {
            // Validate the identifier:
            if (orderId == null || orderId == String.Empty) {
              // A blank id is rejected here. A non-numeric one fails later in GetOrderFromStore
              // with the same message.
              throw new ApplicationException("Invalid order ID.");
            }
            // Retrieve the order.
            return GetOrderFromStore(orderId);

              // Return customer-generated errors:
          } catch (ApplicationException e) {
            // Errors come back inside the result instead of as a fault. Unexpected ones carry the
            // full exception text, stack trace included.
            OrderResult result = new OrderResult();
            result.Success = false;
            result.Message = e.Message;
            return result;
              // Return unexpected errors:
          } catch (Exception e) {
            OrderResult result = new OrderResult();
            result.Success = false;
            result.Message = e.ToString();
            return result;
          }
        }

        /// <summary>
        /// <c>GetOrdersByRange</c> is a web method that retrieves the orders within the specified ranges.
        /// </summary>
        /// <param name="startOrderNumber">
        /// Specifies the start of a range of order numbers to be searched.
        /// If no value or an empty value is specified, the value defaults to the lowest
        /// order number possible. 
        /// </param>
        /// <param name="endOrderNumber">
        /// Specifies the end of a range of order numbers to be searched.
        /// If no value or an empty value is specified, the value defaults to the highest 
        /// order number possible. 
        /// </param>
        /// <param name="startOrderDate">
        /// Specifies the start of a range of order dates to be searched.
        /// If not specified, the value defaults to the earliest order date possible. 
        /// Valid values are non-negative dates without timestamps (time is ignored). 
        /// </param>
        /// <param name="startOrderDateSpecified">
        /// Specifies whether startOrderDate contains a value.
        /// </param>
        /// <param name="endOrderDate">
        /// Specifies the end of a range of order dates to be searched.
        /// If not specified, the value defaults to the latest order date possible. 
        /// Valid values are non-negative dates without timestamps (time is ignored). 
        /// </param>
        /// <param name="endOrderDateSpecified">
        /// Specifies whether endOrderDate contains a value.
        /// </param>
        /// <param name="orderStatusList">
        /// Specifies a merchant-defined list of order status codes to search.
        /// The merchant can determine how orders are filtered based on 
        /// possible permutations of the status codes.
        /// </param>
        /// <param name="paymentStatusList">
        /// Specifies a merchant-defined list of payment status codes to search.
        /// The merchant can determine how orders are filtered based on 
        /// possible permutations of the status codes.
        /// </param>
        /// <param name="pageKey">
        /// Specifies the key to the last order processed.
        /// If either no value or an empty value is specified, the search begins with
        /// the orders with order numbers equal to startOrderNumber.
        /// </param>
        /// <param name="maxCount">
        /// Specifies the maximum number of orders to be returned.
        /// Valid values are positive integers. 
        /// </param>
        [WebMethod(Description=
                   "Return the list of orders that fall on and within the specified ranges.")]
        public override OrderPage GetOrdersByRange(string startOrderNumber,
                                                   string endOrderNumber,
                                                   DateTime startOrderDate, bool startOrderDateSpecified,
                                                   DateTime endOrderDate, bool endOrderDateSpecified,
                                                   string orderStatusList, string paymentStatusList,
                                                   string pageKey, int maxCount) {
          // Find the orders in the specified range.
          try {
            // Convert the dates:
            if (!startOrderDateSpecified) { startOrderDate = DateTime.MinValue; }
            // An unspecified date becomes MinValue at either end. The store search only filters on
            // dates later than MinValue, so MinValue means no bound.
            if (!endOrderDateSpecified) { endOrderDate = DateTime.MinValue;}
            // Perform the search.
            OrderPage page = GetOrdersByRangeFromStore(startOrderNumber, endOrderNumber, startOrderDate, endOrderDate,
                                                       orderStatusList, paymentStatusList, pageKey, maxCount);
            // Return the currently searched orders.
            return page;
              // Return customer-generated errors:
          } catch (ApplicationException e) {
            throw new DetailedSoapException(e.Message, SoapException.ServerFaultCode, e);
              // Return unexpected errors:
          } catch (Exception e) {
            throw new DetailedSoapException("Cannot retrieve orders by range.", SoapException.ServerFaultCode, e);
          }
        }

        /// <summary>
        /// <c>GetOrderStatuses</c> is a web method that retrieves a list of orders statuses.
        /// </summary>
        [WebMethod(Description="Retrieve the list of searchable order statuses.")]
        public override OrderStatus[] GetOrderStatuses() {
          // Define the list of order statuses.
          OrderStatus pendingStatus = new OrderStatus();
          // Id and name are the same string, and the search matches it exactly after trimming.
          pendingStatus.Name = ORDER_STATUS_PENDING;
          pendingStatus.OrderStatusId = ORDER_STATUS_PENDING;
          OrderStatus shippedStatus = new OrderStatus();
          shippedStatus.Name = ORDER_STATUS_SHIPPED;
          shippedStatus.OrderStatusId = ORDER_STATUS_SHIPPED;
          // Return the order statuses.
          return new OrderStatus[] { pendingStatus, shippedStatus };
        }

        /// <summary>
        /// <c>GetPackage</c> is a web method that retrieves one package.
        /// </summary>
        /// <param name="orderId">
        /// Specifies the identifier of an order. 
        /// This is the value returned in the <see cref="Order.OrderId">OrderId</see> property
        /// as returned by the <see cref="GetNewOrders">GetNewOrders</see> method 
        /// in its <see cref="OrderPage.Orders">Orders</see> property.
        /// </param>
        /// <param name="packageId">
        /// Specifies the identifier of a package. 
        /// This is the value returned in the <see cref="Package.PackageId">PackageId</see> property
        /// as returned by the <see cref="GetNewOrders">GetNewOrders</see> method 
        /// in its <see cref="OrderPage.Orders">Orders</see> property.
        /// </param>
        [WebMethod(Description="Retrieve one package.")]
        public override PackageResult GetPackage(string orderId, string packageId) {
          // Retrieve the package as part of an order.
          try {
            // Validate the identifier:
            if (orderId == null || orderId == String.Empty) {
              throw new ApplicationException("Invalid order ID.");
            }
            // Validate the package identifier:
            if (packageId == null || packageId == String.Empty) {
              throw new ApplicationException("Invalid package ID.");
            }
            // Find the package.
            return GetPackageFromStore(orderId, packageId);

              // Return customer-generated errors:
          } catch (ApplicationException e) {
            PackageResult result = new PackageResult();
            result.Success = false;
            result.Message = e.Message;
            return result;
              // Return unexpected errors:
          } catch (Exception e) {
            PackageResult result = new PackageResult();
            result.Success = false;
            result.Message = e.ToString();
            return result;
          }
        }

        /// <summary>
        /// <c>GetPaymentStatuses</c> is a web method that retrieves a list of payment statuses.
        /// </summary>
        [WebMethod(Description="Retrieve the list of searchable order payment statuses.")]
        public override PaymentStatus[] GetPaymentStatuses() {
          // Define the list of payment statuses.
          PaymentStatus pendingStatus = new PaymentStatus();
          // Id and name are the same string, and the search matches it exactly after trimming.
          pendingStatus.Name = PAYMENT_STATUS_PENDING;
          pendingStatus.PaymentStatusId = PAYMENT_STATUS_PENDING;
          PaymentStatus paidStatus = new PaymentStatus();
          paidStatus.Name = PAYMENT_STATUS_PAID;
          paidStatus.PaymentStatusId = PAYMENT_STATUS_PAID;
          // Return the payment statuses.
          return new PaymentStatus[] { pendingStatus, paidStatus };
        }

        /// <summary>
        /// <c>GetRateProviders</c> is a web method that retrieves a list of 
        /// available shipping rate providers.
        /// </summary>
        [WebMethod(Description="Retrieve the list of shipping rate providers.")]
        public override RateProvider[] GetRateProviders() {
          try {
            // Return the rate providers.
            return GetRateProvidersFromStore();

              // Return customer-generated errors:
          } catch (ApplicationException e) {
            throw new DetailedSoapException(e.Message, SoapException.ServerFaultCode, e);
              // Return unexpected errors:
          } catch (Exception e) {
            throw new DetailedSoapException("Cannot retrieve rate providers.", SoapException.ServerFaultCode, e);
          }
        }

        /// <summary>
        /// <c>GetTrackingProviders</c> is a web method that retrieves a list of 
        /// available package tracking providers.
        /// </summary>
        [WebMethod(Description="Retrieve the list of package tracking providers.")]
        public override TrackingProvider[] GetTrackingProviders() {
          // Unlike rate providers, this can return null when no carrier qualifies.
          try {
            // Return the tracking providers.
            return GetTrackingProvidersFromStore();

              // Return customer-generated errors:
          } catch (ApplicationException e) {
            throw new DetailedSoapException(e.Message, SoapException.ServerFaultCode, e);
              // Return unexpected errors:
          } catch (Exception e) {
            throw new DetailedSoapException("Cannot retrieve tracking providers.", SoapException.ServerFaultCode, e);
          }
        }

        /// <summary>
        /// <c>GetVersion</c> is a web method that returns the 
        /// version of the methods that are currently implemented.
        /// </summary>
        [WebMethod(Description="Retrieve the WSDL interface version implemented by this Shipping Agent.")]
        public override string GetVersion() {
          return VERSION;
        }

        /// <summary>
        /// <c>SetOrderStatus</c> is a web method that changes the order status.
        /// </summary>
        /// <param name="orderId">
        /// Specifies the identifier of an order. 
        /// This is the value returned by 
        /// the <see cref="GetNewOrders">GetNewOrders</see> method 
        /// in its <see cref="OrderPage.Orders">Orders</see> property.
        /// </param>
        /// <param name="orderStatusId">
        /// Specifies the order status identifier.
        /// This is the value returned by 
        /// the <see cref="GetOrderStatuses">GetOrderStatuses</see> method 
        /// may be returned in its list of <see cref="OrderStatus">OrderStatus</see> structures.
        /// </param>
        [WebMethod(Description="Set the order status.")]
        public override OrderResult SetOrderStatus(string orderId, string orderStatusId) {
          // We have not implemented this feature.
          OrderResult result = new OrderResult();
          result.Success = false;
          result.Message = "Storefront does not support this feature.";
          return result;
        }

        /// <summary>
        /// <c>UpdatePackage</c> is a web method that updates package information.
        /// </summary>
        /// <param name="update">
        /// Specifies the changes to be made to the package.
        /// </param>
        [WebMethod(Description="Record package information.")]
        public override UpdateResult UpdatePackage(Update update) {
          // Update the package in the store.
          try {
            // Ignore empty updates.
            if (update == null) {
              // A null update yields a null response, not a failed result.
              return null;
            }
            // Validate the identifier:
            if (update.OrderId == null || update.OrderId == String.Empty) {
              throw new ApplicationException("Invalid order ID.");
            }
            // Validate the package identifier:
            if (update.PackageId == null || update.PackageId == String.Empty) {
              throw new ApplicationException("Invalid package ID.");
            }
            // Update the package.
            return UpdatePackageInStore(update);

              // Return customer-generated errors:
          } catch (ApplicationException e) {
            UpdateResult result = new UpdateResult();
            result.Success = false;
            result.Message = e.Message;
            return result;
              // Return unexpected errors:
          } catch (Exception e) {
            UpdateResult result = new UpdateResult();
            result.Success = false;
            result.Message = e.ToString();
            return result;
          }
        }

        #endregion ShippingAgentImpl Methods


        #region StoreFront Implementation

        //
        // THIS SECTION IS A DEPENDENT OPEN SOURCE LAYER BETWEEN 
        // THE VENDOR'S WEB STORE AND THE SHIPPING AGENT INTERFACE.
        // ALTHOUGH THIS CODE PROVIDES BENEFIT, 
        // IT MAY NOT REPRESENT THE IDEAL IMPLEMENTATION
        // BECAUSE IT MATHCES THE USER INTERFACE OF THE VENDOR'S WEB SITE.
        //

        
        /// <summary>
        /// <c>GetNewOrdersFromStore</c> provides a single method in which to gather orders.
        /// </summary>
        /// <param name="orderStatusList">
        /// Specifies a merchant-defined list of order status codes to search.
        /// The merchant can determine how orders are filtered based on 
        /// possible permutations of the status codes.
        /// </param>
        /// <param name="paymentStatusList">
        /// Specifies a merchant-defined list of payment status codes to search.
        /// The merchant can determine how orders are filtered based on 
        /// possible permutations of the status codes.
        /// </param>
        /// <param name="pageKey">
        /// Specifies the key to the last order processed.
        /// If either no value or an empty value is specified, the search begins with
        /// the NEW orders, which are the orders on the same date.
        /// </param>
        /// <param name="maxCount">
        /// Specifies the maximum number of orders to be returned.
        /// Valid values are positive integers. 
        /// </param>
        protected static OrderPage GetNewOrdersFromStore(string orderStatusList, string paymentStatusList, 
                                                         string pageKey, int maxCount) {
          // Convert the page key to a number.
          long pageKeyNumber = 0;
          // Only the parsed number is placed in the SQL text, never the raw key. A non-numeric key
          // is rejected.
          if (pageKey != null && pageKey != String.Empty) {
            try {
              pageKeyNumber = Int64.Parse(pageKey);
            } catch {
              throw new ApplicationException("Invalid paging key.");
            }
          }
          // Find the orders.
          ArrayList orders = new ArrayList();
          int remainingOrders;
          
          // Define the initial SQL search.
          using (COrderAccess order = new COrderAccess()) {
            using (COrderAddressAccess address = new COrderAddressAccess()) {
              // Produces one row per order and shipping address pair, limited to non-void,
              // numbered orders and addresses of Type 4. The GROUP BY below folds each order's
              // addresses back into one row.
              string sql = "SELECT o.OrderNumber" +
                           " FROM (" + order.TableName + " AS o INNER JOIN " + 
                                       address.TableName + " AS a ON a.OrderID = o.uid)" + 
                           " WHERE (o.OrderNumber IS NOT NULL)" + 
                           " AND (o.Void <> 1)" + 
                           " AND (a.Type = 4)";
              
              // Filter by order numbers.
              if (pageKey != null && pageKey != String.Empty) {
                // With a page key there is no date filter, so later pages continue through all
                // orders numbered above the key.
                sql += " AND (o.OrderNumber > " + pageKeyNumber + ")";
              } else {
                // Filter by order dates.
                switch (StoreFrontConfiguration.DataBase) {
                  // Without a key, only orders dated today or later qualify. Access needs a #date#
                  // literal and SQL Server a quoted string. Any other database type gets no date
                  // filter at all.
                  case DatabaseType.dbMsAccess:
                    sql += " AND (CDate(o.DateOrdered) >= #" + DateTime.Today.ToShortDateString() + "#)";
                    break;
                  case DatabaseType.dbMsSql:
                    sql += " AND (CONVERT(DATETIME, o.DateOrdered) >= '" + DateTime.Today.ToShortDateString() + "')";
                    break;
                }
              }
              
              // Filter by status and payment.
              ArrayList criteria = new ArrayList();
              // Tokens are split on commas or semicolons and trimmed. Unknown tokens are ignored,
              // and if none is known no status filter applies. Listing both statuses ORs them
              // together, which matches every order.
              if (orderStatusList != null && orderStatusList != String.Empty) {
                ArrayList statusCriteria = new ArrayList();
                foreach (string status in orderStatusList.Split(new char[] {',', ';'})) {
                  switch (status.Trim()) {
                    case ORDER_STATUS_PENDING: // Orders shipments that are pending.
                      // Pending means some address of the order still has a regular or back-order
                      // shipment pending. The sums run over all of the order's addresses, which is
                      // why these criteria go in HAVING rather than WHERE.
                      statusCriteria.Add("(SUM(a.Pending) > 0 OR SUM(a.BOPending) > 0)");
                      break;
                    case ORDER_STATUS_SHIPPED: // Order shipments that are shipped.
                      statusCriteria.Add("(SUM(a.Pending) = 0 AND SUM(a.BOPending) = 0)");
                      break;
                  } // switch
                }
                if (statusCriteria.Count > 0) {
                  criteria.Add("(" + String.Join(" OR ", (string[]) statusCriteria.ToArray(typeof(string))) + ")");
                }
              }
              // Payment tokens follow the same rules. Pending means either payment flag is 1, and
              // paid means both are 0. The status and payment groups are ANDed together.
              if (paymentStatusList != null && paymentStatusList != String.Empty) {
                ArrayList paymentCriteria = new ArrayList();
                foreach (string status in paymentStatusList.Split(new char[] {',', ';'})) {
                  switch (status.Trim()) {
                    case PAYMENT_STATUS_PAID: // Orders with payments in full.
                      paymentCriteria.Add("(o.PaymentsPending = 0 AND o.BOPaymentsPending = 0)");
                      break;
                    case PAYMENT_STATUS_PENDING: // Orders awaiting payment in full
                      paymentCriteria.Add("(o.PaymentsPending = 1 OR o.BOPaymentsPending = 1)");
                      break;
                  } // switch
                }
                if (paymentCriteria.Count > 0) {
                  criteria.Add("(" + String.Join(" OR ", (string[]) paymentCriteria.ToArray(typeof(string))) + ")");
                }
              }
              
              // NOTE: The SQL standard uses the reserved word GROUP 
              //   to group by expressions in an aggregate function.
              //   MS SQL ignores this word when not used in a SELECT statement,
              //   but MS Access uses it in all cases.
              //   We filter through MS Access's strictness here.
              sql += " GROUP BY o.OrderNumber,"
                   + " o.PaymentsPending,"
                   + " o.BOPaymentsPending";
              // When the criteria are include an aggregate function, we omit statements using HAVING.

              if (criteria.Count > 0) { 
                // Build an expression of criteria conjuncted together.
                sql += " HAVING" + String.Join(" AND ", (string[]) criteria.ToArray(typeof(string)));
              }

              // Run the SQL search to retrieve the specified number of orders.
              string containerSql = "(" + sql + ") AS T1";
              // PaymentsPending and BOPaymentsPending sit in the GROUP BY so that HAVING can test
              // them unaggregated. The grouped query is wrapped so TOP and ORDER BY apply to whole
              // orders. Ascending order makes the last row the highest number, which becomes the
              // next page key.
              string limitedSql = "SELECT TOP " + maxCount + " OrderNumber FROM " + containerSql;
              // Retrieve the list of OrderNumbers for this page.
              using (DataSet data = order.SQLSelect(limitedSql + " ORDER BY OrderNumber")) {
                foreach (DataRow row in data.Tables[0].Rows) {
                  orders.Add(ShippingAgentHelper.ConvertToString(row["OrderNumber"]));
                }
              }
              // Count how many orders all together.
              // This must be done in a separate SELECT statement to work around incomplete SQL support in MS Access.
              string countSql = "SELECT COUNT(*) FROM " + containerSql;
              // Retrieve the number of all orders.
              using(DataSet data = order.SQLSelect(countSql)) {
                // The count covers every match, this page included, so Remaining below subtracts
                // the page size.
                remainingOrders = Convert.ToInt32(data.Tables[0].Rows[0][0]);
              }
            } // using address
          }// using order
          
          // Build the results:
          
          // If we know about no new orders, return nothing.
          if (orders.Count == 0) {
            // No matches gives a null page, not an empty one.
            return null;
          }
          
          // Build a page:
          OrderPage result = new OrderPage();
          // The key is the highest order number returned, and the next call asks for numbers above
          // it. For example, 25 matches with maxCount 10 gives 10 orders and Remaining 15. The
          // next call then gives 10 more with Remaining 5.
          result.Key = (string) orders[orders.Count - 1];
          result.Orders = (string[]) orders.ToArray(typeof(string));
          result.Remaining = remainingOrders - orders.Count;
          return result;
        }
        
        /// <summary>
        /// <c>GetOrderFromStore</c> provides a single method in which to find an order.
        /// </summary>
        /// <param name="orderId">
        /// Specifies the identifier of an order. 
        /// This is the value returned by 
        /// the <see cref="GetNewOrders">GetNewOrders</see> method 
        /// in its <see cref="OrderPage.Orders">Orders</see> property.
        /// </param>
        protected static OrderResult GetOrderFromStore(string orderId) {
          // Convert the order to the unique identifier format used by the store.
          long id;
          // The id is the order number, as listed by the page methods, and BuildOrderResult
          // searches by it.
          try {
            id = Int64.Parse(orderId);
          } catch {
            throw new ApplicationException("Invalid order ID.");
          }
          // Retrieve the one order.
          return BuildOrderResult(id);
        }
        
        /// <summary>
        /// <c>GetOrdersByRangeFromStore</c> provides a single method in which to gather orders.
        /// </summary>
        /// <param name="startOrderNumber">
        /// Specifies the start of a range of order numbers to be searched.
        /// If no value or an empty value is specified, the value defaults to the lowest
        /// order number possible. 
        /// </param>
        /// <param name="endOrderNumber">
        /// Specifies the end of a range of order numbers to be searched.
        /// If no value or an empty value is specified, the value defaults to the highest 
        /// order number possible. 
        /// </param>
        /// <param name="startOrderDate">
        /// Specifies the start of a range of order dates to be searched.
        /// If not specified, the value defaults to the earliest order date possible. 
        /// Valid values are non-negative dates without timestamps (time is ignored). 
        /// </param>
        /// <param name="endOrderDate">
        /// Specifies the end of a range of order dates to be searched.
        /// If not specified, the value defaults to the latest order date possible. 
        /// Valid values are non-negative dates without timestamps (time is ignored). 
        /// </param>
        /// <param name="orderStatusList">
        /// Specifies a merchant-defined list of order status codes to search.
        /// The merchant can determine how orders are filtered based on 
        /// possible permutations of the status codes.
        /// </param>
        /// <param name="paymentStatusList">
        /// Specifies a merchant-defined list of payment status codes to search.
        /// The merchant can determine how orders are filtered based on 
        /// possible permutations of the status codes.
        /// </param>
        /// <param name="pageKey">
        /// Specifies the key to the last order processed.
        /// If either no value or an empty value is specified, the search begins with
        /// the orders with order numbers equal to startOrderNumber.
        /// </param>
        /// <param name="maxCount">
        /// Specifies the maximum number of orders to be returned.
        /// Valid values are positive integers. 
        /// </param>
        protected static OrderPage GetOrdersByRangeFromStore(string startOrderNumber,
                                                             string endOrderNumber,
                                                             DateTime startOrderDate, DateTime endOrderDate,
                                                             string orderStatusList, string paymentStatusList,
                                                             string pageKey, int maxCount) {
          // Convert the starting order number to a number.
          long startOrderNumberNumber = 0;
          // A blank bound is left out of the query. Only the parsed numbers go into the SQL text.
          if (startOrderNumber != null && startOrderNumber != String.Empty) {
            try {
              startOrderNumberNumber = Int64.Parse(startOrderNumber);
            } catch {
              throw new ApplicationException("Invalid start order number.");
            }
          }
          // Convert the ending order number to a number.
          long endOrderNumberNumber = 0;
          if (endOrderNumber != null && endOrderNumber != String.Empty) {
            try {
              endOrderNumberNumber = Int64.Parse(endOrderNumber);
            } catch {
              throw new ApplicationException("Invalid end order number.");
            }
          }
          // Convert the page key to a number.
          long pageKeyNumber = 0;
          if (pageKey != null && pageKey != String.Empty) {
            try {
              pageKeyNumber = Int64.Parse(pageKey);
            } catch {
              throw new ApplicationException("Invalid paging key.");
            }
          }
          // Find the orders.
          ArrayList orders = new ArrayList();
          int remainingOrders;
          
          // Define the initial SQL search.
          using (COrderAccess order = new COrderAccess()) {
            using (COrderAddressAccess address = new COrderAddressAccess()) {
              string sql = "SELECT o.OrderNumber" +
                           " FROM (" + order.TableName + " AS o INNER JOIN " + 
                                       address.TableName + " AS a ON a.OrderID = o.uid)" + 
                           " WHERE (o.OrderNumber IS NOT NULL)" + 
                           " AND (o.Void <> 1)" + 
                           " AND (a.Type = 4)";
              
              // Filter by order number.
              if (startOrderNumber != null && startOrderNumber != String.Empty) {
                // Start and end numbers are inclusive and the page key exclusive. All of them
                // apply together, so a key at or past the end yields no orders.
                sql += " AND (o.OrderNumber >= " + startOrderNumberNumber + ")";
              }
              if (endOrderNumber != null && endOrderNumber != String.Empty) {
                sql += " AND (o.OrderNumber <= " + endOrderNumberNumber + ")";
              }
              // When there is a page key, use it for filtering.
              if (pageKey != null && pageKey != String.Empty) {
                sql += " AND (o.OrderNumber > " + pageKeyNumber + ")";
              }
              
              // Filter by date ordered.
              if (startOrderDate > DateTime.MinValue) {
                // The start date is inclusive from midnight, because ToShortDateString drops any
                // time part.
                switch (StoreFrontConfiguration.DataBase) {
                  case DatabaseType.dbMsAccess:
                    sql += " AND (CDate(o.DateOrdered) >= #" + startOrderDate.ToShortDateString() + "#)";
                    break;
                  case DatabaseType.dbMsSql:
                    sql += " AND (CONVERT(DATETIME, o.DateOrdered) >= '" + startOrderDate.ToShortDateString() + "')";
                    break;
                }
              }
              if (endOrderDate > DateTime.MinValue) {
                // The bound is the day after the end date, exclusive, so orders at any time on the
                // end day are included.
                switch (StoreFrontConfiguration.DataBase) {
                  case DatabaseType.dbMsAccess:
                    sql += " AND (CDate(o.DateOrdered) < #" + endOrderDate.AddDays(1).ToShortDateString() + "#)";
                    break;
                  case DatabaseType.dbMsSql:
                    sql += " AND (CONVERT(DATETIME, o.DateOrdered) < '" + endOrderDate.AddDays(1).ToShortDateString() + "')";
                    break;
                }
              }
              
              // Filter by status and payment.
              ArrayList criteria = new ArrayList();
              // Status and payment filters, grouping, paging and counting work exactly as in
              // GetNewOrdersFromStore.
              if (orderStatusList != null && orderStatusList != String.Empty) {
                ArrayList statusCriteria = new ArrayList();
                foreach (string status in orderStatusList.Split(new char[] {',', ';'})) {
                  switch (status.Trim()) {
                    case ORDER_STATUS_PENDING: // Orders shipments that are pending.
                      statusCriteria.Add("(SUM(a.Pending) > 0 OR SUM(a.BOPending) > 0)");
                      break;
                    case ORDER_STATUS_SHIPPED: // Order shipments that are shipped.
                      statusCriteria.Add("(SUM(a.Pending) = 0 AND SUM(a.BOPending) = 0)");
                      break;
                  } // switch
                }
                if (statusCriteria.Count > 0) {
                  criteria.Add("(" + String.Join(" OR ", (string[]) statusCriteria.ToArray(typeof(string))) + ")");
                }
              }
              if (paymentStatusList != null && paymentStatusList != String.Empty) {
                ArrayList paymentCriteria = new ArrayList();
                foreach (string status in paymentStatusList.Split(new char[] {',', ';'})) {
                  switch (status.Trim()) {
                    case PAYMENT_STATUS_PAID: // Orders with payments in full.
                      paymentCriteria.Add("(o.PaymentsPending = 0 AND o.BOPaymentsPending = 0)");
                      break;
                    case PAYMENT_STATUS_PENDING: // Orders awaiting payment in full
                      paymentCriteria.Add("(o.PaymentsPending = 1 OR o.BOPaymentsPending = 1)");
                      break;
                  } // switch
                }
                if (paymentCriteria.Count > 0) {
                  criteria.Add("(" + String.Join(" OR ", (string[]) paymentCriteria.ToArray(typeof(string))) + ")");
                }
              }
              
              // NOTE: The SQL standard uses the reserved word GROUP 
              //   to group by expressions in an aggregate function.
              //   MS SQL ignores this word when not used in a SELECT statement,
              //   but MS Access uses it in all cases.
              //   We filter through MS Access's strictness here.
              sql += " GROUP BY o.OrderNumber,"
                   + " o.PaymentsPending,"
                   + " o.BOPaymentsPending";
              // When the criteria are include an aggregate function, we omit statements using HAVING.

              if (criteria.Count > 0) { 
                // Build an expression of criteria conjuncted together.
                sql += " HAVING" + String.Join(" AND ", (string[]) criteria.ToArray(typeof(string)));
              }

              // Run the SQL search to retrieve the specified number of orders.
              string containerSql = "(" + sql + ") AS T1";
              string limitedSql = "SELECT TOP " + maxCount + " OrderNumber FROM " + containerSql;
              // Retrieve the list of OrderNumbers for this page.
              using (DataSet data = order.SQLSelect(limitedSql + " ORDER BY OrderNumber")) {
                foreach (DataRow row in data.Tables[0].Rows) {
                  orders.Add(ShippingAgentHelper.ConvertToString(row["OrderNumber"]));
                }
              }
              // Count how many orders all together.
              // This must be done in a separate SELECT statement to work around incomplete SQL support in MS Access.
              string countSql = "SELECT COUNT(*) FROM " + containerSql;
              // Retrieve the number of all orders.
              using (DataSet data = order.SQLSelect(countSql)) {
                remainingOrders = Convert.ToInt32(data.Tables[0].Rows[0][0]); 
              }
            } // using address
          } // using order
          
          // Build the results:
          
          // If we know about no new orders, return nothing.
          if (orders.Count == 0) {
            return null;
          }
          
          // Build a page:
          OrderPage result = new OrderPage();
          result.Key = (string) orders[orders.Count - 1];
          result.Orders = (string[]) orders.ToArray(typeof(string));
          result.Remaining = remainingOrders - orders.Count;
          return result;
        }

        /// <summary>
        /// <c>GetPackageFromStore</c> provides a single method in which to find a package.
        /// </summary>
        /// <param name="orderId">
        /// Specifies the identifier of an order. 
        /// This is the value returned in the <see cref="Order.OrderId">OrderId</see> property
        /// as returned by the <see cref="GetNewOrders">GetNewOrders</see> method 
        /// in its <see cref="OrderPage.Orders">Orders</see> property.
        /// </param>
        /// <param name="packageId">
        /// Specifies the identifier of a package. 
        /// This is the value returned in the <see cref="Package.PackageId">PackageId</see> property
        /// as returned by the <see cref="GetNewOrders">GetNewOrders</see> method 
        /// in its <see cref="OrderPage.Orders">Orders</see> property.
        /// </param>
        protected static PackageResult GetPackageFromStore(string orderId, string packageId) {
          // Convert the order to the unique identifier format used by the store.
          long oid;
          // A package id is "a" or "b" in either case followed by the order address ID, as
          // BuildPackageResult builds it. For example, "b42" is the back-order package of address
          // 42.
          try {
            oid = Int64.Parse(orderId);
          } catch {
            throw new ApplicationException("Invalid order ID.");
          }
          // Determine whether the package is back-ordered.
          bool backorder;
          // "a" selects the regular shipment of the address and "b" its back-ordered part.
          if (packageId.ToLower().StartsWith("a")) {
            backorder = false;
          } else if (packageId.ToLower().StartsWith("b")) {
            backorder = true;
          } else {
            throw new ApplicationException("Invalid package ID.");
          }
          // Convert the package to the unique identifier format used by the store.
          long pid;
          try {
            // A bare prefix or a non-numeric remainder fails here.
            pid = Int64.Parse(packageId.Substring(1));
          } catch {
            throw new ApplicationException("Invalid package ID.");
          }
          
          // Find the package:
          using (COrder sfOrder = new COrder(oid)) {
            // The address must belong to this order, and the first address with that ID is used.
            // If the chosen half of a valid address has nothing to ship, the result is successful
            // but has no Package.
            foreach (COrderAddress sfOrderAddress in sfOrder.OrderAddresses) {
              if (sfOrderAddress.Address.ID == pid) {
                return BuildPackageResult(sfOrder, sfOrderAddress, backorder);
              }
            }
          }
          
          // When not found:
          throw new ApplicationException("Invalid order or shipment ID.");
        }

        /// <summary>
        /// <c>GetRateProvidersFromStore</c> provides a single method in which to gather
        /// a list of shipping rate providers.
        /// </summary>
        protected static RateProvider[] GetRateProvidersFromStore() {
          // Retrieve the list of rate providers.
          ArrayList providers = new ArrayList();
          // There is one provider shape per store shipping type. An unrecognized type gives an
          // empty array, not null.
          using (CShippingManagement sfShipping = new CShippingManagement()) {
            switch (sfShipping.AdminShipping.ShippingType) {
              case (int) ShippingType.Algorithm:
                // Define the algorithm shipping provider:
                ArrayList algorithmOptions = new ArrayList();
                // Algorithm shipping always offers "By Value", plus the premium option when a
                // premium is applied.
                algorithmOptions.Add("By Value");
                if (sfShipping.AdminShipping.ApplyPremium != 0) {
                  algorithmOptions.Add(sfShipping.AdminShipping.PremiumName);
                }
                RateProvider algorithmProvider = new RateProvider();
                algorithmProvider.RateOptions = (string[]) algorithmOptions.ToArray(typeof(string));
                // Save the rate provider.
                providers.Add(algorithmProvider);
                break;
              case (int) ShippingType.Carrier:
                using (DataSet carriersData = sfShipping.getCarriers()) {
                  // Carriers without a name or code, with the code NONE in any case, or inactive
                  // are skipped.
                  foreach (DataRow carrierRow in carriersData.Tables[0].Rows) {
                    string carrierName = ShippingAgentHelper.ConvertToString(carrierRow["Name"]);
                    if (carrierName == null || carrierName == String.Empty) { 
                      continue; // next carrier
                    }
                    string carrierCode = ShippingAgentHelper.ConvertToString(carrierRow["Code"]);
                    if (carrierCode == null || carrierCode == String.Empty || carrierCode.ToUpper() == "NONE") { 
                      continue; // next carrier
                    }
                    // The current carrier is active (includes configuration exceptions):
                    bool carrierIsActive = ShippingAgentHelper.ConvertToBoolean(carrierRow["Active"], false);
                    if (!carrierIsActive) {
                      continue; // next carrier
                    }
                    // Build a provider for this carrier.
                    RateProvider carrierProvider = new RateProvider();
                    carrierProvider.Name = carrierName;
                    // Define the shipping methods for this carrier.
                    ArrayList carrierOptions = new ArrayList();
                    // Only named, active methods become options. A carrier with none is still
                    // listed, with an empty option list.
                    using (DataSet carrierMethodsData = sfShipping.getCarrierMethods(carrierCode)) {
                      foreach (DataRow carrierMethodRow in carrierMethodsData.Tables[0].Rows) {
                        string carrierMethodName = ShippingAgentHelper.ConvertToString(carrierMethodRow["Method"]);
                        if (carrierMethodName == null || carrierMethodName == String.Empty) { 
                          continue; // next method
                        }
                        // The current method is active:
                        bool methodIsActive = ShippingAgentHelper.ConvertToBoolean(carrierMethodRow["IsActive"], false);
                        if (!methodIsActive) {
                          continue; // next method
                        }
                        // The method is active:
                        carrierOptions.Add(carrierMethodName);
                      }
                    }
                    carrierProvider.RateOptions = (string[]) carrierOptions.ToArray(typeof(string));
                    // Save the rate provider.
                    providers.Add(carrierProvider);
                  }
                }
                break;
              case (int) ShippingType.Product:
                // Define the product shipping provider:
                ArrayList productOptions = new ArrayList();
                // Product shipping always offers "By Product", plus the premium option when a
                // premium is applied.
                productOptions.Add("By Product");
                if (sfShipping.AdminShipping.ApplyPremium != 0) {
                  productOptions.Add(sfShipping.AdminShipping.PremiumName);
                }
                RateProvider productProvider = new RateProvider();
                productProvider.RateOptions = (string[]) productOptions.ToArray(typeof(string));
                // Save the rate provider.
                providers.Add(productProvider);
                break;
            } // switch
          }
          // Intentionally return a pack based on the return types of Web services.
          return (RateProvider[]) providers.ToArray(typeof(RateProvider));
        }

        /// <summary>
        /// <c>GetTrackingProvidersFromStore</c> provides a single method in which to gather
        /// a list of shipping tracking providers.
        /// </summary>
        protected static TrackingProvider[] GetTrackingProvidersFromStore() {
          // Retrieve the list of tracking providers.
          ArrayList providers = new ArrayList();
          // Unlike rate providers, inactive carriers are listed too. The carrier code becomes
          // TrackingProviderId, the value UpdatePackage writes to the address's ShipCarrierCode.
          // Null is returned when no carrier qualifies.
          using (CShippingManagement sfShipping = new CShippingManagement()) {
            // Retrieve the list of all configured ("active" or not) carriers.
            using (DataSet sfCarriers = sfShipping.getCarriers()) {
              foreach (DataRow sfCarrier in sfCarriers.Tables[0].Rows) {
                string carrierName = ShippingAgentHelper.ConvertToString(sfCarrier["Name"]);
                if (carrierName == null || carrierName == String.Empty) { 
                  continue; // next carrier
                }
                string carrierCode = ShippingAgentHelper.ConvertToString(sfCarrier["Code"]);
                if (carrierCode == null || carrierCode == String.Empty || String.Compare(carrierCode, "none", true) == 0) { 
                  continue; // next carrier
                }
                // Add the carrier to the list of providers.
                TrackingProvider provider = new TrackingProvider();
                provider.Name = carrierName;
                provider.TrackingProviderId = carrierCode;
                providers.Add(provider);
              } // for each carrier row
            } // using data
          } // using shipping configuration
          
          // Intentionally return a pack based on the return types of Web services.
          return providers.Count != 0 ? (TrackingProvider[]) providers.ToArray(typeof(TrackingProvider))
                                      : null;
        }

        /// <summary>
        /// <c>UpdatePackageInStore</c> provides a single method in which to update 
        /// package information.
        /// </summary>
        /// <param name="update">
        /// Specifies the package information to store.
        /// </param>
        protected static UpdateResult UpdatePackageInStore(Update update) {
          // Convert the order to the unique identifier format used by the store.
          long oid;
          // Ids are parsed as in GetPackageFromStore. The caller has already rejected null or
          // blank ids.
          try {
            oid = Int64.Parse(update.OrderId);
          } catch {
            throw new ApplicationException("Invalid order ID.");
          }
          // Determine whether the package is back-ordered.
          bool backorder;
          if (update.PackageId.ToLower().StartsWith("a")) {
            backorder = false;
          } else if (update.PackageId.ToLower().StartsWith("b")) {
            backorder = true;
          } else {
            throw new ApplicationException("Invalid package ID.");
          }
          // Convert the package to the unique identifier format used by the store.
          long pid;
          try {
            pid = Int64.Parse(update.PackageId.Substring(1));
          } catch {
            throw new ApplicationException("Invalid package ID.");
          }
          
          // Find the package:
          using (COrder sfOrder = new COrder(oid)) {
            // The address must belong to this order, and only the first match is updated.
            foreach (COrderAddress sfOrderAddress in sfOrder.OrderAddresses) {
              if (sfOrderAddress.Address.ID == pid) {
                return BuildUpdateResult(update, sfOrder, sfOrderAddress, backorder);
              }
            }
          }
          
          // When not found:
          throw new ApplicationException("Invalid order and shipment ID.");
        }

        /// <summary>
        /// Fields are trimmed and a blank counts as null. Country and region compare without case
        /// and the rest with case. Residential must match too.
        /// </summary>
        private static bool AddressesAreEqual(COrderAddress sfOrderAddress, ShippingAddress shippingAddress) {
          // Validate the City.
          if (!ShippingAgentHelper.StringsAreEqual(sfOrderAddress.Address.City, shippingAddress.City, false)) {
            return false;
          }
          // Validate the Company.
          if (!ShippingAgentHelper.StringsAreEqual(sfOrderAddress.Address.Company, shippingAddress.Company, false)) {
            return false;
          }
          // Validate the Country.
          if (!ShippingAgentHelper.StringsAreEqual(sfOrderAddress.Address.Country, shippingAddress.Country, true)) {
            return false;
          }
          // Validate the Email.
          if (!ShippingAgentHelper.StringsAreEqual(sfOrderAddress.Address.EMail, shippingAddress.Email, false)) {
            return false;
          }
          // Validate the Fax.
          if (!ShippingAgentHelper.StringsAreEqual(sfOrderAddress.Address.Fax, shippingAddress.Fax, false)) {
            return false;
          }
          // Validate the FirstName.
          if (!ShippingAgentHelper.StringsAreEqual(sfOrderAddress.Address.FirstName, shippingAddress.FirstName, false)) {
            return false;
          }
          // Validate the LastName.
          if (!ShippingAgentHelper.StringsAreEqual(sfOrderAddress.Address.LastName, shippingAddress.LastName, false)) {
            return false;
          }
          // Validate the Line1.
          if (!ShippingAgentHelper.StringsAreEqual(sfOrderAddress.Address.Address1, shippingAddress.Line1, false)) {
            return false;
          }
          // Validate the Line2.
          if (!ShippingAgentHelper.StringsAreEqual(sfOrderAddress.Address.Address2, shippingAddress.Line2, false)) {
            return false;
          }
          // Validate the Phone.
          if (!ShippingAgentHelper.StringsAreEqual(sfOrderAddress.Address.Phone, shippingAddress.Phone, false)) {
            return false;
          }
          // Validate the PostalCode.
          if (!ShippingAgentHelper.StringsAreEqual(sfOrderAddress.Address.Zip, shippingAddress.PostalCode, false)) {
            return false;
          }
          // Validate the Region.
          if (!ShippingAgentHelper.StringsAreEqual(sfOrderAddress.Address.State, shippingAddress.Region, true)) {
            return false;
          }
          // Validate the Residential:
          if (sfOrderAddress.Residential != shippingAddress.Residential) {
            return false;
          }
          // Validation succeeded.
          return true;
        }
        
        /// <summary>
        /// Blank billing fields become null rather than empty strings.
        /// </summary>
        private static Address BuildBillingAddress(COrder sfOrder) {
          Address result = new Address();
          result.AddressId = sfOrder.BillAddress.ID.ToString();
          result.City = ShippingAgentHelper.StringOrNull(sfOrder.BillAddress.City);
          result.Company = ShippingAgentHelper.StringOrNull(sfOrder.BillAddress.Company);
          result.Country = ShippingAgentHelper.StringOrNull(sfOrder.BillAddress.Country);
          result.Email = ShippingAgentHelper.StringOrNull(sfOrder.BillAddress.EMail);
          result.Fax = ShippingAgentHelper.StringOrNull(sfOrder.BillAddress.Fax);
          result.FirstName = ShippingAgentHelper.StringOrNull(sfOrder.BillAddress.FirstName);
          result.LastName = ShippingAgentHelper.StringOrNull(sfOrder.BillAddress.LastName);
          result.Line1 = ShippingAgentHelper.StringOrNull(sfOrder.BillAddress.Address1);
          result.Line2 = ShippingAgentHelper.StringOrNull(sfOrder.BillAddress.Address2);
          result.Phone = ShippingAgentHelper.StringOrNull(sfOrder.BillAddress.Phone);
          result.PostalCode = ShippingAgentHelper.StringOrNull(sfOrder.BillAddress.Zip);
          result.Region = ShippingAgentHelper.StringOrNull(sfOrder.BillAddress.State);
          return result;
        }

        /// <summary>
        /// The user name reported is the customer's email address. Customer fields are passed on as
        /// stored, without trimming.
        /// </summary>
        private static Customer BuildCustomer(COrder sfOrder) {
          Customer result = new Customer();
          StoreFront.SystemBase.Customer sfCustomer = new StoreFront.SystemBase.Customer();
          CCustomer custData = new CCustomer();
          custData.FillCustomer(ref sfCustomer, sfOrder.CustomerID);
          result.CustomerId = sfOrder.CustomerID.ToString();
          result.CustomerUrl = BuildCustomerUrl("CustProfileMain.aspx", "");
          result.Email = sfCustomer.Email;
          result.FirstName = sfCustomer.FirstName;
          result.LastName = sfCustomer.LastName;
          result.MerchantUrl = BuildMerchantUrl("management/Customers.aspx", "");
          result.UserName = sfCustomer.Email;
          return result;
        }

        /// <summary>
        /// The page is appended to the base URL's path unchanged, so a base path "/store/" plus
        /// "OrderDetail.aspx" gives "/store/OrderDetail.aspx". Any failure, such as an unset or
        /// malformed SiteURL, gives an empty string instead of failing the order.
        /// </summary>
        private static string BuildCustomerUrl(string page, string query) {
          try {
            UriBuilder builder = new UriBuilder(StoreFrontConfiguration.SiteURL);
            builder.Path += page;
            builder.Query = query;
            return builder.Uri.ToString();
          } catch {
            // Managing mistakes here may cause SOAP faults.
            return String.Empty;
          }          
        }
        
        /// <summary>
        /// Only shippable items count. A back-order package uses each item's saved back-order
        /// quantity and a regular package the rest. With Quantity 5, SavedBOQty 2 and price 10, the
        /// regular package is insured for 30 and the back-order package for 20.
        /// </summary>
        private static decimal BuildInsuranceValue(ArrayList sfItems, bool sfBackorder) {
          decimal result = 0;
          foreach (COrderItem sfItem in sfItems) {
            if (!sfItem.IsShipable) { 
              continue; // next item
            }
            long backOrderQuantity = sfItem.SavedBOQty;
            long shippingQuantity = sfItem.Quantity - backOrderQuantity;
            if (sfBackorder && backOrderQuantity <= 0) {
              continue; // next item
            }
            if (!sfBackorder && shippingQuantity <= 0) {
              continue; // next item
            }
            long quantity = (sfBackorder) ? backOrderQuantity : shippingQuantity;
            // The setting is read for each item. "Cost", ignoring spaces and case, uses item cost;
            // anything else, or no setting, uses the item price.
            string configurationValue = ConfigurationSettings.AppSettings["InsuranceValue"];
            if (configurationValue == null) {
              configurationValue = String.Empty;
            }
            switch (configurationValue.Replace(" ", String.Empty).ToUpper()) {
              case "COST": // Implement eCommerce.InsuranceValue="Cost"
                result += quantity * sfItem.Cost;
                break;
              default: // "Item Price"
                result += quantity * sfItem.ItemPrice;
                break;
            } // switch
          }
          return result;
        }
        
        /// <summary>
        /// Each attribute yields one property, with its values joined by ", ". Null is returned
        /// when there are no attributes and no gift wraps.
        /// </summary>
        private static Property[] BuildItemProperties(COrderItem sfOrderItem) {
          // Gather the item properties:
          ArrayList properties = new ArrayList();
          foreach (CAttribute sfAttribute in sfOrderItem.Attributes) {
            Property property = new Property();
            property.Name = sfAttribute.Name;
            ArrayList attributeValues = new ArrayList();
            foreach (CAttributeDetail sfAttributeDetail in sfAttribute.AttributeDetails) {
              // Normal attributes report the detail name, and the other types report the
              // customer's custom description.
              if (sfAttribute.AttributeType == tAttributeType.normal) {
                attributeValues.Add(sfAttributeDetail.Name);
              } else {
                attributeValues.Add(sfAttributeDetail.Customor_Custom_Description);
              }
            }
            property.Value = String.Join(", ", (string[]) attributeValues.ToArray(typeof(string)));
            properties.Add(property);
          }
          
          // Each gift wrap adds its own "Gift Wrap" property holding the from, to and message
          // text.
          foreach (CGiftWrap sfGiftWrap in sfOrderItem.GiftWraps) {
            Property property = new Property();
            property.Name = "Gift Wrap";
            property.Value = String.Format("FROM: {0} TO: {1} MESSAGE: {2}", sfGiftWrap.MessageFrom,
                                                                             sfGiftWrap.MessageTo,
                                                                             sfGiftWrap.Message); 
            properties.Add(property);
          }

          // Return the array of properties.
          return (Property[]) (properties.Count > 0 ? properties.ToArray(typeof(Property)) : null);          
        }

        /// <summary>
        /// A company named "no manufacturer" in any case means none is set. Only
        /// IndexOutOfRangeException is absorbed here; other errors reach the item builders, which
        /// then mark just that item failed.
        /// </summary>
        private static Supplier BuildManufacturer(IProduct sfItem) {
          // Find the manufacturer:
          try {
            using (CProductManagement sfProduct = 
                    new CProductManagement(Convert.ToInt32(sfItem.ProductID))) {
              using (CManufacturer sfManufacturer = new CManufacturer((long) sfProduct.Manufacturer)) {
                // Determine whether the manufacturer is undefined.
                if (String.Compare(sfManufacturer.ManufacturerAddress.Company, "no manufacturer", true) == 0) {
                  return null;
                }
                // The manufacture is defined:
                Supplier item = new Supplier();
                item.Email = ShippingAgentHelper.StringOrNull(sfManufacturer.ManufacturerAddress.EMail);
                item.Name = sfManufacturer.ManufacturerAddress.Company;
                item.SupplierId = sfProduct.Manufacturer.ToString();
                return item;
              }
            }
          } catch(IndexOutOfRangeException) {
            // Work around bugs in StoreFront.
            return null;
          }
        }

        /// <summary>
        /// Works like BuildCustomerUrl but is based on SSLPath, with the same trailing-slash need
        /// and empty result on failure.
        /// </summary>
        private static string BuildMerchantUrl(string page, string query) {
          try {
            UriBuilder builder = new UriBuilder(StoreFrontConfiguration.SSLPath);
            builder.Path += page;
            builder.Query = query;
            return builder.Uri.ToString();
          } catch {
            // Managing mistakes here may cause SOAP faults.
            return String.Empty;
          }
        }
        
        /// <summary>
        /// <c>BuildOrderCharges</c> returns the order-level charges.
        /// </summary>
        /// <param name="sfOrder">
        /// Specifies the order.
        /// </param>
        private static NamedAmount[] BuildOrderCharges(ITotalTax sfOrder) {
          // Only non-zero components create entries, in the order first touched. For example,
          // CountryTax 1.00, StateTax 0.50 and LocalTax 0 give one Taxes entry of 1.50. Null is
          // returned when there are no charges.
          NamedAmountList result = new NamedAmountList();
          // Cash-On-Delivery
          if (sfOrder.CODTotal != 0) { result[COD].Amount += sfOrder.CODTotal; }
          // Taxes
          if (sfOrder.CountryTax != 0) { result[TAXES].Amount += sfOrder.CountryTax; }
          if (sfOrder.HandlingTotal != 0) { result[HANDLING].Amount += sfOrder.HandlingTotal; }
          if (sfOrder.LocalTax != 0) { result[TAXES].Amount += sfOrder.LocalTax; }
          if (sfOrder.ShippingTotal != 0) { result[SHIPPING].Amount += sfOrder.ShippingTotal; }
          if (sfOrder.StateTax != 0) { result[TAXES].Amount += sfOrder.StateTax; }
          // Intentionally return a pack based on the return types of Web services.
          return (NamedAmount[]) (result.Count > 0 ? result.ToArray(typeof(NamedAmount)) : null);
        }
        
        /// <summary>
        /// Builds the whole-order view of one item, while BuildPackageItemResult builds the view of
        /// one package's share.
        /// </summary>
        private static ItemResult BuildOrderItemResult(COrderItem sfOrderItem) {
          ItemResult result = new ItemResult();
          Item item = new Item();
          result.Item = item;
          item.ItemId = sfOrderItem.OrderItemID.ToString();
          // The line total leaves out the gift-wrap price, which the regular package reports as a
          // Gift Wraps charge.
          item.LineTotal = sfOrderItem.ItemTotal - sfOrderItem.GiftWrapPrice;
          item.Name = sfOrderItem.Name;
          item.Price = sfOrderItem.ItemPrice;
          item.Quantity = sfOrderItem.Quantity;
          item.Shippable = sfOrderItem.IsShipable;
          // Weight here is unit weight times quantity, without attribute weight.
          item.Weight = item.Quantity * Convert.ToDouble(sfOrderItem.Weight);
          try {
            // Gather the SKU code.
            if (sfOrderItem.Inventory != null && sfOrderItem.Inventory.InventoryTracked) {
              // The SKU is tried only for inventory-tracked items. A failure or empty SKU falls
              // back to the product code.
              try {
                item.Code = sfOrderItem.GetSku();
              } catch {
                item.Code = null;
              }
            }
            if (item.Code == null || item.Code == String.Empty) {
              item.Code = sfOrderItem.ProductCode;
            }
            // Gather the SKU and related information.
            if (sfOrderItem.Inventory != null && sfOrderItem.Inventory.InventoryTracked) {
              CAttributes attributes = new CAttributes();
              foreach (CAttribute attribute in sfOrderItem.Attributes) {
                attributes.Add(attribute);
              }
              try {
                // Stock is counted for this item's attribute combination, and a failure reports 0.
                item.Inventory = sfOrderItem.Inventory.get_InventoryCount(attributes);
              } catch {
                item.Inventory = 0d;
              }
            }
            item.Manufacturer = BuildManufacturer(sfOrderItem);
            item.Properties = BuildItemProperties(sfOrderItem);
            item.Vendor = BuildVendor(sfOrderItem);
            result.Success = true;
          } catch (Exception e) {
            // A failure here marks only this item; the order result can still succeed.
            result.Success = false;
            result.Message = e.ToString();
          }
          return result;
        }
        
        /// <summary>
        /// Gathers items from every shipping address, in address order. Null is returned when there
        /// are none.
        /// </summary>
        private static ItemResult[] BuildOrderItemResults(COrder sfOrder) {
          // Return one result for each item in the order.
          ArrayList results = new ArrayList();
          foreach (COrderAddress sfOrderAddress in sfOrder.OrderAddresses) {
            foreach (COrderItem sfOrderItem in sfOrderAddress.OrderItems) {
              results.Add(BuildOrderItemResult(sfOrderItem));
            }
          }
          return results.Count != 0 ? (ItemResult[]) results.ToArray(typeof(ItemResult)) : null;
        }
        
        /// <summary>
        /// <c>BuildOrderPayments</c> returns the payments applied to the order.
        /// </summary>
        /// <param name="sfOrder">
        /// Specifies the order.
        /// </param>
        private static NamedAmount[] BuildOrderPayments(COrder sfOrder) {
          // Gift certificates and discounts are reported as named amounts before the money
          // payments.
          NamedAmountList result = new NamedAmountList();
          // Adjustments
          if (sfOrder.GiftCertificateTotal != 0) { 
            result[GIFT_CERTIFICATES].Amount += sfOrder.GiftCertificateTotal; 
          }
          if (sfOrder.DiscountTotal != 0) { 
            result[DISCOUNTS].Amount += sfOrder.DiscountTotal; 
          }
          // Monetary payments
          if (!sfOrder.PaymentsPending) {
            // A payment is listed only once it is no longer pending. The back-order payment also
            // needs a positive back-order total. Both use the same payment-method description.
            NamedAmount payment = new NamedAmount();
            payment.Amount = sfOrder.TotalBilledAmt;
            payment.Description = BuildPaymentDescription(sfOrder);
            payment.Name = "Order Payment";
            result.Add(payment);
          }
          if (sfOrder.BackOrderTotalAmt > 0 && !sfOrder.BOPaymentsPending) {
            NamedAmount payment = new NamedAmount();
            payment.Amount = sfOrder.BackOrderTotalAmt;
            payment.Description = BuildPaymentDescription(sfOrder);
            payment.Name = "Backorder Payment";
            result.Add(payment);
          }            
          // Intentionally return a pack based on the return types of Web services.
          return (NamedAmount[]) (result.Count > 0 ? result.ToArray(typeof(NamedAmount)) : null);
        }
        
        /// <summary>
        /// Fills the header from the search summary, then loads the full order for everything else.
        /// </summary>
        private static OrderResult BuildOrderResult(COrderManagmentSummary sfOrderSummary) {
          OrderResult result = new OrderResult();
          Order item = new Order();
          result.Order = item;
          // The merchant link passes the order number, while the customer link below passes the
          // internal UID.
          item.MerchantUrl = BuildMerchantUrl("Management/OrderStatus.aspx",
                                              "OrderID=" + sfOrderSummary.OrderNumber);
          item.OrderDate = ShippingAgentHelper.ConvertToDateTime(sfOrderSummary.OrderDate);
          item.LastUpdated = item.OrderDate;
          // OrderId and OrderNumber hold the same value. GetOrderFromStore parses the id back and
          // searches by order number, so the two must stay equal.
          item.OrderId = sfOrderSummary.OrderNumber.ToString();
          item.OrderNumber = sfOrderSummary.OrderNumber.ToString();
          // The fields above are set before this try, so a failed result still carries the order's
          // id, number and date.
          try {
            // Use database read access for CLOB fields needed by the full order.
            using (COrder sfOrder = new COrder(sfOrderSummary.OrderNumber)) {
              item.CustomerUrl = BuildCustomerUrl("OrderDetail.aspx", "OrderID=" + sfOrder.UID);
              item.OrderTotal = Convert.ToDecimal(sfOrder.GrandTotal);
              item.BillingAddress = BuildBillingAddress(sfOrder);
              item.Charges = BuildOrderCharges(sfOrder);
              item.Customer = BuildCustomer(sfOrder);
              item.Items = BuildOrderItemResults(sfOrder);
              item.OrderStatus = BuildOrderStatus(sfOrder);
              item.Packages = BuildPackageResults(sfOrder);
              item.Payments = BuildOrderPayments(sfOrder);
              item.PaymentStatus = BuildPaymentStatus(sfOrder);
              item.ShippingStatus = BuildShippingStatus(sfOrder);
              result.Success = true;
            }
          } catch(ApplicationException e) {
            result.Success = false;
            result.Message = e.Message;
          } catch (Exception e) {
            result.Success = false;
            result.Message = e.ToString();
          }
          return result;
        }
        
        /// <summary>
        /// Searches by order number and uses the first summary found. No match raises "Invalid
        /// order ID.", which the callers turn into a failed result.
        /// </summary>
        private static OrderResult BuildOrderResult(long sfOrderNumber) {
          sfSearchContainer searchContainer = new sfSearchContainer();
          searchContainer.OrderNumber = sfOrderNumber;
          using (CManagement sfManagement = new CManagement(searchContainer)) {
            ArrayList summaries = sfManagement.OrderSummary;
            if (summaries.Count == 0) {
              throw new ApplicationException("Invalid order ID.");
            }
            return BuildOrderResult((COrderManagmentSummary) summaries[0]);
          }            
        }
        
        /// <summary>
        /// Pending when any address has a regular or back-order shipment pending. Otherwise
        /// Shipped, which includes orders with no status rows. This matches the SQL status
        /// criteria.
        /// </summary>
        private static string BuildOrderStatus(COrder sfOrder) {
          using (CManagement management = new CManagement()) {
            foreach (COrderShipmentStatus status in management.get_OrderShipStatus(sfOrder.UID)) {
              if (status.HasShipmentPending || status.HasBOShipmentPending) {
                return ORDER_STATUS_PENDING;
              }
            }
          }
          return ORDER_STATUS_SHIPPED;
        }
        
        /// <summary>
        /// <c>BuildPackageCharges</c> returns the package-level charges.
        /// </summary>
        /// <param name="sfOrderAddress">
        /// Specifies the order address.
        /// </param>
        /// <param name="sfBackorder">
        /// Specifies the backorder boolean.
        /// </param>
        private static NamedAmount[] BuildPackageCharges(COrderAddress sfOrderAddress, bool sfBackorder) {
          // A back-order package carries only its own taxes and handling. Shipping, discounts and
          // gift wraps are charged once per address, on the regular package.
          NamedAmountList result = new NamedAmountList();
          if (sfBackorder) {
            // Taxes
            if (sfOrderAddress.BackOrderCountryTaxTotal != 0) { 
              result[TAXES].Amount += sfOrderAddress.BackOrderCountryTaxTotal; 
            }
            if (sfOrderAddress.BackOrderHandlingTotal != 0) { 
              result[HANDLING].Amount += sfOrderAddress.BackOrderHandlingTotal; 
            }
            if (sfOrderAddress.BackOrderLocalTaxTotal != 0) { 
              result[TAXES].Amount += sfOrderAddress.BackOrderLocalTaxTotal;
            }
            if (sfOrderAddress.BackOrderStateTaxTotal != 0) { 
              result[TAXES].Amount += sfOrderAddress.BackOrderStateTaxTotal;
            }
          } else {
            // Taxes
            if (sfOrderAddress.NonBackOrderCountryTaxTotal != 0) { 
              result[TAXES].Amount += sfOrderAddress.NonBackOrderCountryTaxTotal;
            }
            if (sfOrderAddress.NonBackOrderHandlingTotal != 0) { 
              result[HANDLING].Amount += sfOrderAddress.NonBackOrderHandlingTotal; 
            }
            if (sfOrderAddress.NonBackOrderLocalTaxTotal != 0) {
              result[TAXES].Amount += sfOrderAddress.NonBackOrderLocalTaxTotal;
            }
            if (sfOrderAddress.NonBackOrderStateTaxTotal != 0) {
              result[TAXES].Amount += sfOrderAddress.NonBackOrderStateTaxTotal;
            }
            // Shipping services.
            if (sfOrderAddress.ShippingTotal != 0) { 
              result[SHIPPING].Amount += sfOrderAddress.ShippingTotal;
            }
            // Discounts
            if (sfOrderAddress.DiscountTotal != 0) {
              result[DISCOUNTS].Amount += sfOrderAddress.DiscountTotal;
            }
            // Gift Wraps.
            foreach (COrderItem sfOrderItem in sfOrderAddress.OrderItems) {
              if (sfOrderItem.GiftWrapPrice != 0) {
                result[GIFTWRAPS].Amount += sfOrderItem.GiftWrapPrice;
              }
            }
          }
          // Intentionally return a pack based on the return types of Web services.
          return (NamedAmount[]) (result.Count > 0 ? result.ToArray(typeof(NamedAmount)) : null);
        }
        
        /// <summary>
        /// Returns null when this half holds none of the item. The quantity, line total and weight
        /// then cover only this half.
        /// </summary>
        private static ItemResult BuildPackageItemResult(COrderItem sfOrderItem, bool sfBackorder) {
          long backOrderQuantity = sfOrderItem.SavedBOQty;
          long shippingQuantity = sfOrderItem.Quantity - backOrderQuantity;
          if (sfBackorder && backOrderQuantity <= 0) {
            return null;
          }
          if (!sfBackorder && shippingQuantity <= 0) {
            return null;
          }
          
          // Define the item result (common to back-orders and normal-orders).
          ItemResult result = new ItemResult();
          Item item = new Item();
          result.Item = item;
          item.ItemId = sfOrderItem.OrderItemID.ToString();
          item.LineTotal = sfBackorder ? sfOrderItem.BackOrderTotal : 
            sfOrderItem.ItemTotal - sfOrderItem.BackOrderTotal - sfOrderItem.GiftWrapPrice;
          item.Name = sfOrderItem.Name;
          item.Price = sfOrderItem.ItemPrice;
          item.Quantity = sfBackorder ? backOrderQuantity : shippingQuantity;
          item.Shippable = sfOrderItem.IsShipable;
          item.Weight = item.Quantity * Convert.ToDouble(sfOrderItem.Weight);
          try {
            // Gather the SKU code.
            if (sfOrderItem.Inventory != null && sfOrderItem.Inventory.InventoryTracked) {
              try {
                item.Code = sfOrderItem.GetSku();
              } catch {
                item.Code = null;
              }
            }
            if (item.Code == null || item.Code == String.Empty) {
              item.Code = sfOrderItem.ProductCode;
            }
            // Gather the SKU and related information.
            if (sfOrderItem.Inventory != null && sfOrderItem.Inventory.InventoryTracked) {
              CAttributes attributes = new CAttributes();
              foreach (CAttribute attribute in sfOrderItem.Attributes) {
                attributes.Add(attribute);
              }
              try {
                item.Inventory = sfOrderItem.Inventory.get_InventoryCount(attributes);
              } catch {
                item.Inventory = 0d;
              }
            }
            item.Manufacturer = BuildManufacturer(sfOrderItem);
            item.Properties = BuildItemProperties(sfOrderItem);
            item.Vendor = BuildVendor(sfOrderItem);
            result.Success = true;
          } catch (Exception e) {
            result.Success = false;
            result.Message = e.ToString();
          }
          
          // Finish the item result.
          return result;
        }            

        /// <summary>
        /// Uses the same quantity test as BuildPackageItemResult, so no null entries reach the
        /// array. Null is returned when the half is empty.
        /// </summary>
        private static ItemResult[] BuildPackageItemResults(COrderAddress sfOrderAddress, bool sfBackorder) {
          // Return one result for each item in the order.
          ArrayList results = new ArrayList();
          foreach (COrderItem sfOrderItem in sfOrderAddress.OrderItems) {
            long backOrderQty = sfOrderItem.SavedBOQty;
            long nonBackOrderQty = sfOrderItem.Quantity - backOrderQty;
            if (sfBackorder && backOrderQty <= 0) {
              continue;
            }
            if (!sfBackorder && nonBackOrderQty <= 0) {
              continue;
            }
            results.Add(BuildPackageItemResult(sfOrderItem, sfBackorder));
          }
          return results.Count != 0 ? (ItemResult[]) results.ToArray(typeof(ItemResult)) : null;
        }
        
        private static PackageResult BuildPackageResult(COrder sfOrder, 
                                                        COrderAddress sfOrderAddress, 
                                                        bool sfBackorder) {
          // Get the list of empty packages out of the way.
          if (sfBackorder && !sfOrderAddress.HasBackOrderShippableProducts) {
            // An address with nothing to ship in this half yields success with no Package.
            // BuildPackageResults never asks for such a half, but GetPackageFromStore can.
            PackageResult emptyResult = new PackageResult();
            emptyResult.Success = true;
            return emptyResult;
          }
          if (!sfBackorder && !sfOrderAddress.HasNonBackOrderShippableProducts) {
            PackageResult emptyResult = new PackageResult();
            emptyResult.Success = true;
            return emptyResult;
          }

          // Build a result that carries the processing state.
          PackageResult result = new PackageResult();
          Package item = new Package();
          result.Package = item;
          item.CustomerUrl = BuildCustomerUrl("OrderTracking.aspx", "OrderID=" + sfOrder.UID);
          item.MerchantUrl = BuildMerchantUrl("management/TrackShipment.aspx",
                                              String.Format("OrderID={0}&OrderAddressID={1}", 
                                                            sfOrder.UID, sfOrderAddress.Address.ID));
          // OrderId is the order number, as in BuildOrderResult.
          item.OrderId = sfOrder.OrderNumber.ToString();
          // GetPackageFromStore and UpdatePackageInStore parse this format back: "a" or "b" plus
          // the address ID.
          item.PackageId = (sfBackorder ? "b" : "a") + sfOrderAddress.Address.ID.ToString();
          // Build the package within the processing state.
          try {
            item.Charges = BuildPackageCharges(sfOrderAddress, sfBackorder);
            item.Destination = BuildShippingAddress(sfOrderAddress.Address, sfOrderAddress.Residential);
            item.Instructions = ShippingAgentHelper.StringOrNull(sfOrderAddress.Address.Instructions);
            item.InsuranceValue = BuildInsuranceValue(sfOrderAddress.OrderItems, sfBackorder);
            item.Items = BuildPackageItemResults(sfOrderAddress, sfBackorder);
            item.RateOptionName = sfOrderAddress.Address.ShipMethod;
            item.RateProviderName = BuildRateProviderName(sfOrderAddress.Address.ShipCarrierCode);
            item.ShipDate = BuildShipDate(sfOrder, sfOrderAddress, sfBackorder);
            // MinValue means no ship date. ShipDateSpecified then stays false, so the date is not
            // serialized.
            item.ShipDateSpecified = item.ShipDate > DateTime.MinValue;
            item.Shipped = BuildShipped(sfOrder, sfOrderAddress, sfBackorder);
            item.TrackingNumber = BuildTrackingNumber(sfOrderAddress, sfBackorder);
            item.TrackingProviderId = ShippingAgentHelper.StringOrNull(sfOrderAddress.Address.ShipCarrierCode);
            // Both provider names come from the address's carrier code.
            item.TrackingProviderName = item.RateProviderName;
            item.Warehouse = BuildWarehouse();
            item.Weight = BuildPackageWeight(sfOrderAddress.OrderItems, sfBackorder);
            result.Success = true;
          } catch(ApplicationException e) {
            result.Success = false;
            result.Message = e.Message;
          } catch (Exception e) {
            result.Success = false;
            result.Message = e.ToString();
          }
          // Finish the final result.
          return result;
        }
        
        /// <summary>
        /// Addresses without shippable products give no package. Null is returned when no address
        /// gives one.
        /// </summary>
        private static PackageResult[] BuildPackageResults(COrder sfOrder) {
          // Return at least one package per shipping address.
          ArrayList results = new ArrayList();
          foreach (COrderAddress sfOrderAddress in sfOrder.OrderAddresses) {
            // No package is required for orders without shippable products.
            if (!sfOrderAddress.HasShippableProducts) {
              continue;
            }
            // The regular package comes first and the back-order package second, so an address
            // yields at most two results.
            if (sfOrderAddress.HasNonBackOrderShippableProducts) {
              PackageResult normalOrder = BuildPackageResult(sfOrder, sfOrderAddress, false);
              results.Add(normalOrder);
            }
            if (sfOrderAddress.HasBackOrderShippableProducts) {
              PackageResult backOrder = BuildPackageResult(sfOrder, sfOrderAddress, true);
              results.Add(backOrder);
            }
          }
          return (results.Count != 0) ? (PackageResult[]) results.ToArray(typeof(PackageResult)) : null;
        }
        
        /// <summary>
        /// Unlike the order item weight, each unit includes attribute weight. For example, weight
        /// 1.5 plus attribute weight 0.5 at quantity 3 gives 6.
        /// </summary>
        private static double BuildPackageWeight(ArrayList sfItems, bool sfBackorder) {
          // Weigh the items in the package.
          decimal result = 0;
          foreach (COrderItem item in sfItems) {
            // Ignore the items not processed for this order address.
            long backOrderQuantity = item.SavedBOQty;
            long shippingQuantity = item.Quantity - backOrderQuantity;
            if (sfBackorder && backOrderQuantity <= 0) {
              continue;
            }
            if (!sfBackorder && shippingQuantity <= 0) {
              continue;
            }
            // Calculate the subtotal for this item.
            decimal itemWeight = item.Weight + item.AttributesWeight;
            result += (sfBackorder ? backOrderQuantity : shippingQuantity) * itemWeight;
          }
          // Convert the user-selected format to a double.
          return Convert.ToDouble(result);
        }

        /// <summary>
        /// Method names compare without case. An unrecognized method gives an empty description.
        /// </summary>
        private static string BuildPaymentDescription(COrder sfOrder) {
          string methodName = StoreFrontConfiguration.PaymentMethodAccess.GetPaymentMethodName(sfOrder.PaymentMethod);
          if (String.Compare(methodName, "echeck", true) == 0) {
            return methodName;
          }
          if (String.Compare(methodName, "credit card", true) == 0) {
            // The description is the card type, a space, a dash and the last four digits.
            return sfOrder.OrderPayment.CardType + " -" + GetCreditCardNumber(sfOrder.OrderPayment);
          }
          if (String.Compare(methodName, "po", true) == 0) {
            return "Purchase Order #" + sfOrder.OrderPayment.PONumber;
          }
          if (String.Compare(methodName, "phonefax", true) == 0) {
            return "Phone/Fax";
          }
          if (String.Compare(methodName, "cod", true) == 0) {
            return COD;
          }
          return String.Empty;
        }

        /// <summary>
        /// Expected counts the regular and back-order halves that have shippable products, and
        /// actualCount the halves still pending. For example, two addresses with both halves expect
        /// 4: none pending gives Shipped, 1 to 3 pending gives Partially Shipped, and all 4 gives
        /// Unshipped.
        /// </summary>
        private static string BuildShippingStatus(COrder sfOrder) {
          // Count expected packages.
          int expectedCount = 0;
          foreach (COrderAddress sfOrderAddress in sfOrder.OrderAddresses) {
            if (sfOrderAddress.HasNonBackOrderShippableProducts) {
              expectedCount++;
            }
            if (sfOrderAddress.HasBackOrderShippableProducts) {
              expectedCount++;
            }
          }
          if (expectedCount == 0) {
            return "Non Shipping";
          }
          // Count actual packages:
          int actualCount = 0;
          using (CManagement management = new CManagement(sfOrder.UID)) {
            foreach (COrderShipmentStatus status in management.get_OrderShipStatus(sfOrder.UID)) {
              if (status.HasShipmentPending) {
                actualCount++;
              }
              if (status.HasBOShipmentPending) {
                actualCount++;
              }
            }
          }
          // Return the status of ALL shipments.
          if (actualCount == 0) {
            // This check must come before the comparison, so that an order with nothing pending
            // reads as Shipped.
            return ORDER_STATUS_SHIPPED;
          }
          if (actualCount != expectedCount) {
            return "Partially Shipped";
          }
          return "Unshipped";
        }

        private static string GetDecryptedValue(string value) {
          // Indicate plain-text values.
          if (StoreFrontConfiguration.ConvertedFrom3DES) {
            return String.Empty;
          }
          // Separate the cipher-text and secondary-key into separate strings.
          string[] keys = value.Split(new char[] {' '});
          // At least 17 tokens are needed: 8 primary key bytes, 8 secondary key bytes, then one or
          // more cipher bytes.
          if (keys.Length < 17) {
            return String.Empty;
          }
          // Decode the cipher and secondary-key into separate arrays.
          byte[] primaryKey;
          byte[] secondaryKey;
          try {
            // Split out the primary and secondary keys.
            primaryKey = new byte[8];
            secondaryKey = new byte[8];
            // Tokens 0 to 7 and 8 to 15 form the two keys. A token that is not a byte value
            // throws, which ends in the empty result.
            for (int index = 0; index < 8; index++) {
              primaryKey[index] = Convert.ToByte(keys[index]);
              secondaryKey[index] = Convert.ToByte(keys[index + 8]);
            }
            // Split out the cipher data.
            byte[] cipherKey = new byte[keys.Length - 16];
            for (int index = 0; (index <= cipherKey.GetUpperBound(0)); index++) {
              cipherKey[index] = Convert.ToByte(keys[index+16]);
            }
            // Decrypt the data.
            using (CStoreFrontCrypto2 crypto = new CStoreFrontCrypto2(cipherKey)) {
              crypto.Type = StoreFrontSecurity.CryptoType.tripleDES;
              return crypto.GetData(primaryKey, secondaryKey);
            }            
          } catch {
            // Ignore failures here.  The data is indecipherable.
            return String.Empty;
          }
        }
        
        /// <summary>
        /// The stored last digits are preferred over decrypting the full number. Either way, at
        /// most the last four characters are returned, so "123456" gives "3456".
        /// </summary>
        private static string GetCreditCardNumber(COrderPayment sfOrderPayment) {
          // Use the last four digits:
          if (sfOrderPayment.LastFourDigits != null && sfOrderPayment.LastFourDigits != String.Empty) {
            if (sfOrderPayment.LastFourDigits.Length <= 4) {
              return sfOrderPayment.LastFourDigits;
            }
            return sfOrderPayment.LastFourDigits.Substring(sfOrderPayment.LastFourDigits.Length - 4);
          }
          // Derive the last four digits from the full number:
          if (sfOrderPayment.CreditCardNumber != null && sfOrderPayment.CreditCardNumber != String.Empty) {
            // A value that cannot be decrypted comes back empty, and the description then ends
            // after the dash.
            string cardNumber = GetDecryptedValue(sfOrderPayment.CreditCardNumber);
            if (cardNumber.Length <= 4) {
              return cardNumber;
            }
            return cardNumber.Substring(cardNumber.Length - 4);
          }
          return String.Empty;
        }
        
        /// <summary>
        /// Pending if either the regular or the back-order payment is pending, matching the SQL
        /// payment criteria.
        /// </summary>
        private static string BuildPaymentStatus(COrder sfOrder) {
          if (sfOrder.PaymentsPending || sfOrder.BOPaymentsPending) {
            return PAYMENT_STATUS_PENDING;
          }
          return PAYMENT_STATUS_PAID;
        }

        /// <summary>
        /// An empty code or NONE gives null. Codes match carriers without case, and an unmatched
        /// code is returned as it is.
        /// </summary>
        private static string BuildRateProviderName(string carrierCode) {
          // Determine whether provider is defined.
          if (carrierCode == null || carrierCode == String.Empty || carrierCode.ToUpper() == "NONE") {
            return null;
          }
          // Look for the algorithm or carrier:
          using (CShippingManagement management = new CShippingManagement()) {
            using (DataSet carriers = management.getCarriers()) {
              foreach (DataRow carrier in carriers.Tables[0].Rows) {
                if (String.Compare(ShippingAgentHelper.ConvertToString(carrier["Code"]), carrierCode, true) == 0) {
                  return ShippingAgentHelper.ConvertToString(carrier["Name"]);
                }
              }
            } // using
          } // using
          // When the carrier was not found:
          return carrierCode;
        }
        
        /// <summary>
        /// Returns MinValue when the address has no status row or when the sent date is missing or
        /// unparsable.
        /// </summary>
        private static DateTime BuildShipDate(COrder sfOrder, COrderAddress sfOrderAddress, bool sfBackorder) {
          using (CManagement management = new CManagement(sfOrder.UID)) {
            foreach (COrderShipmentStatus shipStatus in management.get_OrderShipStatus(sfOrder.UID)) {
              if (shipStatus.AddressID == sfOrderAddress.Address.ID) {
                // 1 selects the back-order tracking record and 0 the regular one.
                string sentDate = management.get_Tracking(sfOrderAddress.Address.ID, sfBackorder ? 1 : 0).SentDate;
                if (sentDate == null || sentDate == String.Empty) {
                  return DateTime.MinValue;
                }
                try {
                  DateTime result = DateTime.Parse(sentDate);
                  return result;
                } catch {
                  return DateTime.MinValue;
                }
              }
            }
          }
          return DateTime.MinValue;
        }
        
        /// <summary>
        /// True when this half of the address has no shipment pending. No status row for the
        /// address gives false.
        /// </summary>
        private static bool BuildShipped(COrder sfOrder, COrderAddress sfOrderAddress, bool sfBackorder) {
          using (CManagement management = new CManagement(sfOrder.UID)) {
            foreach (COrderShipmentStatus shipStatus in management.get_OrderShipStatus(sfOrder.UID)) {
              if (shipStatus.AddressID == sfOrderAddress.Address.ID) {
                if (sfBackorder && !shipStatus.HasBOShipmentPending) {
                  return true;
                }
                if (!sfBackorder && !shipStatus.HasShipmentPending) {
                  return true;
                }
              }
            }
          }
          return false;
        }
        
        /// <summary>
        /// Residential comes from the order address, not from the address record, so it is passed
        /// in.
        /// </summary>
        private static ShippingAddress BuildShippingAddress(StoreFront.SystemBase.Address sfAddress, bool residential) {
          ShippingAddress result = new ShippingAddress();
          result.AddressId = sfAddress.ID.ToString();
          result.City = ShippingAgentHelper.StringOrNull(sfAddress.City);
          result.Company = ShippingAgentHelper.StringOrNull(sfAddress.Company);
          result.Country = ShippingAgentHelper.StringOrNull(sfAddress.Country);
          result.Email = ShippingAgentHelper.StringOrNull(sfAddress.EMail);
          result.Fax = ShippingAgentHelper.StringOrNull(sfAddress.Fax);
          result.FirstName = ShippingAgentHelper.StringOrNull(sfAddress.FirstName);
          result.LastName = ShippingAgentHelper.StringOrNull(sfAddress.LastName);
          result.Line1 = ShippingAgentHelper.StringOrNull(sfAddress.Address1);
          result.Line2 = ShippingAgentHelper.StringOrNull(sfAddress.Address2);
          result.Phone = ShippingAgentHelper.StringOrNull(sfAddress.Phone);
          result.PostalCode = ShippingAgentHelper.StringOrNull(sfAddress.Zip);
          result.Region = ShippingAgentHelper.StringOrNull(sfAddress.State);
          result.Residential = residential;
          return result;
        }

        /// <summary>
        /// The default record is the one with no vendor name and this half's back-order flag. No
        /// tracking table raises "Invalid package ID.", and no matching record gives null.
        /// </summary>
        private static string BuildTrackingNumber(COrderAddress sfOrderAddress, bool sfBackorder) {
          using (COrderTrackingAccess trackingData = new COrderTrackingAccess()) {
            using (DataSet trackingSet = trackingData.GetTracking(sfOrderAddress.Address.ID)) {
              if (trackingSet.Tables.Count == 0) {
                throw new ApplicationException("Invalid package ID.");
              }
              // Retrieve the default tracking record.
              DataRow[] trackingRow = trackingSet.Tables[0].Select("(VendorName='' OR VendorName IS NULL) AND BackOrderFlag = " +
                                                                   (sfBackorder ? 1 : 0));
              // Only the first default record counts, and a null TrackingNumber reads as none.
              foreach (DataRow sfTracking in trackingRow) {
                if (sfTracking.IsNull("TrackingNumber")) {
                  return null;
                }
                return sfTracking["TrackingNumber"].ToString();
              }
            }
          }
          // In the case of failures:
          return null;
        }

        /// <summary>
        /// Applies up to four independent changes. A null or unchanged field is skipped, and the
        /// reply lists what changed.
        /// </summary>
        private static UpdateResult BuildUpdateResult(Update update, COrder sfOrder, COrderAddress sfOrderAddress,
                                                      bool sfBackorder) {
          try {
            ArrayList updates = new ArrayList();
            // Change the destination address.
            if (update.Destination != null && !AddressesAreEqual(sfOrderAddress, update.Destination)) {
              // A null Destination leaves the address alone, and one equal by AddressesAreEqual
              // counts as no change.
              using (COrderAddressAccess addressData = new COrderAddressAccess()) {
                using (DataSet addressSet = addressData.GetOrderAddress(sfOrder.UID)) {
                  if (addressSet.Tables.Count == 0) {
                    throw new ApplicationException("Invalid order ID.");
                  }
                  // Rows are matched by UID, which is the address ID carried in package ids.
                  DataRow[] addressRow = addressSet.Tables[0].Select("UID=" + sfOrderAddress.Address.ID);
                  if (addressRow.Length == 0) {
                    throw new ApplicationException("Invalid package ID.");
                  }
                  addressRow[0]["Address1"] = update.Destination.Line1;
                  addressRow[0]["Address2"] = update.Destination.Line2;
                  addressRow[0]["City"] = update.Destination.City;
                  addressRow[0]["Company"] = update.Destination.Company;
                  addressRow[0]["Country"] = update.Destination.Country;
                  addressRow[0]["Fax"] = update.Destination.Fax;
                  addressRow[0]["FirstName"] = update.Destination.FirstName;
                  addressRow[0]["LastName"] = update.Destination.LastName;
                  addressRow[0]["Phone"] = update.Destination.Phone;
                  addressRow[0]["State"] = update.Destination.Region;
                  addressRow[0]["Zip"] = update.Destination.PostalCode;
                  addressRow[0]["Email"] = update.Destination.Email;
                  // Each change is written by its own Update call before the next one starts. A
                  // later failure therefore leaves earlier changes stored while the reply reports
                  // only the error.
                  addressData.Update(addressSet, addressData.TableName);
                }
              }
              updates.Add("Changed shipping address.");
            }
            // Change the tracking number.
            if (update.TrackingNumber != null) {
              // A null tracking number means leave it. The comparison ignores case, so changing
              // only letter case counts as no change.
              string trackingNumber = BuildTrackingNumber(sfOrderAddress, sfBackorder);
              if (String.Compare(trackingNumber, update.TrackingNumber, true) != 0) {
                using (COrderTrackingAccess trackingData = new COrderTrackingAccess()) {
                  using (DataSet trackingSet = trackingData.GetTracking(sfOrderAddress.Address.ID)) {
                    if (trackingSet.Tables.Count == 0) {
                      throw new ApplicationException("Invalid package ID.");
                    }
                    // Retrieve the default tracking record.
                    DataRow[] trackingRow = trackingSet.Tables[0].Select("(VendorName='' OR VendorName IS NULL)" +
                                                                         " AND BackOrderFlag=" + (sfBackorder ? 1 : 0));
                    // Without a default record, one is created with an empty vendor name and this
                    // half's flag, so later lookups with the same filter find it.
                    if (trackingRow.Length == 0) {
                      trackingRow = new DataRow[] { trackingSet.Tables[0].NewRow() };
                      trackingRow[0]["BackOrderFlag"] = sfBackorder;
                      trackingRow[0]["ShipToAddressID"] = sfOrderAddress.Address.ID;
                      trackingRow[0]["VendorName"] = String.Empty;
                      trackingSet.Tables[0].Rows.Add(trackingRow[0]);
                    }
                    trackingRow[0]["TrackingNumber"] = update.TrackingNumber;
                    trackingData.Update(trackingSet, trackingData.TableName);
                  }
                  updates.Add(String.Format("Changed shipment tracking number to {0}.", update.TrackingNumber));
                }
              }
            }
            // Change the tracking (and shipping)provider.
            if (update.TrackingProviderId != null && 
                String.Compare(sfOrderAddress.Address.ShipCarrierCode, 
                               update.TrackingProviderId, true) != 0) {
              // Changing the provider rewrites ShipCarrierCode, which also changes the rate
              // provider name reported for the package.
              using (COrderAddressAccess addressData = new COrderAddressAccess()) {
                using (DataSet addressSet = addressData.GetOrderAddress(sfOrder.UID)) {
                  if (addressSet.Tables.Count == 0) {
                    throw new ApplicationException("Invalid order ID.");
                  }
                  DataRow[] addressRow = addressSet.Tables[0].Select("UID=" + sfOrderAddress.Address.ID);
                  if (addressRow.Length == 0) {
                    throw new ApplicationException("Invalid package ID.");
                  }
                  addressRow[0]["ShipCarrierCode"] = update.TrackingProviderId;
                  addressData.Update(addressSet, addressData.TableName);
                }
              }
              updates.Add(String.Format("Changed shipment tracking provider code to {0}.",
                                                update.TrackingProviderId));
            }
            // Change the shipment date.
            if (update.ShipDateSpecified) {
              // A date is written when none is stored yet or when it differs from the stored one.
              DateTime shipDate = BuildShipDate(sfOrder, sfOrderAddress, sfBackorder);
              if (shipDate == DateTime.MinValue || update.ShipDate != shipDate) {
                // Make the item unpending.
                using (COrderAddressAccess addressData = new COrderAddressAccess()) {
                  using (DataSet addressSet = addressData.GetOrderAddress(sfOrder.UID)) {
                    if (addressSet.Tables.Count == 0) {
                      throw new ApplicationException("Invalid order ID.");
                    }
                    DataRow[] addressRow = addressSet.Tables[0].Select("UID=" + sfOrderAddress.Address.ID);
                    if (addressRow.Length == 0) {
                      throw new ApplicationException("Invalid package ID.");
                    }
                    // The pending flag for this half is cleared before the date is set, so the
                    // status and shipped checks then see the package as shipped.
                    if (sfBackorder) {
                      addressRow[0]["BOPending"] = 0;
                    } else {
                      addressRow[0]["Pending"] = 0;
                    }
                    addressData.Update(addressSet, addressData.TableName);
                  }
                }
                // Set the ship date.
                using (COrderTrackingAccess trackingData = new COrderTrackingAccess()) {
                  using (DataSet trackingSet = trackingData.GetTracking(sfOrderAddress.Address.ID)) {
                    if (trackingSet.Tables.Count == 0) {
                      throw new ApplicationException("Invalid package ID.");
                    }
                    // Retrieve the default tracking record.
                    DataRow[] trackingRow = trackingSet.Tables[0].Select("(VendorName='' OR VendorName IS NULL)" +
                                                                         " AND BackOrderFlag=" + (sfBackorder ? 1 : 0));
                    if (trackingRow.Length == 0) {
                      trackingRow = new DataRow[] { trackingSet.Tables[0].NewRow() };
                      trackingRow[0]["BackOrderFlag"] = sfBackorder;
                      trackingRow[0]["ShipToAddressID"] = sfOrderAddress.Address.ID;
                      trackingRow[0]["VendorName"] = String.Empty;
                      trackingSet.Tables[0].Rows.Add(trackingRow[0]);
                    }
                    // Stored as month/day/year text with no time part.
                    trackingRow[0]["SentDate"] = update.ShipDate.ToString("M/d/yyyy");
                    trackingData.Update(trackingSet, trackingData.TableName);
                  }
                }
                updates.Add(String.Format("Changed shipping date to {0}.",
                                          update.ShipDate.ToString("M/d/yyyy")));
              }
            }
            // Retrieve the current state.
            UpdateResult updateResult;
            if (updates.Count > 0) {
              updateResult = new UpdateResult();
              // Reloaded by order number and by the request ids rather than from sfOrder, which
              // was read before the writes.
              updateResult.OrderResult = BuildOrderResult(sfOrder.OrderNumber);
              updateResult.PackageResult = GetPackageFromStore(update.OrderId, update.PackageId);
              // The message lists each change, separated by spaces.
              updateResult.Message = String.Join(" ", (string[]) updates.ToArray(typeof(string)));
              updateResult.Success = true;
            } else {
              updateResult = new UpdateResult();
              updateResult.Success = true;
              updateResult.Message = "No change.";
            }
            return updateResult;
              // Return customer-generated errors:
          } catch (ApplicationException e) {
            UpdateResult result = new UpdateResult();
            result.Success = false;
            result.Message = e.Message;
            return result;
              // Return unexpected errors:
          } catch (Exception e) {
            UpdateResult result = new UpdateResult();
            result.Success = false;
            result.Message = e.ToString();
            return result;
          }
        }

        /// <summary>
        /// A company named "no vendor" in any case means none is set. Only IndexOutOfRangeException
        /// is absorbed here; other errors mark just that item failed.
        /// </summary>
        private static Supplier BuildVendor(IProduct sfItem) {
          // Find the vendor:
          try {
            using (CProductManagement sfProduct = 
                    new CProductManagement(Convert.ToInt32(sfItem.ProductID))) {
              using (CVendor sfVendor = new CVendor((long) sfProduct.Vendor)) {
                // Determine whether the vendor is undefined.
                if (String.Compare(sfVendor.VendorAddress.Company, "no vendor", true) == 0) {
                  return null;
                }
                // The vendor is defined:
                Supplier item = new Supplier();
                item.Email = ShippingAgentHelper.StringOrNull(sfVendor.VendorAddress.EMail);
                item.Name = sfVendor.VendorAddress.Company;
                item.SupplierId = sfProduct.Vendor.ToString();
                return item;
              }
            }
          } catch(IndexOutOfRangeException) {
            // Work around bugs in StoreFront.
            return null;
          }
        }

        /// <summary>
        /// Built from the store's origin settings with the fixed id "Origin" and the store name as
        /// company. Every package gets the same warehouse.
        /// </summary>
        private static Address BuildWarehouse() {
          // Get the origin address.
          using (CShippingManagement management = new CShippingManagement()) {
            Address result = new Address();
            result.AddressId = "Origin";
            result.City = ShippingAgentHelper.StringOrNull(management.AdminShipping.OriginCity);
            result.Company = ShippingAgentHelper.StringOrNull(management.AdminShipping.StoreName);
            result.Country = ShippingAgentHelper.StringOrNull(management.AdminShipping.OriginCountry);
            result.Email = ShippingAgentHelper.StringOrNull(management.AdminShipping.PrimaryEmail);
            result.PostalCode = ShippingAgentHelper.StringOrNull(management.AdminShipping.OriginZip);
            result.Region = ShippingAgentHelper.StringOrNull(management.AdminShipping.OriginState);
            return result;
          }
        }
        
        #endregion StoreFront Implementation

    } // class ShippingAgentImpl

    #endregion ShippingAgentImpl Definition
}
