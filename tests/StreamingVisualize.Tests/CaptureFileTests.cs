/*
 * Checks the capture file round trip on a session recorded through the SceneTest base: the fields
 * read back, the window opened on a capture, the locks held during a save, a bad header and an
 * aborted save. Each loaded scene has its playback thread stopped, either directly in a finally
 * block or by closing the window.
 */
using System;
using System.IO;
using System.Threading;
using StreamingVisualize.Model;
using StreamingVisualize.View;
using Xunit;

namespace StreamingVisualize.Tests
{
    public class CaptureFileTests : SceneTest
    {
        [Fact]
        public void SavedCaptureLoadsBackTheRecording()
        {
            Record();
            Scene loaded = FlexibleClient.LoadCapture(SavedCapture());
            try
            {
                Assert.Equal("1.2", loaded.Version);
                Assert.Equal("assets", loaded.AssetType);
                Assert.Equal(7, loaded.FrameCount);
                // Frame 2's flags must read back as the two bits combined, 1 | 1024 = 1025.
                Assert.Equal(1 | 1024, loaded.GetFrame(2).Flags);
                Assert.Equal(new[] { 2, 4 }, loaded.Markers);
                Assert.Equal("MyTest", loaded.GetFrame(2).MarkerText);
                Assert.Equal(2f, loaded.GetFrame(4).CamPos.Y);

                Streamable rock = loaded.StreamableLookup["rock.mdl"];
                // The status history lists frame:status pairs in frame order, so the test checks
                // both the status changes and their order.
                Assert.Equal("0:NOTLOADED 2:LOADREQUESTED 4:LOADED 6:NOTLOADED", StatusHistory(rock));
                Entity.NewState placed = EntityOf(loaded).NewHistory.GetStateAt(4);
                Assert.Same(rock, placed.Streamable);
                Assert.Equal("subcell.map", placed.MapDataStreamable.CurrentName);
                Assert.Equal(Streamable.Status.LOADED, placed.LoadedState);

                Assert.Equal(Cell, loaded.MapDatas[SubCell].ParentStrIndex);
                Assert.Contains(loaded.MapDatas[SubCell], loaded.MapDatas[Cell].Children);
            }
            finally
            {
                loaded.Playback.Terminate();
            }
        }

        [Fact]
        public void OpenCaptureShowsTheSceneAtFrameZero()
        {
            Record();
            FlexibleClient client = FlexibleClient.OpenCapture(SavedCapture());
            try
            {
                Assert.Equal(6, client.Controller.Views.Count);
                Assert.Equal(0, client.Scene.CurrentFrameNumber);
                Assert.False(client.Scene.FollowMode);
            }
            finally
            {
                client.Close();
            }
        }

        [Fact]
        public void SaveLeavesTheLockOfTheViewsFree()
        {
            Record();
            ProgressView progress = new ProgressView("t", 10);
            bool saved = false;
            Thread saver = new Thread(() => saved = FlexibleClient.SaveCapture(Scene, Path.Combine(Folder, "capture.svz"), progress));
            // The save waits at the frames, which take this lock.
            lock (Scene.GetFrame(3).NeededList)
            {
                saver.Start();
                // Spins until the saver blocks, so the check below happens in the middle of the
                // save.
                while (saver.ThreadState != ThreadState.WaitSleepJoin)
                    Thread.Sleep(1);
                // TryEnter without a timeout returns at once; the lock is released again only if
                // it was taken.
                bool free = Monitor.TryEnter(Scene.LockObj);
                if (free)
                    Monitor.Exit(Scene.LockObj);
                Assert.True(free);
            }
            saver.Join();
            Assert.True(saved);
        }

        [Fact]
        public void LoadRefusesAFileWithABadHeader()
        {
            string path = Path.Combine(Folder, "bad.svz");
            File.WriteAllBytes(path, new byte[64]);

            Exception error = Assert.ThrowsAny<Exception>(() => FlexibleClient.LoadCapture(path));

            Assert.StartsWith("Bad file header", error.Message);
        }

        [Fact]
        public void AbortedSaveLeavesNoFile()
        {
            Record();
            string path = Path.Combine(Folder, "aborted.svz");
            ProgressView progress = new ProgressView("t", 10);
            // Aborted before the save starts, so SaveCapture returns false and leaves neither the
            // capture nor its temp file in the folder.
            progress.Abort();

            Assert.False(FlexibleClient.SaveCapture(Scene, path, progress));
            Assert.Empty(Directory.GetFiles(Folder));
        }
    }
}
