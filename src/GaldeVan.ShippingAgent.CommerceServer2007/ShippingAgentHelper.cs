#region

using System;
using System.Text;
using System.Text.RegularExpressions;

#endregion

namespace GaldeVan.ShippingAgent
{
	/// <summary>
	/// Shipping Agent helper.
	/// </summary>
	public static class ShippingAgentHelper
	{
		#region Constants

		/// <summary>
		/// Composite format strings; callers supply a single argument for {0}.
		/// </summary>
		public const string ORDER_EXPORT_TEXT = "Exported by Shipping Agent to {0}.";
		public const string ORDER_UPDATE_TEXT = "This order has been changed by Shipping Agent: {0}";

		#endregion

		#region Methods

		/// <summary>
		/// Converts the value of the specified object to a Boolean.
		/// </summary>
		/// <param name="value">An object containing a value.</param>
		/// <returns></returns>
		public static bool ConvertToBoolean(object value)
		{
			return ConvertToBoolean(value, false);
		}

		/// <summary>
		/// Converts the value of the specified object to a Boolean.
		/// </summary>
		/// <param name="value">An object containing a value.</param>
		/// <param name="defaultValue">Default value if specified value is null or DBNull.</param>
		/// <returns></returns>
		public static bool ConvertToBoolean(object value, bool defaultValue)
		{
			// Only null and DBNull fall back to the default. Strings go through Convert.ToBoolean,
			// which accepts only "True" or "False" in any case and throws FormatException for text
			// such as "1" or "yes".
			if (value == null || value == Convert.DBNull)
				return defaultValue;

			return Convert.ToBoolean(value);
		}

		/// <summary>
		/// Converts the value of the specified object to a Decimal.
		/// </summary>
		/// <param name="value">An object containing a value.</param>
		/// <returns></returns>
		public static decimal ConvertToDecimal(object value)
		{
			// Null and DBNull both give 0, so a missing value cannot be told apart from a stored
			// zero. Input that cannot be converted still throws from Convert.
			if (value == null)
				return 0;

			if (value != Convert.DBNull)
				return Convert.ToDecimal(value);

			return 0;
		}

		/// <summary>
		/// Converts the value of the specified object to a Double.
		/// </summary>
		/// <param name="value">An object containing a value.</param>
		/// <returns></returns>
		public static double ConvertToDouble(object value)
		{
			if (value == null)
				return 0;

			if (value != Convert.DBNull)
				return Convert.ToDouble(value);

			return 0;
		}

		/// <summary>
		/// Converts the value of the specified object to an Int32.
		/// </summary>
		/// <param name="value">An object containing a value.</param>
		/// <returns></returns>
		public static int ConvertToInt32(object value)
		{
			if (value == null)
				return 0;

			// Convert.ToInt32 rounds fractional input to the nearest even integer, so 2.5 gives 2
			// and 3.5 gives 4. Values outside the Int32 range throw OverflowException.
			if (value != Convert.DBNull)
				return Convert.ToInt32(value);

			return 0;
		}

		/// <summary>
		/// Converts the value of the specified object to an Int64.
		/// </summary>
		/// <param name="value">An object containing a value.</param>
		/// <returns></returns>
		public static long ConvertToInt64(object value)
		{
			if (value == null)
				return 0;

			if (value != Convert.DBNull)
				return Convert.ToInt64(value);

			return 0;
		}

		/// <summary>
		/// Converts the value of the specified object to a nullable DateTime.
		/// </summary>
		/// <param name="value">An object containing a value.</param>
		/// <returns></returns>
		public static DateTime? ConvertToNullableDateTime(object value)
		{
			// Null and DBNull give null rather than DateTime.MinValue, so callers can test for an
			// absent date.
			if (value == null)
				return null;

			if (value != Convert.DBNull)
				return Convert.ToDateTime(value);

			return null;
		}

		/// <summary>
		/// Converts the value of the specified object to a String.
		/// </summary>
		/// <param name="value">An object containing a value.</param>
		/// <returns></returns>
		public static string ConvertToString(object value)
		{
			if (value == null)
				return String.Empty;

			// Convert.ToString formats with the current culture, so a decimal 1.5 may render as
			// "1,5".
			if (value != Convert.DBNull)
				return Convert.ToString(value);

			return String.Empty;
		}

		/// <summary>
		/// Converts web service nullable value to a CLR nullable value.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="value">Nullable value.</param>
		/// <param name="valueSpecified">Indicates whether value is specified (not null).</param>
		/// <returns>Nullable value.</returns>
		public static T? ConvertWebServiceNullable<T>(T value, bool valueSpecified) where T : struct
		{
			// Web service proxies carry optional value types as a value plus a Specified flag.
			// When the flag is false the value is discarded.
			if (valueSpecified)
				return value;

			return null;
		}

		/// <summary>
		/// Removes the HTML tags from markup (Cataloging API leaks some as of CS2k7 RTM).
		/// </summary>
		/// <param name="value">The HTML markup.</param>
		/// <returns>The value minus the HTML tags.</returns>
		public static string RemoveHtmlTags(string value)
		{
			// Strips anything shaped like an opening or closing tag: "<b>Red</b>&nbsp;shirt"
			// becomes "Red shirt". The double-space replacement runs once, so four spaces shrink
			// to two, not one. A null value throws ArgumentNullException.
			return Regex.Replace(value, @"</?\w+[^>]*>", String.Empty).Replace("&nbsp;", " ").Replace("  ", " ");
		}

		/// <summary>
		/// Splits a compound name into discrete words.
		/// </summary>
		/// <param name="name">Compound word, i.e. CamelCaseName.</param>
		/// <returns>Camel-cased word splits into single space delimited words, i.e. "Camel Case Name".</returns>
		public static string SplitCompoundName(string name)
		{
			// Null or empty input returns null, not an empty string.
			if (String.IsNullOrEmpty(name))
				return null;

			StringBuilder bf = new StringBuilder();

			// A space goes in only before an uppercase letter or digit whose previous character
			// was not also a word start. Runs of capitals stay together: "ABCOrder" is unchanged,
			// while "NewOrder2" becomes "New Order 2".
			bool last = true;
			int count = 0;
			foreach (char c in name)
			{
				bool letter = Char.IsLetter(c);
				bool digit = Char.IsDigit(c);

				// Any space, punctuation or symbol returns the input unchanged, so "In Process" or
				// "on_hold" are not split.
				if ((!letter) && (!digit)) return name;

				bool caseStart = (letter && Char.IsUpper(c)) || digit;
				if ((caseStart) && (!last)) bf.Append(' ');

				// A leading lowercase letter counts as a word start, so "xOrder" stays "xOrder"
				// rather than "x Order".
				last = (caseStart) || ((count == 0) && (Char.IsLower(c)));

				bf.Append(c);
				count++;
			}

			return bf.ToString();
		}

		/// <summary>
		/// Converts the value of the specified object to its trimmed string representation if the string is not null or empty; 
		/// otherwise returns null.
		/// </summary>
		/// <param name="value">An object containing a value.</param>
		/// <returns></returns>
		public static string StringOrNull(object value)
		{
			if ((value == null) || (value == Convert.DBNull))
				return null;

			// Whitespace-only input becomes null, and other results are trimmed: "  A1 " gives
			// "A1".
			string s = value.ToString().Trim();
			if (s != String.Empty)
				return s;

			return null;
		}

		/// <summary>
		/// Indicates whether two strings are equal.
		/// </summary>
		/// <param name="s1">First string.</param>
		/// <param name="s2">Second string.</param>
		/// <param name="stringComparison">Comparison based on culture and letter casing.</param>
		/// <returns></returns>
		public static bool StringsAreEqual(string s1, string s2, StringComparison stringComparison)
		{
			// Passing both strings through StringOrNull makes null, empty and whitespace-only
			// strings equal, and ignores surrounding whitespace: " Main" equals "Main".
			string t1 = StringOrNull(s1);
			string t2 = StringOrNull(s2);

			if ((t1 == null) && (t2 == null))
				return true;

			return string.Equals(t1, t2, stringComparison);
		}

		#endregion
	}
}
