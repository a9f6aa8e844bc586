using System;
using System.IO;
using System.Linq;
using StreamingVisualize.Controller;
using StreamingVisualize.Model;
using StreamingVisualize.View;
using Xunit;

// The windows share one layout file and the forms of one message loop, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StreamingVisualize.Tests
{
    /// <summary>
    /// A scene with its controller, fed the way the live receiver feeds it, and a folder for
    /// capture files. Disposing ends the scene's playback thread and removes the folder.
    /// </summary>
    public abstract class SceneTest : IDisposable
    {
        protected const int Rock = 10;
        protected const int Cell = 20;
        protected const int SubCell = 21;
        protected const int EntityId = 5;

        protected readonly Scene Scene = new Scene();
        protected readonly MainController Controller;
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        protected SceneTest()
        {
            Controller = new MainController { Scene = Scene };
            Scene.controller = Controller;
            Directory.CreateDirectory(Folder);
        }

        public void Dispose()
        {
            Scene.Playback.Terminate();
            Directory.Delete(Folder, true);
        }

        /// <summary>
        /// Frames 0 to 6. The rock model, placed as an entity of the sub cell (a child of the
        /// cell), is requested at frame 2 (test start marker "MyTest"), loaded at 4 (test end
        /// marker, camera set) and unloaded at 6.
        /// </summary>
        protected void Record()
        {
            Box box = new Box { BoxMin = new Vector(), BoxMax = new Vector { X = 8, Y = 8, Z = 8 } };
            Box16 entityBox = new Box16
            {
                BoxMin = new Vector16(1f, 1f, 1f),
                BoxMax = new Vector16(2f, 2f, 2f)
            };
            Scene.SetClientInfo("Debug", "PC", "127.0.0.1", "");
            Scene.SetExtraClientInfo("1.2", "assets");
            Scene.RegisterModule(0, "models");
            Scene.RegisterModule(1, "maps");
            Scene.RegisterObject(Rock, Scene.GetModule(0), Pooled("rock.mdl"), 10, 20, 30, -1);
            Scene.RegisterObject(Cell, Scene.GetModule(1), Pooled("cell.map"), 10, 20, 30, -1);
            Scene.RegisterObject(SubCell, Scene.GetModule(1), Pooled("subcell.map"), 10, 20, 30, -1);
            Scene.RegisterMapData(Cell, 1, box, box, -1);
            Scene.RegisterMapData(SubCell, 2, box, box, Cell);
            Scene.InstantiateMapData(2);
            Scene.AddMapDataEntity(SubCell, EntityId, Rock, entityBox, 0, 77, 0, 0, Vector16.Zero, 1f, 50f, -1);
            NextFrames(2);
            Scene.AddMarker(1024);
            Scene.SetMarkerText(0f, "MyTest");
            Scene.AddRequest(Rock, 0, 1f, 1f, "near");
            Scene.AddStatusChange(Rock, (int)Streamable.Status.LOADREQUESTED);
            NextFrames(2);
            Scene.AddStatusChange(Rock, (int)Streamable.Status.LOADED);
            Scene.AddMarker(2048);
            Scene.GetPresentFrame().CamPos = new Vector { X = 1, Y = 2, Z = 3 };
            NextFrames(2);
            Scene.AddStatusChange(Rock, (int)Streamable.Status.NOTLOADED);
        }

        /// <summary>
        /// Frames 0 to 3, with the rock model placed as an entity at frame 3.
        /// </summary>
        protected void PlaceRockAtFrame3()
        {
            Scene.RegisterModule(0, "models");
            Scene.RegisterObject(Rock, Scene.GetModule(0), Pooled("rock.mdl"), 10, 20, 30, -1);
            NextFrames(3);
            Scene.AddEntity(EntityId, Scene.GetStreamable(Rock), Vector16.Zero, new Vector16(2f, 2f, 2f), 0, null, 0, 0, 0, Vector16.Zero, 1f, 10f, -1);
        }

        protected void NextFrames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Scene.BeginNewFrame();
                Scene.MarkNewFrame(Scene.PresentFrameNumber);
            }
        }

        protected string Pooled(string name)
        {
            return Scene.StringPool.GetString(name);
        }

        protected string SavedCapture()
        {
            string path = Path.Combine(Folder, "capture.svz");
            Assert.True(FlexibleClient.SaveCapture(Scene, path, new ProgressView("t", 10)));
            return path;
        }

        protected static Entity EntityOf(Scene scene)
        {
            return scene.CurrentFrame.EntityMap[EntityId];
        }

        /// <summary>
        /// The status history as "frame:STATUS" pairs.
        /// </summary>
        protected static string StatusHistory(Streamable streamable)
        {
            return string.Join(" ", Enumerable.Range(0, streamable.History.StateCount)
                .Select(i => streamable.History.GetStateByIndex(i))
                .Select(s => s.Frame + ":" + s.Status));
        }
    }
}
