/*
 * Builds the main window's panes from a tree of layout nodes, with split containers as inner nodes
 * and view controls as leaves. CreateDefaultLayout builds a fixed tree and writes it as XML.
 * CreateHierarchy then creates every node's control top-down, nests the controls, attaches the
 * root to a container, and finishes each split container only after its children are in place. Two
 * maps from each created view control and its IViewController to its leaf node let UnregisterAll
 * reach every live view. They also let ChangeView swap one leaf's view in place while the rest of
 * the tree stays.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml.Serialization;
using StreamingVisualize.Model;
using StreamingVisualize.Controller;

namespace StreamingVisualize.View.Components
{
    public class ViewLayoutManager
    {
        /// <summary>
        /// Base node of the layout tree. XmlInclude lets a serializer typed to this base class
        /// write the derived node types. control and Parent are skipped, so only Children and the
        /// derived fields are stored.
        /// </summary>
        [XmlInclude(typeof(ViewInstance))]
        [XmlInclude(typeof(Splitter))]
        [Serializable]
        public abstract class LayoutComponent
        {
            [XmlIgnore]
            public Control control;

            [XmlIgnore]
            public LayoutComponent Parent = null;

            protected abstract Control CreateView(ViewLayoutManager manager, MainController controller, Scene scene);
            public abstract void EndCreateView(ViewLayoutManager manager, MainController controller, Scene scene);
            public List<LayoutComponent> Children = new List<LayoutComponent>();

            public LayoutComponent()
            {
            }

            /// <summary>
            /// Runs action on this node before its children (pre-order), so every parent is handled
            /// before its descendants.
            /// </summary>
            public void DoHierarchical(ViewLayoutManager manager, Action<LayoutComponent> action)
            {                 
                action(this);
                foreach (LayoutComponent child in Children)
                {
                    child.DoHierarchical(manager, action);
                }
            }

            /// <summary>
            /// Sets the back link that ChangeView relies on; nodes put straight into Children get
            /// no Parent.
            /// </summary>
            public void AddChild(LayoutComponent child)
            {
                child.Parent = this;
                Children.Add(child);
            }

            /// <summary>
            /// Post-order: all children first, then this node.
            /// </summary>
            public void DoHierarchicalTail(ViewLayoutManager manager, Action<LayoutComponent> action)
            {
                foreach (LayoutComponent child in Children)
                {
                    child.DoHierarchicalTail(manager, action);
                }
                action(this);
            }

            /// <summary>
            /// index is the child's position in Children; the base adds every child to control's
            /// Controls, and Splitter overrides this to pick a panel.
            /// </summary>
            virtual protected void AddChild(int index, Control child)
            {
                control.Controls.Add(child);
            }

            /// <summary>
            /// Needs every node's control already created by Instantiate; it nests each child's
            /// control, then recurses into that child.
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
            /// Re-adds one child's control at its original index, so a swapped view lands in the
            /// same splitter panel; it does nothing if component is not a direct child.
            /// </summary>
            public void AddSingleChildControl(LayoutComponent component)
            {
                for (int i = 0; i < Children.Count; i++)
                {
                    if (Children[i] == component)
                    {
                        AddChild(i, Children[i].control);
                        break;
                    }
                }
            }

            /// <summary>
            /// Replaces control with a newly created one on each call; the previous control is not
            /// detached here.
            /// </summary>
            public void Instantiate(ViewLayoutManager manager, MainController controller, Scene scene)
            {                
                control = CreateView(manager, controller, scene);
            }

        }

        [Serializable]
        public class ViewInstance : LayoutComponent
        {                        
            /// <summary>
            /// Index passed to ViewDefinition.GetDefinition; ChangeView overwrites it.
            /// </summary>
            public int ViewType;            

            public ViewInstance()
            {
            }

            /// <summary>
            /// ViewType picks the definition. The created control must implement IViewController or
            /// the cast throws. It is registered with the view and with the controller, then
            /// recorded in both manager maps so it can later be unregistered or swapped.
            /// </summary>
            protected override Control CreateView(ViewLayoutManager manager, MainController controller, Scene scene)
            {
                ViewDefinition viewDefinition = ViewDefinition.GetDefinition(ViewType);

                Control newControl = viewDefinition.CreateViewCb();                                
                newControl.Dock = DockStyle.Fill;
                newControl.Location = new System.Drawing.Point(0, 0);
                newControl.AutoSize = true;

                IViewController viewController = (IViewController)newControl;
                viewController.Register(controller, scene);
                controller.RegisterView(viewController);

                manager.ControlToComponentMap[newControl] = this;
                manager.ControllerToComponentMap[viewController] = this;

                return newControl;
            }

            public override void EndCreateView(ViewLayoutManager manager, MainController controller, Scene scene)
            {                
            }
        }

        [Serializable]
        public class Splitter : LayoutComponent
        {
            public enum OrientationType
            {
                HORIZONTAL,
                VERTICAL
            }

            /// <summary>
            /// Fraction of the container's height (horizontal) or width (vertical) given to the
            /// first panel; e.g. 0.2 on a container 500 pixels tall puts the splitter at 100.
            /// </summary>
            public float SplitFactor;
            public OrientationType Orientation;

            protected override Control CreateView(ViewLayoutManager manager, MainController controller, Scene scene)
            {
                SplitContainer splitterContainer = new SplitContainer();

                splitterContainer.Dock = DockStyle.Fill;
                splitterContainer.Location = new System.Drawing.Point(-2, 0);
                // In WinForms, Horizontal stacks the panels top and bottom, which is why the
                // height is the dimension SplitFactor scales.
                splitterContainer.Orientation = Orientation == OrientationType.VERTICAL ? System.Windows.Forms.Orientation.Vertical : System.Windows.Forms.Orientation.Horizontal;
                splitterContainer.BorderStyle = BorderStyle.Fixed3D;
                float height = Orientation == OrientationType.HORIZONTAL ? splitterContainer.Height : splitterContainer.Width;
                // Uses the container's size at creation, before docking has sized it to its
                // parent.
                splitterContainer.SplitterDistance = (int)((height) * SplitFactor);
                // Init and layout stay suspended until EndCreateView, after the children have been
                // added.
                splitterContainer.BeginInit();
                splitterContainer.SuspendLayout();

                return splitterContainer;
            }

            /// <summary>
            /// Must follow CreateView and the adding of children; it completes the BeginInit and
            /// SuspendLayout begun there.
            /// </summary>
            public override void EndCreateView(ViewLayoutManager manager, MainController controller, Scene scene)
            {
                SplitContainer splitterContainer = (SplitContainer)control;

                splitterContainer.EndInit();
                splitterContainer.ResumeLayout(false);
                splitterContainer.PerformLayout();   
            }

            /// <summary>
            /// The first child goes to Panel1; every other index, including any third child, goes
            /// to Panel2.
            /// </summary>
            protected override void AddChild(int index, Control child)
            {
                SplitContainer splitterContainer = (SplitContainer)control;
                if (index == 0)
                {
                    splitterContainer.Panel1.Controls.Add(child);
                }
                else
                {
                    splitterContainer.Panel2.Controls.Add(child);
                }
            }
        }

        /// <summary>
        /// Filled by ViewInstance.CreateView and kept current by ChangeView; both maps hold only
        /// leaf views.
        /// </summary>
        private Dictionary<Control, LayoutComponent> ControlToComponentMap = new Dictionary<Control, LayoutComponent>();
        private Dictionary<IViewController, LayoutComponent> ControllerToComponentMap = new Dictionary<IViewController, LayoutComponent>();

        /// <summary>
        /// Set only by CreateDefaultLayout, which must run before CreateHierarchy.
        /// </summary>
        private LayoutComponent Root;

        // Unregister all currently active views from the controller
        public void UnregisterAll(MainController controller)
        {
            // The maps are not cleared, so the views stay recorded after unregistering.
            foreach (IViewController viewController in ControllerToComponentMap.Keys)
            {
                controller.UnregisterView(viewController);
            }
        }

        /// <summary>
        /// Tree: a horizontal root at 0.2 with view type 0 on top and a vertical half split below.
        /// Its left half stacks types 1 and 2; its right half stacks type 1 over a vertical half
        /// split of types 0 and 2.
        /// </summary>
        public void CreateDefaultLayout()
        {
            Root = new Splitter();
            ((Splitter)Root).Orientation = Splitter.OrientationType.HORIZONTAL;
            ((Splitter)Root).SplitFactor = 0.2f;

            ViewInstance topTimeline = new ViewInstance();
            topTimeline.ViewType = 0;

            Splitter vSplitter = new Splitter();
            vSplitter.Orientation = Splitter.OrientationType.VERTICAL;
            vSplitter.SplitFactor = 0.5f;

            Splitter leftSplitter = new Splitter();
            leftSplitter.Orientation = Splitter.OrientationType.HORIZONTAL;
            leftSplitter.SplitFactor = 0.5f;
            Splitter rightSplitter = new Splitter();
            rightSplitter.Orientation = Splitter.OrientationType.HORIZONTAL;
            rightSplitter.SplitFactor = 0.5f;

            Splitter lowerRightSplitter = new Splitter();
            lowerRightSplitter.Orientation = Splitter.OrientationType.VERTICAL;
            lowerRightSplitter.SplitFactor = 0.5f;
            
            ViewInstance leftEntityView = new ViewInstance();
            leftEntityView.ViewType = 1;
            ViewInstance leftDependencyView = new ViewInstance();
            leftDependencyView.ViewType = 2;

            ViewInstance rightEntityView = new ViewInstance();
            rightEntityView.ViewType = 1;
            ViewInstance lowerRightTimeline = new ViewInstance();
            lowerRightTimeline.ViewType = 0;

            ViewInstance lowerRightDependencyView = new ViewInstance();
            lowerRightDependencyView.ViewType = 2;

            Root.AddChild(topTimeline);
            Root.AddChild(vSplitter);
            vSplitter.AddChild(leftSplitter);
            vSplitter.AddChild(rightSplitter);
            leftSplitter.AddChild(leftEntityView);
            leftSplitter.AddChild(leftDependencyView);
            rightSplitter.AddChild(rightEntityView);
            rightSplitter.AddChild(lowerRightSplitter);
            lowerRightSplitter.AddChild(lowerRightTimeline);
            lowerRightSplitter.AddChild(lowerRightDependencyView);

            // Each call writes the default tree to svlayout.xml in the user's local application
            // data folder, replacing any earlier file.
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            Directory.CreateDirectory(folder);
            TextWriter textWriter = new StreamWriter(Path.Combine(folder, "svlayout.xml"));
            // The root is written through the base type, so each derived node is marked with its
            // type by way of the XmlInclude list.
            XmlSerializer serializer = new XmlSerializer(typeof(LayoutComponent));
            serializer.Serialize(textWriter, Root);
            textWriter.Close();

        }

        /// <summary>
        /// Order matters: all controls are created first because AddChildren reads each child's
        /// control. The root joins the container before EndCreateView resumes layout, so the
        /// splitters lay out inside their final parents.
        /// </summary>
        public void CreateHierarchy(Control container, Scene scene, MainController controller)
        {
            Root.DoHierarchical(this, (c) => c.Instantiate(this, controller, scene));
            Root.AddChildren();
            container.Controls.Add(Root.control);
            Root.DoHierarchical(this, (c) => c.EndCreateView(this, controller, scene));
       }

        /// <summary>
        /// Replaces the view shown by one leaf with a new view of type viewType in the same spot.
        /// viewController must have come from CreateView and still be mapped, or the lookup throws
        /// KeyNotFoundException, and the leaf must have a Parent.
        /// </summary>
        public void ChangeView(MainController controller, IViewController viewController, int viewType)
        {
            LayoutComponent component = ControllerToComponentMap[viewController];            

            // Unregister
            controller.UnregisterView(viewController);

            // Remove us from the parent
            Control parent = component.control.Parent;
            parent.Controls.Remove(component.control);
            
            // Destroy and remove from our internal map.
            component.control.Dispose();
            ControlToComponentMap.Remove(component.control);
            ControllerToComponentMap.Remove(viewController);


            // Now create the new control and put it in.
            ((ViewInstance)component).ViewType = viewType;
            // Creates a new control and re-adds it at the leaf's old index; EndCreateView does
            // nothing for a view.
            component.Instantiate(this, controller, controller.Scene);
            component.Parent.AddSingleChildControl(component);
            component.EndCreateView(this, controller, controller.Scene);
            // The new view starts at the frame the other views show.
            ((IViewController)component.control).SetToFrame(controller.Scene.CurrentFrameNumber);

            // The new control and its controller take the place of the removed entries in both
            // maps.
            ControlToComponentMap[component.control] = component;
            viewController = (IViewController)component.control;
            ControllerToComponentMap[viewController] = component;
        }
    }
}
