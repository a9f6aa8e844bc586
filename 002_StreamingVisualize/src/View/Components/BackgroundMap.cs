using StreamingVisualize.Properties;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace StreamingVisualize.View.Components
{
	public class BackgroundMap
	{
		/// <summary>
		/// One shared instance, so the map list and the chosen default persist across menus.
		/// </summary>
		private static BackgroundMap Instance = new BackgroundMap();

		public class MapOption
		{
			public string MapName { get; set; }
			public string MapFile { get; set; }
			public Bitmap Bitmap;

			public void LoadBitmap()
			{
				// The "None" option has an empty MapFile, so its Bitmap stays null; other images
				// load once and are reused.
				if (Bitmap == null && MapFile.Length > 0)
				{
					Bitmap = new Bitmap(MapFile);
				}
			}
		}
		private MapOption DefaultMap = null;
		private string DefaultMapFile = "gta5_Normal";
		private List<MapOption> Maps = new List<MapOption>();


		public void ReadSetting()
		{
			if (Settings.Default.DefaultMapBg != null)
			{
				DefaultMapFile = Settings.Default.DefaultMapBg;
			}
		}

		public void SaveSetting()
		{
			Settings.Default["DefaultMapBg"] = DefaultMapFile;
			Settings.Default.Save();
		}

		public void ReadMapList(bool forceReload)
		{
			// The folder is scanned once; later calls return early unless forceReload is set.
			if (!forceReload && Maps.Count > 0)
			{
				return;
			}
			ReadSetting();

			string[] files = null;
			try
			{
				// A relative "maps" resolves against the working directory; on failure the folder
				// next to the executing assembly is tried.
				files = Directory.GetFiles("maps");
			}
			catch (Exception)
			{
				// try getting from directory
				try
				{
					var dllPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
					files = Directory.GetFiles(String.Format("{0}\\maps", dllPath));
				}
				catch (Exception e)
				{
					Console.WriteLine("Can't find maps directory: " + e.Message);
				}
			}

			if (files != null)
			{
				foreach (string file in files)
				{
					if (file.Length > 3)
					{
						string lowFile = file.ToLower();
						if (lowFile.EndsWith(".jpg") || lowFile.EndsWith(".bmp") || lowFile.EndsWith(".jpeg")
							|| lowFile.EndsWith(".png") || lowFile.EndsWith(".gif"))
						{
							MapOption map = new MapOption();
							map.MapFile = file;
							// The name is the file name without folder or extension, e.g.
							// "maps\city.png" gives "city".
							map.MapName = file.Substring(0, file.LastIndexOf('.'));
							int start = map.MapName.LastIndexOfAny(new char[] { '\\', '/' });
							if (start != -1)
							{
								map.MapName = map.MapName.Substring(start + 1);
							}
							Maps.Add(map);
							// The first image matching the saved name, ignoring case, becomes the
							// default; with no match DefaultMap stays null.
							if (DefaultMap == null && DefaultMapFile.Equals(map.MapName, StringComparison.CurrentCultureIgnoreCase))
							{
								DefaultMap = map;
							}
						}
					}
				}
			}

			// "None" is always added last, even when no image files were found.
			MapOption nomap = new MapOption();
			nomap.MapFile = "";
			nomap.MapName = "None";
			Maps.Add(nomap);
		}

		public MapOption GetDefaultMap()
		{
			ReadMapList(false);
			return DefaultMap;
		}
		
		public delegate void OnChangeBackground(MapOption mapOption);
		private void ChangeBackground(OnChangeBackground changeBgCb, MapOption mapOption, MenuItem item)
		{
			// The name, not the path, is saved because ReadMapList matches the default by MapName.
			DefaultMapFile = mapOption.MapName;
			SaveSetting();
			mapOption.LoadBitmap();
			changeBgCb(mapOption);

			// Radio-style check: only the clicked item among its siblings stays checked.
			foreach (MenuItem c in item.Parent.MenuItems)
			{
				c.Checked = c == item;
			}
		}

		public MenuItem[] CreateMenu(OnChangeBackground changeBgCb)
		{
			MenuItem[] items = new MenuItem[Maps.Count];
			int childIndex = 0;
			foreach (MapOption c in Maps)
			{
				// Per-iteration copies so each Click handler captures its own map and index.
				MapOption cMap = c;
				int indexNo = childIndex;
				items[childIndex] = new MenuItem(c.MapName);
				items[childIndex].Click += delegate 
				{
					this.ChangeBackground(changeBgCb, cMap, items[indexNo]);
				};
				items[childIndex++].Checked = (cMap == DefaultMap);
			}
			return items;
		}

		public static BackgroundMap GetInstance()
		{
			return Instance;
		}
	}
}
