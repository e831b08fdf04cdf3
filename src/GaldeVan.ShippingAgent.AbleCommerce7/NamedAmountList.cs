/*
 * Keeps a list of NamedAmount entries that are looked up by Name plus an optional Description,
 * both compared case-insensitively. Reading through an indexer never returns null: a missing key
 * adds a zero-amount entry and returns it. Writing replaces the entry that matches, or appends the
 * value if none matches.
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
                // Passes a null description, so this finds only entries whose Description is null
                // or empty, e.g. "Tax" never matches an entry named "Tax" with description
                // "State".
                return this[name, null];
            }
            set { this[name, null] = value; }
        }

        public NamedAmount this[string name, string description]
        {
            get
            {
                // A miss here changes the list: reading list["Shipping", "Ground"] on an empty
                // list appends {Name "Shipping", Description "Ground", Amount 0}, so Count becomes
                // 1.
                int index = this.IndexOf(name, description);
                if (index > -1) return base[index];
                NamedAmount na = new NamedAmount();
                na.Amount = 0;
                na.Description = description;
                na.Name = name;
                this.Add(na);
                return na;
            }
            set 
            {
                // On a miss the value is appended as given, even if its own Name or Description
                // differ from the key that was used.
                int index = IndexOf(name, description);
                if (index > -1)
                {
                    base[index] = value;
                    return;
                }
                Add(value);
            }
        }

        public int IndexOf(string name)
        {
            return IndexOf(name, null);
        }

        public int IndexOf(string name, string description)
        {
            // Returns the first match or -1. An entry with a null Name never matches, because
            // name.Equals(null) is false.
            if (name == null) throw new ArgumentNullException("name");
            for (int i = 0; i < this.Count; i++)
            {
                NamedAmount na = base[i];
                if (name.Equals(na.Name, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (String.IsNullOrEmpty(description))
                    {
                        if (String.IsNullOrEmpty(na.Description)) return i;
                    }
                    else
                    {
                        if (description.Equals(na.Description, StringComparison.InvariantCultureIgnoreCase)) return i;
                    }
                }
            }
            return -1;
        }
    }
}
