/*
 * A Thing is a game object whose properties merge a named model, loaded earlier by LoadModels,
 * with per-instance properties. An IBehavior plugin, chosen by the "behavior" property, receives
 * messages through HandleMessage, and the Thing posts outgoing messages to the Out queue stamped
 * with its oid. Building models also register ProductionDesc entries in a static table shared by
 * all Things. Debug text written during message handling is copied into the "verbatim" property by
 * DumpDebug, and a Thing can be saved and restored through its XML methods.
 */
using System;
using System.Collections.Generic;
using System.IO;

using System.Xml;
using System.Xml.Serialization;

using CydaRa.Tools;

namespace CydaRa.Core
{
	public class Thing : IXmlSerializable
	{
		private ThingManager tm;
		private MapServer mapserver;

		// the behavior associated with the Thing
		private IBehavior behavior;

		// the set of properties of the thing
		private PropertySet properties = new PropertySet();

		/// <summary>
		/// Shared by all Things, keyed by model type; LoadModels fills it and GetModel reads it.
		/// </summary>
		private static Dictionary<string, PropertySet> allmodels = new Dictionary<string, PropertySet>();


		// Productions
		public class ProductionDesc {
			public string Name;
			public string Type;

			public Dictionary<string, int> Ins = new Dictionary<string,int>();
			public Dictionary<string, int> Outs = new Dictionary<string,int>();

			// a production has a delay
			public int Delay;

			// a production has a priority
			public int Priority;

			/// <summary>
			/// Example output:
			/// "(name=smelt,Type=t,Delay=5,Priority=1,Ins=[ore=&gt;2],Outs=[bar=&gt;1]".
			/// </summary>
			public override string ToString()
			{
				string strin = "", strout = "";
				int i = 0, j = 0;
				foreach (string k in Ins.Keys)
				{
					if (i++ != 0)
						strin += ",";
					strin += k + "=>" + Ins[k];
				}
				foreach (string k in Outs.Keys)
				{
					if (j++ != 0)
						strout += ",";
					strout += k + "=>" + Outs[k];
				}

				string res = "(name=" + Name + ",Type=" + Type + ",Delay=" + Delay + 
						",Priority=" + Priority + ",Ins=[" + strin + "],Outs=[" + strout + "]";

				return res;
			}
		}

		/** Thing State Machine **/
		public struct State {
			public const int Idle = 0;
			public const int Busy = 1;
		}
		

		/// <summary>
		/// Keyed by production name across every building model, so two productions with the same
		/// name make Add throw while loading.
		/// </summary>
		private static Dictionary<string, ProductionDesc> allproductions = new Dictionary<string, ProductionDesc>();

		/**
		 * Creates a Thing from a given PropertySet and adds a default set of properties that depends on the 'type'
		 * of this Thing
		 */
		public Thing(PropertySet p, ThingManager t, MapServer ms) 
		{
			if (!(p.ContainsKey("oid")))
				throw new ArgumentException("A Thing must have an OID");

			if (ms == null)
				throw new ArgumentNullException("MapServer must not be null");

			// fetch the model of said Thing from the list of loaded models
			PropertySet def = GetModel((string) p["type"]);

			// merges the 2 propertysets,  given props override model props
			properties = def + p;

			// store the thingmanager and the map
			tm = t;
			mapserver = ms;
			
			// create the behavior
			this.behavior = (IBehavior) Plugin.CreateInstance((string) properties["behavior"]);
			behavior.Init(this);

			Console.WriteLine("Thing created [{0}]", properties["oid"]);
		}
		
		/// <summary>
		/// Manager and map are set before ReadXml because ReadXml creates and initializes the
		/// behavior.
		/// </summary>
		public Thing (XmlReader reader, ThingManager t, MapServer ms)
		{
			if (ms == null)
				throw new ArgumentNullException("MapServer must not be null");
			
			mapserver = ms;
			tm = t;
			ReadXml(reader);
		}
		

		public PropertySet Properties { get { return properties; } }
		public ThingManager Manager { get { return tm; } }
		public MapServer MapServer { get { return mapserver; } }

		StringWriter debug = new StringWriter();
		public TextWriter Debug { get { return debug; } }

		public static Dictionary<string, ProductionDesc> Productions {
			get {
				return allproductions;
			}
		}

		/**
		 * Properties array accessor 
		 */
		public Property this[string k] {
			set { Properties[k] = value; }
			get { return Properties[k]; }
		}

		/**
		 * Create and post a new Message
		 */
		public void Send(PropertySet msg)
		{
			msg["sender"] = Properties["oid"];

			Message m = new Message();
			m.QueueID = (int) MessageQueue.Queues.Out;
			m.Type = (int) Messages.MessageTypes.ToServer;
			m.Data = msg;
			MessageQueue.Post(m);
		}

		/// <summary>
		/// Same as Send, but the message is posted with a delay.
		/// </summary>
		public void Send(PropertySet msg, int delay)
		{
			msg["sender"] = Properties["oid"];

			Message m = new Message();
			m.QueueID = (int) MessageQueue.Queues.Out;
			m.Type = (int) Messages.MessageTypes.ToServer;
			m.Data = msg;
			MessageQueue.Post(m, delay);
		}
	
		/// <summary>
		/// Also sets "oid" to this Thing's own oid, addressing the message back to itself.
		/// </summary>
		public void SendSelf(PropertySet msg)
		{
			msg["sender"] = Properties["oid"];
			msg["oid"] = new Property(properties["oid"]);

			Message m = new Message();
			m.QueueID = (int) MessageQueue.Queues.Out;
			m.Type = (int) Messages.MessageTypes.ToServer;
			m.Data = msg;
			MessageQueue.Post(m);
		}

		public void SendSelf(PropertySet msg, int delay)
		{
			msg["sender"] = Properties["oid"];
			msg["oid"] = new Property(properties["oid"]);

			Message m = new Message();
			m.QueueID = (int) MessageQueue.Queues.Out;
			m.Type = (int) Messages.MessageTypes.ToServer;
			m.Data = msg;
			MessageQueue.Post(m, delay);
		}

		/// <summary>
		/// Debug output written by the behavior while handling is flushed into properties straight
		/// after.
		/// </summary>
		public void HandleMessage(PropertySet msg)
		{
			// simple, we pass it aroud !
			behavior.HandleMessage(msg);

			DumpDebug();

		}

		/**
		 * Create a new Task 
		 */
		public ITask CreateTask(string classname)
		{
			// create the instance
			ITask task = (ITask) Plugin.CreateInstance(classname);
			task.Init(this);
			if (task == null)
				System.Console.WriteLine("GROS PROBLEME");
			return task;
		}


		/**
		 * loadModels : Loads the XML files describing the models ...
		 */
		public static void LoadModels(string filename)
		{	
			Console.WriteLine("Loading thing models...");
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.Load(filename);
		
			XmlElement root = doc.DocumentElement;
			allmodels.Clear();

			foreach (XmlNode element in root.ChildNodes) {
				if (element.NodeType != System.Xml.XmlNodeType.Element)
					continue;

				PropertySet ps = null;
				if (element.Name == "item")
				{
					ps = LoadItem(element);
				}
				else if (element.Name == "unit")
				{
					ps = LoadUnit(element);
				}
				else if (element.Name == "building")
				{
					ps = LoadBuilding(element);
				}

				if (ps != null)
				{
					Console.WriteLine("    Loaded model : {0}", ps);
					allmodels.Add((string) ps["type"], ps);
				}
				else
					throw new ApplicationException("Error while reading "+filename+" : model definition has to type attribute");
			}
		}

		/// <summary>
		/// Closes the current writer, stores any non-blank text in "verbatim" with "debug" set to
		/// "verbatim", then starts a fresh writer. Multi-line text is indented: "a\nb" becomes
		/// "\n\ta\n\tb". Blank output leaves properties unchanged.
		/// </summary>
		public void DumpDebug()
		{
			debug.Close();
			string d = debug.ToString().Trim();
			if (d.Length != 0)
			{
				Properties["debug"] = "verbatim";
				if (d.Contains("\n"))
				{
					Properties["verbatim"] = "\n\t"+ d.Replace("\n", "\n\t");
				}
				else 
				{
					Properties["verbatim"] = d;
				}
			}
			debug = new StringWriter();
		}

		/**
		 *  LoadItem : loads an item from the XML file 
		 */
		private static PropertySet LoadItem(XmlNode node)
		{
			PropertySet res = new PropertySet();
			foreach (XmlNode e in node.ChildNodes) {
				if (e.NodeType != System.Xml.XmlNodeType.Element)
					continue;
				res[e.Name] = e.InnerText;
			}
			
			res["family"] = "item";
			res["type"] 	 = node.Attributes["type"].InnerText;

			return res;
		}
		
		/**
		 * LoadUnity : loads a movable thing from the XML file
		 */
		private static PropertySet LoadUnit(XmlNode node)
		{
			PropertySet res = new PropertySet();
			foreach (XmlNode e in node.ChildNodes) {
				if (e.NodeType != System.Xml.XmlNodeType.Element)
					continue;
				res[e.Name] = e.InnerText;
			}
			
			res["family"] = "unit";
			res["type"] 	 = node.Attributes["type"].InnerText;

			return res;
		}

		
		/**
		 * LoadBuilding : loads a Thing that occupies space on the Map from the XML file
		 */
		private static PropertySet LoadBuilding(XmlNode node)
		{
			PropertySet res = new PropertySet();
			foreach (XmlNode e in node.ChildNodes) {
				if (e.NodeType != System.Xml.XmlNodeType.Element)
					continue;
				if (e.Name == "production")
				{
					string prod = LoadProduction(e);

					if ((string) res["productions"] == "")
					   res["productions"] = prod;
					else
						res["productions"] = res["productions"] + "," + prod;
				}
				else 
					res[e.Name] = e.InnerText;
			}
			
			res["family"] = "building";
			res["type"] 	 = node.Attributes["type"].InnerText;

			return res;
		}


		/// <summary>
		/// Each "object" child adds one to an output count and each "use" child one to an input
		/// count; a missing key throws on increment and is caught to Add 1, so two "use" wood
		/// children give Ins["wood"]=2. Priority and delay go through int.Parse and throw on
		/// non-numbers.
		/// </summary>
		private static string LoadProduction(XmlNode node)
		{
			ProductionDesc pd = new ProductionDesc();
			pd.Name = node.Attributes["name"].InnerText;
			pd.Type = node.Attributes["type"].InnerText;

			foreach (XmlNode e in node.ChildNodes) {
				if (e.NodeType != System.Xml.XmlNodeType.Element)
					continue;
				switch (e.Name) {
					case "priority":
						pd.Priority = int.Parse(e.InnerText);
						break;
					case "delay" :
						pd.Delay = int.Parse(e.InnerText);
						break;
					case "object" :
						try {
							pd.Outs[e.InnerText]++;
						}
						catch {
							pd.Outs.Add(e.InnerText, 1);
						}
						
						break;
					case "use" :
						try {
							pd.Ins[e.InnerText]++;
						}
						catch {
							pd.Ins.Add(e.InnerText, 1);
						}
						break;
				}
			}
			
			Console.WriteLine("        Prod:{0}", pd);			
			allproductions.Add(pd.Name, pd);

			return pd.Name;
		}

		/// <summary>
		/// Returns the model wrapped in a new PropertySet; an unknown type becomes an
		/// ApplicationException.
		/// </summary>
		public static PropertySet GetModel(string type)
		{
			PropertySet res;
			try {
				res = new PropertySet(allmodels[type]);
			} catch (KeyNotFoundException) {
				throw new ApplicationException("The given model [" + type +"] does not exist in loaded model list");
			}
			return res;
		}
		

		#region IXmlSerializable implementation
		/// <summary>
		/// Expects a "properties" element followed by a "behavior" element; the behavior class
		/// comes from the restored properties and is initialized before reading its own state.
		/// </summary>
		public void ReadXml (XmlReader reader)
		{
			Console.WriteLine("Thing.ReadXml");
			// read the 'properties' first ...
			reader.ReadToFollowing("properties");
			this.properties = new PropertySet(reader.ReadSubtree());

			// and if there is a behavior, we use it ...
			reader.ReadToFollowing("behavior");
			string bname = (string) properties["behavior"];
			Console.WriteLine(bname);
			this.behavior = (IBehavior) Plugin.CreateInstance(bname);
			behavior.Init(this);						
			behavior.ReadXml(reader.ReadSubtree());

			Console.WriteLine("Thing created [{0}]", Properties["oid"]);
		}

		/// <summary>
		/// The docreate attribute goes on the element the caller has opened; the
		/// properties-then-behavior layout matches what ReadXml expects.
		/// </summary>
		public void WriteXml (XmlWriter writer)
		{
			writer.WriteAttributeString("docreate", "no");

			writer.WriteStartElement("properties");
			properties.WriteXml(writer);
			writer.WriteEndElement();

			writer.WriteStartElement("behavior");
			behavior.WriteXml(writer);
			writer.WriteEndElement();
		}

		public System.Xml.Schema.XmlSchema GetSchema()
		{
			return null;
		}
		#endregion
	}//Thing
}
