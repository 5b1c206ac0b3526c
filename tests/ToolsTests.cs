/*
 * Covers the tools one by one: PropertySet merging, conversion and XML, MessageQueue ordering and
 * saved delays, SpaceIndex distances on a wrapped grid, and Plugin lookup. Each queue test posts
 * to its own queue id, because a queue lives for the whole program under its id and would keep
 * another test's messages.
 */
using System;
using System.IO;
using System.Xml;
using Xunit;
using CydaRa.Core;
using CydaRa.Tools;

// the message queues are shared by the whole program, and a ThingManager runs on its own thread
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CydaRa.Tests
{
	public class ToolsTests
	{
		[Fact]
		public void PropertySetMergesReadsMissingNamesAndConverts()
		{
			PropertySet model = new PropertySet();
			model["type"] = "CARRIER";
			model["speed"] = 3;
			PropertySet given = new PropertySet();
			given["speed"] = 4;
			given["x"] = "5";

			// The right side's values win and the model is left unchanged; values convert on
			// reading, so "5" reads as an int and a double and 4 reads as "4".
			PropertySet merged = model + given;
			Assert.Equal("CARRIER", (string) merged["type"]);
			Assert.Equal(4, (int) merged["speed"]);
			Assert.Equal(5, (int) merged["x"]);
			Assert.Equal(5.0, (double) merged["x"]);
			Assert.Equal("4", (string) merged["speed"]);
			Assert.False(model.ContainsKey("x"));

			// A missing name reads as an empty string or as 0, and reading it does not store it.
			Assert.Equal("", (string) merged["playerid"]);
			Assert.Equal(0, (int) merged["playerid"]);
			Assert.False(merged.ContainsKey("playerid"));
		}

		[Fact]
		public void PropertySetXmlRoundTrip()
		{
			PropertySet ps = new PropertySet();
			ps["type"] = "COAL_MINE";
			ps["x"] = 7;
			// An empty productions value, which Building.StartProduction takes as none, must come
			// back as a key that is present.
			ps["productions"] = "";

			StringWriter sw = new StringWriter();
			XmlWriter w = XmlWriter.Create(sw);
			w.WriteStartElement("thing");
			w.WriteStartElement("properties");
			ps.WriteXml(w);
			w.WriteEndElement();
			w.WriteEndElement();
			w.Close();

			XmlReader r = XmlReader.Create(new StringReader(sw.ToString()));
			r.ReadToFollowing("properties");
			PropertySet read = new PropertySet(r.ReadSubtree());
			Assert.Equal(ps.ToString(), read.ToString());
			Assert.Equal(7, (int) read["x"]);
			Assert.True(read.ContainsKey("productions"));
		}

		static Message Post(int queue, string name, int delay)
		{
			Message m = new Message();
			m.QueueID = queue;
			m.Type = (int) Messages.MessageTypes.ToServer;
			PropertySet ps = new PropertySet();
			ps["message"] = name;
			m.Data = ps;
			MessageQueue.Post(m, delay);
			return m;
		}

		static string PopName(MessageQueue q)
		{
			return (string) ((PropertySet) q.Pop().Data)["message"];
		}

		[Fact]
		public void MessageQueuePopsByDueTimeThenPostingOrder()
		{
			// The clock stands still until Start, so the due times are 300, 0, 0 and 100; Add puts
			// each entry after those due no later, giving first, second, soon, late.
			Post(101, "late", 300);
			Post(101, "first", 0);
			Post(101, "second", 0);
			Post(101, "soon", 100);
			MessageQueue q = MessageQueue.Get(101);
			q.Start();
			Assert.Equal("first", PopName(q));
			Assert.Equal("second", PopName(q));
			Assert.Equal("soon", PopName(q));
			Assert.Equal("late", PopName(q));
		}

		static string Write(MessageQueue q)
		{
			StringWriter sw = new StringWriter();
			XmlWriter w = XmlWriter.Create(sw);
			w.WriteStartElement("thingmessages");
			q.WriteXml(w);
			w.WriteEndElement();
			w.Close();
			return sw.ToString();
		}

		[Fact]
		public void MessageQueueSavesAndRestoresPendingDelays()
		{
			// With the clock stopped, the saved delays are exactly 300 and 600, Step first; queue
			// 103 rereads them against its own stopped clock, so its text matches.
			Post(102, "Produced", 600);
			Post(102, "Step", 300);
			string saved = Write(MessageQueue.Get(102));
			Assert.Contains("delay=\"300\"", saved);
			Assert.Contains("delay=\"600\"", saved);

			MessageQueue restored = MessageQueue.Get(103);
			XmlReader r = XmlReader.Create(new StringReader(saved));
			r.ReadToFollowing("thingmessages");
			restored.ReadXml(r);
			Assert.Equal(saved, Write(restored));

			DateTime start = DateTime.Now;
			restored.Start();
			Assert.Equal("Step", PopName(restored));
			Assert.True((DateTime.Now - start).TotalMilliseconds >= 250);
			Assert.Equal("Produced", PopName(restored));
		}

		[Fact]
		public void FindRangeGivesNearestFirstWithinDistanceAcrossEdges()
		{
			// From 2, 2 on size 10: oid 4 at 1, 3 has dx -1 and dy 1, mixed signs, so 1 + 1 = 2
			// steps; oid 2 at 4, 0 is at best 2 + 2 = 4, beyond 3, and is left out.
			SpaceIndex si = new SpaceIndex(10, 10);
			si.Add(1, 2, 2);
			si.Add(2, 4, 0);
			si.Add(3, 3, 3);
			si.Add(4, 1, 3);
			si.Add(5, 9, 9);
			si.Add(6, 0, 0);

			// (3,3) is next to (2,2), (1,3) and (0,0) two steps away, (9,9) three over the edges
			Assert.Equal(new int[] { 1, 3, 4, 6, 5 }, (int[]) si.FindRange(2, 2, 3));

			// Oid 2 now lies 1 step away; equal distances keep the order the index enumerates its
			// entries in, as 4 before 6 above.
			si.Move(2, 2, 1);
			si.Remove(5);
			Assert.Equal(new int[] { 1, 2, 3 }, (int[]) si.FindRange(2, 2, 1));
			Assert.False(si.Contains(5));
		}

		[Fact]
		public void PluginCreatesClassesOfTheProgramByName()
		{
			Assert.IsType<MapServer>(Plugin.CreateInstance("CydaRa.Core.MapServer"));
			// An unknown name gives null rather than an exception, since every type lookup is made
			// with throwing turned off.
			Assert.Null(Plugin.CreateInstance("CydaRa.Core.NoSuchBehavior"));
		}
	}
}
