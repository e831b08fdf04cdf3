using System;
using System.Collections.Generic;
using System.Text;
using System.Web.Services;
using StoreFront.SystemBase;
using StoreFront.BusinessRule;
using StoreFront.BusinessRule.Orders;
using StoreFront.BusinessRule.Management;
using System.Collections;
using StoreFront.DataAccess;
using System.Data;

namespace GaldeVan.ShippingAgent.StoreFront72
{
	/// <summary>
	/// Provides access to shipping information from StoreFront 7.2.
	/// </summary>
	[WebService(Namespace = DefaultNamespace,
		Description = "Shipping Agent for StoreFront 7.2 by GaldeVan.")]
	public class AgentService : AgentServiceBase
	{
		/// <summary>
		/// These names label charges and payments; several amounts can add into one name, such as
		/// the three tax kinds into Taxes.
		/// </summary>
		private const string COD = "COD";
		private const string Discounts = "Discounts";
		private const string GiftCertificates = "Gift Certificates";
		private const string Giftwraps = "Gift Wraps";
		private const string Handling = "Handling";
		private const string Shipping = "Shipping";
		private const string Taxes = "Taxes";

		#region Base class overrides

		protected override List<OrderResult> GetNewOrdersFromStore(string lastOrderNumber, int maxCount)
		{
			// dummy up the result list
			List<OrderResult> ret = new List<OrderResult>();

			// StoreFront supports searching by date, but not by order number. use the order number to determine
			// a starting point for the date search.
			CSearchDate searchDate = new CSearchDate(CSearchDate.DateRange.FirstEverOrder, DateTime.MinValue.ToString(),
				DateTime.MaxValue.ToString());
			long lastNumber = 0;
			// With no last order number, only orders from today onward are searched and every one
			// qualifies, since lastNumber stays 0.
			if (String.IsNullOrEmpty(lastOrderNumber))
				searchDate.FromDate = DateTime.Today;
			else
			{
				if (!Int64.TryParse(lastOrderNumber, out lastNumber))
					throw new ApplicationException("Invalid last order number.");
				// The order number is looked up directly to get its date, which then starts the
				// date search.
				using (CManagement manager = new CManagement(new sfSearchContainer { OrderNumber = lastNumber }))
				{
					// we could do this also by searching for the date, but CType.CDate takes about 7 ms per call and can throw an
					// exception, so this is a more efficient approach.
					ArrayList resultList = manager.OrderSummary;
					// An order number that parses but matches no order is rejected the same way as
					// one that does not parse.
					if (resultList.Count == 0)
						throw new ApplicationException("Invalid last order number.");
					DateTime? lastDate = ConvertToDateTime(((COrderManagmentSummary)resultList[0]).OrderDate);
					// If the last order's date cannot be read, the search keeps starting at the
					// first ever order and only the number filter limits results.
					if (lastDate.HasValue)
						searchDate.FromDate = lastDate.Value;
				}
			}

			// search by date, adding results until we have the maximum or get past the last order we already returned
			using (CManagement manager = new CManagement(searchDate, ShipStatus.All, PaymentStatus.NotPending))
			{
				ArrayList resultList = manager.OrderSummary;
				foreach (COrderManagmentSummary item in resultList)
				{
					// The date search starts on the day of the last order, so orders already
					// returned from that day come back too; the number check drops them.
					if (item.OrderNumber > lastNumber)
					{
						ret.Add(BuildOrderResult(item));
						// The cut at maxCount follows the order StoreFront returns results in,
						// before the sort by number below.
						if (ret.Count == maxCount)
							break;
					}
				}
			}

			// StoreFront can sort by total and date of order, but not by order number. (This is in OrderListTable.aspx.cs.)
			// Do our own sorting by order number, since that's the user's only choice.
            ret.Sort(delegate(OrderResult x, OrderResult y) { return Int64.Parse(x.Order.OrderNumber).CompareTo(Int64.Parse(y.Order.OrderNumber)); });
			return ret;
		}

		protected override OrderResult GetOrderFromStore(string orderId)
		{
			long orderNumber;
			// Order IDs must parse as a long; anything else throws instead of returning a failed
			// result.
			if (!Int64.TryParse(orderId, out orderNumber))
				throw new ApplicationException("Invalid order ID.");
			return BuildOrderResult(orderNumber);
		}

		protected override InventoryResult GetOrderInventoryFromStore(string orderId)
		{
			long orderNumber;
			if (!Int64.TryParse(orderId, out orderNumber))
				throw new ApplicationException("Invalid order ID.");
			using (CManagement manager = new CManagement(orderNumber))
			{
				ArrayList resultList = manager.OrderSummary;
				if (resultList.Count == 0)
					throw new ApplicationException("Invalid order ID.");
				return BuildInventoryResult((COrderManagmentSummary)resultList[0]);
			}
		}

		protected override List<OrderResult> GetOrdersByRangeFromStore(string startOrderNumber, string endOrderNumber,
			DateTime? startOrderDate, DateTime? endOrderDate, string lastOrderNumber, int maxCount)
		{
			// dummy up the result list
			List<OrderResult> ret = new List<OrderResult>();

			// StoreFront supports searching by date, but not by order number. use the order number to determine
			// a starting and ending point for the date search.
			CSearchDate searchDate = new CSearchDate(CSearchDate.DateRange.FirstEverOrder, DateTime.MinValue.ToString(),
				DateTime.MaxValue.ToString());
			if (startOrderDate.HasValue)
				searchDate.FromDate = startOrderDate.Value;
			if (endOrderDate.HasValue)
				searchDate.ToDate = endOrderDate.Value;
			// The zero defaults are never used as bounds; the string checks below decide which
			// bounds apply.
			long startNumber = 0, endNumber = 0, lastNumber = 0;
			if (!String.IsNullOrEmpty(startOrderNumber))
			{
				if (!Int64.TryParse(startOrderNumber, out startNumber))
					throw new ApplicationException("Invalid start order number.");
				using (CManagement manager = new CManagement(new sfSearchContainer { OrderNumber = startNumber }))
				{
					// we could do this also by searching for the date, but CType.CDate takes about 7 ms per call and can throw an
					// exception, so this is a more efficient approach.
					ArrayList resultList = manager.OrderSummary;
					if (resultList.Count == 0)
						throw new ApplicationException("Invalid start order number.");
					DateTime? lastDate = ConvertToDateTime(((COrderManagmentSummary)resultList[0]).OrderDate);
					// Order-number bounds only narrow the date window: a start or last order's
					// date raises FromDate only when later, an end order's date lowers ToDate only
					// when earlier.
					if (lastDate.HasValue && lastDate.Value > searchDate.FromDate)
						searchDate.FromDate = lastDate.Value;
				}
			}
			if (!String.IsNullOrEmpty(endOrderNumber))
			{
				if (!Int64.TryParse(endOrderNumber, out endNumber))
					throw new ApplicationException("Invalid end order number.");
				using (CManagement manager = new CManagement(new sfSearchContainer { OrderNumber = endNumber }))
				{
					// we could do this also by searching for the date, but CType.CDate takes about 7 ms per call and can throw an
					// exception, so this is a more efficient approach.
					ArrayList resultList = manager.OrderSummary;
					if (resultList.Count == 0)
						throw new ApplicationException("Invalid end order number.");
					DateTime? lastDate = ConvertToDateTime(((COrderManagmentSummary)resultList[0]).OrderDate);
					if (lastDate.HasValue && lastDate.Value < searchDate.ToDate)
						searchDate.ToDate = lastDate.Value;
				}
			}
			if (!String.IsNullOrEmpty(lastOrderNumber))
			{
				if (!Int64.TryParse(lastOrderNumber, out lastNumber))
					throw new ApplicationException("Invalid last order number.");
				using (CManagement manager = new CManagement(new sfSearchContainer { OrderNumber = lastNumber }))
				{
					// we could do this also by searching for the date, but CType.CDate takes about 7 ms per call and can throw an
					// exception, so this is a more efficient approach.
					ArrayList resultList = manager.OrderSummary;
					if (resultList.Count == 0)
						throw new ApplicationException("Invalid last order number.");
					DateTime? lastDate = ConvertToDateTime(((COrderManagmentSummary)resultList[0]).OrderDate);
					if (lastDate.HasValue && lastDate.Value > searchDate.FromDate)
						searchDate.FromDate = lastDate.Value;
				}
			}

			// search by date, adding results until we have the maximum or get past the last order we already returned
			using (CManagement manager = new CManagement(searchDate, ShipStatus.Pending, PaymentStatus.NotPending))
			{
				ArrayList resultList = manager.OrderSummary;
				foreach (COrderManagmentSummary item in resultList)
				{
					// Empty bounds are tested on the strings, not on the zero defaults. With start
					// 100, last 120 and end 150, orders 121 to 150 are taken.
					if ((String.IsNullOrEmpty(startOrderNumber) || item.OrderNumber >= startNumber) &&
						(String.IsNullOrEmpty(lastOrderNumber) || item.OrderNumber > lastNumber))
					{
						// The loop stops at the first order past the end number rather than
						// skipping it.
						if (!String.IsNullOrEmpty(endOrderNumber) && item.OrderNumber > endNumber)
							break;
						ret.Add(BuildOrderResult(item));
						if (ret.Count == maxCount)
							break;
					}
				}
			}

			// StoreFront can sort by total and date of order, but not by order number. (This is in OrderListTable.aspx.cs.)
			// Do our own sorting by order number, since that's the user's only choice.
            ret.Sort(delegate(OrderResult x, OrderResult y) { return Int64.Parse(x.Order.OrderNumber).CompareTo(Int64.Parse(y.Order.OrderNumber)); });
			return ret;
		}

		protected override PackageResult GetPackageFromStore(string orderId, string packageId)
		{
			long orderNumber;
			if (!Int64.TryParse(orderId, out orderNumber))
				throw new ApplicationException("Invalid order ID.");
			bool isOrigin;
			// A package ID is "a" or "b" followed by the order address ID: "a42" is the regular
			// part of address 42, "b42" its backorder part. The flag set here is passed on as the
			// backorder flag.
			if (packageId.StartsWith("a", StringComparison.InvariantCultureIgnoreCase))
				isOrigin = false;
			else if (packageId.StartsWith("b", StringComparison.InvariantCultureIgnoreCase))
				isOrigin = true;
			else
				throw new ApplicationException("Invalid package ID.");
			long addressId;
			// Everything after the first character must parse as a long; "b" alone or "bx1" is
			// rejected.
			if (!Int64.TryParse(packageId.Substring(1), out addressId))
				throw new ApplicationException("Invalid package ID.");

			// Address IDs are matched within this order only, so an address ID from another order
			// is not found.
			using (COrder order = new COrder(orderNumber))
				foreach (COrderAddress address in order.OrderAddresses)
					if (address.Address.ID == addressId)
						return BuildPackageResult(order, address, isOrigin);
			// order address not found
			throw new ApplicationException("Invalid order or shipment ID.");
		}

		/// <summary>
		/// Carriers without a name, without a code, or coded "none" in any case are left out.
		/// </summary>
		protected override List<TrackingProvider> GetTrackingProvidersFromStore()
		{
			List<TrackingProvider> list = new List<TrackingProvider>();
			using (CShippingManagement manager = new CShippingManagement())
				using (DataSet ds = manager.getCarriers())
					foreach (DataRow row in ds.Tables[0].Rows)
					{
						string providerName = ConvertToString(row["Name"]);
						if (!String.IsNullOrEmpty(providerName))
						{
							string providerCode = ConvertToString(row["Code"]);
							// the "none" setting isn't valid
							if (!String.IsNullOrEmpty(providerCode) && !providerCode.Equals("none",
								StringComparison.InvariantCultureIgnoreCase))
								list.Add(new TrackingProvider {
									Name = providerName,
									TrackingProviderId = providerCode
								});
						}
					}
			return list;
		}

		protected override OrderResult UpdatePackageInStore(Update update)
		{
			long orderNumber;
			if (!Int64.TryParse(update.OrderId, out orderNumber))
				throw new ApplicationException("Invalid order ID.");
			bool isOrigin;
			// Same package ID rule as GetPackageFromStore: "a" for the regular part, "b" for the
			// backorder part, then the address ID.
			if (update.PackageId.StartsWith("a", StringComparison.InvariantCultureIgnoreCase))
				isOrigin = false;
			else if (update.PackageId.StartsWith("b", StringComparison.InvariantCultureIgnoreCase))
				isOrigin = true;
			else
				throw new ApplicationException("Invalid package ID.");
			long addressId;
			if (!Int64.TryParse(update.PackageId.Substring(1), out addressId))
				throw new ApplicationException("Invalid package ID.");

			using (COrder order = new COrder(orderNumber))
				foreach (COrderAddress address in order.OrderAddresses)
					if (address.Address.ID == addressId)
						return BuildUpdateResult(update, order, address, isOrigin);
			// order address not found
			throw new ApplicationException("Invalid order and shipment ID.");
		}

		#endregion

		#region Helper functions

	    /// <summary>
	    /// Country and region are compared ignoring case; every other field must match exactly
	    /// under the current culture.
	    /// </summary>
	    private static bool AddressesAreEqual(COrderAddress sfOrderAddress, ShippingAddress shippingAddress)
		{
			// StoreFront shouldn't throw an exception when a property is null, so we do not need to check for that here.
			// (The Address class is okay with a Line2, for example, that's null.)
			if (!StringsAreEqual(sfOrderAddress.Address.City, shippingAddress.City, StringComparison.CurrentCulture))
				return false;
			if (!StringsAreEqual(sfOrderAddress.Address.Company, shippingAddress.Company, StringComparison.CurrentCulture))
				return false;
			if (!StringsAreEqual(sfOrderAddress.Address.Country, shippingAddress.Country, StringComparison.InvariantCultureIgnoreCase))
				return false;
			if (!StringsAreEqual(sfOrderAddress.Address.EMail, shippingAddress.Email, StringComparison.CurrentCulture))
				return false;
			if (!StringsAreEqual(sfOrderAddress.Address.Fax, shippingAddress.Fax, StringComparison.CurrentCulture))
				return false;
			if (!StringsAreEqual(sfOrderAddress.Address.FirstName, shippingAddress.FirstName, StringComparison.CurrentCulture))
				return false;
			if (!StringsAreEqual(sfOrderAddress.Address.LastName, shippingAddress.LastName, StringComparison.CurrentCulture))
				return false;
			if (!StringsAreEqual(sfOrderAddress.Address.Address1, shippingAddress.Line1, StringComparison.CurrentCulture))
				return false;
			if (!StringsAreEqual(sfOrderAddress.Address.Address2, shippingAddress.Line2, StringComparison.CurrentCulture))
				return false;
			if (!StringsAreEqual(sfOrderAddress.Address.Phone, shippingAddress.Phone, StringComparison.CurrentCulture))
				return false;
			if (!StringsAreEqual(sfOrderAddress.Address.Zip, shippingAddress.PostalCode, StringComparison.CurrentCulture))
				return false;
			if (!StringsAreEqual(sfOrderAddress.Address.State, shippingAddress.Region, StringComparison.InvariantCultureIgnoreCase))
				return false;
			// A change in the residential flag alone also makes the addresses differ.
			if (sfOrderAddress.Residential != shippingAddress.Residential)
				return false;
			return true;
		}

		private static Address BuildBillingAddress(COrder sfOrder)
		{
			return new Address {
				AddressId = sfOrder.BillAddress.ID.ToString(),
				City = StringOrNull(sfOrder.BillAddress.City),
				Company = StringOrNull(sfOrder.BillAddress.Company),
				Country = StringOrNull(sfOrder.BillAddress.Country),
				Email = StringOrNull(sfOrder.BillAddress.EMail),
				Fax = StringOrNull(sfOrder.BillAddress.Fax),
				FirstName = StringOrNull(sfOrder.BillAddress.FirstName),
				LastName = StringOrNull(sfOrder.BillAddress.LastName),
				Line1 = StringOrNull(sfOrder.BillAddress.Address1),
				Line2 = StringOrNull(sfOrder.BillAddress.Address2),
				Phone = StringOrNull(sfOrder.BillAddress.Phone),
				PostalCode = StringOrNull(sfOrder.BillAddress.Zip),
				Region = StringOrNull(sfOrder.BillAddress.State)
			};
		}

		/// <summary>
		/// The customer's e-mail also serves as the user name.
		/// </summary>
		private static Customer BuildCustomer(COrder sfOrder)
		{
			Customer ret = new Customer();
			StoreFront.SystemBase.Customer sfCustomer = new StoreFront.SystemBase.Customer();
			new StoreFront.BusinessRule.CCustomer().FillCustomer(ref sfCustomer, sfOrder.CustomerID);

			ret.CustomerId = sfOrder.CustomerID.ToString();
			ret.CustomerUrl = BuildCustomerUrl("CustProfileMain.aspx", "");
			ret.Email = sfCustomer.Email;
			ret.FirstName = sfCustomer.FirstName;
			ret.LastName = sfCustomer.LastName;
			ret.MerchantUrl = BuildMerchantUrl("management/Customers.aspx", "");
			ret.UserName = sfCustomer.Email;
			return ret;
		}

		/// <summary>
		/// The page is appended to the configured site URL's path, so the path must end with "/":
		/// "/store/" plus "OrderDetail.aspx" gives "/store/OrderDetail.aspx". Any failure gives an
		/// empty string.
		/// </summary>
		private static string BuildCustomerUrl(string page, string query)
		{
			try
			{
				UriBuilder url = new UriBuilder(StoreFrontConfiguration.SiteURL);
				url.Path += page;
				url.Query = query;
				return url.Uri.ToString();
			}
			catch
			{
				return string.Empty;
			}
		}

		/// <summary>
		/// Each attribute becomes "Name: option option"; string attributes use option names, other
		/// types the customer's text. Color with Red and Size with Large give "Color: Red, Size:
		/// Large". Null when there is nothing to list.
		/// </summary>
		private static string BuildDescription(COrderItem sfItem)
		{
			List<string> texts = new List<string>();
			foreach (CAttribute sfAtt in sfItem.Attributes)
			{
				StringBuilder text = new StringBuilder();
				text.Append(sfAtt.Name + ": ");
				List<string> optionValueList = new List<string>();
				foreach (CAttributeDetail sfOpt in sfAtt.AttributeDetails)
					// string or image
					if (sfAtt.AttributeType == tAttributeType.StringAttribute)
						optionValueList.Add(sfOpt.Name);
					// customer text
					else
						optionValueList.Add(sfOpt.Customor_Custom_Description);
				text.Append(String.Join(" ", optionValueList.ToArray()));
				texts.Add(text.ToString());
			}
			// Every gift wrap adds its own entry after the attributes.
			foreach (CGiftWrap sfGiftWrap in sfItem.GiftWraps)
				texts.Add(String.Format("GIFT WRAP FROM: {0} TO: {1} MESSAGE: {2}", sfGiftWrap.MessageFrom,
					sfGiftWrap.MessageTo, sfGiftWrap.Message));
			return texts.Count > 0 ? String.Join(", ", texts.ToArray()) : null;
		}

		/// <summary>
		/// Returns null when the order has no addresses; Inventory is null when no item tracks
		/// inventory.
		/// </summary>
		private static InventoryResult BuildInventoryResult(COrderManagmentSummary sfOrderSummary)
		{
			using (COrder sfOrder = new COrder(sfOrderSummary.OrderNumber))
			{
				// sfOrder.OrderAddresses can throw an exception in some cases about no orders being found, so check
				// for NULL instead.
				if (sfOrder.OrderAddresses == null)
					return null;
				List<ItemCount> ret = new List<ItemCount>();
				foreach (COrderAddress sfAddress in sfOrder.OrderAddresses)
					foreach (COrderItem sfItem in sfAddress.OrderItems)
						// if the item doesn't use inventory levels, we ignore it
						if (sfItem.Inventory != null && sfItem.Inventory.InventoryTracked)
						{
							// create the attribute list
							CAttributes atts = new CAttributes();
							foreach (CAttribute sfAttribute in sfItem.Attributes)
								atts.Add(sfAttribute);
							ItemCount count = new ItemCount();
							count.ItemId = sfItem.OrderItemID.ToString();
							count.Count = sfItem.Inventory.GetQuantity(atts);
							ret.Add(count);
						}
				return new InventoryResult {
					Success = true,
					Inventory = ret.Count > 0 ? ret : null
				};
			}
		}

		/// <summary>
		/// A manufacturer whose company name is "no manufacturer", in any case, stands for none and
		/// gives null.
		/// </summary>
		private static Supplier BuildManufacturer(IProduct sfItem)
		{
			using (CProductManagement sfProductManagement = new CProductManagement(Convert.ToInt32(sfItem.ProductID)))
				using (CManufacturer sfManufacturer = new CManufacturer(sfProductManagement.Manufacturer))
				{
					if (sfManufacturer.ManufacturerAddress.Company.Equals("no manufacturer", StringComparison.CurrentCultureIgnoreCase))
						return null;
					return new Supplier {
						Email = StringOrNull(sfManufacturer.ManufacturerAddress.EMail),
						Name = sfManufacturer.ManufacturerAddress.Company,
						SupplierId = sfProductManagement.Manufacturer.ToString()
					};
				}
		}

		/// <summary>
		/// Same rule as BuildCustomerUrl, but based on the SSL path.
		/// </summary>
		private static string BuildMerchantUrl(string page, string query)
		{
			try
			{
				UriBuilder url = new UriBuilder(StoreFrontConfiguration.SSLPath);
				url.Path += page;
				url.Query = query;
				return url.Uri.ToString();
			}
			catch
			{
				return string.Empty;
			}
		}

		/// <summary>
		/// Returns the first method whose name matches ignoring case; if none matches, the name
		/// itself serves as the ID.
		/// </summary>
		private static string BuildMethodId(string carrierCode, string methodName)
		{
			// StoreFront only stores shipping method names, not IDs, so to get the ID we have to search its table of
			// methods and return the first result whose name matches. (We have to do this sort of thing a lot in this
			// library.)
			using (CShippingManagement manager = new CShippingManagement())
				using (DataSet ds = manager.getCarrierMethods(carrierCode))
					foreach (DataRow row in ds.Tables[0].Rows)
						if (ConvertToString(row["Method"]).Equals(methodName, StringComparison.CurrentCultureIgnoreCase))
							return ConvertToString(row["ID"]);
			// the method name was not found, this shouldn't happen
			return methodName;
		}

		/// <summary>
		/// Country, local and state tax all add into the single Taxes entry; the list is null
		/// rather than empty when nothing was added.
		/// </summary>
		private static NamedAmountList BuildNonShippingOrderCharges(ITotalTax sfOrder)
		{
			NamedAmountList ret = new NamedAmountList();
			if (sfOrder.CODTotal != 0)
				ret[COD].Amount += sfOrder.CODTotal;
			if (sfOrder.CountryTax != 0)
				ret[Taxes].Amount += sfOrder.CountryTax;
			if (sfOrder.HandlingTotal != 0)
				ret[Handling].Amount += sfOrder.HandlingTotal;
			if (sfOrder.LocalTax != 0)
				ret[Taxes].Amount += sfOrder.LocalTax;
			if (sfOrder.StateTax != 0)
				ret[Taxes].Amount += sfOrder.StateTax;
			return ret.Count > 0 ? ret : null;
		}

		private static List<Item> BuildOrderItems(COrder sfOrder)
		{
			List<Item> ret = new List<Item>();
			foreach (COrderAddress sfAddress in sfOrder.OrderAddresses)
			{
				List<Item> items = BuildPackageItems(sfAddress.OrderItems, false);
                if (items != null)
				    ret.AddRange(items);
				items = BuildPackageItems(sfAddress.OrderItems, true);
				if (items != null)
					for (int i = 0; i < items.Count; i++)
                    {
                        Item shipmentItem = items[i];
						// Only backorder items are looked up; a matching ItemId from the regular
						// list gets the backorder quantity and line total added. Three regular and
						// two backordered units of one item become one item with quantity 5.
						Item existingItem = ret.Find(delegate(Item it) { return it.ItemId == shipmentItem.ItemId; });
						// if no such item exists, add it, otherwise, combine the counts and totals together
						if (existingItem == null)
							ret.Add(shipmentItem);
						else
						{
							existingItem.Quantity += shipmentItem.Quantity;
							existingItem.LineTotal += shipmentItem.LineTotal;
						}
					}
			}
			return ret;
		}

		/// <summary>
		/// Gift certificates and discounts are listed with payments; an order or backorder payment
		/// is added only once it is no longer pending, and both get the same payment description.
		/// </summary>
		private static NamedAmountList BuildOrderPayments(COrder sfOrder)
		{
			NamedAmountList ret = new NamedAmountList();
			if (sfOrder.GiftCertificateTotal != 0)
				ret[GiftCertificates].Amount += sfOrder.GiftCertificateTotal;
			if (sfOrder.DiscountTotal != 0)
				ret[Discounts].Amount += sfOrder.DiscountTotal;
			// there can be a payment associated with a pending order if certain API calls are used, so ignore it
			if (!sfOrder.PaymentsPending)
			{
				NamedAmount sfAmount = new NamedAmount("Order Payment", sfOrder.TotalBilledAmt);
				sfAmount.Description = BuildPaymentDescription(sfOrder);
				ret.Add(sfAmount);
			}
			if (sfOrder.BackOrderTotalAmt > 0 && !sfOrder.BOPaymentsPending)
			{
				NamedAmount sfAmount = new NamedAmount("Backorder Payment", sfOrder.BackOrderTotalAmt);
				sfAmount.Description = BuildPaymentDescription(sfOrder);
				ret.Add(sfAmount);
			}
			return ret.Count > 0 ? ret : null;
		}

		private static OrderResult BuildOrderResult(COrderManagmentSummary sfOrderSummary)
		{
			Order order = new Order {
				CustomerUrl = BuildCustomerUrl("OrderDetail.aspx", "OrderID=" + sfOrderSummary.uid),
				MerchantUrl = BuildMerchantUrl("Management/OrderStatus.aspx", "OrderID=" + sfOrderSummary.OrderNumber),
				OrderDate = ConvertToDateTime(sfOrderSummary.OrderDate) ?? DateTime.MinValue,
				OrderId = sfOrderSummary.OrderNumber.ToString(), OrderNumber = sfOrderSummary.OrderNumber.ToString(),
				OrderStatus = StringOrNull(RemoveHtmlTags(sfOrderSummary.Status))
			};
			try
			{
				using (COrder sfOrder = new COrder(sfOrderSummary.OrderNumber))
				{
					// StoreFront stores this value in a single field, so it already includes backorder amounts
					order.OrderTotal = Convert.ToDecimal(sfOrder.GrandTotal);
					order.BillingAddress = BuildBillingAddress(sfOrder);
					order.Charges = BuildNonShippingOrderCharges(sfOrder);
					order.Customer = BuildCustomer(sfOrder);
					order.Items = BuildOrderItems(sfOrder);
					order.Payments = BuildOrderPayments(sfOrder);
					order.PaymentStatus = BuildPaymentStatus(sfOrder);
					order.Packages = BuildPackages(sfOrder);
					// StoreFront stores this value in a single field, it already includes backorder amounts
					order.ShippingCharge = sfOrder.ShippingTotal;
					order.ShippingStatus = BuildShippingStatus(sfOrder);
					return new OrderResult { Success = true, Order = order };
				}
			}
			// catch exceptions (like Invalid OrderID) returned by StoreFront, rather than die from the web service
			catch (Exception ex)
			{
				// On failure the order still holds the summary fields set above, and the message
				// carries the full exception text.
				return new OrderResult { Success = false, Message = ex.ToString(), Order = order };
			}
		}

		private static OrderResult BuildOrderResult(long sfOrderNumber)
		{
			using (CManagement manager = new CManagement(new sfSearchContainer { OrderNumber = sfOrderNumber }))
			{
				ArrayList results = manager.OrderSummary;
				// A number matching no order throws instead of returning a failed result.
				if (results.Count == 0)
					throw new ApplicationException("Invalid order ID.");
				return BuildOrderResult((COrderManagmentSummary)results[0]);
			}
	    }

		private static NamedAmountList BuildPackageCharges(COrderAddress sfOrderAddress, bool sfBackorder)
		{
			NamedAmountList ret = new NamedAmountList();
			// Backorder packages carry only their taxes and handling; shipping, discounts and gift
			// wraps are counted only on the regular package of the address.
			if (sfBackorder)
			{
				if (sfOrderAddress.BackOrderCountryTaxTotal != 0)
					ret[Taxes].Amount += sfOrderAddress.BackOrderCountryTaxTotal;
				if (sfOrderAddress.BackOrderHandlingTotal != 0)
					ret[Handling].Amount += sfOrderAddress.BackOrderHandlingTotal;
				if (sfOrderAddress.BackOrderLocalTaxTotal != 0)
					ret[Taxes].Amount += sfOrderAddress.BackOrderLocalTaxTotal;
				if (sfOrderAddress.BackOrderStateTaxTotal != 0)
					ret[Taxes].Amount += sfOrderAddress.BackOrderStateTaxTotal;
			}
			else
			{
				if (sfOrderAddress.NonBackOrderCountryTaxTotal != 0)
					ret[Taxes].Amount += sfOrderAddress.NonBackOrderCountryTaxTotal;
				if (sfOrderAddress.NonBackOrderHandlingTotal != 0)
					ret[Handling].Amount += sfOrderAddress.NonBackOrderHandlingTotal;
				if (sfOrderAddress.NonBackOrderLocalTaxTotal != 0)
					ret[Taxes].Amount += sfOrderAddress.NonBackOrderLocalTaxTotal;
				if (sfOrderAddress.NonBackOrderStateTaxTotal != 0)
					ret[Taxes].Amount += sfOrderAddress.NonBackOrderStateTaxTotal;
				if (sfOrderAddress.ShippingTotal != 0)
					ret[Shipping].Amount += sfOrderAddress.ShippingTotal;
				// COrder calculates DiscountTotal, this one does not, so it's not always populated
				if (sfOrderAddress.DiscountTotal != 0)
					ret[Discounts].Amount += sfOrderAddress.DiscountTotal;
				// COrderItem returns giftwrap totals in BuildPackageItems, but it appears to return the giftwrap only
				// once, in the first package, instead of in each one as needed here.
				foreach (COrderItem sfItem in sfOrderAddress.OrderItems)
					if (sfItem.GiftWrapPrice != 0)
						ret[Giftwraps].Amount += sfItem.GiftWrapPrice;
			}
			return ret.Count > 0 ? ret : null;
		}

		/// <summary>
		/// Items whose requested part has no units are skipped, so a fully backordered item is
		/// absent from the regular package and an item with nothing backordered from the backorder
		/// package.
		/// </summary>
		private static List<Item> BuildPackageItems(ArrayList sfItems, bool sfBackorder)
		{
			List<Item> ret = new List<Item>();
			foreach (COrderItem sfItem in sfItems)
			{
				// Quantity is split into a saved backorder part and the rest; with Quantity 5 and
				// SavedBOQty 2, the regular package gets 3 and the backorder package 2.
				int backOrderQty = sfItem.SavedBOQty;
				long inStockQty = sfItem.Quantity - backOrderQty;
				// don't process it if it doesn't match the item, including a backorder requested when nothing is backordered and a non-backorder
				// requested when everything is backordered
				if (sfBackorder && backOrderQty <= 0 || !sfBackorder && inStockQty <= 0)
					continue;
				Item item = new Item {
					Code = sfItem.ProductCode, Description = BuildDescription(sfItem),
				};
				// Inventory is read only for tracked items, using a collection of this item's
				// attributes.
				if (sfItem.Inventory != null && sfItem.Inventory.InventoryTracked)
				{
					CAttributes sfAttributes = new CAttributes();
					foreach (CAttribute sfAttribute in sfItem.Attributes)
						sfAttributes.Add(sfAttribute);
					item.Inventory = sfItem.Inventory.GetQuantity(sfAttributes);
				}
				item.ItemId = sfItem.OrderItemID.ToString();
				item.LineTotal = sfBackorder ? sfItem.BackOrderTotal : sfItem.ItemTotal - sfItem.BackOrderTotal -
					sfItem.GiftWrapPrice;
				item.Manufacturer = BuildManufacturer(sfItem);
				item.Name = sfItem.Name;
				item.Price = sfItem.ItemPrice;
				item.Quantity = sfBackorder ? backOrderQty : inStockQty;
				item.Shippable = sfItem.IsShipable;
				item.Vendor = BuildVendor(sfItem);
				ret.Add(item);
			}
			return ret;
		}

		private static PackageResult BuildPackageResult(COrder sfOrder, COrderAddress sfOrderAddress, bool sfBackorder)
		{
			// verify that this is a valid call for the order and package
			if (sfBackorder && !sfOrderAddress.HasBackOrderShippableProducts)
				return new PackageResult { Success = true };
			if (!sfBackorder && !sfOrderAddress.HasNonBackOrderShippableProducts)
				return new PackageResult { Success = true };
		    Package package = new Package {
		        CustomerUrl = BuildCustomerUrl("OrderTracking.aspx", "OrderID=" + sfOrder.UID),
		        MerchantUrl = BuildMerchantUrl("management/TrackShipment.aspx", "OrderID=" + sfOrder.UID + "&OrderAddressID=" +
		            sfOrderAddress.Address.ID),
		        OrderId = sfOrder.OrderNumber.ToString(),
		        PackageId = (sfBackorder ? "b" : "a") + sfOrderAddress.Address.ID
		    };
		    try
			{
				package.Charges = BuildPackageCharges(sfOrderAddress, sfBackorder);
				package.Destination = BuildShippingAddress(sfOrderAddress.Address, sfOrderAddress.Residential);
				package.Instructions = StringOrNull(sfOrderAddress.Address.Instructions);
				package.Items = BuildPackageItems(sfOrderAddress.OrderItems, sfBackorder);
				package.MethodId = BuildMethodId(sfOrderAddress.Address.ShipCarrierCode, sfOrderAddress.Address.ShipMethod);
				package.MethodName = sfOrderAddress.Address.ShipMethod;
				package.RateProviderId = StringOrNull(sfOrderAddress.Address.ShipCarrierCode);
				package.RateProviderName = BuildRateProviderName(sfOrderAddress.Address.ShipCarrierCode);
				package.ShipDate = BuildShipDate(sfOrder, sfOrderAddress, sfBackorder);
				package.TrackingProviderId = package.RateProviderId;
				package.TrackingProviderName = package.RateProviderName;
				package.Warehouse = BuildWarehouse();
				package.Weight = BuildPackageWeight(sfOrderAddress.OrderItems, sfBackorder);
				return new PackageResult { Success = true, Package = package };
			}
			// catch exceptions (like Invalid OrderID) returned by StoreFront, rather than die from the web service
			catch (Exception ex)
			{
				return new PackageResult { Success = false, Message = ex.ToString(), Package = package };
			}
		}

		/// <summary>
		/// An address gives up to two packages, one regular and one backorder; null is returned
		/// instead of an empty list.
		/// </summary>
		private static List<PackageResult> BuildPackages(COrder sfOrder)
		{
			List<PackageResult> ret = new List<PackageResult>();
			foreach (COrderAddress sfAddress in sfOrder.OrderAddresses)
			{
				if (sfAddress.HasNonBackOrderShippableProducts)
					ret.Add(BuildPackageResult(sfOrder, sfAddress, false));
				if (sfAddress.HasBackOrderShippableProducts)
					ret.Add(BuildPackageResult(sfOrder, sfAddress, true));
			}
			return ret.Count > 0 ? ret : null;
		}

		private static double BuildPackageWeight(ArrayList sfItems, bool sfBackorder)
		{
			decimal totalWeight = 0;
			foreach (COrderItem sfItem in sfItems)
			{
				int backOrderQty = sfItem.SavedBOQty;
				long inStockQty = sfItem.Quantity - backOrderQty;
				// don't process it if it doesn't match the item, including a backorder requested when nothing is backordered and a non-backorder
				// requested when everything is backordered
				if (sfBackorder && backOrderQty <= 0 || !sfBackorder && inStockQty <= 0)
					continue;
				decimal itemWeight = sfItem.Weight + sfItem.AttributesWeight;
				// Weight per unit includes attribute weight; with Weight 1.5, AttributesWeight
				// 0.5, Quantity 5 and SavedBOQty 2, the regular package weighs 6 and the backorder
				// package 4.
				totalWeight += (sfBackorder ? backOrderQty : inStockQty) * itemWeight;
			}
			return Convert.ToDouble(totalWeight);
		}

		private static string BuildPaymentDescription(COrder sfOrder)
		{
			string paymentMethodName = StoreFrontConfiguration.PaymentMethodAccess.GetPaymentMethodName(sfOrder.PaymentMethod);
			// Payment method names are matched ignoring case; an unknown method gives an empty
			// description.
			if (paymentMethodName.Equals("echeck", StringComparison.InvariantCultureIgnoreCase))
				// providing the account number would be too dangerous
				return paymentMethodName;
			if (paymentMethodName.Equals("credit card", StringComparison.InvariantCultureIgnoreCase))
				return sfOrder.OrderPayment.CardType + " -" + GetCreditCardNumber(sfOrder.OrderPayment);
			if (paymentMethodName.Equals("po", StringComparison.InvariantCultureIgnoreCase))
				return "Purchase Order #" + sfOrder.OrderPayment.PONumber;
			if (paymentMethodName.Equals("phonefax", StringComparison.InvariantCultureIgnoreCase))
				return "Phone/Fax";
			if (paymentMethodName.Equals("cod", StringComparison.InvariantCultureIgnoreCase))
				return COD;
			return string.Empty;
		}

		private static string BuildShippingStatus(COrder sfOrder)
		{
			// first, count the number of pending and new packages
			int newOrderCount = 0;
			foreach (COrderAddress sfAddress in sfOrder.OrderAddresses)
			{
				if (sfAddress.HasNonBackOrderShippableProducts)
					newOrderCount++;
				if (sfAddress.HasBackOrderShippableProducts)
					newOrderCount++;
			}

			// An order with no shippable part on any address is reported as "Non Shipping" without
			// querying ship status.
			if (newOrderCount == 0)
				return "Non Shipping";
			// This counts parts still pending shipment: none pending gives "Shipped", all pending
			// gives "Unshipped", anything between gives "Partially Shipped". An address with both
			// parts and one pending gives 2 against 1, so "Partially Shipped".
			int shippedOrderCount = 0;
			using (CManagement manager = new CManagement(sfOrder.UID))
				foreach (COrderShipmentStatus sfStatus in manager.get_OrderShipStatus(sfOrder.UID))
				{
					if (sfStatus.HasShipmentPending)
						shippedOrderCount++;
					if (sfStatus.HasBOShipmentPending)
						shippedOrderCount++;
				}

			if (shippedOrderCount == 0)
				return "Shipped";
			if (shippedOrderCount != newOrderCount)
				return "Partially Shipped";
			return "Unshipped";
		}

		/// <summary>
		/// At most the last four characters are returned; a 16-character value keeps its last 4, a
		/// 3-character value is returned whole.
		/// </summary>
		private static string GetCreditCardNumber(COrderPayment sfOrderPayment)
		{
			// sfOrderPayment also contains all or part of the credit card number in the LastFourDigits field in recent versions of StoreFront
			if (!String.IsNullOrEmpty(sfOrderPayment.LastFourDigits))
				return sfOrderPayment.LastFourDigits.Length <= 4 ? sfOrderPayment.LastFourDigits :
					sfOrderPayment.LastFourDigits.Substring(sfOrderPayment.LastFourDigits.Length - 4);
			// if they didn't exist, the old StoreFront code get decrypted the credit card number

			if (!String.IsNullOrEmpty(sfOrderPayment.CreditCardNumber))
			{
				string decryptedValue = GetDecryptedValue(sfOrderPayment.CreditCardNumber);
				// StoreFront now only stores the last four digits unencrypted
				return decryptedValue.Length <= 4 ? decryptedValue : decryptedValue.Substring(decryptedValue.Length - 4);
			}

			return String.Empty;
		}

		private static string GetDecryptedValue(string value)
		{
			// if we converted from 3DES, don't even attempt to decrypt it
			if (StoreFrontConfiguration.ConvertedFrom3DES)
				return string.Empty;

			// The stored value is a space-separated list of byte values, each converted with
			// Convert.ToByte; a token outside 0 to 255 or not a number throws and is caught below,
			// giving an empty string.
			string[] decomposedValue = value.Split(new char[] { ' ' });

			// the value must be at least 17 long, (8 byte iv + 8 byte key + 1 byte dummy string) to be an encyption string
			if (decomposedValue.Length < 17)
				return string.Empty;

			// Any failure while splitting or decrypting yields an empty string, so callers see "no
			// number" rather than an exception.
			try
			{
				// decompose the encrypted string
				Byte[] iv = new Byte[8];
				Byte[] key = new Byte[8];
				for (int i = 0; i < 8; i++)
				{
					iv[i] = Convert.ToByte(decomposedValue[i]);
					key[i] = Convert.ToByte(decomposedValue[i + 8]);
				}
				// Tokens 0 to 7 are the IV, tokens 8 to 15 the key, and every token from 16 on is
				// one ciphertext byte; a 20-token value gives 4 ciphertext bytes.
				Byte[] cipherText = new Byte[decomposedValue.Length - 16];
				for (int i = 0; i <= cipherText.GetUpperBound(0); i++)
					cipherText[i] = Convert.ToByte(decomposedValue[i + 16]);

				// decrypt the data
				using (StoreFrontSecurity.CStoreFrontCrypto2 dec = new StoreFrontSecurity.CStoreFrontCrypto2(cipherText))
				{
					dec.Type = StoreFrontSecurity.CryptoType.PayloadProtection;
					return dec.GetData(iv, key);
				}
			}
			catch { return string.Empty; }
		}

		private static string BuildPaymentStatus(COrder sfOrder)
		{
			// first, check to see if any part of the order is unpaid
			if (sfOrder.BackOrderTotalAmt > 0)
			{
				if (sfOrder.PaymentsPending && sfOrder.BOPaymentsPending)
					return "Unpaid";
				if (!sfOrder.PaymentsPending && !sfOrder.BOPaymentsPending)
					return "Paid";
				return "Partially Paid";
			}
			else
			{
				if (sfOrder.PaymentsPending)
					return "Unpaid";
				return "Paid";
			}
		}

		/// <summary>
		/// An empty carrier code gives null; an unknown code is returned as its own name.
		/// </summary>
		private static string BuildRateProviderName(string carrierCode)
		{
			if (string.IsNullOrEmpty(carrierCode))
				return null;
			using (CShippingManagement manager = new CShippingManagement())
				using (DataSet ds = manager.getCarriers())
					foreach (DataRow row in ds.Tables[0].Rows)
						if (ConvertToString(row["Code"]).Equals(carrierCode, StringComparison.CurrentCultureIgnoreCase))
							return ConvertToString(row["Name"]);
			// the code wasn't found, this shouldn't happen
			return carrierCode;
		}

		private static DateTime? BuildShipDate(COrder sfOrder, COrderAddress sfOrderAddress, bool sfBackorder)
		{
			using (CManagement manager = new CManagement(sfOrder.UID))
				foreach (COrderShipmentStatus sfStatus in manager.get_OrderShipStatus(sfOrder.UID))
					if (sfStatus.AddressID == sfOrderAddress.Address.ID)
					{
						// is this a valid combination of shipping package and backorder?
						if (sfBackorder && sfStatus.HasBOShipmentPending)
							return null;
						if (!sfBackorder && sfStatus.HasShipmentPending)
							return null;
						// convert the date back to a DateTime; should work, but just in case
						DateTime convertedDate;
						string shipDate = manager.get_Tracking(sfOrderAddress.Address.ID, sfBackorder ? (int)tBO.Backorder :
							(int)tBO.None).SentDate;
						if (DateTime.TryParse(shipDate, out convertedDate))
							return convertedDate;
						return null;
					}
			// Null also results when no shipment status matches this address.
			return null;
		}

		private static ShippingAddress BuildShippingAddress(StoreFront.SystemBase.Address sfAddress, bool residential)
		{
			return new ShippingAddress {
				AddressId = sfAddress.ID.ToString(),
				City = StringOrNull(sfAddress.City),
				Company = StringOrNull(sfAddress.Company),
				Country = StringOrNull(sfAddress.Country),
				Email = StringOrNull(sfAddress.EMail),
				Fax = StringOrNull(sfAddress.Fax),
				FirstName = StringOrNull(sfAddress.FirstName),
				LastName = StringOrNull(sfAddress.LastName),
				Line1 = StringOrNull(sfAddress.Address1),
				Line2 = StringOrNull(sfAddress.Address2),
				Phone = StringOrNull(sfAddress.Phone),
				PostalCode = StringOrNull(sfAddress.Zip),
				Region = StringOrNull(sfAddress.State),
				Residential = residential
			};
		}

		private static OrderResult BuildUpdateResult(Update update, COrder sfOrder, COrderAddress sfOrderAddress, bool sfBackorder)
		{
			List<string> commentList = new List<string>();
			// Each change below is written with its own Update call, so if a later step throws,
			// the earlier changes stay stored and the result carries only the exception message.
			try
			{
				if (update.Destination != null && !AddressesAreEqual(sfOrderAddress, update.Destination))
				{
					using (COrderAddressAccess access = new COrderAddressAccess())
                    using (DataSet orderAddressSet = access.GetOrderAddress(sfOrder.UID))
					{
                        if (orderAddressSet.Tables.Count == 0)
                            throw new ApplicationException("Invalid order ID.");
                        DataRow[] orderAddressRows = orderAddressSet.Tables[0].Select("UID=" + sfOrderAddress.Address.ID);
                        if (orderAddressRows.Length == 0)
                            throw new ApplicationException("Invalid package ID.");
                        orderAddressRows[0]["Address1"] = update.Destination.Line1;
                        orderAddressRows[0]["Address2"] = update.Destination.Line2;
                        orderAddressRows[0]["City"] = update.Destination.City;
                        orderAddressRows[0]["Company"] = update.Destination.Company;
                        orderAddressRows[0]["Country"] = update.Destination.Country;
                        orderAddressRows[0]["Fax"] = update.Destination.Fax;
                        orderAddressRows[0]["FirstName"] = update.Destination.FirstName;
                        orderAddressRows[0]["LastName"] = update.Destination.LastName;
                        orderAddressRows[0]["Phone"] = update.Destination.Phone;
                        orderAddressRows[0]["State"] = update.Destination.Region;
                        orderAddressRows[0]["Zip"] = update.Destination.PostalCode;
                        orderAddressRows[0]["Email"] = update.Destination.Email;
                        access.Update(orderAddressSet, access.TableName);
                    }
                    commentList.Add("Changed shipping address.");
				}
                if (update.TrackingNumbers != null)
					// the access class doesn't contain an insert method, so we have to just update the first row in the datatable
					using (COrderTrackingAccess access = new COrderTrackingAccess())
					using (DataSet orderTrackingSet = access.GetTracking(sfOrderAddress.Address.ID))
					{
					    if (orderTrackingSet.Tables.Count == 0)
					        throw new ApplicationException("Invalid package ID.");
					    // select any tracking numbers we've previously put into this; don't touch other vendor's numbers
					    DataRow[] orderTrackingRows = orderTrackingSet.Tables[0].Select("(VendorName='' OR VendorName IS NULL) AND BackOrderFlag=" +
					        (sfBackorder ? 1 : 0));
					    // none exist, create a new tracking number for this order address
					    if (orderTrackingRows.Length == 0)
						{
							// No matching row exists yet, so one is added with an empty vendor
							// name, which the select above then finds on later updates.
							orderTrackingRows = new DataRow[] { orderTrackingSet.Tables[0].NewRow() };
							orderTrackingRows[0]["BackOrderFlag"] = sfBackorder;
							orderTrackingRows[0]["ShipToAddressID"] = sfOrderAddress.Address.ID;
							orderTrackingRows[0]["VendorName"] = String.Empty;
							orderTrackingSet.Tables[0].Rows.Add(orderTrackingRows[0]);
						}
						// Several tracking numbers are stored in one field, comma-separated; two
						// numbers A and B are stored as "A,B".
						string trackingNumbersJoined = String.Join(",", update.TrackingNumbers.ToArray());
						// is this number not already in the database, or is the value not equal?
						if (orderTrackingRows[0].IsNull("TrackingNumber") ||
							orderTrackingRows[0]["TrackingNumber"].ToString() != trackingNumbersJoined)
						{
							orderTrackingRows[0]["TrackingNumber"] = trackingNumbersJoined;
							access.Update(orderTrackingSet, access.TableName);
							commentList.Add("Changed shipment tracking number to " + trackingNumbersJoined + ".");
						}
					}
				// The carrier code is compared ignoring case, so "ups" and "UPS" are treated as
				// the same provider.
				if (update.TrackingProviderId != null && !sfOrderAddress.Address.ShipCarrierCode.Equals(update.TrackingProviderId,
					StringComparison.InvariantCultureIgnoreCase))
				{
					using (COrderAddressAccess access = new COrderAddressAccess())
                    using (DataSet orderAddressSet = access.GetOrderAddress(sfOrder.UID))
                    {
					    if (orderAddressSet.Tables.Count == 0)
					        throw new ApplicationException("Invalid order ID.");
					    DataRow[] orderAddressRows = orderAddressSet.Tables[0].Select("UID=" + sfOrderAddress.Address.ID);
					    if (orderAddressRows.Length == 0)
					        throw new ApplicationException("Invalid package ID.");
					    orderAddressRows[0]["ShipCarrierCode"] = update.TrackingProviderId;
					    access.Update(orderAddressSet, access.TableName);
                    }
                    commentList.Add("Changed shipment tracking provider code to " + update.TrackingProviderId + ".");
				}
                if (update.ShipDate.HasValue)
				{
					// compare to check if it's really being changed; don't lose time messing around
					// with the address if not.
					DateTime? currentDate = BuildShipDate(sfOrder, sfOrderAddress, sfBackorder);
					// A missing current date counts as a change, so the first ship date set for a
					// part is always written.
					if (!currentDate.HasValue || update.ShipDate.Value != currentDate.Value)
					{
						using (COrderAddressAccess access = new COrderAddressAccess())
                        using (DataSet orderAddressSet = access.GetOrderAddress(sfOrder.UID))
                        {
							if (orderAddressSet.Tables.Count == 0)
								throw new ApplicationException("Invalid order ID.");
							DataRow[] rows = orderAddressSet.Tables[0].Select("UID=" + sfOrderAddress.Address.ID);
							if (rows.Length == 0)
								throw new ApplicationException("Invalid package ID.");
							// Setting the pending flag of only this part (regular or backorder) to
							// none leaves the other part of the same address untouched.
							if (sfBackorder)
								rows[0]["BOPending"] = (int)tBO.None;
							else
								rows[0]["Pending"] = (int)tBO.None;
							access.Update(orderAddressSet, access.TableName);
                        }
                        using (COrderTrackingAccess access = new COrderTrackingAccess())
                        using (DataSet orderTrackingSet = access.GetTracking(sfOrderAddress.Address.ID))
                        {
                            if (orderTrackingSet.Tables.Count == 0)
                                throw new ApplicationException("Invalid package ID.");
                            DataRow[] rows = orderTrackingSet.Tables[0].Select("(VendorName='' OR VendorName IS NULL) AND BackOrderFlag=" +
                                (sfBackorder ? 1 : 0));
                            // none exist, create a new tracking number for this order address
                            if (rows.Length == 0)
                            {
                                rows = new DataRow[] { orderTrackingSet.Tables[0].NewRow() };
                                rows[0]["BackOrderFlag"] = sfBackorder;
                                rows[0]["ShipToAddressID"] = sfOrderAddress.Address.ID;
                                rows[0]["VendorName"] = String.Empty;
                                orderTrackingSet.Tables[0].Rows.Add(rows[0]);
                            }
                            // SentDate is stored as M/d/yyyy text; BuildShipDate reads it back
                            // with DateTime.TryParse in the current culture, so the two formats
                            // must agree for the date to return.
                            rows[0]["SentDate"] = update.ShipDate.Value.ToString("M/d/yyyy");
                            access.Update(orderTrackingSet, access.TableName);
                        }
                        commentList.Add("Changed shipping date to " + update.ShipDate.Value.ToString("M/d/yyyy") + ".");
					}
				}
				if (commentList.Count > 0)
				{
					// comment is returned by order summary, it needs to be refreshed
					OrderResult result = BuildOrderResult(sfOrder.OrderNumber);
					// The message lists each change made, in the order the steps ran, and replaces
					// any message the rebuilt result carried.
					result.Message = String.Join(" ", commentList.ToArray());
					return result;
				}
				// No change requested, or none differing from what is stored, still counts as
				// success.
				return new OrderResult { Success = true, Message = "No change." };
			}
			// catch exceptions (like Invalid OrderID) returned by StoreFront, rather than die from the web service
			catch (Exception ex)
			{
				// Only the exception message is returned here, not the full exception text.
				return new OrderResult { Success = false, Message = ex.Message };
			}
		}

		/// <summary>
		/// A vendor whose company name is "no vendor", in any case, stands for none and gives null.
		/// </summary>
		private static Supplier BuildVendor(IProduct sfItem)
		{
			using (CProductManagement sfProductManagement = new CProductManagement(Convert.ToInt32(sfItem.ProductID)))
				using (CVendor sfVendor = new CVendor(sfProductManagement.Vendor))
				{
					if (sfVendor.VendorAddress.Company.Equals("no vendor", StringComparison.CurrentCultureIgnoreCase))
						return null;
					return new Supplier {
						Email = StringOrNull(sfVendor.VendorAddress.EMail),
						Name = sfVendor.VendorAddress.Company,
						SupplierId = sfProductManagement.Vendor.ToString()
					};
				}
		}

		/// <summary>
		/// The warehouse is always the store's origin address, with the fixed ID "Origin".
		/// </summary>
		private static Address BuildWarehouse()
		{
			using (CShippingManagement manager = new CShippingManagement())
				return new Address {
					AddressId = "Origin",
					City = StringOrNull(manager.AdminShipping.OriginCity),
					Company = StringOrNull(manager.AdminShipping.StoreName),
					Country = StringOrNull(manager.AdminShipping.OriginCountry),
					Email = StringOrNull(manager.AdminShipping.PrimaryEmail),
					PostalCode = StringOrNull(manager.AdminShipping.OriginZip),
					Region = StringOrNull(manager.AdminShipping.OriginState)
				};
		}

		#endregion
	}
}
