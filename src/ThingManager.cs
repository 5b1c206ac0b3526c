/*
 * Keeps a registry of things keyed by object id, plus spatial indices per player and thing type. A
 * worker thread pops messages from the manager's queue, handles admin orders inline and hands
 * individual messages to thread pool work items. Each work item runs the thing's HandleMessage
 * under a lock on that thing and then refreshes its index entry, and that refresh also removes
 * things flagged for deletion. Stop posts a stop order through the same queue, joins the thread
 * and waits for the queued pool work to finish. XML serialization saves and restores the things
 * and the pending queue messages, and loading keeps the id counter ahead of every restored id.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Threading;
using System.Collections.Generic;
using CydaRa.Tools;

namespace CydaRa.Core
{
    public class ThingManager : IXmlSerializable
    {

        #region [ VARIABLES ]

        /// <summary>
        /// Set before the worker thread starts, and cleared by Stop only after the thread has
        /// joined and the pool work has drained.
        /// </summary>
        bool isRunning;
        MapServer mapserver;
        /// <summary>
        /// Next object id to hand out, so ids begin at 1; CreateObject and ReadThingsXml both
        /// advance it.
        /// </summary>
        int currentOID = 1;
        Dictionary<int, Thing> allthings = new Dictionary<int, Thing>();
        Dictionary<int, Player> allplayers = new Dictionary<int, Player>();
        Thread thread;
        /// <summary>
        /// Work items queued to the pool that have not finished yet. Run increments it and
        /// HandleIndividualMessage decrements it, and Stop waits for it to reach zero.
        /// </summary>
        int runningcount;
        public const int IndividualMessageType = 1;
        public const int AdminMessageType = 2;
        public const string StopOrder = "stop";
        public const int Everyone = int.MaxValue;
        /// <summary>
        /// Cleared only by the stop order, on the worker thread, which ends the Run loop after that
        /// message.
        /// </summary>
        bool keepRunning = true;
        /// <summary>
        /// Keyed first by player id, then by thing type; getSpaceIndex creates missing entries on
        /// demand.
        /// </summary>
        Dictionary<int, Dictionary<string, SpaceIndex>> allplayerindices = new Dictionary<int, Dictionary<string, SpaceIndex>>();

        #endregion

        #region [ PROPERTIES ]

        public bool IsRunning
        {
            get
            {
                return isRunning;
            }
        }

        public MapServer MapServer
        {
            get
            {
                return mapserver;
            }
        }

        #endregion

        public ThingManager(MapServer ms)
        {
            mapserver = ms;
        }

        #region [ METHODS ]

        public void Start()
        {
            // Resetting the flag lets a stopped manager be started again on a fresh thread.
            keepRunning = true;
            thread = new Thread(Run);
            isRunning = true;
            thread.Start();
        }

        public void Stop()
        {
            // The stop order goes through the queue rather than setting keepRunning directly, so
            // the loop ends only when the worker pops it.
            Message msg = new Message();
            msg.Type = AdminMessageType;
            msg.QueueID = Internal.ThingManagerQueueID;
            msg.Data = StopOrder;

            MessageQueue.Post(msg);
            thread.Join();
            // and the messages already handed to the pool
            while (runningcount > 0)
                Thread.Sleep(1);
            isRunning = false;
        }

        /// <summary>
        /// The loop runs one message at a time, but handling happens on pool threads, so different
        /// things can process messages in parallel while each thing stays serialised by its own
        /// lock.
        /// </summary>
        public void Run()
        {
            MessageQueue messages = MessageQueue.Get(Internal.ThingManagerQueueID);
            messages.Start();


            while (keepRunning)
            {
                Message msg = messages.Pop();
                if (msg.Type == AdminMessageType)
                {
                    // Admin data must be a string, and any string other than the stop order is
                    // ignored.
                    HandleAdminMessage((string)msg.Data);
                }
                else if (msg.Type == IndividualMessageType)
                {
                    // The oid entry selects the target thing; messages of any other type are
                    // dropped without output.
                    PropertySet props = (PropertySet)msg.Data;

                    lock (allthings)
                    {
                        try
                        {
                            Thing th = allthings[(int)props["oid"]];
                            // Counting before queuing keeps Stop from seeing zero while this item
                            // still waits in the pool.
                            Interlocked.Increment(ref runningcount);
                            WorkItem wi = new WorkItem(th, props);
                            ThreadPool.QueueUserWorkItem(HandleIndividualMessage, wi);
                        }
                        catch (KeyNotFoundException)
                        {
                            // An unknown oid, for example a thing deleted by an earlier message,
                            // is only logged and the message is discarded.
                            Console.WriteLine("[TM] Requested thing does not exist [{0}]", props["oid"]);
                        }
                    }
                }
            }
        }

        public void HandleAdminMessage(string message)
        {
            if (message == StopOrder)
            {
                keepRunning = false;
            }
        }

        /// <summary>
        /// Runs on a pool thread. Exceptions from the behaviour are logged and the index is still
        /// updated afterwards.
        /// </summary>
        public void HandleIndividualMessage(object o)
        {
            WorkItem wi = (WorkItem)o;

            lock (wi.thing)
            {
                try
                {
                    wi.thing.HandleMessage(wi.msg);
                }
                catch (Exception e)
                {
                    Console.WriteLine("[TM] Got exception while handling message : {0}", e);
                }

                // A debug property prints one line, and then it is removed along with verbatim, so
                // it applies to this message only; an unrecognised value prints nothing but is
                // still removed.
                if (wi.thing.Properties.ContainsKey("debug"))
                {
                    switch ((string)wi.thing.Properties["debug"])
                    {
                        case "standart":
                            Console.WriteLine("{0} #{1} : {2} -> [{3}]", wi.thing.Properties["type"], wi.thing.Properties["oid"], wi.msg, wi.thing.Properties);
                            break;
                        case "verbatim":
                            Console.WriteLine("{0} #{1} : {2}", wi.thing.Properties["type"], wi.thing.Properties["oid"], wi.thing.Properties["verbatim"]);
                            break;
                    }
                    wi.thing.Properties.Remove("debug");
                    wi.thing.Properties.Remove("verbatim");
                }

                // If the handler set deleteme to 1, the thing leaves the index and the registry
                // here.
                updateIndex(wi.thing);
            }
            Interlocked.Decrement(ref runningcount);
        }

        /// <summary>
        /// Stamps oid and type into the caller's property set, registers the thing, sends it a
        /// Created message and indexes it; a failure is logged, and the id already taken is still
        /// returned.
        /// </summary>
        public int CreateObject(string type, PropertySet props)
        {
            int oid = 0;

            try
            {
                // Increment returns the new value, so subtracting 1 yields the old one: with the
                // counter at 5 this thing gets 5 and the counter moves to 6, and no two callers
                // share an id.
                oid = Interlocked.Increment(ref currentOID) - 1;

                props["oid"] = oid;
                props["type"] = type;

                Thing th = new Thing(props, this, mapserver);

                lock (allthings)
                {
                    allthings.Add((int)props["oid"], th);
                }

                PropertySet ps = new PropertySet();
                ps["message"] = "Created";
                // Holding the thing lock keeps a pool thread from handling a message for this
                // thing between SendSelf and indexing; updateIndex takes the same lock again,
                // which Monitor allows on one thread.
                lock (th)
                {
                    th.SendSelf(ps);
                    updateIndex(th);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("[TM] Got exception while creating object : {0}", e);
            }
            return oid;
        }


        /// <summary>
        /// Never returns null: the first request for a player and type creates the player's
        /// dictionary and an index, with the check and add made atomic by the allplayerindices
        /// lock.
        /// </summary>
        private SpaceIndex getSpaceIndex(int playerid, string type)
        {
            SpaceIndex si = null;

            lock (allplayerindices)
            {
                Dictionary<string, SpaceIndex> player_index = null;
                if (allplayerindices.ContainsKey(playerid))
                {
                    player_index = allplayerindices[playerid];
                }
                else
                {
                    player_index = new Dictionary<string, SpaceIndex>();
                    allplayerindices.Add(playerid, player_index);
                }

                if (player_index.ContainsKey(type))
                {
                    si = player_index[type];
                }
                else
                {
                    // The same MapSize value is passed for both arguments.
                    si = new SpaceIndex((int)mapserver.MapSize, (int)mapserver.MapSize);
                    player_index.Add(type, si);
                }
            }
            return si;
        }

        /// <summary>
        /// Copying the keys under the lock gives the caller a snapshot that later additions or
        /// removals do not change.
        /// </summary>
        public int[] GetAllOIDs()
        {
            int[] res = null;

            lock (allthings)
            {
                res = new int[allthings.Keys.Count];
                allthings.Keys.CopyTo(res, 0);
            }
            return res;
        }

        public Array FindRange(int playerid, string thingtype, int x, int y, int maxdist)
        {
            // Only things of this type owned by this player are searched, and an unseen pair gets
            // a new empty index.
            SpaceIndex spaceindex = getSpaceIndex(playerid, thingtype);
            Array result = null;
            lock (spaceindex)
            {
                result = spaceindex.FindRange(x, y, maxdist);
            }
            return result;
        }

        /// <summary>
        /// Needs int playerid, oid and deleteme and a string type in the properties, plus int x and
        /// y unless deleted. Locks are taken in the order thing, index, then allthings.
        /// </summary>
        private void updateIndex(Thing th)
        {
            lock (th)
            {
                SpaceIndex si = getSpaceIndex((int)th.Properties["playerid"], (string)th.Properties["type"]);
                lock (si)
                {
                    if ((int)th.Properties["deleteme"] == 1)
                    {
                        si.Remove((int)th.Properties["oid"]);
                        Console.WriteLine("[TM] Deleted thing #{0} from index", th.Properties["oid"]);

                        lock (allthings)
                        {
                            allthings.Remove((int)th.Properties["oid"]);
                            Console.WriteLine("[TM] Thing removed from allthings container");
                        }
                    }
                    else
                    {
                        // The first update after creation adds the entry; later ones move it to
                        // the current x and y.
                        if (!si.Contains((int)th.Properties["oid"]))
                        {
                            si.Add((int)th.Properties["oid"], (int)th.Properties["x"], (int)th.Properties["y"]);
                        }
                        else
                        {
                            si.Move((int)th.Properties["oid"], (int)th.Properties["x"], (int)th.Properties["y"]);
                        }
                    }
                }
            }
        }

        /* Returns a clone of the properties of the thing */
        public PropertySet GetThingProperties(int oid)
        {
            // The registry lock is released before the thing lock is taken, so both are never held
            // together here.
            Thing th;
            lock (allthings)
            {
                try
                {
                    th = allthings[oid];
                }
                catch
                {
                    throw new ArgumentException("The given OID [" + oid + "] does not exist.");
                }
            }

            PropertySet ret = null;
            // Copying under the thing lock keeps a handler on another thread from changing the
            // properties mid-copy.
            lock (th)
            {
                ret = new PropertySet(th.Properties);
            }

            return ret;
        }

        public void ReadXml(XmlReader reader)
        {
            // Things are loaded before any queued messages are restored.
            reader.ReadToFollowing("things");
            ReadThingsXml(reader.ReadSubtree());

            if (reader.ReadToFollowing("thingmessages"))
            {
                ReadMessagesXml(reader.ReadSubtree());
            }
        }

        private void ReadThingsXml(XmlReader reader)
        {
            while (reader.ReadToFollowing("thing"))
            {
                // A missing attribute or yes builds the thing through CreateObject, with a fresh
                // id and a Created message; any other value restores it with its saved oid.
                string docreate = reader.GetAttribute("docreate");
                if (docreate == null || docreate == "yes")
                {
                    PropertySet props = new PropertySet();
                    reader.ReadToFollowing("properties");
                    props.ReadXml(reader.ReadSubtree());
                    CreateObject((string)props["type"], props);
                }
                else
                {
                    Thing th = new Thing(reader, this, MapServer);
                    // An absent oid or auto takes the next counter value. An explicit oid pushes
                    // the counter past it: oid 10 with the counter at 4 sets it to 11, while oid 2
                    // leaves it at 4.
                    if (!th.Properties.ContainsKey("oid") || (string)th.Properties["oid"] == "auto")
                    {
                        int id = currentOID++;
                        th.Properties["oid"] = id;
                    }
                    else
                    {
                        int id = (int)th.Properties["oid"];
                        currentOID = currentOID > id ? currentOID : id + 1;
                    }
                    allthings.Add((int)th.Properties["oid"], th);
                    updateIndex(th);
                    Console.WriteLine("[TM] Loaded thing {0}", th.Properties);
                }

            }
        }

        private void ReadMessagesXml(XmlReader reader)
        {
            // The subtree reader starts before its root element, so this call moves it onto
            // thingmessages before the queue reads it.
            reader.ReadToFollowing("thingmessages");
            MessageQueue messages = MessageQueue.Get(Internal.ThingManagerQueueID);
            messages.ReadXml(reader);
        }

        public void WriteXml(XmlWriter writer)
        {
            WriteThingsXml(writer);
            WriteMessagesXml(writer);
        }

        private void WriteThingsXml(XmlWriter writer)
        {
            // should be atomic!
            writer.WriteStartElement("things");
            foreach (Thing th in allthings.Values)
            {
                // Each thing's output is wrapped in the thing element that ReadThingsXml searches
                // for.
                writer.WriteStartElement("thing");
                th.WriteXml(writer);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        private void WriteMessagesXml(XmlWriter writer)
        {
            // Pending queue messages go under thingmessages, the element ReadXml looks for after
            // things.
            writer.WriteStartElement("thingmessages");
            MessageQueue messages = MessageQueue.Get(Internal.ThingManagerQueueID);
            messages.WriteXml(writer);
            writer.WriteEndElement();
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        #endregion

        /// <summary>
        /// Carries a thing and its message as the single state object QueueUserWorkItem passes to
        /// HandleIndividualMessage.
        /// </summary>
        public class WorkItem
        {
            public Thing thing;
            public PropertySet msg;

            public WorkItem(Thing th, PropertySet ps)
            {
                thing = th;
                msg = ps;
            }
        }
    }
}
