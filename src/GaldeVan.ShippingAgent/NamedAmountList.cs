/*
 * List of NamedAmount entries with lookup by name, ignoring case.
 */
using System;
using System.Collections.Generic;

namespace GaldeVan.ShippingAgent
{
    public class NamedAmountList : List<NamedAmount>
    {
        public NamedAmount this[string name]
        {
            get
            {
                // Reading an unknown name appends a zero entry and returns it, so a lookup can
                // change the list; list["tax"] finds an entry named "Tax".
                int index = IndexOf(name);
                if (index > -1)
                    return this[index];
                NamedAmount amt = new NamedAmount(name, 0);
                Add(amt);
                return amt;
            }
            set
            {
                // Replaces the entry at the matching position or appends; value.Name is not
                // compared with the key.
                int index = IndexOf(name);
                if (index > -1)
                    this[index] = value;
                else
                    Add(value);
            }
        }

        /// <summary>
        /// Returns the first case-insensitive match or -1; a null name throws, and entries with a
        /// null Name never match.
        /// </summary>
        public int IndexOf(string name)
        {
            for (int i = 0; i < Count; i++)
            {
                if (name.Equals(this[i].Name, StringComparison.InvariantCultureIgnoreCase))
                    return i;
            }
            return -1;
        }
    }
}
