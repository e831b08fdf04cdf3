/*
 * Serializable order returned inside OrderResult, holding addresses, customer, line items, charge
 * and payment lists, and its packages.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace GaldeVan.ShippingAgent
{
    public class Order
    {
        #region Customer Data

        [XmlElement(IsNullable = false)]
        public Address BillingAddress { get; set; }
        /// <summary>
        /// Because Charges has XmlElement, its entries are written as repeated Charges elements
        /// with no wrapper; Payments and Items lack it and are each wrapped in one element.
        /// </summary>
        [XmlElement(IsNullable = false)]
        public NamedAmountList Charges { get; set; }
        [XmlElement(IsNullable = false)]
        public Customer Customer { get; set; }
        [XmlElement(IsNullable = false)]
        public string CustomerUrl { get; set; }
        public List<Item> Items { get; set; }
        [XmlElement(IsNullable = false)]
        public string MerchantUrl { get; set; }
        /// <summary>
        /// OrderDate has no Specified partner, so it is always written.
        /// </summary>
        public DateTime OrderDate { get; set; }
        public string OrderId { get; set; }
        [XmlElement(IsNullable = false)]
        public string OrderNumber { get; set; }
        [XmlElement(IsNullable = false)]
        public string OrderStatus { get; set; }

        public decimal OrderTotal { get; set; }
        /// <summary>
        /// A zero OrderTotal or ShippingCharge is left out of the XML through its Specified
        /// property.
        /// </summary>
        [XmlIgnore]
        public bool OrderTotalSpecified { get { return OrderTotal != 0; } }

        public NamedAmountList Payments { get; set; }
        [XmlElement(IsNullable = false)]
        public string PaymentStatus { get; set; }

        /// <summary>
        /// Each package comes as a PackageResult with its own Success and Message, written as
        /// repeated Packages elements.
        /// </summary>
        [XmlElement(IsNullable = false)]
        public List<PackageResult> Packages { get; set; }

        public decimal ShippingCharge { get; set; }
        [XmlIgnore]
        public bool ShippingChargeSpecified { get { return ShippingCharge != 0; } }

        [XmlElement(IsNullable = false)]
        public string ShippingStatus { get; set; }

        #endregion
    }
}
