/*
 * Plain data classes that the XML serializer reads and writes in the ShippingAgent namespace:
 * reference classes locate orders, order items and package items by string ids, result classes
 * pair an item with a success flag and message, and PackagePage carries a batch of package
 * references with a key and a remaining count.
 */
using System.Xml.Serialization;
using System.Web.Services;

namespace GaldeVan.ShippingAgent {
	[XmlType(Namespace="http://www.codeplex.com/ShippingAgent")]
	public class OrderRef {
		public string OrderId;
	}

	[XmlType(Namespace="http://www.codeplex.com/ShippingAgent")]
	public class OrderItemRef {
		public string ItemId;
		public string OrderId;
	}

	[XmlType(Namespace="http://www.codeplex.com/ShippingAgent")]
	public class PackageItemRef {
		public string ItemId;
		public string OrderId;
		public string PackageId;
	}

	[XmlType(Namespace="http://www.codeplex.com/ShippingAgent")]
	public class PackagePage {
		public string Key;
		/// <summary>
		/// With IsNullable false, null entries in Packages are left out of the XML rather than
		/// written as nil elements.
		/// </summary>
		[XmlArrayItem(IsNullable=false)]
		public PackageRef[] Packages;
		public int Remaining;
	}

	[XmlType(Namespace="http://www.codeplex.com/ShippingAgent")]
	public class PackageItemResult {
		public string Message;
		public PackageItem Item;
		public bool Success;
	}

	[XmlType(Namespace="http://www.codeplex.com/ShippingAgent")]
	public class PackageItem : Item {
		public string OrderId;
		public string PackageId;
	}

	[XmlType(Namespace="http://www.codeplex.com/ShippingAgent")]
	public class OrderItem : Item {
		public string OrderId;
	}

	[XmlType(Namespace="http://www.codeplex.com/ShippingAgent")]
	public class OrderItemResult {
		public string Message;
		public OrderItem Item;
		public bool Success;
	}
}
