using System.Collections.Generic;
using System.Windows.Forms;

namespace StreamingVisualize.View.Components
{
	public class ContextMenuHelper
	{
		public class ToggleBool
		{
			public ToggleBool()
			{
				Value = false;
			}
			public ToggleBool(bool initialValue)
			{
				Value = initialValue;
			}
			public bool Value { get; set; }
		}

		public class ToggleIntBoolDictionary
		{
			public bool IsSet(int key)
			{
				// TryGetValue writes false on a miss, so keys not in Value read as unset despite
				// the initial true.
				bool ret = true;
				Value.TryGetValue(key, out ret);
				return ret;
			}

			public Dictionary<int, bool> Value = new Dictionary<int, bool>();
		}

		public delegate void RefreshFunc();

		public static MenuItem CreateToggleMenu(string text, ToggleBool toggleBool, RefreshFunc func)
		{
			MenuItem item = new MenuItem(text);
			item.Checked = toggleBool.Value;
			item.Click += delegate
			{
				// The flag is shared by reference, so every holder of toggleBool sees the new
				// value before func runs.
				toggleBool.Value = !toggleBool.Value;
				item.Checked = toggleBool.Value;
				func();
			};
			return item;
		}

		public static MenuItem CreateCheckboxSubmenu<T>(string text, ToggleIntBoolDictionary toggleDictionary, Dictionary<int, T> dictionary, RefreshFunc func, bool defaultState)
		{
			MenuItem[] itemChildren = new MenuItem[dictionary.Count];
			int childIndex = 0;
			foreach (int c in dictionary.Keys)
			{
				T element = dictionary[c];

				MenuItem subItem = new MenuItem(element.ToString());
				// Known keys keep their stored state; new keys are recorded with defaultState so
				// IsSet sees them.
				if (toggleDictionary.Value.ContainsKey(c))
				{
					subItem.Checked = toggleDictionary.Value[c];
				}
				else
				{
					subItem.Checked = defaultState;
					toggleDictionary.Value.Add(c, defaultState);
				}
				// Copied so each Click handler toggles its own key.
				int keyValue = c;
				subItem.Click += delegate
				{
					toggleDictionary.Value[keyValue] = !toggleDictionary.Value[keyValue];
					subItem.Checked = toggleDictionary.Value[keyValue];
					func();
				};
				itemChildren[childIndex++] = subItem;
			}

			return new MenuItem(text, itemChildren);
		}


		public delegate void ActionFunc();

		public static MenuItem CreateActionMenu(string text, ActionFunc func)
		{
			MenuItem item = new MenuItem(text);
			item.Click += delegate
			{
				func();
			};
			return item;
		}
	}
}
