/*
 * Maps a custom configuration section onto typed properties: two optional top-level attributes, a
 * required site name, and seven child elements, each a small ConfigurationElement subclass whose
 * string attributes fall back to the default declared on the property when omitted. Every property
 * reads and writes through the base class indexer keyed by its attribute name, so the
 * configuration system holds the values and runs the validation. A child element missing from the
 * file still comes back as an instance holding its defaults, so callers can chain through it:
 * LineItemProperties.Weight yields "Weight" when the section has no lineItemProperties element.
 */
#region

using System;
using System.Configuration;
using System.Web;

#endregion

namespace GaldeVan.ShippingAgent
{
	/// <summary>
	/// Provides programmatic access to the ShippingAgent configuration section of a Web.config file.
	/// </summary>
	public class ShippingAgentSection : ConfigurationSection
	{
		#region Custom Configuration Sections

		/// <summary>
		/// Child element with two attributes. Its weight attribute is separate from the one on
		/// ShipmentPropertiesElement, so the two can be set independently even though both default
		/// to "Weight".
		/// </summary>
		public class LineItemPropertiesElement : ConfigurationElement
		{
			#region Custom Configuration Properties

			/// <summary>
			/// The indexer key must match the attribute name exactly, because the getter and the
			/// setter share it. Configuration attribute names are case-sensitive, so the file must
			/// say shippable, not Shippable.
			/// </summary>
			[ConfigurationProperty("shippable", IsRequired = false, DefaultValue = "Shippable")]
			public string Shippable {
				get { return (string)this["shippable"]; }
				set { this["shippable"] = value; }
			}

			[ConfigurationProperty("weight", IsRequired = false, DefaultValue = "Weight")]
			public string Weight {
				get { return (string)this["weight"]; }
				set { this["weight"] = value; }
			}

			#endregion
		}

		/// <summary>
		/// A single string attribute that defaults to "Residential" when either the element or the
		/// attribute is absent.
		/// </summary>
		public class OrderAddressPropertiesElement : ConfigurationElement
		{
			#region Custom Configuration Properties

			[ConfigurationProperty("residential", IsRequired = false, DefaultValue = "Residential")]
			public string Residential {
				get { return (string)this["residential"]; }
				set { this["residential"] = value; }
			}

			#endregion
		}

		/// <summary>
		/// Four payment status strings. Some defaults contain spaces, such as "Over Paid", and
		/// these properties return the text exactly as written in the file, with no trimming or
		/// case change.
		/// </summary>
		public class OrderPaymentStatusesElement : ConfigurationElement
		{
			#region Custom Configuration Properties

			/// <summary>
			/// Defaults to "Paid", the same text as PaymentStatusesElement.Paid; setting one in the
			/// file leaves the other at its own default.
			/// </summary>
			[ConfigurationProperty("fullyPaid", IsRequired = false, DefaultValue = "Paid")]
			public string FullyPaid {
				get { return (string)this["fullyPaid"]; }
				set { this["fullyPaid"] = value; }
			}

			[ConfigurationProperty("overPaid", IsRequired = false, DefaultValue = "Over Paid")]
			public string OverPaid {
				get { return (string)this["overPaid"]; }
				set { this["overPaid"] = value; }
			}

			[ConfigurationProperty("partiallyPaid", IsRequired = false, DefaultValue = "Partially Paid")]
			public string PartiallyPaid {
				get { return (string)this["partiallyPaid"]; }
				set { this["partiallyPaid"] = value; }
			}

			[ConfigurationProperty("unpaid", IsRequired = false, DefaultValue = "Unpaid")]
			public string Unpaid {
				get { return (string)this["unpaid"]; }
				set { this["unpaid"] = value; }
			}

			#endregion
		}

		/// <summary>
		/// Order shipment statuses. FullyShipped defaults to "Shipped", matching
		/// ShipmentStatusesElement.Shipped, yet each comes from its own attribute.
		/// </summary>
		public class OrderShipmentStatusesElement : ConfigurationElement
		{
			#region Custom Configuration Properties

			[ConfigurationProperty("fullyShipped", IsRequired = false, DefaultValue = "Shipped")]
			public string FullyShipped {
				get { return (string)this["fullyShipped"]; }
				set { this["fullyShipped"] = value; }
			}

			[ConfigurationProperty("partiallyShipped", IsRequired = false, DefaultValue = "Partially Shipped")]
			public string PartiallyShipped {
				get { return (string)this["partiallyShipped"]; }
				set { this["partiallyShipped"] = value; }
			}

			[ConfigurationProperty("unknown", IsRequired = false, DefaultValue = "Unknown")]
			public string Unknown {
				get { return (string)this["unknown"]; }
				set { this["unknown"] = value; }
			}

			[ConfigurationProperty("unshipped", IsRequired = false, DefaultValue = "Unshipped")]
			public string Unshipped {
				get { return (string)this["unshipped"]; }
				set { this["unshipped"] = value; }
			}

			#endregion
		}

		public class PaymentStatusesElement : ConfigurationElement
		{
			#region Custom Configuration Properties

			[ConfigurationProperty("paid", IsRequired = false, DefaultValue = "Paid")]
			public string Paid {
				get { return (string)this["paid"]; }
				set { this["paid"] = value; }
			}

			[ConfigurationProperty("unknown", IsRequired = false, DefaultValue = "Unknown")]
			public string Unknown {
				get { return (string)this["unknown"]; }
				set { this["unknown"] = value; }
			}

			#endregion
		}

		/// <summary>
		/// Five string attributes, each defaulting to its name with a capital first letter; for
		/// example, shipDate falls back to "ShipDate".
		/// </summary>
		public class ShipmentPropertiesElement : ConfigurationElement
		{
			#region Custom Configuration Properties

			[ConfigurationProperty("height", IsRequired = false, DefaultValue = "Height")]
			public string Height {
				get { return (string)this["height"]; }
				set { this["height"] = value; }
			}

			[ConfigurationProperty("length", IsRequired = false, DefaultValue = "Length")]
			public string Length {
				get { return (string)this["length"]; }
				set { this["length"] = value; }
			}

			[ConfigurationProperty("shipDate", IsRequired = false, DefaultValue = "ShipDate")]
			public string ShipDate {
				get { return (string)this["shipDate"]; }
				set { this["shipDate"] = value; }
			}

			[ConfigurationProperty("weight", IsRequired = false, DefaultValue = "Weight")]
			public string Weight {
				get { return (string)this["weight"]; }
				set { this["weight"] = value; }
			}

			[ConfigurationProperty("width", IsRequired = false, DefaultValue = "Width")]
			public string Width {
				get { return (string)this["width"]; }
				set { this["width"] = value; }
			}

			#endregion
		}

		public class ShipmentStatusesElement : ConfigurationElement
		{
			#region Custom Configuration Properties

			[ConfigurationProperty("shipped", IsRequired = false, DefaultValue = "Shipped")]
			public string Shipped {
				get { return (string)this["shipped"]; }
				set { this["shipped"] = value; }
			}

			[ConfigurationProperty("unknown", IsRequired = false, DefaultValue = "Unknown")]
			public string Unknown {
				get { return (string)this["unknown"]; }
				set { this["unknown"] = value; }
			}

			[ConfigurationProperty("unshipped", IsRequired = false, DefaultValue = "Unshipped")]
			public string Unshipped {
				get { return (string)this["unshipped"]; }
				set { this["unshipped"] = value; }
			}

			#endregion
		}

		#endregion

		#region Custom Configuration Properties

		/// <summary>
		/// Optional; when the attribute is absent, the getter returns the declared default text
		/// unchanged.
		/// </summary>
		[ConfigurationProperty("applicationId", IsRequired = false, DefaultValue = "LOB Adapter")]
		public string ApplicationId {
			get { return (string)this["applicationId"]; }
			set { this["applicationId"] = value; }
		}

		/// <summary>
		/// The cast holds because the declared property type is bool. A value that can't be read as
		/// a Boolean is rejected by the configuration system, not by this getter.
		/// </summary>
		[ConfigurationProperty("ignoreInventorySystem", IsRequired = false, DefaultValue = false)]
		public bool IgnoreInventorySystem {
			get { return (bool)this["ignoreInventorySystem"]; }
			set { this["ignoreInventorySystem"] = value; }
		}

        /// <summary>
        /// None of the seven child element properties declares IsRequired, so each element is
        /// optional in the file. The casts hold because the configuration system creates each child
        /// as its declared element type.
        /// </summary>
        [ConfigurationProperty("lineItemProperties")]
        public LineItemPropertiesElement LineItemProperties
        {
            get { return (LineItemPropertiesElement)this["lineItemProperties"]; }
            set { this["lineItemProperties"] = value; }
        }

        [ConfigurationProperty("orderAddressProperties")]
        public OrderAddressPropertiesElement OrderAddressProperties {
            get { return (OrderAddressPropertiesElement)this["orderAddressProperties"]; }
            set { this["orderAddressProperties"] = value; }
        }

        [ConfigurationProperty("orderPaymentStatuses")]
        public OrderPaymentStatusesElement OrderPaymentStatuses {
            get { return (OrderPaymentStatusesElement)this["orderPaymentStatuses"]; }
            set { this["orderPaymentStatuses"] = value; }
        }

        [ConfigurationProperty("orderShipmentStatuses")]
        public OrderShipmentStatusesElement OrderShipmentStatuses {
            get { return (OrderShipmentStatusesElement)this["orderShipmentStatuses"]; }
            set { this["orderShipmentStatuses"] = value; }
        }

        [ConfigurationProperty("paymentStatuses")]
        public PaymentStatusesElement PaymentStatuses {
            get { return (PaymentStatusesElement)this["paymentStatuses"]; }
            set { this["paymentStatuses"] = value; }
        }

        [ConfigurationProperty("shipmentProperties")]
        public ShipmentPropertiesElement ShipmentProperties {
            get { return (ShipmentPropertiesElement)this["shipmentProperties"]; }
            set { this["shipmentProperties"] = value; }
        }

        [ConfigurationProperty("shipmentStatuses")]
        public ShipmentStatusesElement ShipmentStatuses {
            get { return (ShipmentStatusesElement)this["shipmentStatuses"]; }
            set { this["shipmentStatuses"] = value; }
        }

		/// <summary>
		/// IsRequired makes the siteName attribute mandatory, and the StringValidator rejects an
		/// empty string. The validator also checks the default value, so the default must be
		/// non-empty too: "Default" has seven characters and passes MinLength 1.
		/// </summary>
		[ConfigurationProperty("siteName", IsRequired = true, DefaultValue = "Default")]
		[StringValidator(MinLength=1)]
		public string SiteName {
			get { return (string)this["siteName"]; }
			set { this["siteName"] = value; }
		}

		#endregion
	}
}
