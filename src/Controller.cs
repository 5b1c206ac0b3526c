using System;
using System.Collections.Generic;
using System.Xml;
using CydaRa.Tools;
using System.IO;

namespace CydaRa.Core
{
	public class Controller
	{
		Dictionary<string,Player> allplayers = new Dictionary<string,Player>();
		int nbplayers = 1;
		Dictionary<string,int> colonyconfig = new Dictionary<string, int>();
		
		MapServer mapserver;
		ThingManager thingmanager;

		public Controller ()
		{
		}

		public Dictionary<string,Player> Players {
			get
			{
				return allplayers;
			}
		}

		bool isStarted;
		public int PlayerCount {
			get 
			{
				return nbplayers;
			}
			set 
			{
				if (isStarted)
				{
					throw new ApplicationException("Number of players cannot change during the game");
				}
				nbplayers = value;
			}
		}
		
		public Dictionary<string,int> ColonyConfig
		{
			get 
			{
				return colonyconfig;
			}
		}
		
		public void GetReferences(ref MapServer ms, ref ThingManager tm)
		{
			ms = mapserver;
			tm = thingmanager;
		}
		/// <summary>
		/// Models are loaded before LoadGame creates things. demo.Start blocks until the window is
		/// closed; then the game is stopped and saved.
		/// </summary>
		public void StartGame()
		{
			// import plugins
			Plugin.ImportPlugins();
			
			// load models
			Thing.LoadModels("models.xml");

			// Setup the map
			mapserver = new MapServer();

			// Setup the ThingManager
			thingmanager = new ThingManager(mapserver);

			// test
			LoadGame("SaveGame/samplegame.xml");
			// This is set after loading, so PlayerCount is locked from here on.
			isStarted = true;

			// Start a display
			DemoDisplay demo = new DemoDisplay(this);
			demo.Start(); // Go to gtk-sharp's mainloop

			// exit cleanly
			thingmanager.Stop ();
			
			// The manager is already stopped, so SaveGame does not restart it.
			SaveGame("savegame02.xml");
		}
		
		public void SaveGame(string file)
		{
			// the game stands still while it is written
			bool running = thingmanager.IsRunning;
			// The running state is kept so the manager is restarted only if it was running.
			if (running)
				thingmanager.Stop();

			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Indent = true;
			settings.CloseOutput = true;
			// CloseOutput makes w.Close also close the file.
			XmlWriter w = XmlWriter.Create(file, settings);
			
			// Save to writer
			w.WriteStartElement("cydarasave");
			
			w.WriteStartElement("thingmanager");
			thingmanager.WriteXml(w);
			w.WriteEndElement();
			
			mapserver.WriteXml(w);
			
			w.WriteEndElement();
			
			// All done
			w.Close();

			if (running)
				thingmanager.Start();
		}
		
		public void LoadGame(string file)
		{
			if (thingmanager != null && thingmanager.IsRunning)
			{
				thingmanager.Stop();
			}
			// the old game's pending messages must not reach the new game's things
			MessageQueue.Get(Internal.ThingManagerQueueID).Clear();
			
			XmlReaderSettings settings = new XmlReaderSettings();
			settings.IgnoreWhitespace = true;
			settings.IgnoreComments = true;
			settings.CloseInput = true;
			XmlReader r = XmlReader.Create(file, settings);
			
			// Map
			mapserver = new MapServer();
			
			// Setup the ThingManager
			thingmanager = new ThingManager(mapserver);
			
			// Load starting from ThingManager
			Console.WriteLine("Reading thingmanager data");
			// The reader only moves forward, so thingmanager must come before map in the file.
			r.ReadToFollowing("thingmanager");
			thingmanager.ReadXml(r.ReadSubtree());
			
			// Load Map
			Console.WriteLine("Reading map data");
			r.ReadToFollowing("map");
			mapserver.ReadXml(r.ReadSubtree());
			
			// All done
			r.Close();
			
			// The manager is always started, even if it was not running before the load.
			thingmanager.Start();
		}
	}
}
