/*
 * MainController broadcasts selection, frame, device, filter and frame-range changes to every
 * registered view controller. It records frame and streamable selections in a ViewHistory, and
 * Undo/Redo replay them with recordUndo set to false. Frame changes and entity selections are also
 * passed to Playback, whose own thread turns them into XML requests and PUTs them over HTTP to a
 * configured address. Playback keeps the latest camera and entity values in fields guarded by
 * locking the Playback instance; queued jobs only signal that there is something to send. While
 * ChangeViewItem is rebuilding a view, DisableSwitching makes frame and selection requests be
 * ignored.
 */
using StreamingVisualize.View;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;

namespace StreamingVisualize.Controller
{
    public class MainController
    {
        /// <summary>
        /// Used as the owner for error dialogs and to reach the layout manager; ShowError allows it
        /// to be null.
        /// </summary>
        public View.FlexibleClient ClientWindow;

        public Model.Scene Scene { get; set; }
        /// <summary>
        /// Every broadcast walks this list in registration order. List.Add allows duplicates, so a
        /// controller registered twice is notified twice, and UnregisterView removes only one
        /// entry.
        /// </summary>
        public List<View.IViewController> Views = new List<View.IViewController>();

        public bool ControllerSelecting { get; set; }

        private ViewHistory ViewHistory = new ViewHistory();

        public void OnSelectStreamable(Model.Streamable streamable, bool recordUndo)
        {
            // While ChangeViewItem runs, the request is dropped completely, including its undo
            // record.
            if (!this.DisableSwitching)
            {
                // Set current streamable to a value in all views.
                foreach (View.IViewController controller in this.Views)
                    controller.OnSelectStreamable(streamable);

                // ViewHistory replays with recordUndo false, so an undo or redo does not record a
                // new event that would cut off the redo branch.
                if (recordUndo)
                    this.ViewHistory.RecordSetStreamable(streamable);
            }
        }

        public void OnSelectEntity(Model.Entity entity, bool recordUndo)
        {
            if (!this.DisableSwitching)
            {
                // Set current entity to a value in all views.
                foreach (View.IViewController controller in this.Views)
                    controller.OnSelectEntity(entity);

                // If attached, tell the PC which entity is selected.
                Model.Entity.NewState newState = entity.NewHistory.CurrentState;

                // The playback side is told only when the entity has a nonzero GUID and both
                // streamables are known; the views are updated either way.
                if (newState.GUID != 0 && newState.MapDataStreamable != null && newState.Streamable != null)
                {
                    string mapDataName = newState.MapDataStreamable.CurrentName;
                    string streamableName = newState.Streamable.CurrentName;
                    // Only stores the values and queues a job, so no network work happens on the
                    // calling thread.
                    Scene.Playback.SelectEntity(newState.GUID, mapDataName, streamableName);
                }
            }
        }

        public void SetPlaybackIP(string ipAddress)
        {
            // A null or empty address makes SendRequest skip every request.
            Scene.Playback.SetIPAddress(ipAddress);
        }

        public void SetToFrame(int frameNumber, bool recordUndo)
        {
            if (!this.DisableSwitching)
            {
                // Frames at or past FrameCount are ignored; with FrameCount 10, frame 10 does
                // nothing.
                if (Scene.FrameCount > frameNumber)
                {
                    // Scene state is moved to the frame before the views are notified, so views
                    // that read the scene see the new frame.
                    this.Scene.CurrentFrameNumber = frameNumber;
                    this.Scene.SetEntityState(frameNumber);
                    this.Scene.SetStreamableState(frameNumber);

                    Model.Frame frame = this.Scene.GetFrame(frameNumber);

                    // Passes the recorded camera of this frame to the playback thread.
                    Scene.Playback.SetCamera(frame.CamPos, frame.CamDir, frame.CamUp, frame.FovV);

                    foreach (View.IViewController controller in this.Views)
                        controller.SetToFrame(frameNumber);

                    // If jumping backwards or seeing a frame other than the last one, switch off live follow.
                    if (frameNumber < (Scene.FrameCount - 1))
                        Scene.FollowMode = false;

                    if (recordUndo)
                        this.ViewHistory.RecordSetFrame(frameNumber);
                }
            }
        }

        public void RegisterDevice(int deviceIndex, Model.Device device)
        {
            foreach (View.IViewController controller in this.Views)
                controller.OnDeviceChanged(deviceIndex, device);
        }

        public void ClientInfoUpdated()
        {
            foreach (View.IViewController controller in this.Views)
                controller.ClientInfoUpdated();
        }

        public void RegisterView(View.IViewController controller)
        {
            this.Views.Add(controller);
        }

        public void UnregisterView(View.IViewController controller)
        {
            this.Views.Remove(controller);
        }

        public void OnNewEntityType(int entityTypeId, Model.EntityType type)
        {
            foreach (View.IViewController controller in this.Views)
                controller.OnNewEntityType(entityTypeId, type);
        }

        public void OnNewFrame(int frameNumber)
        {
            foreach (View.IViewController controller in this.Views)
                controller.OnNewFrame(frameNumber);
        }

        public void MarkConnectionLost()
        {
            foreach (View.IViewController controller in this.Views)
                controller.OnConnectionLost();
        }

        /// <summary>
        /// Set only for the duration of ChangeViewItem; checked by OnSelectStreamable,
        /// OnSelectEntity and SetToFrame.
        /// </summary>
        bool DisableSwitching;

        public void ChangeViewItem(View.IViewController controller, int viewType)
        {
            DisableSwitching = true;
            // Selection or frame calls made by views while the layout is being changed are ignored
            // because of the flag set above.
            ClientWindow.ViewLayoutManager.ChangeView(this, controller, viewType);
            DisableSwitching = false;
        }
        
        public void ShowError(string errorMessage)
        {
            System.Console.WriteLine(errorMessage);
            // BeginInvoke runs the dialog on the window's UI thread and returns without waiting,
            // so this can be called from worker threads.
            if (ClientWindow != null)
                ClientWindow.BeginInvoke((Action)(() => { MessageBox.Show(ClientWindow, errorMessage, "StreamingVisualize Error"); }));
            else
                MessageBox.Show(errorMessage, "StreamingVisualize Error");
        }

        public void OnFilterChanged()
        {
            // The scene reapplies its current filter first, so views refresh against filtered
            // data.
            Scene.ApplyFilter(Scene.Filter);
            foreach (View.IViewController controller in this.Views)
                controller.OnFilterChanged();
        }

        public void OnFrameRangeChanged(int firstFrame, int lastFrame)
        {
            // Stored in the scene before the views are told, so they can read the range back from
            // it.
            this.Scene.SelectedFirstFrame = firstFrame;
            this.Scene.SelectedLastFrame = lastFrame;
            foreach (View.IViewController controller in this.Views)
                controller.OnFrameRangeChanged(firstFrame, lastFrame);
        }

        public void Undo()
        {
            ViewHistory.Undo(this);
        }

        public void Redo()
        {
            ViewHistory.Redo(this);
        }
    }

    public class Playback
    {
        /// <summary>
        /// GetMapSectionNameFromIMAPName cuts names at these markers.
        /// </summary>
        private static readonly string streamingImapSuffix_ = "_strm_";
        private static readonly string streamingLongImapSuffix_ = "_long_";
        /// <summary>
        /// Milliseconds, used as WebRequest.Timeout.
        /// </summary>
        private const int PUT_TIMEOUT = 5000;

        private string IPAddress;
        /// <summary>
        /// Started in the constructor; runs Worker until a JobQuit is taken from Jobs.
        /// </summary>
        private Thread Thread;
        private Model.Vector LastCamPos, LastCamDir, LastCamUp;
        private float LastFovY;
        /// <summary>
        /// Tells the queued job whether the latest camera is still unsent. Several SetCamera calls
        /// before the worker runs queue several jobs, but only the first sends and the rest find
        /// the flag cleared.
        /// </summary>
        private bool CameraChanged;

        private int LastEntityGuid;
        private string LastEntityMapSection;
        private string LastEntityModelName;
        private bool SelectedEntityChanged;

        public Playback()
        {
            // The thread is not marked as background, so it keeps the process alive until
            // Terminate queues a JobQuit.
            this.Thread = new Thread(Worker);
            this.Thread.Name = "Playback Interface";
            this.Thread.Start();
        }

        public void SetIPAddress(string ipAddress)
        {
            this.IPAddress = ipAddress;
        }

        public void Terminate()
        {
            // Jobs is first in, first out, so jobs queued earlier are still executed before the
            // worker stops.
            Jobs.Add(new JobQuit());
        }

        public void SetCamera(Model.Vector camPos, Model.Vector camDir, Model.Vector camUp, float fovY)
        {
            lock (this)
            {
                this.LastCamPos = camPos;
                this.LastCamDir = camDir;
                this.LastCamUp = camUp;
                this.LastFovY = fovY;
                this.CameraChanged = true;
            }

            // Queued outside the lock; the job reads the fields under the same lock when it runs.
            Jobs.Add(new ChangeCameraJob());
        }

        public void SelectEntity(int guid, string mapData, string modelName)
        {
            lock (this)
            {
                this.LastEntityGuid = guid;
                this.LastEntityMapSection = mapData;
                this.LastEntityModelName = modelName;
                this.SelectedEntityChanged = true;
            }

            Jobs.Add(new SelectEntityJob());
        }

        private interface Job
        {
            /// <summary>
            /// Returning false ends the Worker loop.
            /// </summary>
            bool Execute(Playback playback);
        }

        class JobQuit : Job
        {
            public bool Execute(Playback playback)
            {
                return false;
            }
        }

        class ChangeCameraJob : Job
        {
            public bool Execute(Playback playback)
            {
                // If an earlier job already sent the latest camera, the flag is false and this job
                // does nothing.
                if (playback.CameraChanged)
                {
                    XElement element;
                    /*
                      <CFreeCamAdjust>
                        <vPos x="-2222.0462" y="-155.09387" z="-1670.6508" />
                        <vFront x="0.1503226" y="-0.18906573" z="-0.9704927" />
                        <vUp x="0.001264622" y="-0.9820855" z="-0.18878086" />
                      </CFreeCamAdjust>
                    */
                    lock (playback)
                    {
                        element = new XElement("CFreeCamAdjust",
                            new XElement("vPos", new XAttribute("x", playback.LastCamPos.X), new XAttribute("y", playback.LastCamPos.Y), new XAttribute("z", playback.LastCamPos.Z)),
                            new XElement("vFront", new XAttribute("x", playback.LastCamDir.X), new XAttribute("y", playback.LastCamDir.Y), new XAttribute("z", playback.LastCamDir.Z)),
                            new XElement("vUp", new XAttribute("x", playback.LastCamUp.X), new XAttribute("y", playback.LastCamUp.Y), new XAttribute("z", playback.LastCamUp.Z))
                            );

                        // Cleared together with the snapshot under the lock, so a SetCamera
                        // arriving afterwards sets it again and its own job sends the newer
                        // camera.
                        playback.CameraChanged = false;
                    }

                    // The HTTP call is made outside the lock, so SetCamera is not blocked while a
                    // request is in flight.
                    playback.SendRequest(Playback.CreateCameraRequest(element));
                }

                return true;
            }
        }

        class SelectEntityJob : Job
        {
            public bool Execute(Playback playback)
            {
                if (playback.SelectedEntityChanged)
                {
                    XElement element;
                    /*
                      <CEntityPickEvent>
                        <guid value="1390098159" />
                        <mapSectionName>int_subway_riverside</mapSectionName>
                        <modelName>v_int_skylight_sectbgr</modelName>
                      </CEntityPickEvent>
                    */
                    lock (playback)
                    {
                        string mapSection = playback.LastEntityMapSection;
                        // Drops everything from the last '.', then any streaming suffix;
                        // "a_strm_2.b" becomes "a_strm_2" and then "a".
                        int interiorSuffix = mapSection.LastIndexOf('.');
                        if (interiorSuffix != -1)
                            mapSection = mapSection.Substring(0, interiorSuffix);
                        mapSection = GetMapSectionNameFromIMAPName(mapSection);

                        element = new XElement("CEntityPickEvent",
                            new XElement("guid",
                                new XAttribute("value", playback.LastEntityGuid)),
                            new XElement("mapSectionName", mapSection),
                            new XElement("modelName", playback.LastEntityModelName));

                        playback.SelectedEntityChanged = false;
                    }

                    // Cleared before the send, so a failed or skipped send is not retried for this
                    // selection.
                    playback.SendRequest(Playback.CreateSelectionRequest(element));
                }

                return true;
            }
        }

        /// <summary>
        /// Cuts at the first occurrence of the first marker found, checking "_strm_" before
        /// "_long_"; "area_long_1" becomes "area", and a name without either marker is returned
        /// unchanged.
        /// </summary>
        static private string GetMapSectionNameFromIMAPName(string imapName)
        {
            if (imapName.Contains(streamingImapSuffix_))
                return imapName.Substring(0, imapName.IndexOf(streamingImapSuffix_));
            if (imapName.Contains(streamingLongImapSuffix_))
                return imapName.Substring(0, imapName.IndexOf(streamingLongImapSuffix_));
            return imapName;
        }

        /// <summary>
        /// Wraps the element as MapLiveEditRestInterface/incomingCameraChanges/element and returns
        /// the document as a string.
        /// </summary>
        static string CreateCameraRequest(XElement element)
        {
            XDocument d = new XDocument(new XElement("MapLiveEditRestInterface"));
            d.Root.Add(new XElement("incomingCameraChanges"));
            d.Root.Element("incomingCameraChanges").Add(element);
            return d.ToString();
        }

        /// <summary>
        /// Same layout as CreateCameraRequest, but under incomingPickerSelect.
        /// </summary>
        static string CreateSelectionRequest(XElement element)
        {
            XDocument d = new XDocument(new XElement("MapLiveEditRestInterface"));
            d.Root.Add(new XElement("incomingPickerSelect"));
            d.Root.Element("incomingPickerSelect").Add(element);
            return d.ToString();
        }

        /// <summary>
        /// Filled from any thread by SetCamera, SelectEntity and Terminate; only Worker takes from
        /// it.
        /// </summary>
        BlockingCollection<Job> Jobs = new BlockingCollection<Job>();

        void Worker()
        {
            bool doJob = true;

            while (doJob)
            {
                // Blocks until a job is available.
                Job job = Jobs.Take();
                doJob = job.Execute(this);
            }
        }

        void SendRequest(string text)
        {
            // No address means the request is skipped without any message.
            if (IPAddress == null || IPAddress.Length == 0)
                return;
            try
            {
                // Sends the XML as a UTF-8 PUT body to /Scene/MapLiveEdit on the configured host.
                WebRequest request = WebRequest.Create("http://" + IPAddress + "/Scene/MapLiveEdit");
                request.Timeout = PUT_TIMEOUT;
                request.Method = "PUT";
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = bytes.Length;

                // The body must be written and the stream closed before GetResponse sends the
                // request.
                System.IO.Stream reqStream = request.GetRequestStream();
                reqStream.Write(bytes, 0, bytes.Length);
                reqStream.Close();

                // Clean-up the response object.
                using (request.GetResponse())
                {
                }
            }
            catch (Exception e)
            {
                // Errors, including timeouts, are only logged; the job still returns true, so the
                // worker keeps running.
                Console.WriteLine("Bad REST: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Keeps a linear undo list of frame and streamable selections; recording after an undo drops
    /// the redo branch.
    /// </summary>
    class ViewHistory
    {
        interface IViewEvent
        {
            void Execute(MainController Controller);

            bool Compare(IViewEvent other);
        }

        class StreamableEvent : IViewEvent
        {
            public Model.Streamable Streamable;

            public StreamableEvent(Model.Streamable Streamable)
            {
                this.Streamable = Streamable;
            }

            public void Execute(MainController Controller)
            {
                Controller.OnSelectStreamable(Streamable, false);
            }

            public bool Compare(IViewEvent other)
            {
                // The cast relies on AddEvent comparing types first.
                return ((StreamableEvent)other).Streamable == Streamable;
            }
        }

        class FrameEvent : IViewEvent
        {
            public int Frame;

            public FrameEvent(int Frame)
            {
                this.Frame = Frame;
            }

            public void Execute(MainController Controller)
            {
                Controller.SetToFrame(Frame, false);
            }

            public bool Compare(IViewEvent other)
            {
                return ((FrameEvent)other).Frame == Frame;
            }
        }

        private List<IViewEvent> Events = new List<IViewEvent>();
        /// <summary>
        /// Index of the last applied event. Undo goes back to the event before it, so 0 or -1 means
        /// there is nothing to undo. Events after it form the redo branch.
        /// </summary>
        private int UndoPosition = -1;
        
        /// <summary>
        /// Example: Events [F1,F2,F3] with UndoPosition 1 after one undo; adding S removes F3,
        /// appends S and sets UndoPosition to 2.
        /// </summary>
        private void AddEvent(IViewEvent Event)
        {
            // Remove any history ahead of the current time.
            if (UndoPosition + 1 < Events.Count)
                Events.RemoveRange(UndoPosition + 1, Events.Count - UndoPosition - 1);

            // Don't duplicate the last U/R event.
            if (Events.Count > 0)
            {
                IViewEvent last = Events[Events.Count - 1];

                // Selecting the same frame or streamable twice in a row records one event, and
                // UndoPosition does not move.
                if (last.GetType() == Event.GetType() && last.Compare(Event))
                    return;
            }
            Events.Add(Event);

            ++UndoPosition;
        }

        public void Undo(MainController Controller)
        {
            // Re-applies the event before the current one, whatever its kind. Example: [F1,F5,F9]
            // at position 2 moves to 1 and calls SetToFrame(5); at position 0 nothing happens.
            if (UndoPosition > 0)
            {
                Events[--UndoPosition].Execute(Controller);
            }
        }

        public void Redo(MainController Controller)
        {
            // Moves forward and replays the next event; after a new event is recorded, there is
            // nothing to redo.
            if ((UndoPosition + 1) < Events.Count)
            {
                Events[++UndoPosition].Execute(Controller);
            }
        }

        public void RecordSetFrame(int frame)
        {
            AddEvent(new FrameEvent(frame));
        }

        public void RecordSetStreamable(Model.Streamable streamable)
        {
            AddEvent(new StreamableEvent(streamable));
        }
    }
}
