/*
 * Holds a route as a linked chain of waypoints, each with a target point and speed, and saves or
 * loads that chain as XML. WriteXml emits one path element per node in chain order, and ReadXml
 * fills this node first, then links a new node for each following path element.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using CydaRa.Tools;

namespace CydaRa.Core
{
	// A path is a point where to go, a speed at which to go there, and another
	// path, giving information on the next destination.
	public class Path
	{
		public uint x;
		public uint y;
		public double speed;
		public Path next;
		public bool AtDestination;

		public Path()
		{
		}

		public void ReadXml(XmlReader reader)
		{
			Path p = this;
			Path cur = null;
			
			while (reader.ReadToFollowing("path"))
			{
				p.x = Convert.ToUInt32(reader.GetAttribute("x"));
				p.y = Convert.ToUInt32(reader.GetAttribute("y"));
				p.speed = Convert.ToDouble(reader.GetAttribute("speed"));
				p.AtDestination = Convert.ToBoolean(reader.GetAttribute("atdestination"));
				
				Console.WriteLine("x:{0},y:{1},ad:{2}", p.x, p.y, p.AtDestination);

				// A node marked at destination ends the chain and stops reading, so any later path
				// elements are left unread.
				if (p.AtDestination)
				{
					p.next = null;
					break;
				}
				
				cur = p;
				p = new Path();
				cur.next = p;
			}
		}
		
		public void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("path");
			writer.WriteAttributeString("x", x.ToString());
			writer.WriteAttributeString("y", y.ToString());
			writer.WriteAttributeString("speed", speed.ToString());
			writer.WriteAttributeString("atdestination", AtDestination.ToString());
			
			if (next != null)
			{
				// The element is closed before recursing, so the nodes come out as siblings rather
				// than nested.
				writer.WriteEndElement();
				next.WriteXml(writer);
			}
			else
			{
				writer.WriteEndElement();
			}
		}
		
		public System.Xml.Schema.XmlSchema GetSchema() {
			return null;
		}
	}
}
