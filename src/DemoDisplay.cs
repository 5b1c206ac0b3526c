/*
 * Draws the map and each thing as colored squares in a GTK window, with menu actions to load, save
 * and show an about box or color legend. All state sits in static fields so the static GTK
 * handlers can reach it. Start builds the widgets, allocates colors, wires handlers and blocks in
 * the GTK main loop. A one-second timer queues redraws, and each expose paints the background, the
 * land tiles and then the things on top.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Gdk;
using Gtk;
using GLib;
using CydaRa.Tools;

namespace CydaRa.Core
{
	public class DemoDisplay
	{
		static Gtk.Window win;
		/// <summary>
		/// Keyed by land name, thing type or BACKGROUND; the expose handler and the legend both
		/// look colors up by these keys.
		/// </summary>
		static SortedList<string,Color> colors;
		
		static DrawingArea darea;
		
		static MapServer mapserver;
		static ThingManager thingmanager;
		static Controller controller;
		
		static FileSelection fs;
		
		static int mapsize;
		static int windowWidth;
		static int windowHeight;

		public DemoDisplay (Controller c)
		{
			controller = c;
			controller.GetReferences(ref mapserver, ref thingmanager);
			// Needs the map server to exist already, so the display must be built after the
			// controller has set up or loaded a game.
			mapsize = (int)mapserver.MapSize;
		}
		
		static int pixelSize = 10; // default display info
		public void Start()
		{
			Gtk.Application.Init ();
			win = new Gtk.Window("CydaRa Demo");
			VBox mainBox = new VBox(false, 0);
			
			MenuBar menubar = new MenuBar();
			Menu filemenu = new Menu();
			Menu helpmenu = new Menu();
			MenuItem filem = new MenuItem("File");
			MenuItem helpm = new MenuItem("Help");
			MenuItem loadm = new MenuItem("Load ...");
			MenuItem savem = new MenuItem("Save As ...");
			MenuItem exitm = new MenuItem("Exit");
			MenuItem legendm = new MenuItem("Legend ...");
			MenuItem aboutm = new MenuItem("About ...");
			
			filemenu.Append(loadm);
			filemenu.Append(savem);
			filemenu.Append(exitm);
			helpmenu.Append(legendm);
			helpmenu.Append(aboutm);
			filem.Submenu = filemenu;
			helpm.Submenu = helpmenu;
			menubar.Append(filem);
			menubar.Append(helpm);
			
			mainBox.PackStart(menubar, false, false, 0);
			
			// Allocation colors
			AllocateColors();
			
			// PixelSize is the size of the square in pixel
			// Display rect :
			// x : w * 3 / 2 * mapsize - 1
			// y : h * mapsize
			// all numbers are ints
			darea = new DrawingArea();
			// With pixelSize 10 and mapsize 50 the width is 10*3/2*50-1 = 749 and the height 500;
			// the extra half width leaves room for the row shift used when drawing.
			windowWidth = pixelSize * 3/2 * mapsize - 1;
			windowHeight = pixelSize * mapsize;
			darea.SetSizeRequest(windowWidth, windowHeight);
			mainBox.PackStart(darea, false, false, 0);
			
			win.Add(mainBox);
				
			darea.ExposeEvent += ExposeEvent;
			
			// refresh each second
			GLib.Timeout.Add(1000, new GLib.TimeoutHandler(RefreshDisplay));
			
			win.DeleteEvent += WindowDelete;
			exitm.Activated += WindowDelete;
			loadm.Activated += LoadClicked;
			savem.Activated += SaveClicked;
			aboutm.Activated += DisplayAboutBox;
			legendm.Activated += DisplayLegend;
			
			win.ShowAll();
			Gtk.Application.Run();
		}
	
		public static void WindowDelete(object obj, EventArgs args)
		{
			// Stop display
			Gtk.Application.Quit();
		}
		public static void ExposeEvent(object obj, ExposeEventArgs args)
		{
			Gdk.GC gc = new Gdk.GC(darea.GdkWindow);
			
			// Background
			gc.Foreground = colors["BACKGROUND"];
			darea.GdkWindow.DrawRectangle(gc,
			                              true,
			                              0,
			                              0,
			                              windowWidth,
			                              windowHeight);
			
			uint i, j;
			MapServer.LandType lt;
			for (i=0; i < mapsize; i++)
			{
				for (j = 0; j < mapsize; j++)
				{
					// get color
					lt = mapserver.GetLand(i,j);
					
					// A land type outside these four keeps whatever color the previous tile set.
					if (lt == MapServer.LandType.Water)
						gc.Foreground = colors["WATER"];
					else if (lt == MapServer.LandType.Grass)
						gc.Foreground = colors["GRASS"];
					else if (lt == MapServer.LandType.Mountain)
						gc.Foreground = colors["MOUNTAIN"];
					else if (lt == MapServer.LandType.Snow)
						gc.Foreground = colors["SNOW"];
					
					// Each row j is shifted right by pixelSize/2*(mapsize-j-1), so the grid is
					// slanted: with pixelSize 10 and mapsize 50, row 0 starts 245 pixels right and
					// tile 49 of it ends at 745, inside the width.
					darea.GdkWindow.DrawRectangle(
						gc,
						true,
						(int)((int)i * pixelSize + pixelSize/2 * (mapsize - j - 1)),
						(int)j * pixelSize,
						pixelSize,
						pixelSize);
				}
			}
			
			int[] allOIDs = thingmanager.GetAllOIDs();
			PropertySet ps;
			uint x, y;
			string type;
			foreach (int oid in allOIDs)
			{
				try {
					ps = thingmanager.GetThingProperties(oid);
				} catch (ArgumentException) {
					continue; // removed since GetAllOIDs
				}
				// The unbox must match the stored type exactly, so x and y have to be kept as
				// double in the property set; the fraction is then truncated to a tile index.
				x = (uint)(double)ps["x"];
				y = (uint)(double)ps["y"];
				type = (string)ps["type"];
				try {
				// A type without an entry in the color table throws on lookup and is drawn in the
				// background color instead.
				gc.Foreground = colors[type];
				} catch (Exception ex) {
					gc.Foreground = colors["BACKGROUND"];
				}
				darea.GdkWindow.DrawRectangle(
					gc,
					true,
					(int)x * pixelSize + pixelSize / 2 * (mapsize - (int)y - 1),
					(int)y * pixelSize,
					pixelSize,
					pixelSize);
					
			}
			
			args.RetVal = true;
		}
		
		public static bool RefreshDisplay()
		{
			darea.QueueDrawArea(0, 0, windowWidth, windowHeight);
			// Returning true keeps the GLib timeout active, so the redraw repeats every second for
			// the life of the main loop.
			return true;
		}
		
		public static void LoadClicked(object obj, EventArgs args)
		{
			fs = new FileSelection("Load ...");
			fs.Modal = true;
			fs.HideFileopButtons();
			fs.Filename = fs.Filename + "/SaveGame/";
			// ConfirmLoad reads the chosen name from the static field, so fs must be set before
			// the dialog runs.
			fs.OkButton.Clicked += ConfirmLoad;
			
			fs.Run();
			fs.Hide();
		}
		
		public static void SaveClicked(object obj, EventArgs args)
		{
			fs = new FileSelection("Save ...");
			fs.Modal = true;
			fs.HideFileopButtons();
			fs.Filename = fs.Filename + "/SaveGame/";
			fs.OkButton.Clicked += ConfirmSave;
			
			fs.Run();
			fs.Hide();
		}
		
		public static void DisplayAboutBox(object obj, EventArgs args)
		{
			Dialog diag = new Dialog("About CydaRa", win, DialogFlags.DestroyWithParent);
			diag.Modal = true;
			diag.SetSizeRequest(500, 400);
			diag.Resizable = false;
			
			ScrolledWindow scroller = new ScrolledWindow();
			scroller.SetPolicy(PolicyType.Never, PolicyType.Automatic);
			scroller.ShadowType = ShadowType.In;
			
			TextView textview = new TextView();
			textview.Editable = false;
			textview.CursorVisible = false;
			textview.WrapMode = WrapMode.Word;
			
			string text;
			StreamReader stream = null;
			try
			{
				// README is looked up in the current working directory; any failure falls back to
				// the fixed message.
				FileStream fs = new FileStream("README", FileMode.Open, FileAccess.Read);
				stream = new StreamReader(fs);
				text = stream.ReadToEnd();
			} catch (Exception ex) {
				text = "Sorry, there's no README file on your game directory, or the file can't be read";
			} finally {
				if (stream != null)
				{
					stream.Close();
				}
			}
			textview.Buffer.SetText(text);
			
			scroller.Add(textview);
			
			diag.VBox.PackStart(scroller);
			diag.AddButton("Close", ResponseType.Close);
			
			diag.ShowAll();
			diag.Run();
			diag.Destroy();
		}
		
		public static void DisplayLegend(object obj, EventArgs args)
		{
			Dialog diag = new Dialog("Legend", win, DialogFlags.DestroyWithParent);
			diag.Modal = false;
			diag.SetSizeRequest(150, 260);
			diag.Resizable = false;
			
			Label label;
			foreach (string item in colors.Keys)
			{
				// set color of label to item color
				ushort r, g, b;
				r = colors[item].Red;
				g = colors[item].Green;
				b = colors[item].Blue;
				label = new Label();
				label.UseMarkup = true;
				// Builds a Pango color from the high byte of each 16-bit channel: a channel of
				// 65535 gives 255, written ff, and a zero channel is written 00 so the label shows
				// in its own color.
				label.Markup = "<span color='#"
					+ (r == 0 ? "00" : (r/256).ToString("x"))
					+ (g == 0 ? "00" : (g/256).ToString("x"))
					+ (b == 0 ? "00" : (b/256).ToString("x"))
					+ "'>" + item + "</span>";
				diag.VBox.PackStart(label);
			}
			
			diag.AddButton("Close", ResponseType.Close);
			
			diag.ShowAll();
			diag.Run();
			diag.Destroy();
		}
		
		public static void ConfirmLoad(object obj, EventArgs args)
		{
			// Load the selected game and refresh references
			controller.LoadGame(fs.Filename);
			// LoadGame builds a new map server and thing manager, so the static copies must be
			// refreshed or later redraws would show the old game.
			controller.GetReferences(ref mapserver, ref thingmanager);
		}
		
		public static void ConfirmSave(object obj, EventArgs args)
		{
			controller.SaveGame(fs.Filename);
			controller.GetReferences(ref mapserver, ref thingmanager);
		}
		
		private static void AllocateColors()
		{
			colors = new SortedList<string, Color>();
			colors["WATER"] = new Color(0, 0, 255);
			colors["GRASS"] = new Color(0, 255, 0);
			colors["MOUNTAIN"] = new Color(225, 149, 102);
			colors["SNOW"] = new Color(255, 255, 255);
			colors["BACKGROUND"] = new Color(255, 0, 255);
			colors["CARRIER"] = new Color(0, 255, 255);
			colors["COAL_MINE"] = new Color(0, 0, 0);
			colors["COAL"] = new Color(48, 48, 48);
			colors["IRON_MINE"] = new Color(187, 170, 170);
			colors["IRON_ORE"] = new Color(203, 203, 203);
			colors["IRON_SMELTER"] = new Color(187, 153, 85);
			colors["IRON_BAR"] = new Color(218, 230, 103);
			colors["TOOLSMITH"] = new Color(124, 69, 26);
			colors["HAMMER"] = new Color(255, 119, 34);
			colors["WAREHOUSE"] = new Color(255, 255, 0);
			colors["TOWNCENTER"] = new Color(255, 0, 0);
			
			// now alloc colors
			Colormap map = Colormap.System;
			// Keys are copied first because assigning colors[cn] inside a loop over the live key
			// collection would invalidate the enumerator.
			string[] colornames = new string[colors.Keys.Count];
			colors.Keys.CopyTo(colornames, 0);
			Color c;
			foreach (string cn in colornames)
			{
				c = colors[cn];
				// Allocation fills in the pixel value a graphics context needs; since Color is a
				// struct it is passed by ref and written back into the table.
				map.AllocColor(ref c, true, true);
				colors[cn] = c;
			}
		}
	}
}
