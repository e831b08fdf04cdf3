// Stand-in for StoreFront 7.2's business rules, not the product: see SystemBase.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using StoreFront.SystemBase;

namespace StoreFront.BusinessRule
{
    public class CCustomer
    {
        public void FillCustomer(ref Customer customer, int customerId)
        {
            DataRow row = StandInStore.Row("Customers", "UID=" + customerId);
            customer.Email = StandInStore.Text(row, "Email");
            customer.FirstName = StandInStore.Text(row, "FirstName");
            customer.LastName = StandInStore.Text(row, "LastName");
        }
    }

    public class CAttributeDetail
    {
        public string Name { get; set; }
        public string Customor_Custom_Description { get; set; }
    }

    public class CAttribute
    {
        public string Name { get; set; }
        public tAttributeType AttributeType { get; set; }
        public List<CAttributeDetail> AttributeDetails { get; } = new List<CAttributeDetail>();
    }

    public class CAttributes : List<CAttribute>
    {
    }

    public class CGiftWrap
    {
        public string MessageFrom { get; set; }
        public string MessageTo { get; set; }
        public string Message { get; set; }
    }

    // A product's stock; the stand-in keeps one count a product, whatever the attributes.
    public class CInventory
    {
        private readonly DataRow product;

        internal CInventory(DataRow product)
        {
            this.product = product;
        }

        public bool InventoryTracked => StandInStore.Value<bool>(product, "InventoryTracked");

        public int GetQuantity(CAttributes attributes)
        {
            return StandInStore.Value<int>(product, "StockQty");
        }
    }
}

namespace StoreFront.BusinessRule.Orders
{
    public class COrder : ITotalTax, IDisposable
    {
        private readonly DataRow row;

        public COrder(long orderNumber)
        {
            row = StandInStore.Row("Orders", "OrderNumber=" + orderNumber);
            if (row == null) throw new ApplicationException("Invalid OrderID.");
        }

        public int UID => StandInStore.Value<int>(row, "UID");
        public long OrderNumber => StandInStore.Value<long>(row, "OrderNumber");
        public int CustomerID => StandInStore.Value<int>(row, "CustomerID");
        public int PaymentMethod => StandInStore.Value<int>(row, "PaymentMethod");
        public bool PaymentsPending => StandInStore.Value<bool>(row, "PaymentsPending");
        public bool BOPaymentsPending => StandInStore.Value<bool>(row, "BOPaymentsPending");
        public decimal GrandTotal => StandInStore.Value<decimal>(row, "GrandTotal");
        public decimal ShippingTotal => StandInStore.Value<decimal>(row, "ShippingTotal");
        public decimal GiftCertificateTotal => StandInStore.Value<decimal>(row, "GiftCertificateTotal");
        public decimal DiscountTotal => StandInStore.Value<decimal>(row, "DiscountTotal");
        public decimal TotalBilledAmt => StandInStore.Value<decimal>(row, "TotalBilledAmt");
        public decimal BackOrderTotalAmt => StandInStore.Value<decimal>(row, "BackOrderTotalAmt");
        public decimal CODTotal => StandInStore.Value<decimal>(row, "CODTotal");
        public decimal CountryTax => StandInStore.Value<decimal>(row, "CountryTax");
        public decimal HandlingTotal => StandInStore.Value<decimal>(row, "HandlingTotal");
        public decimal LocalTax => StandInStore.Value<decimal>(row, "LocalTax");
        public decimal StateTax => StandInStore.Value<decimal>(row, "StateTax");

        public Address BillAddress => new Address(StandInStore.Row("Addresses", "UID=" + StandInStore.Value<int>(row, "BillAddressID")));

        public COrderPayment OrderPayment => new COrderPayment(StandInStore.Row("OrderPayments", "OrderUID=" + UID));

        public ArrayList OrderAddresses
        {
            get { return new ArrayList(StandInStore.Select("OrderAddresses", "OrderUID=" + UID).Select(r => new COrderAddress(r)).ToArray()); }
        }

        public void Dispose()
        {
        }
    }

    public class COrderPayment
    {
        private readonly DataRow row;

        internal COrderPayment(DataRow row)
        {
            this.row = row;
        }

        public string CardType => StandInStore.Text(row, "CardType");
        public string PONumber => StandInStore.Text(row, "PONumber");
        public string LastFourDigits => StandInStore.Text(row, "LastFourDigits");
        // Encrypted: "iv key cipher text", bytes in decimal.
        public string CreditCardNumber => StandInStore.Text(row, "CreditCardNumber");
    }

    // A ship-to address of an order with its items: the in-stock part and the backordered part.
    public class COrderAddress
    {
        private readonly DataRow row;

        internal COrderAddress(DataRow row)
        {
            this.row = row;
        }

        public Address Address => new Address(row);
        public bool Residential => StandInStore.Value<bool>(row, "Residential");
        public decimal ShippingTotal => StandInStore.Value<decimal>(row, "ShippingTotal");
        public decimal DiscountTotal => StandInStore.Value<decimal>(row, "DiscountTotal");
        public decimal NonBackOrderCountryTaxTotal => StandInStore.Value<decimal>(row, "NonBackOrderCountryTaxTotal");
        public decimal NonBackOrderHandlingTotal => StandInStore.Value<decimal>(row, "NonBackOrderHandlingTotal");
        public decimal NonBackOrderLocalTaxTotal => StandInStore.Value<decimal>(row, "NonBackOrderLocalTaxTotal");
        public decimal NonBackOrderStateTaxTotal => StandInStore.Value<decimal>(row, "NonBackOrderStateTaxTotal");
        public decimal BackOrderCountryTaxTotal => StandInStore.Value<decimal>(row, "BackOrderCountryTaxTotal");
        public decimal BackOrderHandlingTotal => StandInStore.Value<decimal>(row, "BackOrderHandlingTotal");
        public decimal BackOrderLocalTaxTotal => StandInStore.Value<decimal>(row, "BackOrderLocalTaxTotal");
        public decimal BackOrderStateTaxTotal => StandInStore.Value<decimal>(row, "BackOrderStateTaxTotal");

        public ArrayList OrderItems
        {
            get { return new ArrayList(StandInStore.Select("OrderItems", "OrderAddressID=" + Address.ID).Select(r => new COrderItem(r)).ToArray()); }
        }

        public bool HasNonBackOrderShippableProducts
        {
            get { return OrderItems.Cast<COrderItem>().Any(i => i.IsShipable && i.Quantity > i.SavedBOQty); }
        }

        public bool HasBackOrderShippableProducts
        {
            get { return OrderItems.Cast<COrderItem>().Any(i => i.IsShipable && i.SavedBOQty > 0); }
        }
    }

    public class COrderItem : IProduct
    {
        private readonly DataRow row;

        internal COrderItem(DataRow row)
        {
            this.row = row;
        }

        public int OrderItemID => StandInStore.Value<int>(row, "UID");
        public string ProductID => StandInStore.Value<int>(row, "ProductID").ToString();
        public string ProductCode => StandInStore.Text(row, "ProductCode");
        public string Name => StandInStore.Text(row, "Name");
        public int Quantity => StandInStore.Value<int>(row, "Quantity");
        public int SavedBOQty => StandInStore.Value<int>(row, "SavedBOQty");
        public decimal ItemPrice => StandInStore.Value<decimal>(row, "ItemPrice");
        public decimal ItemTotal => StandInStore.Value<decimal>(row, "ItemTotal");
        public decimal BackOrderTotal => StandInStore.Value<decimal>(row, "BackOrderTotal");
        public decimal GiftWrapPrice => StandInStore.Value<decimal>(row, "GiftWrapPrice");
        public decimal Weight => StandInStore.Value<decimal>(row, "Weight");
        public decimal AttributesWeight => StandInStore.Value<decimal>(row, "AttributesWeight");
        public bool IsShipable => StandInStore.Value<bool>(row, "IsShipable");

        // Null when the product is gone.
        public CInventory Inventory
        {
            get
            {
                DataRow product = StandInStore.Row("Products", "UID=" + ProductID);
                return product == null ? null : new CInventory(product);
            }
        }

        // One attribute a row, its value the chosen option's name or the customer's text.
        public List<CAttribute> Attributes
        {
            get
            {
                List<CAttribute> attributes = new List<CAttribute>();
                foreach (DataRow attributeRow in StandInStore.Select("OrderItemAttributes", "OrderItemID=" + OrderItemID))
                {
                    CAttribute attribute = new CAttribute { Name = StandInStore.Text(attributeRow, "Name") };
                    attribute.AttributeType = (tAttributeType)Enum.Parse(typeof(tAttributeType), StandInStore.Text(attributeRow, "AttributeType"));
                    string value = StandInStore.Text(attributeRow, "Value");
                    attribute.AttributeDetails.Add(attribute.AttributeType == tAttributeType.CustomerText
                        ? new CAttributeDetail { Customor_Custom_Description = value } : new CAttributeDetail { Name = value });
                    attributes.Add(attribute);
                }
                return attributes;
            }
        }

        public List<CGiftWrap> GiftWraps
        {
            get
            {
                List<CGiftWrap> wraps = new List<CGiftWrap>();
                CGiftWrap wrap = new CGiftWrap { MessageFrom = StandInStore.Text(row, "GiftWrapFrom"),
                    MessageTo = StandInStore.Text(row, "GiftWrapTo"), Message = StandInStore.Text(row, "GiftWrapMessage") };
                if (wrap.MessageFrom.Length + wrap.MessageTo.Length + wrap.Message.Length > 0) wraps.Add(wrap);
                return wraps;
            }
        }
    }
}
