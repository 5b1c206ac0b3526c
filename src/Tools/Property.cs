/*
 * Converts implicitly from string and int, and explicitly back to string, int and double, always
 * through the invariant culture, so the stored text never depends on the machine's locale.
 */
using System;
using System.Globalization;

namespace CydaRa.Tools
{
	// One value, text or number, kept as its invariant text
	public class Property
	{
		string text;

		public Property(string s)
		{
			// Null is stored as empty text, so it later reads as 0 instead of failing to parse.
			text = (s == null) ? "" : s;
		}

		public Property(int i)
		{
			text = i.ToString(CultureInfo.InvariantCulture);
		}

		public Property(Property p)
		{
			text = p.text;
		}

		public static implicit operator Property(string s)
		{
			return new Property(s);
		}

		public static implicit operator Property(int i)
		{
			return new Property(i);
		}

		public static explicit operator string(Property p)
		{
			return p.text;
		}

		// an empty value reads as 0
		public static explicit operator int(Property p)
		{
			// Text such as "2.5" fails int.Parse but reads as 2.5 through the double conversion.
			return (p.text == "") ? 0 : int.Parse(p.text, CultureInfo.InvariantCulture);
		}

		public static explicit operator double(Property p)
		{
			return (p.text == "") ? 0 : double.Parse(p.text, CultureInfo.InvariantCulture);
		}

		public override string ToString()
		{
			return text;
		}
	}
}
