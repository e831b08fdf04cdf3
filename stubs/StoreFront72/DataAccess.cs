// Stand-in for StoreFront 7.2's data access, not the product: see SystemBase.cs.
using System;
using System.Data;
using StoreFront.BusinessRule.Management;
using StoreFront.SystemBase;

namespace StoreFront.DataAccess
{
    // Hands out copies of a table's rows and writes changed and added rows back to the store.
    public abstract class CAccess : IDisposable
    {
        protected CAccess(string tableName)
        {
            TableName = tableName;
        }

        public string TableName { get; }

        protected DataSet Get(string filter)
        {
            return CShippingManagement.Copy(TableName, filter);
        }

        public void Update(DataSet dataSet, string tableName)
        {
            DataTable store = StandInStore.Data.Tables[tableName];
            foreach (DataRow row in dataSet.Tables[tableName].Rows)
            {
                if (row.RowState == DataRowState.Added)
                {
                    object last = store.Compute("MAX(UID)", "");
                    row["UID"] = last == DBNull.Value ? 1 : (int)last + 1;
                    store.ImportRow(row);
                }
                else if (row.RowState == DataRowState.Modified)
                    store.Select("UID=" + row["UID"])[0].ItemArray = row.ItemArray;
            }
            store.AcceptChanges();
            dataSet.AcceptChanges();
        }

        public void Dispose()
        {
        }
    }

    public class COrderAddressAccess : CAccess
    {
        public COrderAddressAccess()
            : base("OrderAddresses")
        {
        }

        public DataSet GetOrderAddress(int orderUid)
        {
            return Get("OrderUID=" + orderUid);
        }
    }

    public class COrderTrackingAccess : CAccess
    {
        public COrderTrackingAccess()
            : base("Tracking")
        {
        }

        public DataSet GetTracking(int addressId)
        {
            return Get("ShipToAddressID=" + addressId);
        }
    }

    public class CPaymentMethodAccess
    {
        public string GetPaymentMethodName(int paymentMethod)
        {
            return StandInStore.Text(StandInStore.Row("PaymentMethods", "ID=" + paymentMethod), "Name");
        }
    }
}
