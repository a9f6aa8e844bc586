/*
 * Shows the dependency tree of one streamable at one frame, and redraws it when either the
 * selection or the frame changes. Register must run first, because it sets the scene, the starting
 * frame, the controller and the context menu. OnSelectStreamable and SetToFrame each update one of
 * the two inputs and then redraw through ShowTree.
 */
using System.Windows.Forms;
using StreamingVisualize.Controller;
using StreamingVisualize.Model;
using StreamingVisualize.View.Components;

namespace StreamingVisualize.View
{
    /// <summary>
    /// Shows the dependency tree of the selected streamable at the current frame.
    /// </summary>
    public class DependencyView : SVView
    {
        private StreamableDependencyControl DependencyControl = new StreamableDependencyControl();
        private ViewContextMenu viewContextMenu = new ViewContextMenu();
        private Scene Scene;
        private Streamable Streamable;
        private int FrameNumber;

        public DependencyView()
        {
            DependencyControl.Dock = DockStyle.Fill;
            Controls.Add(DependencyControl);
        }

        public override void Register(MainController controller, Scene scene)
        {
            this.Scene = scene;
            this.FrameNumber = scene.CurrentFrameNumber;
            DependencyControl.Controller = controller;
            DependencyControl.ContextMenu = viewContextMenu.CreateContextMenu(controller, this);
        }

        public override void OnSelectStreamable(Streamable streamable)
        {
            this.Streamable = streamable;
            ShowTree();
        }

        public override void SetToFrame(int frameNumber)
        {
            this.FrameNumber = frameNumber;
            ShowTree();
        }

        private void ShowTree()
        {
            // With nothing selected, or no identity state for the streamable at this frame, the
            // old tree is cleared instead of drawn.
            if (Streamable == null || Streamable.IdentityHistory.GetStateAt(FrameNumber) == null)
            {
                // Disposing a WinForms control removes it from its parent's Controls, so the count
                // drops each pass and the loop ends.
                while (DependencyControl.Controls.Count > 0)
                    DependencyControl.Controls[0].Dispose();
                return;
            }
            DependencyControl.SetStreamable(Streamable, FrameNumber, Scene, true);
        }
    }
}
