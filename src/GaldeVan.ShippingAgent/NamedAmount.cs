/*
 * Named money amount, such as one charge or payment, kept in a NamedAmountList.
 */
using System.Xml.Serialization;

namespace GaldeVan.ShippingAgent
{
    public class NamedAmount
    {
        #region Constructors

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to rebuild instances.
        /// </summary>
        public NamedAmount()
            : base()
        {
        }

        /// <summary>
        /// Description is left null.
        /// </summary>
        public NamedAmount(string name, decimal amount)
            : this()
        {
            Name = name;
            Amount = amount;
        }

        #endregion

        public decimal Amount { get; set; }
        [XmlElement(IsNullable = false)]
        public string Description { get; set; }
        [XmlElement(IsNullable = false)]
        public string Name { get; set; }
    }
}
