using StreamingVisualize.Model;
using StreamingVisualize.View;
using Xunit;

namespace StreamingVisualize.Tests
{
    public class RecordingTests : SceneTest
    {
        [Fact]
        public void SetToFrameShowsStatusAndEntityStateOfThatFrame()
        {
            Record();
            Streamable rock = Scene.GetStreamable(Rock);

            Controller.SetToFrame(2, true);
            Assert.Equal(Streamable.Status.LOADREQUESTED, rock.CurrentStatus);
            Assert.Equal(Streamable.Status.LOADREQUESTED, EntityOf(Scene).CurrentState.LoadedState);

            Controller.SetToFrame(5, true);
            Assert.Equal(Streamable.Status.LOADED, rock.CurrentStatus);
            Assert.Equal(Streamable.Status.LOADED, EntityOf(Scene).CurrentState.LoadedState);
        }

        [Fact]
        public void DeletePriorHistoryKeepsTheStateInEffect()
        {
            Record();
            Streamable rock = Scene.GetStreamable(Rock);

            Scene.DeletePriorHistory(5);
            Controller.SetToFrame(5, true);

            Assert.Equal("4:LOADED 6:NOTLOADED", StatusHistory(rock));
            Assert.Equal(Streamable.Status.LOADED, rock.CurrentStatus);
        }

        [Fact]
        public void AnalyzeAllTestsReportsAMarkedTest()
        {
            Record();

            string report = Scene.AnalyzeAllTests(new ProgressView("t", Scene.FrameCount));

            Assert.Contains("MyTest", report);
        }

        [Fact]
        public void AnalyzeAllTestsWithoutMarkersFindsNone()
        {
            NextFrames(3);

            Assert.Equal("No tests found", Scene.AnalyzeAllTests(new ProgressView("t", Scene.FrameCount)));
        }
    }
}
