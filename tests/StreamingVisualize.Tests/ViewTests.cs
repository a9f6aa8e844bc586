/*
 * Checks that views react to input and frame changes. A click on the timeline selects a frame, and
 * the dependency view rebuilds its tree at a new frame. A view swapped in by ChangeViewItem starts
 * at the current frame, and a click in the entity view picks a cullbox in cullbox selection mode.
 * The nested subclasses call the protected mouse handlers directly, so clicks are fed without a
 * real mouse.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using StreamingVisualize.Model;
using StreamingVisualize.View;
using Xunit;

namespace StreamingVisualize.Tests
{
    public class ViewTests : SceneTest
    {
        private class ClickableEntityView : EntityView
        {
            /// <summary>
            /// Sends a move, a press and a release at one point, the events of a left click without
            /// dragging.
            /// </summary>
            public void Click(int x, int y)
            {
                MouseEventArgs mouse = new MouseEventArgs(MouseButtons.Left, 1, x, y, 0);
                OnMouseMove(mouse);
                OnMouseDown(mouse);
                OnMouseUp(mouse);
            }
        }

        private class ClickableTimeline : StreamingTimeline
        {
            /// <summary>
            /// The timeline is given only a press and a release, with no move.
            /// </summary>
            public void Click(int x, int y)
            {
                MouseEventArgs mouse = new MouseEventArgs(MouseButtons.Left, 1, x, y, 0);
                OnMouseDown(mouse);
                OnMouseUp(mouse);
            }
        }

        /// <summary>
        /// Searches depth first through submenus for an exact text match, ampersand included, and
        /// returns the first match or null.
        /// </summary>
        private static MenuItem FindMenuItem(Menu menu, string text)
        {
            foreach (MenuItem item in menu.MenuItems)
            {
                MenuItem found = item.Text == text ? item : FindMenuItem(item, text);
                if (found != null)
                    return found;
            }
            return null;
        }

        [Fact]
        public void TimelineClickSelectsTheFrameUnderTheMouse()
        {
            // Frame i starts at i * 10 ms; at 0.2 ms a pixel, x = 125 is 25 ms, inside frame 2.
            NextFrames(5);
            for (int i = 0; i < Scene.FrameCount; i++)
                Scene.GetFrame(i).Time = i * 0.01f;
            ClickableTimeline view = new ClickableTimeline();
            // The view is registered with both the scene and the controller, so the controller's
            // frame change reaches the scene's current frame.
            view.Register(Controller, Scene);
            Controller.RegisterView(view);

            view.Click(125, 10);

            Assert.Equal(2, Scene.CurrentFrameNumber);
        }

        [Fact]
        public void DependencyViewShowsTheTreeOfTheSelectedStreamableAtTheFrame()
        {
            // The rock needs the sub cell; it is registered again under a new name at frame 7.
            Record();
            DependencyView view = new DependencyView();
            view.Register(Controller, Scene);
            Controller.RegisterView(view);
            Controller.OnSelectStreamable(Scene.GetStreamable(Rock), true);
            Control tree = view.Controls[0];
            Control rockLabel = tree.Controls[0];
            // The tree holds two controls: the rock and the sub cell it depends on.
            Assert.Equal(2, tree.Controls.Count);

            NextFrames(1);
            Scene.RegisterObject(Rock, Scene.GetModule(0), Pooled("rock_hd.mdl"), 10, 20, 30, -1);
            Controller.SetToFrame(7, true);

            Assert.Equal(2, tree.Controls.Count);
            // The count is unchanged but the old rock label is disposed, so moving to frame 7
            // rebuilt the tree instead of reusing its controls.
            Assert.True(rockLabel.IsDisposed);
        }

        [Fact]
        public void ChangeViewShowsTheNewViewAtTheCurrentFrame()
        {
            Record();
            // The saved capture opens in a new client with its own scene and controller, which the
            // finally block closes even when an assert fails.
            FlexibleClient client = FlexibleClient.OpenCapture(SavedCapture());
            try
            {
                client.Controller.SetToFrame(4, true);

                // Replaces the first view with menu item 1; the test expects the new view to be
                // last in Views and to be an entity view.
                client.Controller.ChangeViewItem(client.Controller.Views[0], 1);

                EntityView view = (EntityView)client.Controller.Views.Last();
                // The new view must show frame 4 of the opened scene, the frame the controller was
                // on before the swap.
                Assert.Same(client.Scene.GetFrame(4), view.Frame);
            }
            finally
            {
                client.Close();
            }
        }

        [Fact]
        public void EntityViewClickSelectsTheCullboxInCullboxSelectionMode()
        {
            Record();
            // The extents reach 40 units each way around the origin in X and Y.
            Box extents = new Box { BoxMin = new Vector { X = -40, Y = -40 }, BoxMax = new Vector { X = 40, Y = 40, Z = 10 } };
            Scene.AddCullbox("hall", extents, new List<int>());
            ClickableEntityView view = new ClickableEntityView { Dock = DockStyle.Fill };
            // Showing the form gives the docked view a real size, so Width and Height are not zero
            // at the click.
            using (Form form = new Form())
            {
                form.Controls.Add(view);
                view.Register(Controller, Scene);
                form.Show();
                view.SetToFrame(6);
                view.Refresh();
                // Cullboxes must be shown before selection mode has anything to pick; the menu
                // texts must match exactly.
                FindMenuItem(view.ContextMenu, "Show &Cullboxes").PerformClick();
                FindMenuItem(view.ContextMenu, "Cullbox Selection Mode").PerformClick();

                view.Click(view.Width / 2, view.Height / 2);

                // selectedCullbox is private and is read by reflection, so renaming the field
                // breaks this test.
                object selected = typeof(EntityView).GetField("selectedCullbox", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(view);
                Assert.Same(Scene.Cullboxes.Single(), selected);
            }
        }
    }
}
