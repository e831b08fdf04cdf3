#region

using System;
using System.Collections.Generic;

#endregion

namespace GaldeVan.ShippingAgent
{
	/// <summary>
	/// List of <see cref="NamedAmount" /> objects.
	/// </summary>
	public class NamedAmountList : List<NamedAmount>
	{
		#region Properties

		/// <summary>
		/// Gets or sets the named amount with the specified name.
		/// </summary>
		/// <param name="name">Name of the applicable charge.</param>
		/// <returns><see cref="NamedAmount" /> object.</returns>
		/// <remarks>If the name is not found, a new zero amount is added and returned.</remarks>
		public NamedAmount this[string name] {
			// A name-only lookup matches only entries whose description is null or empty. An entry
			// with this name and a description is not returned, so a new one is added.
			get { return this[name, null]; }
			set { this[name, null] = value; }
		}

		/// <summary>
		/// Gets or sets the named amount with the specified name and description.
		/// </summary>
		/// <param name="name">Name of the applicable charge.</param>
		/// <param name="description">Detailed description of the charge.</param>
		/// <returns><see cref="NamedAmount" /> object.</returns>
		/// <remarks>If the name and description are not found, a new zero amount is added and returned.</remarks>
		public NamedAmount this[string name, string description] {
			get {
				int i = IndexOf(name, description);
				if (i > -1)
					return this[i];

				// Reading changes the list: a miss appends a zero amount, so a later lookup with
				// the same key returns this same object.
				NamedAmount na = new NamedAmount();
				na.Amount = 0.0M;
				na.Description = description;
				na.Name = name;
				Add(na);
				return na;
			}
			set {
				// The first match is replaced in place. Otherwise the value is appended, whatever
				// its own Name and Description are.
				int i = IndexOf(name, description);
				if (i > -1)
					this[i] = value;
				else
					Add(value);
			}
		}

		#endregion

		#region Methods

		/// <summary>
		/// Searches for the specified name and returns the zero-based index of the first occurrence.
		/// </summary>
		/// <param name="name">Name of the apply charge.</param>
		/// <returns>The zero-based index of the first occurrence of item within the entire list, if found; otherwise -1.</returns>
		public int IndexOf(string name)
		{
			return IndexOf(name, null);
		}

		/// <summary>
		/// Searches for the specified name and description and returns the zero-based index of the first occurrence.
		/// </summary>
		/// <param name="name">Name of the apply charge.</param>
		/// <param name="description">Detailed description of the charge.</param>
		/// <returns>The zero-based index of the first occurrence of item within the entire list, if found; otherwise -1.</returns>
		public int IndexOf(string name, string description)
		{
			if (name == null)
				throw new ArgumentNullException("name");

			for (int i = 0; i < Count; i++) {
				NamedAmount na = this[i];

				// Names are compared case-insensitively with the invariant culture, so "Freight"
				// and "FREIGHT" find the same entry.
				if (!name.Equals(na.Name, StringComparison.InvariantCultureIgnoreCase))
					continue;

				// Null and empty descriptions count as equal, and they match only entries with no
				// description.
				if (String.IsNullOrEmpty(description)) {
					if (!String.IsNullOrEmpty(na.Description))
						continue;
				}
				else if (!description.Equals(na.Description, StringComparison.InvariantCultureIgnoreCase))
					continue;

				return i;
			}

			return -1;
		}

		#endregion
	}
}
