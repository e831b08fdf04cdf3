/*
 * Static helpers that turn loosely typed values, including null and DBNull, into defaults before
 * calling Convert. Other helpers strip HTML, split compound names and treat blank strings as null.
 * The two format strings each take one {0} argument for String.Format.
 */
using System;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using System.Web.Services.Protocols;
using System.Text;

namespace GaldeVan.ShippingAgent
{
    public static class ShippingAgentHelper
    {
        public const string ORDER_EXPORT_TEXT = "Exported by Shipping Agent to {0}.";
        public const string ORDER_UPDATE_TEXT = "This order has been changed by Shipping Agent: {0}";

        public static bool ConvertToBoolean(object value)
        {
            return ConvertToBoolean(value, false);
        }

        public static bool ConvertToBoolean(object value, bool defaultValue)
        {
            // Any other value goes to Convert.ToBoolean, so a string such as "yes" throws
            // FormatException instead of returning defaultValue.
            if ((value == null) || (value == Convert.DBNull)) return defaultValue;
            return Convert.ToBoolean(value);
        }

        public static decimal ConvertToDecimal(object value)
        {
            // The numeric converters return zero for null or DBNull; text that can't be parsed or
            // a value out of range still throws. Convert.ToInt32 rounds to even, so 2.5 gives 2
            // and 3.5 gives 4.
            if (value == null) return 0m;
            if (value == Convert.DBNull) return 0m;
            return Convert.ToDecimal(value);
        }

        public static double ConvertToDouble(object value)
        {
            if (value == null) return 0d;
            if (value == Convert.DBNull) return 0d;
            return Convert.ToDouble(value);
        }

        public static int ConvertToInt32(object value)
        {
            if (value == null) return 0;
            if (value == Convert.DBNull) return 0;
            return Convert.ToInt32(value);
        }

        public static long ConvertToInt64(object value)
        {
            if (value == null) return 0;
            if (value == Convert.DBNull) return 0;
            return Convert.ToInt64(value);
        }

        public static DateTime? ConvertToNullableDateTime(object value)
        {
            if (value == null) return null;
            if (value == Convert.DBNull) return null;
            // A null or DBNull value yields null rather than DateTime.MinValue, so callers can
            // tell "no date" apart from a real date.
            return Convert.ToDateTime(value);
        }

        public static string ConvertToString(object value)
        {
            // Returns empty, not null, unlike StringOrNull.
            if (value == null) return String.Empty;
            if (value == Convert.DBNull) return String.Empty;
            return Convert.ToString(value);
        }

        public static T? ConvertWebServiceNullable<T>(T value, bool valueSpecified) where T : struct
        {
            // Joins a web-service value with its XxxSpecified flag, e.g. (ShipDate,
            // ShipDateSpecified false) gives null, so "not sent" differs from a default value.
            if (!valueSpecified) return null;
            return value;
        }
     
        public static string RemoveHtmlTags(string value)
        {
            // regular expression to remove tags
            string output = Regex.Replace(value, @"</?\w+[^>]*>", string.Empty);
            // fix up html space code with actual space
            output = output.Replace("&nbsp;", " ");
            // fix up any double spaces created by tag removal
            output = output.Replace("  ", " ");
            return output;
        }
        
        public static string SplitCompoundName(string name)
        {
            if (String.IsNullOrEmpty(name)) return null;
            StringBuilder sb = new StringBuilder();
            bool lastIsUpper = true;
            int i = 0;
            foreach (char c in name)
            {
                bool isLetter = char.IsLetter(c);
                bool isDigit = char.IsDigit(c);
                // Any space or symbol returns the input untouched, so "Order Number" and
                // "order_id" pass through as they are.
                if (!isLetter && !isDigit) return name; //not compound
                bool isUpper = (isLetter && char.IsUpper(c)) || isDigit;
                if (isUpper && !lastIsUpper) sb.Append(' ');
                // A lowercase first letter counts as upper for the next letter, so "aB" stays "aB"
                // rather than becoming "a B".
                lastIsUpper = (isUpper || (i == 0 && char.IsLower(c)));
                sb.Append(c);
                i++;
            }
            return sb.ToString();
        }

        public static string StringOrNull(object value)
        {
            // Null, DBNull, empty and whitespace-only values all become null; anything else is
            // returned trimmed.
            if ((value == null) || (value == Convert.DBNull)) return null;
            string temp = value.ToString().Trim();
            return (temp == String.Empty) ? null : temp;
        }

        public static bool StringsAreEqual(string s1, string s2, StringComparison stringComparison)
        {
            // Both inputs are trimmed first, so " Abc " and "abc" compare equal under
            // OrdinalIgnoreCase, and two blank strings are always equal.
            string temp1 = StringOrNull(s1);
            string temp2 = StringOrNull(s2);
            if ((temp1 == null) && (temp2 == null)) return true;
            return String.Equals(temp1, temp2, stringComparison);
        }
    }
}
