/*
 * Feeds a Scene through the SceneTest helpers and checks playback and the test analysis. Moving
 * the controller to a frame restores each streamable's status and entity state as of that frame.
 * Deleting history before a frame keeps whatever was in effect there. AnalyzeAllTests finds tests
 * that run from a 1024 marker to a 2048 marker and reports counts and stream times for each one.
 * Events land in the present frame at the time of the call, so their order relative to NextFrames
 * decides the frame they belong to.
 */
using System.Linq;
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

            // Record sets LOADREQUESTED at 2, LOADED at 4 and NOTLOADED at 6, so frame 5 shows the
            // frame 4 status; the entity's loaded state follows the same frames.
            Controller.SetToFrame(2, true);
            Assert.Equal(Streamable.Status.LOADREQUESTED, rock.CurrentStatus);
            Assert.Equal(Streamable.Status.LOADREQUESTED, EntityOf(Scene).CurrentState.LoadedState);

            Controller.SetToFrame(5, true);
            Assert.Equal(Streamable.Status.LOADED, rock.CurrentStatus);
            Assert.Equal(Streamable.Status.LOADED, EntityOf(Scene).CurrentState.LoadedState);
        }

        [Fact]
        public void MapDataEntityPlacedAgainAfterDeleteGetsItsModel()
        {
            Record();
            Streamable rock = Scene.GetStreamable(Rock);
            // Record ends at frame 6, so the delete lands there and the new placement at frame 7.
            Scene.DeleteEntity(EntityId);
            NextFrames(1);

            Scene.AddMapDataEntity(SubCell, EntityId, Rock, new Box16 { BoxMin = new Vector16(1f, 1f, 1f), BoxMax = new Vector16(2f, 2f, 2f) },
                0, 77, 0, 0, Vector16.Zero, 1f, 50f, -1);
            // The status change comes after the entity is placed again, and the new present entity
            // state must still pick it up through the same streamable object.
            Scene.AddStatusChange(Rock, (int)Streamable.Status.LOADED);

            Entity.NewState placed = EntityOf(Scene).NewHistory.PresentState;
            Assert.Same(rock, placed.Streamable);
            Assert.Equal(Streamable.Status.LOADED, placed.LoadedState);
        }

        [Fact]
        public void UnrequestWhileLookingBackMarksTheRequestsOfTheFrameBeforeThePresentOne()
        {
            Record();
            // The request lands at frame 7, and the present frame becomes 8 before the controller
            // looks back at frame 3.
            NextFrames(1);
            Scene.AddRequest(Rock, 0, 1f, 1f, "near");
            NextFrames(1);
            Controller.SetToFrame(3, true);

            Scene.AddUnrequest(Rock, "far", -1, 0f);

            // The request marked is the one at frame 7, the frame before the present frame 8, not
            // one from the frame in view; masking with DOOMED ignores any other flags.
            Assert.Equal(Request.DOOMED, Scene.GetFrame(7).requests.Single().Flags & Request.DOOMED);
            Assert.Equal(0, Scene.GetFrame(2).requests.Single().Flags & Request.DOOMED);
        }

        [Fact]
        public void DeletePriorHistoryKeepsTheStateInEffect()
        {
            Record();
            Streamable rock = Scene.GetStreamable(Rock);

            // Before the delete the statuses changed at 2, 4 and 6, and the frame 4 state is still
            // in effect at frame 5, so it survives the deletion.
            Scene.DeletePriorHistory(5);
            Controller.SetToFrame(5, true);

            Assert.Equal("4:LOADED 6:NOTLOADED", StatusHistory(rock));
            Assert.Equal(Streamable.Status.LOADED, rock.CurrentStatus);
        }

        [Fact]
        public void DeletePriorHistoryLeavesEarlierFramesWithTheEntityNotPresent()
        {
            // The entity appears at frame 3; the history before frame 4 is deleted.
            PlaceRockAtFrame3();
            // Moves the present frame to 7 so that frame 4 lies inside the recorded range.
            NextFrames(4);
            Controller.SetToFrame(4, true);

            Scene.DeletePriorHistory(4);
            // At frame 2 the kept history has no state for the entity, so it reads as deleted with
            // a position box of short.MinValue; returning to frame 4 brings back its streamable.
            Controller.SetToFrame(2, true);

            Entity entity = EntityOf(Scene);
            Assert.True(entity.CurrentState.IsDeleted());
            Assert.Equal(short.MinValue, entity.PositionHistory.CurrentState.BoxMin.iX);
            Controller.SetToFrame(4, true);
            Assert.Same(Scene.GetStreamable(Rock), entity.Streamable);
        }

        [Fact]
        public void AnalyzeAllTestsReportsAMarkedTest()
        {
            Record();

            string report = Scene.AnalyzeAllTests(new ProgressView("t", Scene.FrameCount));

            Assert.Contains("MyTest", report);
        }

        [Theory]
        [InlineData(4, 0)]
        [InlineData(6, 1)]
        public void AnalyzeAllTestsCountsAnArchetypeLoadedWhileItsEntityIsNotVisibleAsUnused(int visibleFrame, int unused)
        {
            // Placed at frame 3, loaded at frame 5, visible from visibleFrame; the test runs 4 to 8.
            PlaceRockAtFrame3();
            // Each pass advances the present frame to the loop's frame. Markers at 4 and 8 bound
            // the test, and the rock is requested and loaded at 5. With visibility from frame 4 it
            // is already visible when loaded, giving 0 unused; with visibility from frame 6 it is
            // loaded a frame early, giving 1 unused.
            for (int frame = 4; frame <= 9; frame++)
            {
                NextFrames(1);
                if (frame == visibleFrame)
                    Scene.UpdateVisFlags(EntityId, Scene.VisFlagsDef.GbufFlag, 0);
                if (frame == 4 || frame == 8)
                    Scene.AddMarker(frame == 4 ? 1024 : 2048);
                if (frame == 5)
                {
                    Scene.AddRequest(Rock, 0, 1f, 1f, "near");
                    Scene.AddStatusChange(Rock, (int)Streamable.Status.LOADED);
                }
            }

            string report = Scene.AnalyzeAllTests(new ProgressView("t", Scene.FrameCount));

            Assert.Contains("Total Unused Archetypes\t" + unused + "\t", report);
        }

        [Fact]
        public void AnalyzeAllTestsCountsTheReloadOfAStreamableLoadedBeforeTheTest()
        {
            Record();
            // Starts a second test at frame 6, the frame in which Record unloads the rock.
            Scene.AddMarker(1024);
            NextFrames(1);
            Scene.AddStatusChange(Rock, (int)Streamable.Status.LOADED);
            Scene.MissingLod(EntityId, false);
            Scene.DeleteEntity(EntityId);
            NextFrames(1);
            Scene.AddMarker(2048);
            NextFrames(1);

            string report = Scene.AnalyzeAllTests(new ProgressView("t", Scene.FrameCount));

            // The second test: loaded at 4, unloaded at 6 when it starts, loaded again at 7; the
            // entity reported with a missing LOD is deleted in the same frame.
            Assert.Contains("Total Double Loads\t0\t1\t", report);
        }

        [Fact]
        public void AnalyzeAllTestsReportsATestStartingRightAfterTheLastOne()
        {
            // Markers land at frames 2, 5, 6 and 10, so the second test starts one frame after the
            // first ends and both ranges must be reported.
            NextFrames(2);
            Scene.AddMarker(1024);
            NextFrames(3);
            Scene.AddMarker(2048);
            NextFrames(1);
            Scene.AddMarker(1024);
            NextFrames(4);
            Scene.AddMarker(2048);
            NextFrames(1);

            string report = Scene.AnalyzeAllTests(new ProgressView("t", Scene.FrameCount));

            Assert.Contains("2 - 5", report);
            Assert.Contains("6 - 10", report);
        }

        [Fact]
        public void AnalyzeAllTestsSumsTheStreamTimeOfEachModule()
        {
            // The rock is read twice for one request; only the second read has a load time. A
            // file of no module is read after it, the device's last event.
            Scene.RegisterModule(0, "models");
            Scene.RegisterModule(2, "maps");
            Scene.RegisterDevice(0, "disc");
            Scene.RegisterObject(Rock, Scene.GetModule(0), Pooled("rock.mdl"), 10, 20, 30, -1);
            // The test runs from the start marker at frame 2 to the end marker at frame 4, and
            // every read is issued and finished inside it.
            NextFrames(2);
            Scene.AddMarker(1024);
            Scene.AddRequest(Rock, 0, 1f, 1f, "near");
            Scene.AddIssueRequest(1f, Rock, 0, 1, 100, 0);
            Scene.AddProcessRequest(1.5f, 0, 1);
            Scene.AddIssueRequest(2f, Rock, 0, 2, 100, 0);
            NextFrames(1);
            Scene.AddProcessRequest(2.5f, 0, 2);
            Scene.AddFinishRequest(3f, 0, 2);
            Scene.AddStreamerRead(3.2f, 0, 7, "pack.rpf", 100);
            Scene.AddProcessRequest(3.2f, 0, 7);
            Scene.AddFinishRequest(3.5f, 0, 7);
            NextFrames(1);
            Scene.AddMarker(2048);
            NextFrames(1);

            string report = Scene.AnalyzeAllTests(new ProgressView("t", Scene.FrameCount));

            // Module 1 is not registered: the report leaves it out and names module 2.
            Assert.Contains("disc models Stream Time\t1.50\t", report);
            // Nothing is read from the maps module, so its stream time is zero.
            Assert.Contains("disc maps Stream Time\t0.00\t", report);
        }

        [Fact]
        public void UpdateEntityTakesAKnownEntityOffItsStreamable()
        {
            PlaceRockAtFrame3();
            NextFrames(1);

            // A null streamable on an entity that already exists detaches it: its present state
            // loses the streamable and the rock no longer lists it.
            Scene.UpdateEntity(EntityId, null, 0, 0, Vector16.Zero, new Vector16(2f, 2f, 2f), 0, Vector16.Zero, 1f, 10f, -1);

            Assert.Null(EntityOf(Scene).NewHistory.PresentState.Streamable);
            Assert.Empty(Scene.GetStreamable(Rock).Entities);
        }

        [Fact]
        public void AnalyzeAllTestsWithoutMarkersFindsNone()
        {
            NextFrames(3);

            // With no start marker the report is only this message, not an empty table.
            Assert.Equal("No tests found", Scene.AnalyzeAllTests(new ProgressView("t", Scene.FrameCount)));
        }
    }
}
