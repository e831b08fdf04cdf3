// Stand-in for StoreFront 7.2, not the product: only the types and members that Shipping Agent's
// StoreFront 7.2 agent calls. The store is one in-memory DataSet with the tables below (an
// attribute a column), read once from the XML file named by the web.config appSettings value
// StoreFront72DataFile (relative to the site folder), or from the file given to StandInStore.Load.
// The business classes read these tables, and the access classes hand out and write back copies.
using System;
using System.Data;
using StoreFront.DataAccess;

namespace StoreFront.SystemBase
{
    public static class StandInStore
    {
        // Table: columns, each a string unless it says :int, :long, :bool or :decimal.
        private const string Schema = @"
Settings: SiteURL SSLPath ConvertedFrom3DES:bool StoreName PrimaryEmail OriginCity OriginState OriginZip OriginCountry
PaymentMethods: ID:int Name
Carriers: Code Name
CarrierMethods: ID:int CarrierCode Method
Customers: UID:int Email FirstName LastName
Manufacturers: UID:int Company Email
Vendors: UID:int Company Email
Products: UID:int InventoryTracked:bool StockQty:int ManufacturerID:int VendorID:int
Orders: UID:int OrderNumber:long CustomerID:int OrderDate Status BillAddressID:int PaymentMethod:int PaymentsPending:bool BOPaymentsPending:bool GrandTotal:decimal ShippingTotal:decimal GiftCertificateTotal:decimal DiscountTotal:decimal TotalBilledAmt:decimal BackOrderTotalAmt:decimal CODTotal:decimal CountryTax:decimal HandlingTotal:decimal LocalTax:decimal StateTax:decimal
Addresses: UID:int FirstName LastName Company Address1 Address2 City State Zip Country Phone Fax Email
OrderAddresses: UID:int OrderUID:int FirstName LastName Company Address1 Address2 City State Zip Country Phone Fax Email Instructions ShipCarrierCode ShipMethod Residential:bool Pending:int BOPending:int ShippingTotal:decimal DiscountTotal:decimal NonBackOrderCountryTaxTotal:decimal NonBackOrderHandlingTotal:decimal NonBackOrderLocalTaxTotal:decimal NonBackOrderStateTaxTotal:decimal BackOrderCountryTaxTotal:decimal BackOrderHandlingTotal:decimal BackOrderLocalTaxTotal:decimal BackOrderStateTaxTotal:decimal
OrderItems: UID:int OrderAddressID:int ProductID:int ProductCode Name Quantity:int SavedBOQty:int ItemPrice:decimal ItemTotal:decimal BackOrderTotal:decimal GiftWrapPrice:decimal Weight:decimal AttributesWeight:decimal IsShipable:bool GiftWrapFrom GiftWrapTo GiftWrapMessage
OrderItemAttributes: OrderItemID:int Name AttributeType Value
OrderPayments: OrderUID:int CardType PONumber LastFourDigits CreditCardNumber
Tracking: UID:int ShipToAddressID:int BackOrderFlag:int VendorName TrackingNumber SentDate";

        private static DataSet data;

        public static DataSet Data
        {
            get { return StandInXml.LoadOnce(ref data, "StoreFront72DataFile", Load); }
        }

        public static void Load(string path)
        {
            DataSet store = new DataSet("StoreFront");
            foreach (string line in Schema.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = line.Split(':');
                DataTable table = store.Tables.Add(parts[0]);
                foreach (string column in line.Substring(parts[0].Length + 1).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] nameAndType = column.Split(':');
                    DataColumn dataColumn = table.Columns.Add(nameAndType[0], ColumnType(nameAndType.Length > 1 ? nameAndType[1] : "string"));
                    dataColumn.ColumnMapping = MappingType.Attribute;
                    if (dataColumn.DataType != typeof(string))
                        dataColumn.DefaultValue = Activator.CreateInstance(dataColumn.DataType);
                }
            }
            store.ReadXml(path, XmlReadMode.IgnoreSchema);
            store.AcceptChanges();
            data = store;
        }

        private static Type ColumnType(string name)
        {
            switch (name)
            {
                case "int": return typeof(int);
                case "long": return typeof(long);
                case "bool": return typeof(bool);
                case "decimal": return typeof(decimal);
                default: return typeof(string);
            }
        }

        internal static DataRow[] Select(string table, string filter)
        {
            return Data.Tables[table].Select(filter);
        }

        internal static DataRow Row(string table, string filter)
        {
            DataRow[] rows = Select(table, filter);
            return rows.Length > 0 ? rows[0] : null;
        }

        // A column's value, or the type's default where the row or value is missing.
        internal static T Value<T>(DataRow row, string column)
        {
            return row == null || row.IsNull(column) ? default(T) : (T)row[column];
        }

        internal static string Text(DataRow row, string column)
        {
            return Value<string>(row, column) ?? string.Empty;
        }
    }

    public enum tAttributeType { StringAttribute, ImageAttribute, CustomerText }

    public enum tBO { None = 0, Backorder = 1 }

    public interface IProduct
    {
        string ProductID { get; }
    }

    public interface ITotalTax
    {
        decimal CODTotal { get; }
        decimal CountryTax { get; }
        decimal HandlingTotal { get; }
        decimal LocalTax { get; }
        decimal StateTax { get; }
    }

    public class sfSearchContainer
    {
        public long OrderNumber { get; set; }
    }

    public class Customer
    {
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }

    // An address row of the Addresses or OrderAddresses table.
    public class Address
    {
        private readonly DataRow row;

        internal Address(DataRow row)
        {
            this.row = row;
        }

        public int ID => StandInStore.Value<int>(row, "UID");
        public string FirstName => StandInStore.Text(row, "FirstName");
        public string LastName => StandInStore.Text(row, "LastName");
        public string Company => StandInStore.Text(row, "Company");
        public string Address1 => StandInStore.Text(row, "Address1");
        public string Address2 => StandInStore.Text(row, "Address2");
        public string City => StandInStore.Text(row, "City");
        public string State => StandInStore.Text(row, "State");
        public string Zip => StandInStore.Text(row, "Zip");
        public string Country => StandInStore.Text(row, "Country");
        public string Phone => StandInStore.Text(row, "Phone");
        public string Fax => StandInStore.Text(row, "Fax");
        public string EMail => StandInStore.Text(row, "Email");
        public string Instructions => Column("Instructions");
        public string ShipCarrierCode => Column("ShipCarrierCode");
        public string ShipMethod => Column("ShipMethod");

        private string Column(string column)
        {
            return row != null && row.Table.Columns.Contains(column) ? StandInStore.Text(row, column) : string.Empty;
        }
    }

    public static class StoreFrontConfiguration
    {
        public static string SiteURL => StandInStore.Text(Settings, "SiteURL");
        public static string SSLPath => StandInStore.Text(Settings, "SSLPath");
        public static bool ConvertedFrom3DES => StandInStore.Value<bool>(Settings, "ConvertedFrom3DES");
        public static CPaymentMethodAccess PaymentMethodAccess { get; } = new CPaymentMethodAccess();

        internal static DataRow Settings => StandInStore.Row("Settings", "");
    }
}
