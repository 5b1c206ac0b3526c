/*
 * Checks MapServer on small maps: paths over a map built from hand-written XML, the XML round trip
 * of a generated map with one occupied cell, and the round trip of a two-node Path list.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using Xunit;
using CydaRa.Core;

namespace CydaRa.Tests
{
	public class MapTests
	{
		// an 8 by 8 grass map with water on columns 3 and 7, but for the cell (3, 6)
		static MapServer WalledMap()
		{
			StringBuilder xml = new StringBuilder("<map size=\"8\">");
			for (int x = 0; x < 8; x++)
			{
				for (int y = 0; y < 8; y++)
				{
					// Columns 3 and 7 are both left out, so columns 0 to 2 and 4 to 6 are cut
					// apart whether or not the map wraps, and (3, 6) is the only way between them.
					if ((x != 3 && x != 7) || (x == 3 && y == 6))
						xml.AppendFormat("<cell x=\"{0}\" y=\"{1}\" heightFactor=\"1\" />", x, y);
				}
			}
			xml.Append("</map>");
			MapServer ms = new MapServer();
			ms.ReadXml(XmlReader.Create(new StringReader(xml.ToString())));
			return ms;
		}

		static bool AreNeighbors(MapServer ms, uint x1, uint y1, uint x2, uint y2)
		{
			// A neighbour's x depends only on x and the direction, and its y only on y, so each
			// direction is tried on both coordinates at once.
			foreach (MapServer.Direction d in Enum.GetValues(typeof(MapServer.Direction)))
			{
				if (ms.GetNeighborX(x1, d) == x2 && ms.GetNeighborY(y1, d) == y2)
					return true;
			}
			return false;
		}

		[Fact]
		public void GetPathGoesAroundWaterAndNotThroughOccupiedCells()
		{
			MapServer ms = WalledMap();
			CydaRa.Core.Path p = ms.GetPath(1, 1, 5, 1);
			// The path starts on its own start cell, which is why MoveTask moves to next before
			// setting x and y.
			Assert.Equal(1u, p.x);
			Assert.Equal(1u, p.y);
			bool throughGap = false;
			while (!p.AtDestination)
			{
				Assert.True(AreNeighbors(ms, p.x, p.y, p.next.x, p.next.y));
				p = p.next;
				Assert.True(ms.IsWalkable(p.x, p.y));
				throughGap |= (p.x == 3 && p.y == 6);
			}
			Assert.True(throughGap);
			Assert.Equal(5u, p.x);
			Assert.Equal(1u, p.y);
			Assert.Null(p.next);

			// Oid 9 on the only gap leaves no route, and GetPath gives null, which MoveTask.Start
			// takes as finished at once.
			ms.Occupy(9, 3, 6);
			Assert.Null(ms.GetPath(1, 1, 5, 1));
		}

		static string Write(MapServer ms)
		{
			StringWriter sw = new StringWriter();
			XmlWriter w = XmlWriter.Create(sw);
			ms.WriteXml(w);
			w.Close();
			return sw.ToString();
		}

		[Fact]
		public void GeneratedMapXmlRoundTrip()
		{
			MapServer ms = new MapServer();
			ms.Generate(12, 20, 6);
			ms.Occupy(4, 2, 3);
			Assert.Equal(12u, ms.MapSize);

			MapServer read = new MapServer();
			read.ReadXml(XmlReader.Create(new StringReader(Write(ms))));
			Assert.Equal(12u, read.MapSize);
			Assert.True(read.IsOccupied(2, 3));
			for (uint x = 0; x < 12; x++)
			{
				for (uint y = 0; y < 12; y++)
				{
					Assert.Equal(ms.GetLand(x, y), read.GetLand(x, y));
				}
			}
			// Writing the read map again gives the same text, so nothing is lost or reordered by
			// the round trip.
			Assert.Equal(Write(ms), Write(read));
		}

		[Fact]
		public void PathXmlRoundTrip()
		{
			CydaRa.Core.Path p = new CydaRa.Core.Path();
			p.x = 1;
			p.y = 2;
			p.next = new CydaRa.Core.Path();
			p.next.x = 2;
			p.next.y = 3;
			p.next.AtDestination = true;

			StringWriter sw = new StringWriter();
			XmlWriter w = XmlWriter.Create(sw);
			// Wrapped in a task element, as Carrier.WriteXml wraps its MoveTask; only the last
			// node is marked AtDestination.
			w.WriteStartElement("task");
			p.WriteXml(w);
			w.WriteEndElement();
			w.Close();

			CydaRa.Core.Path read = new CydaRa.Core.Path();
			read.ReadXml(XmlReader.Create(new StringReader(sw.ToString())));
			Assert.Equal(1u, read.x);
			Assert.Equal(2u, read.y);
			Assert.False(read.AtDestination);
			Assert.Equal(2u, read.next.x);
			Assert.Equal(3u, read.next.y);
			Assert.True(read.next.AtDestination);
			Assert.Null(read.next.next);
		}
	}
}
