// Stand-in for StoreFront 7.2's management rules, not the product: see SystemBase.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using StoreFront.SystemBase;

namespace StoreFront.BusinessRule.Management
{
    public enum ShipStatus { All, Pending, Shipped }

    public enum PaymentStatus { All, Pending, NotPending }

    public class CSearchDate
    {
        public enum DateRange { FirstEverOrder }

        public CSearchDate(DateRange dateRange, string fromDate, string toDate)
        {
            FromDate = DateTime.Parse(fromDate);
            ToDate = DateTime.Parse(toDate);
        }

        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
    }

    public class COrderManagmentSummary
    {
        internal COrderManagmentSummary(DataRow row)
        {
            uid = StandInStore.Value<int>(row, "UID");
            OrderNumber = StandInStore.Value<long>(row, "OrderNumber");
            OrderDate = StandInStore.Text(row, "OrderDate");
            Status = StandInStore.Text(row, "Status");
        }

        public int uid { get; }
        public long OrderNumber { get; }
        public string OrderDate { get; }
        // HTML, as the order list shows it.
        public string Status { get; }
    }

    public class COrderShipmentStatus
    {
        public int AddressID { get; set; }
        public bool HasShipmentPending { get; set; }
        public bool HasBOShipmentPending { get; set; }
    }

    public class COrderTracking
    {
        public string SentDate { get; set; }
    }

    // The order summaries that the constructor selects, oldest first.
    public class CManagement : IDisposable
    {
        private readonly IEnumerable<DataRow> orders;

        public CManagement(sfSearchContainer search)
            : this(search.OrderNumber)
        {
        }

        public CManagement(long orderNumber)
        {
            orders = StandInStore.Select("Orders", "OrderNumber=" + orderNumber);
        }

        public CManagement(int orderUid)
        {
            orders = StandInStore.Select("Orders", "UID=" + orderUid);
        }

        public CManagement(CSearchDate searchDate, ShipStatus shipStatus, PaymentStatus paymentStatus)
        {
            orders = StandInStore.Select("Orders", "").Where(row =>
            {
                DateTime date = DateTime.Parse(StandInStore.Text(row, "OrderDate"));
                bool paymentPending = StandInStore.Value<bool>(row, "PaymentsPending");
                bool shipPending = StandInStore.Select("OrderAddresses", "OrderUID=" + StandInStore.Value<int>(row, "UID"))
                    .Any(a => StandInStore.Value<int>(a, "Pending") != 0 || StandInStore.Value<int>(a, "BOPending") != 0);
                return date >= searchDate.FromDate && date <= searchDate.ToDate
                    && (shipStatus == ShipStatus.All || shipPending == (shipStatus == ShipStatus.Pending))
                    && (paymentStatus == PaymentStatus.All || paymentPending == (paymentStatus == PaymentStatus.Pending));
            });
        }

        public ArrayList OrderSummary
        {
            get
            {
                return new ArrayList(orders.OrderBy(row => DateTime.Parse(StandInStore.Text(row, "OrderDate")))
                    .ThenBy(row => StandInStore.Value<long>(row, "OrderNumber"))
                    .Select(row => new COrderManagmentSummary(row)).ToArray());
            }
        }

        // One status for each of the order's ship-to addresses.
        public List<COrderShipmentStatus> get_OrderShipStatus(int orderUid)
        {
            return StandInStore.Select("OrderAddresses", "OrderUID=" + orderUid).Select(row => new COrderShipmentStatus
            {
                AddressID = StandInStore.Value<int>(row, "UID"),
                HasShipmentPending = StandInStore.Value<int>(row, "Pending") != 0,
                HasBOShipmentPending = StandInStore.Value<int>(row, "BOPending") != 0
            }).ToList();
        }

        // The store's own tracking row (no vendor's) for the address's in-stock or backorder part.
        public COrderTracking get_Tracking(int addressId, int backOrderFlag)
        {
            DataRow row = StandInStore.Row("Tracking", "(VendorName='' OR VendorName IS NULL) AND ShipToAddressID=" + addressId
                + " AND BackOrderFlag=" + backOrderFlag);
            return new COrderTracking { SentDate = StandInStore.Value<string>(row, "SentDate") };
        }

        public void Dispose()
        {
        }
    }

    public class CAdminShipping
    {
        public string StoreName => StandInStore.Text(StoreFrontConfiguration.Settings, "StoreName");
        public string PrimaryEmail => StandInStore.Text(StoreFrontConfiguration.Settings, "PrimaryEmail");
        public string OriginCity => StandInStore.Text(StoreFrontConfiguration.Settings, "OriginCity");
        public string OriginState => StandInStore.Text(StoreFrontConfiguration.Settings, "OriginState");
        public string OriginZip => StandInStore.Text(StoreFrontConfiguration.Settings, "OriginZip");
        public string OriginCountry => StandInStore.Text(StoreFrontConfiguration.Settings, "OriginCountry");
    }

    public class CShippingManagement : IDisposable
    {
        public CAdminShipping AdminShipping { get; } = new CAdminShipping();

        // Table 0: Code, Name.
        public DataSet getCarriers()
        {
            return Copy("Carriers", "");
        }

        // Table 0: ID, CarrierCode, Method.
        public DataSet getCarrierMethods(string carrierCode)
        {
            return Copy("CarrierMethods", "CarrierCode='" + carrierCode.Replace("'", "''") + "'");
        }

        internal static DataSet Copy(string table, string filter)
        {
            DataSet copy = new DataSet();
            DataTable result = StandInStore.Data.Tables[table].Clone();
            copy.Tables.Add(result);
            foreach (DataRow row in StandInStore.Select(table, filter))
                result.ImportRow(row);
            return copy;
        }

        public void Dispose()
        {
        }
    }

    public class CProductManagement : IDisposable
    {
        private readonly DataRow row;

        public CProductManagement(int productUid)
        {
            row = StandInStore.Row("Products", "UID=" + productUid);
        }

        public int Manufacturer => StandInStore.Value<int>(row, "ManufacturerID");
        public int Vendor => StandInStore.Value<int>(row, "VendorID");

        public void Dispose()
        {
        }
    }

    public class CManufacturer : IDisposable
    {
        public CManufacturer(int manufacturerUid)
        {
            ManufacturerAddress = new Address(StandInStore.Row("Manufacturers", "UID=" + manufacturerUid));
        }

        public Address ManufacturerAddress { get; }

        public void Dispose()
        {
        }
    }

    public class CVendor : IDisposable
    {
        public CVendor(int vendorUid)
        {
            VendorAddress = new Address(StandInStore.Row("Vendors", "UID=" + vendorUid));
        }

        public Address VendorAddress { get; }

        public void Dispose()
        {
        }
    }
}
