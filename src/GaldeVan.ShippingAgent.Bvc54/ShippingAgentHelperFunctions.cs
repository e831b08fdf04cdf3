/*
 * Converts loosely typed values, where DBNull.Value marks a missing value as in ADO.NET results,
 * into typed values, and provides a few text helpers. Null and DBNull map to zero for numbers, an
 * empty string for ConvertToString, null for dates, and a caller-chosen default for booleans. Any
 * other value goes to System.Convert, which throws on input it cannot convert. StringsAreEqual
 * builds on StringOrNull, so blank strings and whitespace-only strings compare as equal.
 */
using System;
using System.Data.SqlTypes;
using System.Text;
using System.Text.RegularExpressions;

namespace GaldeVan.ShippingAgent
{
    public static class ShippingAgentHelper
    {
        #region Fields
        /// <summary>
        /// Both constants are format strings for string.Format, each with one {0} placeholder.
        /// </summary>
        public const string ORDER_EXPORT_TEXT = "Exported by Shipping Agent to {0}.";
        public const string ORDER_UPDATE_TEXT = "This order has been changed by Shipping Agent: {0}";
        #endregion

        #region Methods
        public static bool ConvertToBoolean(object value)
        {
            return ShippingAgentHelper.ConvertToBoolean(value, false);
        }

        public static bool ConvertToBoolean(object value, bool defaultValue)
        {
            if (value == null || value == DBNull.Value)
            {
                return defaultValue;
            }

            // Convert.ToBoolean accepts "True" or "False" in any case, and numbers, where any
            // nonzero value is true; other text throws FormatException.
            return Convert.ToBoolean(value);
        }

        public static decimal ConvertToDecimal(object value)
        {
            if (value == null)
            {
                return 0;
            }
            if (value == DBNull.Value)
            {
                return 0;
            }
            return Convert.ToDecimal(value);
        }
        public static double ConvertToDouble(object value)
        {
            if (value == null)
            {
                return 0.0;
            }
            if (value == DBNull.Value)
            {
                return 0.0;
            }
            return Convert.ToDouble(value);
        }

        public static int ConvertToInt32(object value)
        {
            if (value == null)
            {
                return 0;
            }
            if (value == DBNull.Value)
            {
                return 0;
            }
            // Convert.ToInt32 rounds fractions to the nearest even number (2.5 becomes 2, 3.5
            // becomes 4) and throws OverflowException when the value is out of range.
            return Convert.ToInt32(value);

        }

        public static long ConvertToInt64(object value)
        {
            if (value == null)
            {
                return 0;
            }
            if (value == DBNull.Value)
            {
                return 0;
            }
            return Convert.ToInt64(value);

        }

        public static DateTime? ConvertToNullableDateTime(object value)
        {
            if (value == null)
            {
                return null;
            }
            if (value == DBNull.Value)
            {
                return null;
            }
            return Convert.ToDateTime(value);
        }

        public static string ConvertToString(object value)
        {
            if (value == null)
            {
                return string.Empty;
            }
            if (value == DBNull.Value)
            {
                return string.Empty;
            }
            return Convert.ToString(value);
        }

        /// <summary>
        /// Pairs a value with its XML "Specified" flag: when the flag is false the result is null,
        /// whatever value holds.
        /// </summary>
        public static T? ConvertWebServiceNullable<T>(T value, bool valueSpecified)
            where T : struct
        {
            if (valueSpecified)
            {
                return new T?(value);
            }
            else
            {
                return new T?();
            }
        }

        public static string RemoveHtmlTags(string value)
        {
            // Removes anything shaped like a tag and turns &nbsp; into a space. The double-space
            // replace runs in one pass, so four spaces become two, not one. A null value throws
            // from Regex.Replace.
            return (Regex.Replace(value, @"</?\w+[^>]*>", string.Empty).Replace("&nbsp;", " ").Replace("  ", " "));
        }

        public static string SplitCompoundName(string name)
        {
            if (String.IsNullOrEmpty(name))
            {
                return null;
            }
            StringBuilder sb = new StringBuilder();
            // The flag becomes true after an uppercase letter, a digit or a lowercase first
            // character. So a space is added only where an uppercase letter or digit follows a
            // later lowercase letter: "OrderStatus2" gives "Order Status 2", while "ABCTest" and
            // "aB" stay unchanged.
            bool previousIsLower = true;
            int index = 0;
            foreach (char c in name)
            {
                bool isLetter = Char.IsLetter(c);
                bool isDigit = Char.IsDigit(c);
                if (!(isLetter || isDigit)) { return name; }  //if the name contains anything other than letters or numbers, return the name unchanged 
                bool isUpper = (isLetter && Char.IsUpper(c)) || isDigit;
                if (isUpper && !previousIsLower)
                {
                    sb.Append(' ');
                }
                previousIsLower = isUpper || (index == 0 && Char.IsLower(c));
                sb.Append(c);
                index++;
            }
            return sb.ToString();
        }

        public static string StringOrNull(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return null;
            }
            // Values that are not strings pass through ToString; trimming makes "" and "   " both
            // null.
            string text = value.ToString().Trim();
            return text == string.Empty ? null : text;
        }

        public static bool StringsAreEqual(string s1, string s2, StringComparison stringComparison)
        {
            string x = ShippingAgentHelper.StringOrNull(s1);
            string y = ShippingAgentHelper.StringOrNull(s2);

            // Both values are trimmed first, so null equals " ", and " abc" equals "ABC " under
            // OrdinalIgnoreCase.
            if (x == null && y == null)
            {
                return true;
            }
            return string.Equals(x, y, stringComparison);
        }
        #endregion
    }
}
