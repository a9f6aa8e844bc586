/*
 * Drives the live path end to end. A TcpClient plays the game and sends event lines to the main
 * window's listener on a free loopback port. The test waits, pumping messages, for the new
 * FlexibleClient and for the scene to take in the lines. Then it drops the connection, checks that
 * views are told, and saves and reloads the live scene. Dispose closes the main window and removes
 * the temp folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using StreamingVisualize.Controller;
using StreamingVisualize.Model;
using StreamingVisualize.View;
using Xunit;

namespace StreamingVisualize.Tests
{
    /// <summary>
    /// Sends event lines over a loopback connection to the main window's listener.
    /// </summary>
    public class LiveCaptureTests : IDisposable
    {
        /// <summary>
        /// Tab-separated event lines ending in "\n". The list includes an unknown event and an
        /// AddRequest whose first field is no number; the assertions expect both lines to be
        /// skipped. The last two lines are two reads on device 0 of one file.
        /// </summary>
        private const string Session =
            "SetClientInfo\tRelease\tStandIn\t127.0.0.1\t\n" +
            "SetExtraClientInfo\t1.0\tdemo\n" +
            "RegisterModule\t0\tmodels\n" +
            "RegisterDevice\t0\tdisk\n" +
            "RegisterEntityType\t0\tprop\t-16776961\t1\n" +
            "RegisterObject\t10\t0\trock.mdl\t100\t200\t300\t-1\n" +
            "NoSuchEvent\t1\t2\n" +
            "AddRequest\tnot a number\t0\t0.5\t1\tnear\n" +
            "AddRequest\t10\t4\t0.5\t1\tnear\n" +
            "AddStatusChange\t10\t2\n" +
            "AddEntity\t5\t10\t0\t0\t0\t40\t40\t8\t0\t-1\t0\t0\t0\t20\t20\t4\t5\t50\t0\n" +
            "BeginNewFrame\t0.25\t1\t2\t3\t0\t1\t0\t0\t0\t1\t1.2\t1.5\t500\t4\t5\t6\t1\t0\t0\n" +
            "AddStreamerRead\t0.3\t0\t7\tpack.rpf\t100\n" +
            "AddStreamerRead\t0.4\t0\t8\tpack.rpf\t100\n";

        private readonly MainFrame MainFrame = new MainFrame(new string[0]);
        /// <summary>
        /// A random folder under the temp path, created only just before the save; Dispose deletes
        /// it only if it exists.
        /// </summary>
        private readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        /// <summary>
        /// Records only whether OnConnectionLost was called.
        /// </summary>
        private class LostConnectionView : SVView
        {
            public bool ConnectionLost;

            public override void OnConnectionLost()
            {
                ConnectionLost = true;
            }
        }

        public void Dispose()
        {
            MainFrame.Close();
            if (Directory.Exists(Folder))
                Directory.Delete(Folder, true);
        }

        /// <summary>
        /// Polls for up to 10 seconds and pumps the message loop between polls, so work posted to
        /// this thread's windows can run. The final assertion re-checks the condition, so a timeout
        /// fails the test.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            DateTime end = DateTime.Now.AddSeconds(10);
            while (!condition() && DateTime.Now < end)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
            Assert.True(condition());
        }

        private FlexibleClient Connect(TcpClient game)
        {
            // A listener on port 0 gets a free port from the system; it is stopped at once so
            // MainFrame can listen on that number.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            MainFrame.Show();
            MainFrame.Listen(port);
            game.Connect(IPAddress.Loopback, port);
            FlexibleClient client = null;
            // The lambda stores the window it finds, so the loop's result is the FlexibleClient
            // the connection opened.
            WaitFor(() => (client = Application.OpenForms.OfType<FlexibleClient>().FirstOrDefault()) != null);
            return client;
        }

        [Fact]
        public void EventLinesEndUpInTheSceneAndTheSessionSaves()
        {
            using (TcpClient game = new TcpClient())
            {
                FlexibleClient client = Connect(game);
                Scene scene = client.Scene;
                LostConnectionView view = new LostConnectionView();
                client.Controller.RegisterView(view);

                byte[] bytes = Encoding.UTF8.GetBytes(Session);
                game.GetStream().Write(bytes, 0, bytes.Length);
                // Waits for the last effects of the session: a dummy streamable from the reads and
                // both reads recorded on device 0.
                WaitFor(() => scene.DummyStreamableFixupArray.Count > 0 && scene.GetDevice(0).DeviceEvents.Count == 2);

                // The unknown event and the line that does not convert are skipped.
                Streamable rock = scene.GetStreamable(10);
                Assert.Equal("rock.mdl", rock.CurrentName);
                Assert.Single(rock.Events, e => e.Action == RscEvent.ActionType.REQUEST);
                Assert.Equal(Streamable.Status.LOADREQUESTED, rock.CurrentStatus);
                // One BeginNewFrame line after frame 0 gives two frames, so FrameCount - 1 is 1.
                Assert.Equal(1, scene.FrameCount - 1);
                // The 2 and the 6 are the second of "1 2 3" and the third of "4 5 6" in the
                // BeginNewFrame line.
                Assert.Equal(2f, scene.GetFrame(1).CamPos.Y);
                Assert.Equal(6f, scene.GetFrame(1).StreamCamPos.Z);
                // Entity 5 and streamable 10 are the first two fields of the AddEntity line.
                Assert.Same(rock, scene.CurrentFrame.EntityMap[5].Streamable);
                // Both reads of the same file go to one dummy streamable.
                Assert.Single(scene.DummyStreamableFixupArray);

                // Closing the game's socket must lead the controller to call OnConnectionLost on
                // the registered view.
                game.Close();
                WaitFor(() => view.ConnectionLost);

                Directory.CreateDirectory(Folder);
                string path = Path.Combine(Folder, "live.svz");
                // A scene that was filled live and has lost its connection must still save, and
                // the dummy streamable for pack.rpf must load back in the dummy module.
                Assert.True(FlexibleClient.SaveCapture(scene, path, new ProgressView("t", 10)));
                Scene loaded = FlexibleClient.LoadCapture(path);
                loaded.Playback.Terminate();
                Assert.Equal("rock.mdl", loaded.GetStreamable(10).CurrentName);
                Assert.Same(loaded.DummyStreamableModule, loaded.StreamableLookup["pack.rpf"].Module);
                client.Close();
            }
        }
    }
}
