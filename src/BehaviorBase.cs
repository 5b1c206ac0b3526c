/*
 * Base for behaviors attached to a Thing: Init keeps the owner for subclasses, and the XML hooks
 * only log unless overridden.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace CydaRa.Core
{
	public class BehaviorBase : IXmlSerializable
	{
		public BehaviorBase ()
		{
		}

		protected Thing thing;

		public virtual void Init(Thing th)
		{
			thing = th;
		}

		public virtual void ReadXml(XmlReader reader)
		{
			Console.WriteLine ("No ReadXml implementation for {0}", this.GetType());
		}

		public virtual void WriteXml(XmlWriter writer)
		{
			Console.WriteLine ("No WriteXml implementation for {0}", this.GetType());
			// Writes the runtime type name and an ignore flag in place of real state.
			writer.WriteAttributeString ("type", this.GetType().ToString());
			writer.WriteAttributeString ("ignore", "yes");
		}

		// Required by interface but unused
		public System.Xml.Schema.XmlSchema GetSchema() {
			return null;
		}
	}
}
