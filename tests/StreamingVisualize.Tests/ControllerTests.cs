/*
 * Checks MainController on a recorded scene: Undo and Redo of frame jumps, and name and module
 * filters marking the streamables outside them as Filtered. The filter tests follow ApplyFilter's
 * order: set the filter field, call Update, then tell the controller.
 */
using StreamingVisualize.Model;
using Xunit;

namespace StreamingVisualize.Tests
{
    public class ControllerTests : SceneTest
    {
        [Fact]
        public void UndoGoesBackAFrameAndRedoForward()
        {
            Record();
            // The two jumps make the history that Undo walks back: from frame 5 it returns to
            // frame 2, and Redo goes forward to 5 again.
            Controller.SetToFrame(2, true);
            Controller.SetToFrame(5, true);

            Controller.Undo();
            Assert.Equal(2, Scene.CurrentFrameNumber);

            Controller.Redo();
            Assert.Equal(5, Scene.CurrentFrameNumber);
        }

        [Fact]
        public void NameFilterMarksOtherStreamablesFiltered()
        {
            Record();
            // The anchored pattern matches only names that begin with "rock".
            Scene.Filter.ResourceNamePattern = "^rock";
            Scene.Filter.Update();
            Controller.OnFilterChanged();

            Assert.False(Scene.GetStreamable(Rock).Filtered);
            Assert.True(Scene.GetStreamable(Cell).Filtered);
        }

        [Fact]
        public void ModuleFilterMarksOtherStreamablesFiltered()
        {
            Record();
            // Rock, outside module 1, must be filtered, and Cell must not.
            Scene.Filter.Module = Scene.GetModule(1);
            Scene.Filter.Update();
            Controller.OnFilterChanged();

            Assert.True(Scene.GetStreamable(Rock).Filtered);
            Assert.False(Scene.GetStreamable(Cell).Filtered);
        }
    }
}
