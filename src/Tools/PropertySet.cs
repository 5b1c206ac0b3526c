/*
 * Maps element names to Property values and reads and writes them as child elements of a
 * properties element; the + operator builds a merged copy and leaves both operands unchanged.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace CydaRa.Tools
{
	// Named Properties; a missing name reads as an empty Property
	public class PropertySet
	{
		Dictionary<string, Property> properties = new Dictionary<string, Property>();

		public PropertySet()
		{
		}

		public PropertySet(PropertySet p)
		{
			// A separate dictionary, so later sets or removes don't affect the other set; the
			// Property objects themselves are shared.
			properties = new Dictionary<string, Property>(p.properties);
		}

		public PropertySet(XmlReader reader)
		{
			ReadXml(reader);
		}

		public Property this[string name]
		{
			get
			{
				Property p;
				if (properties.TryGetValue(name, out p))
					return p;
				// The fresh empty Property isn't stored, so ContainsKey stays false after reading
				// it.
				return new Property("");
			}
			set
			{
				properties[name] = value;
			}
		}

		public bool ContainsKey(string name)
		{
			return properties.ContainsKey(name);
		}

		public void Remove(string name)
		{
			properties.Remove(name);
		}

		// a copy of a, with b's entries overriding a's
		public static PropertySet operator +(PropertySet a, PropertySet b)
		{
			PropertySet res = new PropertySet(a);
			foreach (KeyValuePair<string, Property> kv in b.properties)
			{
				res.properties[kv.Key] = kv.Value;
			}
			return res;
		}

		// reads the content of a <properties> element: one child element a name
		public void ReadXml(XmlReader reader)
		{
			reader.MoveToContent();
			// An empty <properties/> has no end tag to pair with ReadStartElement, so Read just
			// steps past it.
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}
			reader.ReadStartElement();
			// The loop stops at the closing tag and leaves it unread; a repeated name keeps its
			// last value.
			while (reader.MoveToContent() == XmlNodeType.Element)
			{
				string name = reader.LocalName;
				properties[name] = reader.ReadElementContentAsString();
			}
		}

		public void WriteXml(XmlWriter writer)
		{
			foreach (KeyValuePair<string, Property> kv in properties)
			{
				writer.WriteElementString(kv.Key, kv.Value.ToString());
			}
		}

		public override string ToString()
		{
			string res = "";
			foreach (KeyValuePair<string, Property> kv in properties)
			{
				if (res != "")
					res += ",";
				// For example, a=1 and b=x give "a=1,b=x", in dictionary order.
				res += kv.Key + "=" + kv.Value;
			}
			return res;
		}
	}
}
