using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace CydaRa.Tools
{
	// Loads the assemblies of the plugins/ folder and creates instances by class name
	public static class Plugin
	{
		static List<Assembly> plugins = new List<Assembly>();

		public static void ImportPlugins()
		{
			if (!Directory.Exists("plugins"))
				return;
			foreach (string file in Directory.GetFiles("plugins", "*.dll"))
			{
				Console.WriteLine("Loading plugin {0}", file);
				plugins.Add(Assembly.LoadFrom(file));
			}
		}

		// a new instance of the class of that full name, from the program or a plugin, or null
		public static object CreateInstance(string className)
		{
			Type t = Assembly.GetExecutingAssembly().GetType(className, false);
			foreach (Assembly a in plugins)
			{
				if (t == null)
					t = a.GetType(className, false);
			}
			return (t == null) ? null : Activator.CreateInstance(t);
		}
	}
}
