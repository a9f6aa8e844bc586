using StreamingVisualize.Controller;
using StreamingVisualize.Model;
using StreamingVisualize.View.Components;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace StreamingVisualize.View.Components
{
	public class ViewLayoutManager
	{
		/// <summary>
		/// XmlInclude lets XmlSerializer write and read the concrete subclasses through this
		/// abstract type.
		/// </summary>
		[Serializable()]
		[XmlInclude(typeof(ViewInstance))]
		[XmlInclude(typeof(Splitter))]
		public abstract class LayoutComponent
		{
			/// <summary>
			/// Runtime-only state, left out of the XML; Parent is set by AddChild.
			/// </summary>
			[XmlIgnore]
			public Control control;

			[XmlIgnore]
			public LayoutComponent Parent;
			/// <summary>
			/// Order matters: a Splitter puts child 0 in Panel1 and the rest in Panel2.
			/// </summary>
			public List<LayoutComponent> Children = new List<LayoutComponent>();
			protected abstract Control CreateView(ViewLayoutManager manager, MainController controller, Scene scene);
			public abstract void EndCreateView(ViewLayoutManager manager, MainController controller, Scene scene);

			/// <summary>
			/// Pre-order, a component before its children; DoHierarchicalTail is the post-order
			/// counterpart.
			/// </summary>
			public void DoHierarchical(ViewLayoutManager manager, Action<LayoutComponent> action)
			{
				action(this);
				foreach (LayoutComponent c in Children)
				{
					c.DoHierarchical(manager, action);
				}
			}

			public void AddChild(LayoutComponent child)
			{
				child.Parent = this;
				Children.Add(child);
			}

			public void DoHierarchicalTail(ViewLayoutManager manager, Action<LayoutComponent> action)
			{
				foreach (LayoutComponent c in Children)
				{
					c.DoHierarchicalTail(manager, action);
				}
				action(this);
			}

			protected virtual void AddChild(int index, Control child)
			{
				control.Controls.Add(child);
			}

			/// <summary>
			/// Every component must already be instantiated, since each child's control is added
			/// here.
			/// </summary>
			public void AddChildren()
			{
				for (int i = 0; i < Children.Count; i++)
				{
					AddChild(i, Children[i].control);
					Children[i].AddChildren();
				}
			}

			/// <summary>
			/// Re-adds only the matching child at its original index, so a Splitter puts it back in
			/// the same panel.
			/// </summary>
			public void AddSingleChildControl(LayoutComponent component)
			{
				for (int i = 0; i < Children.Count; i++)
				{
					if (Children[i] == component)
					{
						AddChild(i, Children[i].control);
						return;
					}
				}
			}

			public void Instantiate(ViewLayoutManager manager, MainController controller, Scene scene)
			{
				control = CreateView(manager, controller, scene);
			}
		}

		[Serializable()]
		public class ViewInstance : LayoutComponent
		{
			public int ViewType;

			protected override Control CreateView(ViewLayoutManager manager, MainController controller, Scene scene)
			{
				// ViewType selects the ViewDefinition; the created control must implement
				// IViewController or the cast below throws.
				Control view = ViewDefinition.GetDefinition(ViewType).CreateViewCb();
				view.Dock = DockStyle.Fill;
				view.Location = new Point(0, 0);
				view.AutoSize = true;

				IViewController viewController = (IViewController)view;
				viewController.Register(controller, scene);
				controller.RegisterView(viewController);
				// These maps let ChangeView and UnregisterAll find a component from its view.
				manager.ControlToComponentMap[view] = this;
				manager.ControllerToComponentMap[viewController] = this;

				return view;
			}

			public override void EndCreateView(ViewLayoutManager manager, MainController controller, Scene scene)
			{
			}
		}

		[Serializable()]
		public class Splitter : LayoutComponent
		{
			public float SplitFactor;
			public enum OrientationType
			{
				HORIZONTAL, VERTICAL
			}
			public OrientationType Orientation;


			protected override Control CreateView(ViewLayoutManager manager, MainController controller, Scene scene)
			{
				var control = new SplitContainer();
				control.Dock = DockStyle.Fill;
				control.Location = new Point(-2, 0);
				control.Orientation = Orientation == OrientationType.HORIZONTAL ? System.Windows.Forms.Orientation.Horizontal : System.Windows.Forms.Orientation.Vertical;
				control.BorderStyle = BorderStyle.Fixed3D;

				// Uses the container's size at this point, before it is parented and docked; e.g.
				// height 400 with SplitFactor 0.2 gives 80, with any fraction truncated.
				float props = (Orientation == OrientationType.HORIZONTAL) ? control.Height : control.Width;
				control.SplitterDistance = (int)(props * SplitFactor);

				// Left initialising; EndCreateView ends both once the whole tree is attached.
				control.BeginInit();
				control.SuspendLayout();
				return control;
			}

			public override void EndCreateView(ViewLayoutManager manager, MainController controller, Scene scene)
			{
				SplitContainer sc = (SplitContainer)this.control;
				sc.EndInit();
				sc.ResumeLayout(false);
				// ResumeLayout(false) defers layout to this single explicit pass.
				sc.PerformLayout();
			}

			protected override void AddChild(int index, Control child)
			{
				SplitContainer cont = (SplitContainer)control;
				// Any index other than 0 goes to Panel2, so a third child would share it.
				if (index == 0)
				{
					cont.Panel1.Controls.Add(child);
				}
				else
				{
					cont.Panel2.Controls.Add(child);
				}
			}

		}

		Dictionary<Control, LayoutComponent> ControlToComponentMap = new Dictionary<Control, LayoutComponent>();
		Dictionary<IViewController, LayoutComponent> ControllerToComponentMap = new Dictionary<IViewController, LayoutComponent>();

		private LayoutComponent Root;

		public void UnregisterAll(MainController controller)
		{
			foreach (IViewController c in ControllerToComponentMap.Keys)
			{
				controller.UnregisterView(c);
			}
		}

		public void CreateDefaultLayout()
		{
			// Root holds view type 0 in Panel1 and the nested splitters in Panel2; a horizontal
			// Splitter stacks its panels top and bottom.
			Root = new Splitter();
			((Splitter)Root).Orientation = Splitter.OrientationType.HORIZONTAL;
			((Splitter)Root).SplitFactor = 0.2f;

			ViewInstance sceneTreeView = new ViewInstance();
			sceneTreeView.ViewType = 0;

			Splitter rightHalf = new Splitter();
			rightHalf.Orientation = Splitter.OrientationType.VERTICAL;
			rightHalf.SplitFactor = 0.5f;

			Splitter rightHalfTop = new Splitter();
			rightHalfTop.Orientation = Splitter.OrientationType.HORIZONTAL;
			rightHalfTop.SplitFactor = 0.5f;

			Splitter rightHalfBottom = new Splitter();
			rightHalfBottom.Orientation = Splitter.OrientationType.HORIZONTAL;
			rightHalfBottom.SplitFactor = 0.5f;
		
			Splitter rightOfHalfBottomHalf = new Splitter();
			rightOfHalfBottomHalf.Orientation = Splitter.OrientationType.VERTICAL;
			rightOfHalfBottomHalf.SplitFactor = 0.5f;

			ViewInstance mapView = new ViewInstance();
			mapView.ViewType = 1;

			ViewInstance mapFilteredListView = new ViewInstance();
			mapFilteredListView.ViewType = 6;

			ViewInstance listview = new ViewInstance();
			listview.ViewType = 7;

			ViewInstance barChart1 = new ViewInstance();
			barChart1.ViewType = 4;
			ViewInstance barChart2 = new ViewInstance();
			barChart2.ViewType = 5;

			// build up hierarchy
			Root.AddChild(sceneTreeView);
			Root.AddChild(rightHalf);
			
			rightHalf.AddChild(rightHalfTop);
			rightHalf.AddChild(rightHalfBottom);

			rightHalfTop.AddChild(mapView);
			rightHalfTop.AddChild(mapFilteredListView);

			rightHalfBottom.AddChild(listview);
			rightHalfBottom.AddChild(rightOfHalfBottomHalf);

			rightOfHalfBottomHalf.AddChild(barChart1);
			rightOfHalfBottomHalf.AddChild(barChart2);

			// Writes svlayout.xml in the working directory, replacing any existing file.
			TextWriter writer = new StreamWriter("svlayout.xml");
			// The serializer is typed to the abstract base; the XmlInclude attributes cover the
			// subclasses.
			XmlSerializer x = new XmlSerializer(typeof(LayoutComponent));
			x.Serialize(writer, Root);
			writer.Close();
		}

		/// <summary>
		/// Order: create every control, attach children, add the root to the container, then end
		/// initialisation so splitters lay out inside the final hierarchy.
		/// </summary>
		public void CreateHierarchy(Control container, Scene scene, MainController controller)
		{
			// construct components
			Root.DoHierarchical(this, delegate(LayoutComponent c)
			{
				c.Instantiate(this, controller, scene);
			});

			Root.AddChildren();
			container.Controls.Add(Root.control);
			Root.DoHierarchical(this, delegate(LayoutComponent c)
			{
				c.EndCreateView(this, controller, scene);
			});
		}

		/// <summary>
		/// The view controller must be registered; the old view is unregistered, detached and
		/// disposed before the same component builds its replacement in the same slot.
		/// </summary>
		public void ChangeView(MainController controller, IViewController viewController, int viewType)
		{
			var component = ControllerToComponentMap[viewController];
			controller.UnregisterView(viewController);
			component.control.Parent.Controls.Remove(component.control);
			component.control.Dispose();
			// The disposed control still serves as a dictionary key, so its entry can be removed
			// after Dispose.
			ControlToComponentMap.Remove(component.control);
			ControllerToComponentMap.Remove(viewController);

			((ViewInstance)component).ViewType = viewType;
			// Instantiate registers the new view with the controller and fills both maps through
			// CreateView.
			component.Instantiate(this, controller, controller.Scene);
			component.Parent.AddSingleChildControl(component);
			component.EndCreateView(this, controller, controller.Scene);
			
			ControlToComponentMap[component.control] = component;
			viewController = (IViewController)component.control;
			ControllerToComponentMap[viewController] = component;
		}
	}
}
