/*
 * A list of NamedAmount entries found by a name, ignoring case, plus an optional description. Both
 * indexers find entries through IndexOf. Reading a key that has no entry appends a zero-amount
 * entry, so lookups can grow the list. Writing replaces the matching entry or appends the value. A
 * null description and an empty one are treated alike.
 */
using System;
using System.Collections.Generic;

namespace GaldeVan.ShippingAgent
{
    public class NamedAmountList : List<NamedAmount>
    {
        #region Properties

        public NamedAmount this[string name]
        {
            // Passes a null description, so only entries with a null or empty description match.
            get { return this[name, null]; }
            set { this[name, null] = value; }
        }

        public NamedAmount this[string name, string description]
        {
            get
            {
                int index = IndexOf(name, description);
                if (index
                    > -1)
                {
                    return base[index];
                }
                else
                {
                    // If nothing matches, reading this["Tax", "State"] on an empty list adds {Name
                    // "Tax", Description "State", Amount 0} and returns that same instance, so a
                    // caller can change its Amount in place.
                    NamedAmount na = new NamedAmount();
                    na.Amount = 0;
                    na.Description = description;
                    na.Name = name;
                    Add(na);
                    return na;
                }
            }
            set
            {
                int index = IndexOf(name, description);
                if (index
                    > -1)
                {
                    base[index] = value;
                }
                else
                {
                    // The value is stored as given: its own Name and Description, not these keys,
                    // decide what later lookups find.
                    Add(value);
                }
            }
        }

        #endregion

        #region Methods
        public int IndexOf(string name)
        {
            return IndexOf(name, null);
        }

        public int IndexOf(string name, string description)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }
            for (int x = 0;
                x
                < Count; x++)
            {
                NamedAmount na = (NamedAmount)base[x];
                if (name.Equals(na.Name, StringComparison.InvariantCultureIgnoreCase))
                {
                    // A blank description matches only entries with no description, so ("Tax",
                    // null) never finds ("Tax", "State"); the first match in list order wins, and
                    // the result is -1 when nothing matches.
                    if (String.IsNullOrEmpty(description))
                    {
                        if (String.IsNullOrEmpty(na.Description))
                        {
                            return x;
                        }
                    }
                    else
                    {
                        if (description.Equals(na.Description, StringComparison.InvariantCultureIgnoreCase))
                        {
                            return x;
                        }
                    }
                }
            }
            return -1;
        }
        #endregion
    }
}
