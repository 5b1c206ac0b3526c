using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Xml;

namespace CydaRa.Tools
{
	// One queue of messages an id for the whole program, each message due after its delay
	public class MessageQueue
	{
		public enum Queues
		{
			// where things send, as the ThingManager pops it
			Out = CydaRa.Core.Internal.ThingManagerQueueID
		}

		class Entry
		{
			public Message Msg;
			public long Due;
		}

		static Dictionary<int, MessageQueue> queues = new Dictionary<int, MessageQueue>();

		// pending messages, by due time then posting order
		List<Entry> pending = new List<Entry>();

		// the queue's time, which stands still until Start
		Stopwatch clock = new Stopwatch();

		public static MessageQueue Get(int id)
		{
			lock (queues)
			{
				MessageQueue q;
				if (!queues.TryGetValue(id, out q))
				{
					q = new MessageQueue();
					queues.Add(id, q);
				}
				return q;
			}
		}

		public static void Post(Message m)
		{
			Post(m, 0);
		}

		public static void Post(Message m, int delay)
		{
			Get(m.QueueID).Add(m, delay);
		}

		void Add(Message m, long delay)
		{
			lock (pending)
			{
				Entry e = new Entry();
				e.Msg = m;
				e.Due = clock.ElapsedMilliseconds + delay;

				// after every message due at the same time or before
				int i = pending.Count;
				while (i > 0 && pending[i - 1].Due > e.Due)
					i--;
				pending.Insert(i, e);
				Monitor.PulseAll(pending);
			}
		}

		// starts the delivery: delays run from now on
		public void Start()
		{
			lock (pending)
			{
				clock.Start();
				Monitor.PulseAll(pending);
			}
		}

		// blocks until a message is due and returns the earliest
		public Message Pop()
		{
			lock (pending)
			{
				while (true)
				{
					long wait = Timeout.Infinite;
					if (pending.Count != 0 && clock.IsRunning)
					{
						wait = pending[0].Due - clock.ElapsedMilliseconds;
						if (wait <= 0)
						{
							Message m = pending[0].Msg;
							pending.RemoveAt(0);
							return m;
						}
					}
					Monitor.Wait(pending, (int) wait);
				}
			}
		}

		public void Clear()
		{
			lock (pending)
			{
				pending.Clear();
			}
		}

		// the pending messages with their remaining delays
		public void WriteXml(XmlWriter writer)
		{
			lock (pending)
			{
				foreach (Entry e in pending)
				{
					writer.WriteStartElement("message");
					writer.WriteAttributeString("queue", e.Msg.QueueID.ToString());
					writer.WriteAttributeString("type", e.Msg.Type.ToString());
					writer.WriteAttributeString("delay", Math.Max(0, e.Due - clock.ElapsedMilliseconds).ToString());
					writer.WriteStartElement("properties");
					((PropertySet) e.Msg.Data).WriteXml(writer);
					writer.WriteEndElement();
					writer.WriteEndElement();
				}
			}
		}

		public void ReadXml(XmlReader reader)
		{
			while (reader.ReadToFollowing("message"))
			{
				Message m = new Message();
				m.QueueID = int.Parse(reader.GetAttribute("queue"));
				m.Type = int.Parse(reader.GetAttribute("type"));
				int delay = int.Parse(reader.GetAttribute("delay"));
				reader.ReadToFollowing("properties");
				m.Data = new PropertySet(reader.ReadSubtree());
				Add(m, delay);
			}
		}
	}
}
