/*
 * Supplies background images for map views and helpers for building WinForms context menus.
 * BackgroundMap is reached through its one static instance. It scans a maps folder for image
 * files, keeps the chosen map name in user settings, and turns the list into menu items whose
 * clicks save the choice, load the image lazily and pass it to a caller's callback. ReadMapList
 * must run, directly or through GetDefaultMap, before CreateMenu, because CreateMenu builds items
 * only from the list already loaded. ContextMenuHelper wraps bools and int-keyed bool dictionaries
 * in reference objects, so click handlers can flip values the caller also reads and then call a
 * refresh delegate.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using StreamingVisualize.Controller;
using StreamingVisualize.Model;

namespace StreamingVisualize.View.Components
{
    public class BackgroundMap
    {
        /// <summary>
        /// One selectable background: a display name, the image path, and the bitmap once it has
        /// been loaded.
        /// </summary>
        public class MapOption
        {
            public string MapName { get; set; }
            public string MapFile { get; set; }
            public Bitmap Bitmap = null;
            /// <summary>
            /// Loads the image at most once; an empty MapFile, as on the "None" option, leaves
            /// Bitmap null.
            /// </summary>
            public void LoadBitmap()
            {
                if (Bitmap == null && MapFile.Length > 0)
                {
                    Bitmap = new Bitmap(MapFile);
                }
            }
        }

        /// <summary>
        /// The single shared instance returned by GetInstance, so the map list and the chosen name
        /// are shared by every caller.
        /// </summary>
        private static BackgroundMap Instance = new BackgroundMap();
        /// <summary>
        /// Name of the map to preselect; ReadSetting replaces it with the saved setting, and each
        /// menu choice replaces it again.
        /// </summary>
        private string DefaultMapName = "gta5_Normal";
        private MapOption DefaultMap = null;
        List<MapOption> Maps = new List<MapOption>();

        public void ReadSetting()
        {
            // A null setting keeps the built-in name above.
            if (Properties.Settings.Default.DefaultMapBg != null)
            {
                DefaultMapName = Properties.Settings.Default.DefaultMapBg;
            }
        }

        public void SaveSetting()
        {
            // Writes through the settings indexer and then persists the settings, so the choice
            // survives a restart.
            Properties.Settings.Default["DefaultMapBg"] = DefaultMapName;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Scans for image files once and caches them; later calls return at once unless
        /// forceReload is true.
        /// </summary>
        public void ReadMapList(bool forceReload)
        {
            if (!forceReload && Maps.Count > 0)
            {
                return;
            }

            Maps.Clear();
            ReadSetting();

            string[] filenames = null;
            // Tries a maps folder relative to the working directory first, then one next to the
            // executable; if both fail, the list ends up holding only "None".
            try
            {
                filenames = Directory.GetFiles("maps");
            }
            catch (Exception)
            {
                try
                {
                    string exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    filenames = Directory.GetFiles(string.Format("{0}\\maps", exeDir));
                }
                catch (Exception x)
                {
                    Console.WriteLine("Can't find maps directory: " + x.Message);
                    filenames = null;
                }                
            }

            if (filenames != null)
            {
                foreach (string filename in filenames)
                {
                    if (filename.Length > 3)
                    {
                        string f = filename.ToLower();
                        if (f.EndsWith(".jpg") ||
                            f.EndsWith(".bmp") ||
                            f.EndsWith(".jpeg") ||
                            f.EndsWith(".png") ||
                            f.EndsWith(".gif"))
                        {
                            MapOption option = new MapOption();
                            option.MapFile = filename;
                            // The display name drops the extension and then the directory, e.g.
                            // maps\gta5_Normal.png becomes maps\gta5_Normal and then gta5_Normal.
                            option.MapName = filename.Substring(0, filename.LastIndexOf('.'));

                            int lastpath = option.MapName.LastIndexOfAny(new char[] { '\\', '/' });
                            if (lastpath != -1)
                            {
                                option.MapName = option.MapName.Substring(lastpath + 1);
                            }

                            Maps.Add(option);
                            // Only the first file whose name matches the preferred name, ignoring
                            // case, becomes DefaultMap.
                            if (DefaultMap == null && DefaultMapName.Equals(option.MapName, StringComparison.CurrentCultureIgnoreCase))
                            {
                                DefaultMap = option;
                            }
                        }
                    }
                }
            }
            // A "None" entry always comes last and is never made DefaultMap, so after "None" is
            // saved, a fresh load finds no DefaultMap.
            MapOption none = new MapOption();
            none.MapFile = "";
            none.MapName = "None";
            Maps.Add(none);
        }

        /// <summary>
        /// Loads the list if needed; returns null when no image file matches the preferred name.
        /// </summary>
        public MapOption GetDefaultMap()
        {
            ReadMapList(false);

            return DefaultMap;
        }

        public delegate void OnChangeBackground(MapOption mapOption);

        /// <summary>
        /// Order: store and save the name, load the bitmap on first use, hand it to the caller,
        /// then check only the clicked item among its siblings in the parent menu. If the Bitmap
        /// constructor throws, the name has already been saved.
        /// </summary>
        private void ChangeBackground(OnChangeBackground changeBgCb, MapOption mapOption, MenuItem item)
        {
            DefaultMapName = mapOption.MapName;
            SaveSetting();

            mapOption.LoadBitmap();
            changeBgCb(mapOption);

            Menu parent = item.Parent;
            foreach (MenuItem menu in parent.MenuItems)
            {
                menu.Checked = menu == item;
            }
        }

        /// <summary>
        /// Builds one item per loaded map, in list order with "None" last; the item holding
        /// DefaultMap starts checked.
        /// </summary>
        public MenuItem[] CreateMenu(OnChangeBackground changeBgCb)
        {                        
            MenuItem[] menuItems = new MenuItem[Maps.Count];
            int iMenu = 0;
            foreach (MapOption mapOption in Maps)
            {
                // These are per-item copies captured by the click handler; menuItems[indexNo] is
                // read at click time, after the array has been filled.
                MapOption mapOptionInSub = mapOption;

                int indexNo = iMenu;
                menuItems[iMenu] = new MenuItem(mapOption.MapName);
                menuItems[iMenu].Click += (sender, e) => ChangeBackground(changeBgCb, mapOptionInSub, menuItems[indexNo]);
                menuItems[iMenu].Checked = mapOption == DefaultMap;
                iMenu++;
            }

            return menuItems;
        }

        public static BackgroundMap GetInstance()
        {
            return Instance;
        }
    }

    public class ContextMenuHelper
    {
        // Wrapping this in a class allows various types to be good references when passed into the menu functions.
        public class ToggleBool
        {
            public bool Value { get; set; }
            public ToggleBool()
            {
                Value = false;
            }
            public ToggleBool(bool initialValue)
            {
                Value = initialValue;
            }
        }

        // Wrapping this in a class allows various types to be good references when passed into the menu functions.
        public class ToggleIntBoolDictionary
        {
            public Dictionary<int, bool> Value = new Dictionary<int, bool>();
            /// <summary>
            /// Keys never set read as true; TryGetValue sets isSet to false on a miss, so it is
            /// reset here.
            /// </summary>
            public bool IsSet(int key)
            {
                bool isSet = true; // Default is true so old code doesn't break.
                if (!Value.TryGetValue(key, out isSet))
                {
                    isSet = true;
                }
                return isSet;
            }
        }

        #region Delegates

        public delegate void RefreshFunc();
        public delegate void ActionFunc();

        #endregion

        #region Call Backs

        // Creates a menu item that toggles a boolean value. On a value change, calls refreshFunc.
        public static MenuItem CreateToggleMenu(string text, ToggleBool toggleBool, RefreshFunc func)
        {
            MenuItem menu = new MenuItem(text);
            menu.Checked = toggleBool.Value;
            menu.Click += (sender, e) =>
            {
                toggleBool.Value = !toggleBool.Value;
                menu.Checked = toggleBool.Value;
                func(); // Refresh graphics
            };
            return menu;
        }
        // Creates a submenu with a list of checkboxes as subitems.
        // If the dictionary isn't set, the boolean value will be set to the passed-in default.
        public static MenuItem CreateCheckboxSubmenu<T>(string text, ToggleIntBoolDictionary toggleDictionary, Dictionary<int, T> dictionary, RefreshFunc func, bool defaultState)
        {
            // One checkbox per dictionary entry, labelled by the value's ToString and tracked by
            // the int key.
            MenuItem[] subMenus = new MenuItem[dictionary.Count];
            int i = 0;
            foreach (int key in dictionary.Keys)
            {
                var value = dictionary[key];

                MenuItem subItem = new MenuItem(value.ToString());
                if (toggleDictionary.Value.ContainsKey(key))
                {
                    subItem.Checked = toggleDictionary.Value[key];
                }
                else
                {
                    // A key seen for the first time is stored with defaultState, so later IsSet
                    // calls return that value instead of true.
                    subItem.Checked = defaultState;
                    toggleDictionary.Value.Add(key, defaultState);
                }

                int keyValue = key;
                subItem.Click += (sender, e) =>
                {
                    // Flips the stored flag, mirrors it on the checkbox, then refreshes.
                    toggleDictionary.Value[keyValue] =
                        !toggleDictionary.Value[keyValue];
                    subItem.Checked = toggleDictionary.Value[keyValue];
                    func(); // Refresh graphics
                };
                subMenus[i++] = subItem;
            }

            return new MenuItem(text, subMenus);
        }

        // Creates a context menu submenu item that calls ActionFunc on click. 
        public static MenuItem CreateActionMenu(string text, ActionFunc func)
        {
            MenuItem menu = new MenuItem(text);

            menu.Click += (sender, e) => func();

            return menu;
        }

        #endregion
    }
}
