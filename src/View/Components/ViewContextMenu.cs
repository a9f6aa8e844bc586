/*
 * Builds a context menu with a Close item and a Change View submenu that has one item per view
 * definition. Choosing a submenu item asks the controller to switch the given view to that type.
 */
using System.Windows.Forms;
using StreamingVisualize.Controller;
using StreamingVisualize.Model;

namespace StreamingVisualize.View.Components
{
	public class ViewContextMenu
	{
		private MenuItem closeItem;
		private MenuItem[] changeViewItems;

		public ContextMenu CreateContextMenu(MainController controller, IViewController view)
		{
			ContextMenu ret = new ContextMenu();

			closeItem = new MenuItem("&Close");
			ret.MenuItems.Add(closeItem);

			changeViewItems = new MenuItem[ViewDefinition.ViewTypeCount];
			for (int i = 0; i < ViewDefinition.ViewTypeCount; i++)
			{
				// The loop index is copied into a local so each click handler captures its own
				// view type, not the shared loop variable.
				int viewType = i;
				ViewDefinition d = ViewDefinition.GetDefinition(i);
				changeViewItems[i] = new MenuItem(d.Name);
				changeViewItems[i].Click += delegate
				{
					controller.ChangeViewItem(view, viewType);
				};
			}

			ret.MenuItems.Add(new MenuItem("Change View", changeViewItems));

			return ret;
		}
	}
}
