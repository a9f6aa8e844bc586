using System;
using System.Collections.Generic;
using System.Text;

using StreamingVisualize.Controller;

namespace StreamingVisualize.Model {
    public class Scene : IVersionedSerializable {
        public Dictionary<string, Streamable> DummyStreamables = new Dictionary<string, Streamable>();
        private int nextDummyStreamableIndex = -2;

        // resource name -> Streamable object
        public Dictionary<string, Streamable> StreamableLookup = new Dictionary<string, Streamable>();
        private Streamable[] streamables = new Streamable[1000000];
        private List<Streamable> AllStreamables = new List<Streamable>();

        public Dictionary<long, string> LowLevelHandleLookup = new Dictionary<long, string>();
        public NamedFlags SearchTypes = new NamedFlags();
        private const int FLAGTYPE_SEARCH = 0;

        public Dictionary<int, int> StrIndexToIndex = new Dictionary<int, int>();

        public StringPool StringPool = new StringPool();

        public VisFlagsDef VisFlagsDef = new VisFlagsDef();
        public List<Streamable> DummyStreamableFixupArray = new List<Streamable>();
        public Module DummyStreamableModule = new Module();
        public List<int> Markers = new List<int>(); // holds frame numbers for Markers

        // Associates all of the other stuff
        private Module[] modules = new Module[100];
        private Device[] devices = new Device[5];
        private List<Frame> frames = new List<Frame>();
        public List<StreamDevice> StreamDevices = new List<StreamDevice>();

        // Mapdata hierarchy information
        public Dictionary<int, MapData> MapDatas = new Dictionary<int, MapData>();
        public Dictionary<int, MapData> MapDataFromId = new Dictionary<int, MapData>();
        public List<Cullbox> Cullboxes = new List<Cullbox>();

        private List<Entity> CurrentEntityLodProblems = new List<Entity>();

        public Keyframe CurrentFrame = new Keyframe();
        public int CurrentFrameNumber = 0;
        public int SelectedFirstFrame = 0;
        public int SelectedLastFrame = 0;

        public Playback Playback = new Playback();
        public Filter Filter = new Filter();
        public bool FollowMode = true;

        // Entity stuff
        public Dictionary<int, EntityType> EntityTypes = new Dictionary<int, EntityType>();
        public Dictionary<int, LodType> LodTypes = new Dictionary<int, LodType>();
        public LodType DummyLodType = new LodType();

        public MainController controller { get; set; }

        // optimization "indices"
        private int NextStreamableIndex = 0;
        public int PresentFrameNumber = 0; // the frame number that we expect to begin next

        public int maxModuleIndex = 0;
        public int MapDataModuleIndex = 0;
        public int ArchetypeModuleIndex = 0;

        public int maxDeviceIndex = 0;

        public string BuildConfiguration { get; set; }
        public string Platform { get; set; }
        public string RemoteAddr { get; set; }
        public string Version { get; set; }
        public string AssetType { get; set; }
        public string RestIP { get; set; }

        public string Filename;

        public StreamingVisualize.View.ProgressView ProgressView;

        public bool LastSaveSuccess = false;

        public int MaxFrame { get { return frames.Count; } }
        public int MaxStreamableIndex { get { return streamables.Length; } }
        public int FrameCount { get { return frames.Count; } }
        public int EntityTypeCount { get { return EntityTypes.Count; } }

        public Object LockObj = new Object();

        public Scene() {
            DummyStreamableModule.Name = "(Not Managed By Module)";
            Frame frame = new Frame();
            frames.Add(frame);
        }

        private class OrphanRequest {
            public enum ActionType {
                PROCESS,
                FINISH
            }

            public int Handle { get; set; }
            public ActionType Type { get; set; }
            public int Frame { get; set; }
            public float Time { get; set; }
            public int DeviceIndex { get; set; }
        }

        private List<OrphanRequest> orphanRequests = new List<OrphanRequest>();

        // RSC events

        public void UnregisterObject(int strIndex) {
            int idx;
            if (StrIndexToIndex.TryGetValue(strIndex, out idx)) {
                Streamable streamable = streamables[idx];
                if (streamable != null) {
                    RscEvent evt = new RscEvent();
                    evt.Action = RscEvent.ActionType.UNREGISTER;
                    evt.FrameNumber = PresentFrameNumber;
                    evt.Context = "";
                    streamable.Events.Add(evt);

                    if (streamable.History.PresentState.Status != Streamable.Status.UNREGISTERED) {
                        streamable.History.GetStateForWriting(this).Status = Streamable.Status.UNREGISTERED;
                        streamable.History.ValidateDupe();
                    }
                    if (streamable.Entities.Count > 0) {
                        streamable.Entities.Clear();
                    }
                }
            }
        }

        public void RegisterObject(int strIndex, Module module, string name, int virtSize, int physSize, int fileSize,
            int parentIndex) {
            int idx;
            // A streamable already created by an earlier request or reference is updated in place,
            // not replaced.
            if (StrIndexToIndex.TryGetValue(strIndex, out idx) && streamables[idx] != null) {
                Streamable streamable = streamables[idx];

                // The new name is written as an identity state at the present frame, so earlier
                // frames keep the placeholder name.
                streamable.IdentityHistory.GetStateForWriting(PresentFrameNumber, this).Name = name;
                streamable.IdentityHistory.PresentState.LodTypeId = -1;
                streamable.IdentityHistory.ValidateDupe();

                RscEvent evt = new RscEvent();
                evt.Action = RscEvent.ActionType.REGISTER;
                evt.FrameNumber = PresentFrameNumber;
                evt.Context = "";
                streamable.Events.Add(evt);

                lock (StreamableLookup)
                    StreamableLookup[name] = streamable;

                // in the current RSC implementation, this will only happen for items that were requested
                // before their registration
                if (streamable.VirtSize == 0 && streamable.PhysSize == 0)
                    if (virtSize != 0 || physSize != 0) {
                        streamable.VirtSize = virtSize;
                        streamable.PhysSize = physSize;
                        streamable.FileSize = fileSize;
                    }

                // A parent that is already set is kept.
                if ((parentIndex != -1) && (streamable.ParentFile == null))
                    streamable.ParentFile = parentIndex == -1 ? null : GetOrCreateStreamable(parentIndex);

                // in this implementation, registration of any streamable accidentally instantiated through a request
                // will initially be placed in the dummy module
                if (streamable.Module == DummyStreamableModule) {
                    streamable.Module = module;
                }
                return;
            }

            // Index order follows registration order, so the sparse array fills densely from 0.
            int index = NextStreamableIndex++;
            Streamable newStreamable = new Streamable();

            newStreamable.IdentityHistory.GetStateForWriting(0, this).Name = name;
            newStreamable.IdentityHistory.PresentState.LodTypeId = -1;
            newStreamable.IdentityHistory.ValidateDupe();
            newStreamable.Index = index;
            newStreamable.StrIndex = strIndex;
            newStreamable.Module = module;
            newStreamable.VirtSize = virtSize;
            newStreamable.PhysSize = physSize;
            newStreamable.FileSize = fileSize;
            newStreamable.ParentFile = (parentIndex == -1) ? null : GetOrCreateStreamable(parentIndex);

            // The locks on the lookup collections suggest readers on other threads. Each
            // collection is updated under its own lock.
            lock (StrIndexToIndex)
                StrIndexToIndex[strIndex] = index;

            lock (AllStreamables)
                AllStreamables.Add(newStreamable);

            streamables[index] = newStreamable;
            lock (StreamableLookup)
                StreamableLookup[name] = newStreamable;
        }

        public void RegisterModule(int moduleIndex, string name) {
            Module module = new Module();
            module.Name = name;
            module.Index = moduleIndex;
            modules[moduleIndex] = module;
            maxModuleIndex = Math.Max(maxModuleIndex, moduleIndex + 1);
        }

        public void RegisterVisFlag(int flag, string name)
        {
            // The top bit selects the option-flag table. It is cleared before the flag is used as
            // a key.
            bool isOptionBit = ((flag & unchecked((int)0x80000000)) != 0);
            flag = flag & 0x7FFFFFFF;
            if (isOptionBit)
                VisFlagsDef.OptionFlags[flag] = name;
            else
                VisFlagsDef.PhaseFlags[flag] = name;

            // The flag named "GBUF" is also remembered separately in VisFlagsDef.
            if (name.Equals("GBUF"))
                VisFlagsDef.GbufFlag = flag;
        }

        public NamedFlags GetNamedFlagFromType(int flagType)
        {
            if (flagType == FLAGTYPE_SEARCH)
                return SearchTypes;
            else
                return null;
        }

        public void RegisterNamedFlag(int flagType, int flagValue, string flagName)
        {
            // Only FLAGTYPE_SEARCH maps to a set. Any other type yields null, and the next call
            // then throws.
            var namedflags = GetNamedFlagFromType(flagType);
            namedflags.RegisterFlag(flagValue, flagName);
        }

        public void SetFlags(int strIndex, int flags, string context) {
            Streamable streamable = GetStreamable(strIndex);
            if (streamable != null) {
                RscEvent evt = new RscEvent();
                evt.Action = RscEvent.ActionType.FlagsChange;
                evt.Flags = flags;
                evt.FrameNumber = PresentFrameNumber;
                evt.Context = context;
                streamable.Events.Add(evt);
                streamable.History.GetStateForWriting(this).Flags = flags;
            }
        }

        public void AddBoxSearch(int searchTypeId, Box16 box) {
            BoxSearch boxSearch = new BoxSearch();
            boxSearch.SearchType = searchTypeId;
            boxSearch.Aabb = box;
            GetPresentFrame().BoxSearches.Add(boxSearch);
        }

        // device events
        public void RegisterDevice(int deviceIndex, string name) {
            Device device = new Device();
            device.Name = name;
            devices[deviceIndex] = device;
            maxDeviceIndex = Math.Max(maxDeviceIndex, deviceIndex + 1);

            if (controller != null)
                controller.RegisterDevice(deviceIndex, device);
        }

        public void RegisterAllDevices() {
            for (int i = 0; i < devices.Length; i++)
                if (devices[i] != null)
                    controller.RegisterDevice(i, devices[i]);
        }

        public Frame GetPresentFrame() {
            return frames[PresentFrameNumber];
        }

        public Frame GetFrame(int frame) {
            return frames[frame];
        }

        /// <summary>
        /// Missing frames up to the requested one are added, each carrying over the request counts
        /// of the frame before it.
        /// </summary>
        public Frame CreateFrame(int frame) {
            while (frames.Count <= frame) {
                Frame c = new Frame();
                c.Reqs = frames[frames.Count - 1].Reqs;
                c.RealReqs = frames[frames.Count - 1].RealReqs;
                frames.Add(c);
            }

            return frames[frame];
        }

        public Streamable GetStreamable(int strIndex) {
            int actual;
            if (StrIndexToIndex.TryGetValue(strIndex, out actual))
                if (actual >= 0)
                    return streamables[actual];
            return null;
        }

        public void ApplyFilter(Filter filter) {
            lock (AllStreamables)
                foreach (var s in AllStreamables)
                    s.Filtered = filter.IsFilteredOut(s);
        }

        public Streamable GetStreamableByIndex(int index) {
            return streamables[index];
        }

        /// <summary>
        /// This fills a gap in the array without touching StrIndexToIndex or AllStreamables. The
        /// placeholder name marks it as not yet replaced.
        /// </summary>
        public Streamable GetOrCreateStreamableByIndex(int index) {
            if (streamables[index] != null)
                return streamables[index];

            var ni = new Streamable();
            ni.Module = DummyStreamableModule;
            var nm = "DUMMY - SHOULD HAVE BEEN REPLACED DURING LOADING (index " + index + ")";
            ni.IdentityHistory.GetStateForWriting(0, this).Name = nm;
            ni.IdentityHistory.PresentState.LodTypeId = -1;
            ni.IdentityHistory.ValidateDupe();
            ni.Index = index;
            ni.StrIndex = -1;

            streamables[index] = ni;
            return ni;
        }

        /// <summary>
        /// An unknown StrIndex still yields a streamable, named "INVALID STREAMABLE n" in the dummy
        /// module, so later events are not lost. RegisterObject replaces it in place.
        /// </summary>
        public Streamable GetOrCreateStreamable(int strIndex) {
            int actual = -1;
            if (StrIndexToIndex.TryGetValue(strIndex, out actual) && streamables[actual] != null)
                return streamables[actual];

            var ni = new Streamable();
            ni.Module = DummyStreamableModule;
            var nm = StringPool.GetString("INVALID STREAMABLE " + strIndex);
            ni.IdentityHistory.GetStateForWriting(0, this).Name = nm;
            ni.IdentityHistory.PresentState.LodTypeId = -1;
            ni.IdentityHistory.ValidateDupe();

            int index = NextStreamableIndex++;
            ni.Index = index;
            ni.StrIndex = strIndex;

            lock (StrIndexToIndex)
                StrIndexToIndex[strIndex] = index;

            streamables[index] = ni;
            lock (StreamableLookup)
                StreamableLookup[nm] = ni;

            lock (AllStreamables)
                AllStreamables.Add(ni);

            return ni;
        }

        public Module GetModule(int moduleIndex) {
            return modules[moduleIndex];
        }

        public Device GetDevice(int deviceIndex) {
            return devices[deviceIndex];
        }

        public void AddRequest(int strIndex, int flags, float time, float score, string context) {
            Streamable streamable = GetOrCreateStreamable(strIndex);
            GetPresentFrame().AddRequest(streamable, PresentFrameNumber, flags, score, context);

            int count = streamable.Events.Count;
            // The collapse only matches a request from the frame before the present one. The
            // three-event pattern needs at least three events, which the count check ensures.
            int frame = PresentFrameNumber - 1;

            // the pattern REQUEST UNREQUEST UNLOADED implies that the streamable was requested and unloaded
            // on the same frame.  We deliberately swap the UNLOADED and UNREQUEST and then REMOVE the REQUEST
            // and the empty frame - this way no change event will be generated.

            // additionally we manipulate the Entity state to force it to be LOADREQUESTED instead, since
            // we invalidated a state change by deleting the state change event
            if (count > 2 &&
                streamable.Events[count - 1].Action == RscEvent.ActionType.Unloaded &&
                streamable.Events[count - 2].Action == RscEvent.ActionType.UNREQUEST &&
                streamable.Events[count - 3].Action == RscEvent.ActionType.LoadRequested &&
                streamable.Events[count - 3].FrameNumber == frame) {
                // The REQUEST, UNREQUEST and UNLOADED events from the previous frame are dropped
                // together, so no status change shows for a streamable that was requested and
                // unloaded within one frame.
                streamable.Events.RemoveRange(count - 3, 3);

                // reset all the entities to LOADREQUESTED
                foreach (var entity in streamable.Entities) {
                    // Removing the events voids the UNLOADED transition, so entities left in
                    // UNLOADED are moved back to LOADREQUESTED to match the remaining event
                    // stream.
                    if (entity.NewHistory.PresentState.LoadedState == Streamable.Status.UNLOADED)
                        entity.NewHistory.PresentState.LoadedState = Streamable.Status.LOADREQUESTED;
                }
            }

            RscEvent evt = new RscEvent();
            evt.Action = RscEvent.ActionType.REQUEST;
            evt.Reason = RscEvent.ReasonType.NONE;
            evt.FrameNumber = PresentFrameNumber;
            evt.StartTime = time;
            evt.Score = score;
            evt.Context = StringPool.GetString(context);
            evt.Flags = flags;

            streamable.Events.Add(evt);
            // A flag state is written only when the flags change, which keeps the history free of
            // duplicate states.
            if (streamable.History.PresentState.Flags != flags) {
                streamable.History.GetStateForWriting(this).Flags = flags;
            }
        }

        public void AddUnrequest(int strIndex, string context, int strIndexNeedingMemory, float score) {
            // When another streamable needed the memory, the context is replaced with "For"
            // followed by that streamable's name.
            if (strIndexNeedingMemory != -1) {
                var otherObject = GetOrCreateStreamable(strIndexNeedingMemory);
                context = StringPool.GetString("For " + otherObject.IdentityHistory.PresentState.Name);
            }

            var streamable = GetOrCreateStreamable(strIndex);
            var frame = GetPresentFrame();
            frame.AddUnrequest(streamable, PresentFrameNumber, context);

            var evt = new RscEvent();
            evt.Action = RscEvent.ActionType.UNREQUEST;
            evt.FrameNumber = PresentFrameNumber;
            evt.Score = score;
            evt.Context = StringPool.GetString(context);
            streamable.Events.Add(evt);

            // Here we (sometimes) detect immediate unrequests by tagging the request this frame OR the
            // request from the previous frame as having an immediate unrequest.
            foreach (var req in frame.requests)
                if (req.Streamable == streamable)
                    req.Flags |= 0x40000000;

            if (CurrentFrameNumber > 0) {
                foreach (var req in GetFrame(CurrentFrameNumber - 1).requests)
                    if (req.Streamable == streamable)
                        req.Flags |= 0x40000000;
            }
        }

        public void AddStatusChange(int strIndex, int newStatus) {
            var streamable = GetOrCreateStreamable(strIndex);

            var evt = new RscEvent();
            evt.FrameNumber = PresentFrameNumber;
            evt.Context = "";
            switch (newStatus) {
            case (int)Streamable.Status.UNLOADED:
                evt.Action = RscEvent.ActionType.Unloaded;
                break;
            case (int)Streamable.Status.LOADED:
                evt.Action = RscEvent.ActionType.Loaded;
                break;
            case (int)Streamable.Status.LOADREQUESTED:
                evt.Action = RscEvent.ActionType.LoadRequested;
                break;
            // Any status value not listed is recorded as Loading.
            default:
                evt.Action = RscEvent.ActionType.Loading;
                break;
            }
            streamable.Events.Add(evt);
            streamable.SetStatus(PresentFrameNumber, (Streamable.Status)newStatus, this);
        }

        public void AddIssueRequest(float time, int strIndex, int deviceIndex, int handle, int lsn, int flags) {
            Streamable streamable = GetOrCreateStreamable(strIndex);
            Device device = GetDevice(deviceIndex);

            DeviceEvent evt = new DeviceEvent();
            evt.Streamable = streamable;
            evt.Time = time;
            evt.Frame = PresentFrameNumber;
            evt.LSN = lsn;
            streamable.LSN = lsn;
            evt.Handle = handle;
            evt.Action = DeviceEvent.ActionType.QUEUE;
            device.DeviceEvents.Add(evt);
            // The handle maps to the streamable until FINISH removes it, which lets later PROCESS
            // and FINISH events find it.
            device.OpenRequests[handle] = streamable;

            // Bit 4 of the flags is passed through as the queued entry's boolean.
            device.StreamingState.GetStateForWriting(this).AddQueued(streamable, (flags & 4) != 0, PresentFrameNumber,
                time);
            streamable.GetLastRequest().IssueTime = time;

            // Handle any orphan requests now that we might have successfully processed a delayed Queue command
            ProcessOrphanRequests(deviceIndex);
        }

        // This call is somewhat odd - it's for the 'low level' calls on the io device.  We add a 'fake' get
        // so that we can see the request in the device view
        public void OpenRawFile(float time, int handle, string name) {
            Streamable streamable = GetOrCreateDummyStreamable(name, 0);
            Device device = GetDevice(0);

            DeviceEvent evt = new DeviceEvent();
            evt.Streamable = streamable;
            evt.Time = time;
            evt.Frame = PresentFrameNumber;
            evt.LSN = 0;
            evt.Handle = handle;
            evt.Action = DeviceEvent.ActionType.QUEUE;
            device.DeviceEvents.Add(evt);
            device.OpenRequests[handle] = streamable;
            device.StreamingState.GetStateForWriting(this).AddQueued(streamable, false, PresentFrameNumber, time);

            RscEvent rscEvt = new RscEvent();
            rscEvt.Action = RscEvent.ActionType.REQUEST;
            rscEvt.Reason = RscEvent.ReasonType.NONE;
            rscEvt.FrameNumber = PresentFrameNumber;
            rscEvt.StartTime = time;
            rscEvt.Score = 0.0f;
            rscEvt.Context = "";
            rscEvt.Flags = 0;
            streamable.Events.Add(rscEvt);
        }

        private void ProcessOrphanRequests(int deviceIndex) {
            Device device = GetDevice(deviceIndex);

            // Orphan requests wait until their handle is open on the device. Entries are removed
            // in place, and the index steps back so the next entry is not skipped.
            for (int i = 0; i < orphanRequests.Count; i++) {
                try {
                    OrphanRequest or = orphanRequests[i];

                    // Only add the process event if the file is currently open.  This avoids the process message
                    // having problems when decoding the "LSN" handle
                    if (or.DeviceIndex == deviceIndex && device.OpenRequests.ContainsKey(or.Handle)) {
                        Streamable streamable = device.OpenRequests[or.Handle];
                        RscEvent evt = streamable.GetLastRequest();
                        var streamingState = device.StreamingState.GetStateForWriting(this);
                        switch (or.Type) {
                        case OrphanRequest.ActionType.PROCESS:

                            evt.ProcessTime = or.Time;

                            try {
                                DeviceEvent devEvt = new DeviceEvent();
                                devEvt.Streamable = streamable;
                                devEvt.Time = or.Time;
                                devEvt.Frame = or.Frame;
                                devEvt.Handle = or.Handle;
                                devEvt.LSN = streamable.LSN;
                                devEvt.Action = DeviceEvent.ActionType.READ;
                                device.DeviceEvents.Add(devEvt);
                            }
                            catch (Exception e) {
                                Console.WriteLine("Error in OrphanRequest.ActionType.PROCESS");
                                Console.WriteLine("Exception : {0}", e.ToString());
                                Console.WriteLine("StackTrace: '{0}'", Environment.StackTrace);
                                Console.WriteLine("StackTrace Ex: '{0}'", e.StackTrace);
                            }

                            // This is a ProcessRequest/BeginStreaming pair
                            streamingState.AddStreaming(streamable, (evt.Flags & 4) != 0, or.Frame, or.Time);

                            break;

                        case OrphanRequest.ActionType.FINISH:

                            evt.LoadTime = or.Time;

                            try {
                                // FINISH closes the handle, so a later PROCESS for the same handle
                                // waits until the handle is queued again.
                                device.OpenRequests.Remove(or.Handle);

                                // This is a FinishRequest/FinishStreaming pair
                                streamingState.FinishStreaming(streamable);
                            }
                            catch (Exception e) {
                                Console.WriteLine("Error in OrphanRequest.ActionType.FINISH");
                                Console.WriteLine("Exception : {0}", e.ToString());
                                Console.WriteLine("StackTrace: '{0}'", Environment.StackTrace);
                                Console.WriteLine("StackTrace Ex: '{0}'", e.StackTrace);
                            }

                            break;
                        }

                        // Don't process this request again now that it is fully handled
                        orphanRequests.RemoveAt(i);
                        i--;
                    }
                }
                catch (Exception e) {
                    Console.WriteLine("StackTrace: '{0}'", Environment.StackTrace);
                    Console.WriteLine("StackTrace Ex: '{0}'", e.StackTrace);

                    Console.WriteLine("Error in ProcessOrphanRequests");
                    Console.WriteLine("x {0}", i);
                    Console.WriteLine("orphanRequests.Count {0}", orphanRequests.Count);
                    Console.WriteLine("orphanRequests.Count {0}", deviceIndex);
                }
            }
        }

        public void AddProcessRequest(float time, int deviceIndex, int handle) {
            Device device = GetDevice(deviceIndex);

            OrphanRequest or = new OrphanRequest();
            or.Time = time;
            or.Frame = PresentFrameNumber;
            or.DeviceIndex = deviceIndex;
            or.Handle = handle;
            or.Type = OrphanRequest.ActionType.PROCESS;
            orphanRequests.Add(or);

            ProcessOrphanRequests(deviceIndex);
        }

        public void AddFinishRequest(float time, int deviceIndex, int handle) {
            OrphanRequest or = new OrphanRequest();
            or.Time = time;
            or.Frame = PresentFrameNumber;
            or.DeviceIndex = deviceIndex;
            or.Handle = handle;
            or.Type = OrphanRequest.ActionType.FINISH;
            orphanRequests.Add(or);

            ProcessOrphanRequests(deviceIndex);
        }

        private Streamable GetOrCreateDummyStreamable(string filename, int lsn) {
            Streamable foundOrCreatedStreamable;
            // Dummies are keyed by file name, so repeated opens of one file share a single
            // streamable.
            if (DummyStreamables.ContainsKey(filename)) {
                foundOrCreatedStreamable = DummyStreamables[filename];
            }
            else {
                Streamable newStreamable = new Streamable();

                newStreamable.Module = DummyStreamableModule;
                newStreamable.IdentityHistory.GetStateForWriting(0, this).Name = filename;
                newStreamable.IdentityHistory.PresentState.LodTypeId = -1;
                newStreamable.IdentityHistory.ValidateDupe();
                // Dummy streamables take negative indices from -2 downward. Their StrIndex equals
                // their Index, so they never collide with real non-negative indices.
                newStreamable.Index = nextDummyStreamableIndex--;
                newStreamable.StrIndex = newStreamable.Index;

                lock (StrIndexToIndex)
                    StrIndexToIndex[newStreamable.StrIndex] = newStreamable.Index;

                newStreamable.LSN = lsn;

                lock (StreamableLookup)
                    StreamableLookup[filename] = newStreamable;

                // The dummy is never put into the streamables array. This list is how dummies get
                // saved and reloaded.
                DummyStreamableFixupArray.Add(newStreamable);

                lock (AllStreamables)
                    AllStreamables.Add(newStreamable);

                foundOrCreatedStreamable = newStreamable;
            }

            return foundOrCreatedStreamable;
        }

        public void AddStreamerRead(float time, int deviceIndex, int handle, string filename, int lsn) {
            Device device = GetDevice(deviceIndex);

            Streamable streamable = GetOrCreateDummyStreamable(filename, lsn);

            DeviceEvent evt = new DeviceEvent();
            evt.Streamable = streamable;
            evt.Time = time;
            evt.Frame = PresentFrameNumber;
            evt.Handle = handle;
            evt.LSN = lsn;
            device.DeviceEvents.Add(evt);
            device.OpenRequests[handle] = streamable;

            device.StreamingState.GetStateForWriting(this).AddQueued(streamable, true, PresentFrameNumber, time);

            RscEvent rscEvt = new RscEvent();
            rscEvt.Score = -1.0f;
            rscEvt.IssueTime = time;
            rscEvt.Context = "";
            streamable.Events.Add(rscEvt);

            // Handle any orphan requests now that we might have successfully processed a delayed Queue command
            ProcessOrphanRequests(deviceIndex);
        }

        public void AddStreamerDecompress(float time, int deviceIndex, int handle, bool starting) {
            Device device = GetDevice(deviceIndex);

            DeviceEvent evt = new DeviceEvent();
            // The handle must already be open, or the dictionary lookup throws.
            evt.Streamable = device.OpenRequests[handle];
            evt.Time = time;
            evt.Frame = PresentFrameNumber;
            evt.Handle = handle;
            evt.Action = starting ? DeviceEvent.ActionType.STREAMDECOMPRESS_START : DeviceEvent.ActionType.STREAMDECOMPRESS_END;
            device.DeviceEvents.Add(evt);
        }

        public void AddCancelRequest(float time, int strIndex) {
            Streamable streamable = GetOrCreateStreamable(strIndex);

            RscEvent evt = new RscEvent();
            evt.Action = RscEvent.ActionType.CANCEL;
            evt.Reason = RscEvent.ReasonType.NONE;
            evt.FrameNumber = PresentFrameNumber;
            evt.StartTime = time;
            streamable.Events.Add(evt);
        }

        /// <summary>
        /// Frames are appended in order, so PresentFrameNumber must stay equal to the last frame
        /// index.
        /// </summary>
        public Frame BeginNewFrame() {
            ++PresentFrameNumber;
            Frame frame = new Frame();
            // Request counts carry over from the previous frame.
            frame.Reqs = frames[frames.Count - 1].Reqs;
            frame.RealReqs = frames[frames.Count - 1].RealReqs;
            frames.Add(frame);

            // device events are accumulated for the present and the previous frame,
            // since that is  the only window where out-of-order events may occur
            foreach (var device in devices) {
                if (device != null)
                    device.PurgeFinishedEvents(this);
            }

            // set entity flag bits as appropriate
            if (frames.Count > 1) {
                List<Entity> newList = new List<Entity>();

                // update LOD status
                foreach (Entity entity in CurrentEntityLodProblems) {
                    // move the current state to the previous state, and set new state to LOD_OK
                    entity.PrevLodState = entity.CurrentLodState;
                    entity.CurrentLodState = Entity.NewState.LodStates.LOD_OK;

                    // if this entity had no LOD problem during the last frame, remove it from
                    // the watch list
                    if (entity.PrevLodState == Entity.NewState.LodStates.LOD_OK) {
                        entity.IsOnWatchList = false;
                    }
                    else {
                        newList.Add(entity);
                    }

                    // determine if we need to record a new state
                    if (entity.PrevLodState != entity.NewHistory.PresentState.LodState) {
                        // add a new state and update the values
                        entity.NewHistory.GetStateForWriting(PresentFrameNumber, this).LodState = entity.PrevLodState;
                        entity.NewHistory.ValidateDupe();
                        if (FollowMode)
                            entity.NewHistory.CurrentState = entity.NewHistory.PresentState;
                    }
                }

                // create a new watchlist w/ only the bad entities
                CurrentEntityLodProblems = newList;
            }

            return frame;
        }

        public void MarkNewFrame(int frame) {
            // DEVICES
            for (int i = 0; i < maxDeviceIndex; i++) {
                Device device = devices[i];

                if (device != null)
                    device.MarkFrame(frame);
            }

            // FRAME
            if (FollowMode) {
                CurrentFrameNumber = frame;
                controller.OnNewFrame(frame);
            }
        }

        public void AddMarker(int flags) {
            // Each frame is stored at most once in Markers, even when several markers fire within
            // it.
            if (Markers.Count == 0 || Markers[Markers.Count - 1] != PresentFrameNumber)
                Markers.Add(PresentFrameNumber);
            // Bit 1 marks a frame as having a marker. MissingLod adds 256 or 512.
            GetPresentFrame().Flags |= (1 | flags);
        }

        public Entity AddEntity(int entityId,
            Streamable streamable,
            Vector16 boxMin,
            Vector16 boxMax,
            int lodTypeId,
            Streamable mapDataStreamable,
            int guid,
            int entityType,
            int entityFlags,
            Vector16 sphereCenter,
            float sphereRadius,
            float lodDistance,
            int parentLodEntityId) {
            Entity entity = new Entity();
            entity.EntityId = entityId;

            // The entity starts at frame 0 in a deleted state, so frames before it existed show it
            // as absent.
            Entity.PositionState spos = entity.PositionHistory.GetStateForWriting(0, this);
            spos.BoxMin = new Vector16(Vector16.Zero);
            spos.BoxMax = new Vector16(Vector16.Zero);
            spos.SetDeleted();
            entity.PositionHistory.ValidateDupe();

            spos = entity.PositionHistory.GetStateForWriting(this);
            spos.BoxMin = boxMin;
            spos.BoxMax = boxMax;
            spos.AdjustPosition();

            spos.SphereCenter = sphereCenter;
            spos.SphereRadius = sphereRadius;
            entity.PositionHistory.ValidateDupe();

            Entity.NewState sty = entity.NewHistory.GetStateForWriting(0, this);
            sty.SetDeleted();

            // add initial state for object
            Entity.NewState state = entity.NewHistory.GetStateForWriting(this); // we're at frame 0
            state.LodType = (byte)lodTypeId;
            state.EntityType = (byte)entityType;
            state.EntityFlags = entityFlags;
            state.Streamable = streamable;
            state.MapDataStreamable = mapDataStreamable;
            state.GUID = guid;
            state.LodDistance = lodDistance;
            state.ParentLodEntityId = parentLodEntityId;

            // A null streamable counts as UNLOADED.
            state.LoadedState = (streamable == null) ? Streamable.Status.UNLOADED : streamable.History.PresentState.Status;
            entity.NewHistory.ValidateDupe();

            // The first entity whose streamable has a real module fixes ArchetypeModuleIndex.
            // Index 0 means not yet set.
            if (ArchetypeModuleIndex == 0 && streamable != null && streamable.Module != DummyStreamableModule)
                ArchetypeModuleIndex = streamable.Module.Index;

            if (streamable != null) {
                streamable.IdentityHistory.PresentState.LodTypeId = lodTypeId;
                streamable.Entities.Add(entity);
            }

            CurrentFrame.EntityMap.Add(entityId, entity);
            CurrentFrame.Entities.Add(entity);

            return entity;
        }

        public void SetLodParent(int entityId, int parentEntityId) {
            Entity entity;
            if (CurrentFrame.EntityMap.TryGetValue(entityId, out entity)) {
                if (entity.NewHistory.PresentState.ParentLodEntityId != parentEntityId) {
                    entity.NewHistory.GetStateForWriting(PresentFrameNumber, this).ParentLodEntityId = parentEntityId;
                }
            }
            else {
                Console.WriteLine("Unknown child entity " + entityId);
            }
        }

        public void UpdateEntity(int entityId,
            Streamable streamable,
            int lodType,
            int entityFlags,
            Vector16 boxMin,
            Vector16 boxMax,
            int entityType,
            Vector16 sphereCenter,
            float sphereRadius,
            float lodDistance,
            int parentLodEntityId) {
            Entity entity;
            // An update for an unknown entity creates it, with no map data streamable and a GUID
            // of 0.
            if (!CurrentFrame.EntityMap.TryGetValue(entityId, out entity)) {
                this.AddEntity(entityId, streamable, boxMin, boxMax, lodType, null, 0, entityType, entityFlags,
                    sphereCenter, sphereRadius, lodDistance, parentLodEntityId);
                return;
            }

            var spos = entity.PositionHistory.PresentState;
            if (spos.SphereRadius != sphereRadius || !spos.SphereCenter.Equals(sphereCenter) ||
                !spos.BoxMin.Equals(boxMin) || !spos.BoxMax.Equals(boxMax)) {
                spos = entity.PositionHistory.GetStateForWriting(PresentFrameNumber, this);
                spos.BoxMin = boxMin;
                spos.BoxMax = boxMax;
                spos.AdjustPosition();
                spos.SphereRadius = sphereRadius;
                spos.SphereCenter = sphereCenter;
                entity.PositionHistory.ValidateDupe();
            }

            Streamable.Status streamableStatus = (streamable == null)
                ? Streamable.Status.UNLOADED
                : streamable.History.PresentState.Status;

            Entity.NewState sty = entity.NewHistory.PresentState; // get current state
            // A state is written only when the streamable, LOD type, entity type or loaded status
            // changes. Changes to the flags, distance or parent alone are not recorded.
            if (sty != null && sty.Streamable == streamable && sty.LodType == lodType &&
                sty.EntityType == entityType && sty.LoadedState == streamableStatus) {
                // Only update if something changed
                return;
            }

            sty = entity.NewHistory.GetStateForWriting(PresentFrameNumber, this);
            sty.LodType = (byte)lodType;
            sty.EntityType = (byte)entityType;
            sty.EntityFlags = entityFlags;
            sty.ParentLodEntityId = parentLodEntityId;
            sty.LodDistance = lodDistance;

            if (streamable != null)
                streamable.IdentityHistory.PresentState.LodTypeId = lodType;

            Streamable originalStreamable = entity.NewHistory.PresentState.Streamable;
            // When the streamable changes, the entity moves from the old streamable's entity list
            // to the new one.
            if (originalStreamable != streamable) {
                if (originalStreamable != null)
                    originalStreamable.Entities.Remove(entity);

                if (streamable != null) {
                    sty.LoadedState = streamable.History.PresentState.Status;
                    streamable.Entities.Add(entity);
                }
            }

            sty.Streamable = streamable;
            sty.LoadedState = streamableStatus;

            entity.NewHistory.ValidateDupe();
        }

        public void DeleteEntity(int entityId) {
            Entity entity;
            if (CurrentFrame.EntityMap.TryGetValue(entityId, out entity)) {
                var originalStreamable = entity.NewHistory.PresentState.Streamable;
                if (originalStreamable != null)
                    originalStreamable.Entities.Remove(entity);

                Entity.NewState sty = entity.NewHistory.GetStateForWriting(PresentFrameNumber, this);
                sty.SetDeleted();
                entity.NewHistory.ValidateDupe();

                Entity.PositionState spos = entity.PositionHistory.GetStateForWriting(PresentFrameNumber, this);
                spos.SetDeleted();
                entity.PositionHistory.ValidateDupe();
            }
        }

        public void MissingLod(int entityId, bool parentLodMissing) {
            AddMarker(parentLodMissing ? 512 : 256);

            Entity entity;
            if (CurrentFrame.EntityMap.TryGetValue(entityId, out entity)) {
                Entity.NewState.LodStates lodState = parentLodMissing
                    ? Entity.NewState.LodStates.CHILD_LOD_STREAMED
                    : Entity.NewState.LodStates.LOD_STREAMED;

                if (entity.NewHistory.PresentState.LodState != lodState) {
                    entity.NewHistory.GetStateForWriting(PresentFrameNumber, this).LodState = lodState;
                    entity.NewHistory.ValidateDupe();
                }

                entity.CurrentLodState = lodState;
                // The problem is recorded on the newest frame, which is the present frame while
                // capturing.
                Frame frame = frames[frames.Count - 1];

                if (parentLodMissing)
                    frame.AddMissingLodEntity(entity);
                else
                    frame.AddLowLodEntity(entity);

                // An entity is put on the watch list only once. BeginNewFrame takes it off again.
                if (entity.IsOnWatchList == false) {
                    entity.IsOnWatchList = true;
                    CurrentEntityLodProblems.Add(entity);
                }
            }
        }

        public void UpdateVisFlags(int entityId, int phaseFlags, int optionFlags) {
            Entity entity;
            if (CurrentFrame.EntityMap.TryGetValue(entityId, out entity)) {
                if (entity.NewHistory.PresentState.PhaseFlags != phaseFlags ||
                    entity.NewHistory.PresentState.OptionFlags != optionFlags) {
                    Entity.NewState sty = entity.NewHistory.GetStateForWriting(PresentFrameNumber, this);
                    sty.PhaseFlags = phaseFlags;
                    sty.OptionFlags = optionFlags;
                    entity.NewHistory.ValidateDupe();
                }
            }
        }

        public void SetExtraClientInfo(string version, string assetType) {
            Version = version;
            AssetType = assetType;

            controller.ClientInfoUpdated();
        }

        public void SetClientInfo(string config, string platform, string remoteAddr, string restIP) {
            BuildConfiguration = config;
            Platform = platform;
            RemoteAddr = remoteAddr;
            RestIP = restIP;

            controller.ClientInfoUpdated();
        }

        // Sets the entity state for the current frame
        public void SetEntityState(int frameNumber) {
            foreach (var entity in CurrentFrame.Entities) {
                entity.SetToState(frameNumber);
            }
        }

        // Sets the streamable state for the current frame
        public void SetStreamableState(int frameNumber) {
            lock (AllStreamables)
                foreach (var streamable in AllStreamables) {
                    streamable.History.SetToState(frameNumber);
                    streamable.IdentityHistory.SetToState(frameNumber);
                }
        }

        // we defer initialization of bounding box stuff because we don't know the parent yet
        public void RegisterMapData(int strIndex, int mapDataId, Box physicsBox, Box streamingBox, int parentStrIndex) {
            MapData m;

            // A map data entry can be registered again. Its boxes and id mapping are overwritten.
            if (!MapDatas.ContainsKey(strIndex)) {
                m = new MapData();
                m.strIndex = strIndex;
                MapDatas.Add(strIndex, m);
            }
            else {
                m = MapDatas[strIndex];
            }
            MapDataFromId[mapDataId] = m;
            m.PhysicsBox = physicsBox;
            m.StreamingBox = streamingBox;

            var streamable = GetStreamable(strIndex);
            if (MapDataModuleIndex == 0 && streamable != null && streamable.Module != DummyStreamableModule)
                MapDataModuleIndex = streamable.Module.Index;

            // handle parent stuff if needed
            MapData parent;
            // A parent is linked only if it was registered earlier. Otherwise the link is left to
            // CreateMapDataHierarchy.
            if (parentStrIndex != -1)
                if (MapDatas.TryGetValue(parentStrIndex, out parent))
                    if (!parent.Children.Contains(m))
                        parent.Children.Add(m);
        }

        public void AddCullbox(string name, Box aabb, List<Int32> mapDatas) {
            Cullbox box = new Cullbox();

            box.Name = name;
            box.Extents = aabb;

            // An id of -1 in the list is skipped.
            foreach (var md in mapDatas)
                if (md != -1)
                    box.Contents.Add(GetStreamable(md));

            Cullboxes.Add(box);
            FillCullboxChildren(box);
        }

        public void InstantiateMapData(int mapDataId) {
            MapDataFromId[mapDataId].History.GetStateForWriting(this);
        }

        public void AddMapDataEntity(int strIndex,
            int entityId,
            int entityStrIndex,
            Box16 entityBox,
            int lodTypeId,
            int guid,
            int entityType,
            int entityFlags,
            Vector16 sphereCenter,
            float sphereRadius,
            float lodDistance,
            int parentLodEntityId) {
            // The map data must already be registered, or the lookup throws.
            var mapData = MapDatas[strIndex];
            var mapDataStreamable = GetStreamable(strIndex);

            Entity entity;
            if (!CurrentFrame.EntityMap.TryGetValue(entityId, out entity)) {
                entity = AddEntity(entityId, GetStreamable(entityStrIndex), entityBox.BoxMin, entityBox.BoxMax,
                    lodTypeId, mapDataStreamable, guid, entityType, entityFlags, sphereCenter, sphereRadius,
                    lodDistance, parentLodEntityId);
            }

            mapData.History.PresentState.Entities.Add(entity);

            var streamable = entity.NewHistory.PresentState.Streamable;
            if (streamable != null) {
                // The dependency link is made in both directions at once, and only once.
                if (!streamable.IdentityHistory.PresentState.Dependencies.Contains(mapDataStreamable)) {
                    streamable.IdentityHistory.PresentState.Dependencies.Add(mapDataStreamable);
                    mapDataStreamable.IdentityHistory.PresentState.Dependents.Add(streamable);
                }

                streamable.IdentityHistory.PresentState.LodTypeId = lodTypeId;
            }

            var sty = entity.NewHistory.PresentState;
            if (sty.Streamable != streamable || sty.GUID != guid || sty.MapDataStreamable != mapDataStreamable) {
                sty = entity.NewHistory.GetStateForWriting(this);

                sty.Streamable = streamable;
                sty.GUID = guid;
                sty.MapDataStreamable = mapDataStreamable;
                sty.LodType = (byte)lodTypeId;
                sty.EntityFlags = entityFlags;

                entity.NewHistory.ValidateDupe();
            }

            var spos = entity.PositionHistory.PresentState;
            if (!spos.BoxMin.Equals(entityBox.BoxMin) || !spos.BoxMax.Equals(entityBox.BoxMax)) {
                spos = entity.PositionHistory.GetStateForWriting(this);
                spos.BoxMin = entityBox.BoxMin;
                spos.BoxMax = entityBox.BoxMax;
                spos.AdjustPosition();
                entity.PositionHistory.ValidateDupe();
            }
        }

        public void AddToNeededList(int entityId, float score, int flags) {
            NeededList.Entry entry = new NeededList.Entry();

            Entity entity;
            // An entity seen only in a needed list gets a placeholder with deleted history at
            // frame 0.
            if (!CurrentFrame.EntityMap.TryGetValue(entityId, out entity)) {
                entity = new Entity();
                entity.EntityId = entityId;

                CurrentFrame.EntityMap.Add(entityId, entity);
                CurrentFrame.Entities.Add(entity);

                entity.NewHistory.GetStateForWriting(0, this).SetDeleted();
                entity.PositionHistory.GetStateForWriting(0, this).SetDeleted();
            }

            entry.entity = entity;
            entry.score = score;
            entry.flags = (byte)flags;

            lock (GetPresentFrame().NeededList) {
                GetPresentFrame().NeededList.List.Add(entry);
            }
        }

        public void RegisterEntityType(int entityType, string name, int color, bool visible) {
            EntityType et = new EntityType();
            et.SetColor(color);
            et.Name = name;
            et.Visible = visible;
            EntityTypes[entityType] = et;
            controller.OnNewEntityType(entityType, et);
        }

        public void RegisterLodType(int lodType, string name) {
            LodType lt = new LodType();
            lt.Name = name;
            lt.LodTypeId = lodType;
            LodTypes[lodType] = lt;

            // A fresh key enumerator has not been advanced, so Current is default(int), 0. This
            // needs EntityTypes to hold a key 0.
            int s = EntityTypes.Keys.GetEnumerator().Current;
            controller.OnNewEntityType(s, EntityTypes[s]);
        }

        public EntityType GetEntityType(int entityTypeId) {
            return EntityTypes[entityTypeId];
        }

        public LodType GetLodType(int lodTypeId) {
            LodType result = null;
            LodTypes.TryGetValue(lodTypeId, out result);
            // An unknown LOD type resolves to the shared DummyLodType, not to null.
            if (result == null)
                return DummyLodType;
            else
                return result;
        }

        public void SetMarkerText(float time, string markerText) {
            if (GetPresentFrame().MarkerText == null)
                GetPresentFrame().MarkerText = markerText;
            else
                GetPresentFrame().MarkerText += " / " + markerText;

            // The marker is copied to every registered device, so it appears in each device view.
            for (int i = 0; i < devices.Length; i++) {
                Device device = devices[i];
                if (device != null) {
                    DeviceEvent deviceEvent = new DeviceEvent();
                    deviceEvent.Streamable = null;
                    deviceEvent.Action = DeviceEvent.ActionType.MARKER;
                    deviceEvent.Time = time;
                    deviceEvent.Frame = PresentFrameNumber;
                    deviceEvent.Size = 0;
                    deviceEvent.Handle = 0;
                    deviceEvent.Marker = markerText;
                    deviceEvent.LSN = 0;
                    device.DeviceEvents.Add(deviceEvent);
                }
            }
        }

        public void FailedAllocation(Streamable streamable, int reason) {
            var frame = GetPresentFrame();
            FailedAlloc failedAlloc = new FailedAlloc();
            failedAlloc.Reason = (FailedAlloc.ReasonType)reason;
            failedAlloc.Streamable = streamable;
            frame.FailedAllocs.Add(failedAlloc);

            // Failed allocations set frame flags: 4 for OOM, 2 for FRAGMENTED and 8 for
            // CHURN_PROTECTION.
            switch (failedAlloc.Reason) {
            case FailedAlloc.ReasonType.OOM:
                frame.Flags |= 4;
                break;
            case FailedAlloc.ReasonType.FRAGMENTED:
                frame.Flags |= 2;
                break;
            case FailedAlloc.ReasonType.CHURN_PROTECTION:
                frame.Flags |= 8;
                break;
            default:
                break;
            }
        }

        // IO
        public void Serialize(VersionedWriter writer) {
            long saveProgress = 0;
            writer.scene = this;
            // LastSaveSuccess stays false if a ShouldAbort check returns early.
            LastSaveSuccess = false;
            ProgressView.SetStatus("Writing file header...", 0);
            writer.Write(this.BuildConfiguration);
            writer.Write(this.Platform);
            writer.Write(this.RemoteAddr);

            writer.Write(this.Version);
            writer.Write(this.AssetType);

            // This prints zero, because saveProgress is only set from BytesWritten after the
            // header has been written.
            Console.WriteLine("Header cost: " + saveProgress);
            saveProgress = writer.BytesWritten;

            if (ProgressView.ShouldAbort())
                return;

            // save string pool
            ProgressView.SetStatus("Writing string pool...", 0);
            writer.Write(StringPool);
            Console.WriteLine("String pool: {0:N0}", writer.BytesWritten - saveProgress);
            saveProgress = writer.BytesWritten;

            if (ProgressView.ShouldAbort())
                return;

            // save modules
            ProgressView.SetStatus("Writing modules...", 1);
            writer.WriteSparseArray(modules);
            Console.WriteLine("Modules: {0:N0}", writer.BytesWritten - saveProgress);
            saveProgress = writer.BytesWritten;

            if (ProgressView.ShouldAbort())
                return;

            VisFlagsDef.Serialize(writer);
            SearchTypes.Serialize(writer);

            // save streamables
            ProgressView.SetStatus("Writing streamables...", 2);
            writer.WriteSparseArray(streamables);
            int streamableCount = 0;
            for (int i = 0; i < streamables.Length; i++)
                if (streamables[i] != null)
                    streamableCount++;

            Console.WriteLine("Streamables: {0:N0} ({1:N0} objects)", writer.BytesWritten - saveProgress, streamableCount);
            saveProgress = writer.BytesWritten;

            if (ProgressView.ShouldAbort())
                return;

            ProgressView.SetStatus("Writing dummy streamables...", 3);
            writer.Write(DummyStreamableFixupArray);
            Console.WriteLine("Dummy streamable fixup: {0:N0}", writer.BytesWritten - saveProgress);
            saveProgress = writer.BytesWritten;

            if (ProgressView.ShouldAbort())
                return;

            // serialize cullboxes (obviously for map data) again, this is before map data since it references it
            writer.Write(Cullboxes);

            // save devices
            ProgressView.SetStatus("Writing devices...", 4);
            writer.WriteSparseArray(devices);
            Console.WriteLine("Devices: {0:N0}", writer.BytesWritten - saveProgress);
            saveProgress = writer.BytesWritten;

            if (ProgressView.ShouldAbort())
                return;

            ProgressView.SetStatus("Writing meta info...", 5);
            writer.Write(EntityTypes);
            Console.WriteLine("Entity Types: {0:N0}", writer.BytesWritten - saveProgress);
            saveProgress = writer.BytesWritten;

            writer.Write(LodTypes);
            Console.WriteLine("LOD Types: {0:N0}", writer.BytesWritten - saveProgress);
            saveProgress = writer.BytesWritten;

            // Each checkpoint here needs a matching VerifyCheckpoint at the same spot in
            // Deserialize.
            writer.WriteCheckpoint();

            if (ProgressView.ShouldAbort())
                return;

            // save entities
            ProgressView.SetStatus("Writing entities...", 6);
            writer.Write(CurrentFrame.Entities);
            writer.WriteCheckpoint();
            Console.WriteLine("Entities: {0:N0} ({1:N0} objects)", writer.BytesWritten - saveProgress, CurrentFrame.Entities.Count);
            saveProgress = writer.BytesWritten;

            if (ProgressView.ShouldAbort())
                return;

            // BEGIN FRAMES
            ProgressView.SetStatus("Writing frames...", 7);
            writer.Write(frames);
            writer.WriteCheckpoint();
            Console.WriteLine("Frames: {0:N0}", writer.BytesWritten - saveProgress);
            saveProgress = writer.BytesWritten;

            if (ProgressView.ShouldAbort())
                return;

            ProgressView.SetStatus("Writing map data...", 8);
            writer.Write(MapDatas);
            writer.WriteCheckpoint();

            if (ProgressView.ShouldAbort())
                return;

            ProgressView.SetStatus("Writing additional information...", 9);
            Console.WriteLine("MapDatas: {0:N0} bytes ({1:N0} objects)", writer.BytesWritten - saveProgress, MapDatas.Count);
            saveProgress = writer.BytesWritten;

            // Serialize these for convenience
            writer.Write(MapDataModuleIndex);
            writer.Write(ArchetypeModuleIndex);

            ProgressView.SetStatus("DONE.", 10);
            LastSaveSuccess = true;
        }

        public void Deserialize(VersionedReader reader, int version) {
            BuildConfiguration = reader.ReadString();
            Platform = reader.ReadString();
            RemoteAddr = reader.ReadString();

            // Fields are read in the same order Serialize writes them. The version checks skip
            // fields that older captures lack.
            if (version >= 30) {
                AssetType = reader.ReadString();
                Version = reader.ReadString();
            }

            if (version >= 26)
                reader.Read(StringPool);

            // load modules
            reader.ReadSparseArray(modules);
            for (int i = 0; i < modules.Length; i++)
                if (modules[i] != null) {
                    modules[i].Index = i;
                    maxModuleIndex = i + 1;
                }

            if (version >= 35)
                this.VisFlagsDef.Deserialize(reader, version);
            else
                this.VisFlagsDef.CreateCompatibilitySet();

            if (version >= 37)
                this.SearchTypes.Deserialize(reader, version);

            // load streamables
            reader.ReadSparseArray(streamables);

            // Might have references to itself (a file can be a parent to itself apparently) so this needs to be
            // executed after the streamables load, but before the dummy streamables load (so they can reference
            // each other).
            reader.HandleDelayedRefs();

            reader.ReadList(DummyStreamableFixupArray);

            if (version >= 41)
                reader.ReadList(Cullboxes);

            // load devices 
            reader.ReadSparseArray(devices);

            // load entity meta info
            reader.ReadIntDictionary(EntityTypes);
            if (version >= 20) {
                reader.ReadIntDictionary(LodTypes);

                // We have to set these after loading since they are not serialized
                foreach (var i in LodTypes.Keys)
                    LodTypes[i].LodTypeId = i;
            }

            reader.VerifyCheckpoint();

            reader.ReadList(CurrentFrame.Entities);
            reader.VerifyCheckpoint();

            // set up entity map in current frame
            if (version >= 19)
                foreach (var entity in CurrentFrame.Entities)
                    CurrentFrame.EntityMap[entity.EntityId] = entity;

            // load frames
            reader.ReadList(frames);
            reader.VerifyCheckpoint();

            // load mapdata
            if (version >= 14) {
                reader.ReadIntDictionary(MapDatas);
                reader.VerifyCheckpoint();
            }

            if (version >= 17) {
                MapDataModuleIndex = reader.ReadInt();
                ArchetypeModuleIndex = reader.ReadInt();
            }

            // set up the lookup dictionaries
            for (int i = 0; i < DummyStreamableFixupArray.Count; i++) {
                var streamable = DummyStreamableFixupArray[i];

                for (int j = 0; j < streamable.IdentityHistory.StateCount; j++) {
                    string name = streamable.IdentityHistory.GetStateByIndex(j).Name;
                    DummyStreamables[name] = streamable;
                    StreamableLookup[name] = streamable;
                }

                AllStreamables.Add(streamable);
                StrIndexToIndex[streamable.StrIndex] = streamable.Index;
            }

            // The sparse array is walked after the dummies, so a dummy and a real streamable with
            // the same StrIndex resolve to the real one.
            for (int i = 0; i < streamables.Length; i++) {
                if (streamables[i] != null) {
                    AllStreamables.Add(streamables[i]);

                    // A StrIndex already present means two streamables share it. The later one
                    // wins in the map.
                    if (StrIndexToIndex.ContainsKey(streamables[i].StrIndex))
                        Console.WriteLine("ERROR - index " + streamables[i].StrIndex + " used twice");

                    StrIndexToIndex[streamables[i].StrIndex] = i;
                }
            }

            foreach (var streamable in AllStreamables)
                for (int j = 0; j < streamable.IdentityHistory.StateCount; j++) {
                    string name = streamable.IdentityHistory.GetStateByIndex(j).Name;
                    StreamableLookup[name] = streamable;
                }

            // check for markers
            for (int i = 0; i < frames.Count; i++)
                if (GetFrame(i).HasMarker)
                    Markers.Add(i);

            // check for devices
            maxDeviceIndex = 0;
            for (int i = 0; i < devices.Length; i++)
                if (devices[i] != null)
                    maxDeviceIndex = i + 1;

            // record entities with LOD problems in every frame they are affected
            foreach (var entity in CurrentFrame.Entities) {
                for (int i = 0; i < entity.NewHistory.StateCount; i++) {
                    var state = entity.NewHistory.GetStateByIndex(i);

                    if (state.LodState != Entity.NewState.LodStates.LOD_OK) {
                        // A bad LOD state lasts until the next recorded state, or to the last
                        // frame if it is the final state. For example, states at frames 10 (bad)
                        // and 14 put the entity in BadLodEntities of frames 10 to 13.
                        int a = i < entity.NewHistory.StateCount - 1 ? entity.NewHistory.GetStateByIndex(i + 1).Frame : frames.Count;
                        int b = state.Frame;
                        for (; b < a; b++) {
                            var frame = frames[b];
                            if (frame.BadLodEntities == null)
                                frame.BadLodEntities = new List<Entity>();

                            frame.BadLodEntities.Add(entity);
                        }
                    }
                }
            }

            // OLD VERSION: synthesize reqs
            if (version < 40)
                ComputeReqs();

            // mapdata child/cullbox stuff
            CreateMapDataHierarchy();
            FillAllCullboxChildren();

            // fix first frame (which otherwise wouldn't get set since there's 
            // no state transition)
            SetEntityState(0);
            SetStreamableState(0);

            CurrentFrameNumber = 0;
        }

        private void ComputeReqs() {
            foreach (var streamable in streamables)
                if (streamable != null) {
                    int lastStart = 0;
                    bool lastLoadRequested = false, loadRequested = false;

                    // A streamable counts toward RealReqs only when both its virtual and physical
                    // sizes are zero.
                    bool virtualMemory = (streamable.VirtSize > 0) || (streamable.PhysSize > 0);

                    for (int i = 0, c = streamable.History.StateCount; i < c; i++) {
                        var state = streamable.History.GetStateByIndex(i);

                        // LOADING counts as requested, just like LOADREQUESTED. The request span
                        // ends at the first state that is neither.
                        loadRequested = state.Status == Streamable.Status.LOADREQUESTED || state.Status == Streamable.Status.LOADING;
                        if (loadRequested != lastLoadRequested) {
                            int frameNumber = state.GetFrameNumber();
                            if (loadRequested)
                                lastStart = frameNumber;
                            else {
                                // Frames from the request start up to, but not including, the end
                                // frame are counted. For example, a start at 5 and an end at 8
                                // adds one to frames 5, 6 and 7.
                                for (int j = lastStart; j < frameNumber; j++)
                                    this.frames[j].Reqs++;

                                if (!virtualMemory)
                                    for (int j = lastStart; j < frameNumber; j++)
                                        this.frames[j].RealReqs++;
                            }

                            lastLoadRequested = loadRequested;
                        }
                    }

                    // A streamable still requested at the end of the history counts up to, but not
                    // including, the last frame.
                    if (loadRequested) {
                        for (int i = lastStart; i < frames.Count - 1; i++)
                            this.frames[i].Reqs++;

                        if (!virtualMemory)
                            for (int i = lastStart; i < frames.Count - 1; i++)
                                this.frames[i].RealReqs++;
                    }
                }
        }

        // Returns the list of modules as a list
        public IList<Module> CreateModuleList() {
            List<Module> result = new List<Module>();
            foreach (Module module in modules) {
                if (module != null)
                    result.Add(module);
            }

            // The dummy module always comes last, even when no dummy streamables exist.
            result.Add(DummyStreamableModule);
            return result;
        }

        public void LowLevelOpen(long handle, float time, string filename) {
            // Dictionary.Add throws if the handle is already open. LowLevelClose removes it again.
            LowLevelHandleLookup.Add(handle, filename);
            Device device = GetDevice(0);

            Streamable streamable = GetOrCreateDummyStreamable(LowLevelHandleLookup[handle], 0);

            DeviceEvent evt = new DeviceEvent();
            evt.Streamable = streamable;
            evt.Time = time;
            evt.Frame = PresentFrameNumber;
            evt.LSN = 0;
            evt.Action = DeviceEvent.ActionType.OPEN;
            device.DeviceEvents.Add(evt);
        }

        private int ComputeLsn(long offset, Streamable streamable) {
            // Offsets map to 2048-byte sectors past the file's LSN. For example, with LSN 100 and
            // offset 5000, the result is 100 + 2 = 102.
            return streamable.LSN + (int)(offset / 2048);
        }

        public void LowLevelRead(long handle, float time, int size, int streamerHandle, int queue, long offset) {
            // Reads, seeks, writes and closes on handles that were never opened are ignored.
            if (!LowLevelHandleLookup.ContainsKey(handle))
                return;

            Device device = GetDevice(queue);
            Streamable streamable = GetOrCreateDummyStreamable(LowLevelHandleLookup[handle], 0);

            DeviceEvent evt = new DeviceEvent();
            evt.Streamable = streamable;
            evt.Time = time;
            evt.Frame = PresentFrameNumber;
            evt.LSN = ComputeLsn(offset, streamable);
            evt.Size = size;
            evt.Handle = streamerHandle;
            evt.Action = DeviceEvent.ActionType.LOWREAD;
            device.DeviceEvents.Add(evt);
        }

        public void LowLevelReadEnd(Int64 handle, float time, Int32 streamerHandle, Int32 queue) {
            if (!LowLevelHandleLookup.ContainsKey(handle))
                return;

            Device device = GetDevice(queue);
            Streamable streamable = GetOrCreateDummyStreamable(LowLevelHandleLookup[handle], 0);

            DeviceEvent evt = new DeviceEvent();
            evt.Streamable = streamable;
            evt.Time = time;
            evt.Frame = PresentFrameNumber;
            evt.Handle = streamerHandle;
            evt.Action = DeviceEvent.ActionType.LOWREADEND;
            device.DeviceEvents.Add(evt);
        }

        public void LowLevelSeek(long handle, float time, long offset, int streamerHandle, int queue) {
            if (!LowLevelHandleLookup.ContainsKey(handle))
                return;

            Device device = GetDevice(queue);
            Streamable streamable = GetOrCreateDummyStreamable(LowLevelHandleLookup[handle], 0);

            DeviceEvent evt = new DeviceEvent();
            evt.Streamable = streamable;
            evt.Time = time;
            evt.Frame = PresentFrameNumber;
            // Seeks store the raw byte offset in LSN, not a sector number.
            evt.LSN = (int)offset;
            evt.Size = 0;
            evt.Handle = streamerHandle;
            evt.Action = DeviceEvent.ActionType.LOWSEEK;
            device.DeviceEvents.Add(evt);
        }

        public void LowLevelWrite(long handle, float time, int size, int streamerHandle, int queue) {
            if (!LowLevelHandleLookup.ContainsKey(handle))
                return;

            Device device = GetDevice(queue);
            Streamable streamable = GetOrCreateDummyStreamable(LowLevelHandleLookup[handle], 0);
            DeviceEvent evt = new DeviceEvent();
            evt.Streamable = streamable;
            evt.Action = DeviceEvent.ActionType.LOWWRITE;
            evt.Time = time;
            evt.Frame = PresentFrameNumber;
            evt.Size = size;
            evt.Handle = streamerHandle;
            evt.LSN = 0;
            device.DeviceEvents.Add(evt);
        }

        public void DeviceIdle(float time, int queue) {
            Device device = GetDevice(queue);
            DeviceEvent evt = new DeviceEvent();
            evt.Streamable = null;
            evt.Action = DeviceEvent.ActionType.IDLE;
            evt.Time = time;
            evt.Frame = PresentFrameNumber;
            evt.Size = 0;
            evt.Handle = 0;
            evt.LSN = 0;
            device.DeviceEvents.Add(evt);
        }

        public void LowLevelClose(long handle, float time) {
            if (!LowLevelHandleLookup.ContainsKey(handle))
                return;

            Device device = GetDevice(0);
            Streamable streamable = GetOrCreateDummyStreamable(LowLevelHandleLookup[handle], 0);

            DeviceEvent evt = new DeviceEvent();
            evt.Streamable = streamable;
            evt.Action = DeviceEvent.ActionType.CLOSE;
            evt.Time = time;
            evt.Frame = PresentFrameNumber;
            evt.LSN = 0;
            device.DeviceEvents.Add(evt);

            LowLevelHandleLookup.Remove(handle);
        }

        /*
		 * analysis
		 */

        private string[] CreateEmptyColumn(string[] src) {
            string[] dest = new string[src.Length];
            for (int i = 0; i < dest.Length; i++)
                dest[i] = "";
            return dest;
        }

        /// <summary>
        /// Both arrays are indexed up to the length of the baseline.
        /// </summary>
        private string[] CreateDiffs(string[] baseline, string[] current) {
            string[] result = new string[baseline.Length];

            for (int i = 0; i < result.Length; i++) {
                float temp1;
                float temp2;
                bool numeral = false;

                // The result is current minus baseline, to two decimals. For example, a baseline
                // of 3.5 and a current of 5 give "1.50".
                if (float.TryParse(baseline[i], out temp1) && float.TryParse(current[i], out temp2)) {
                    result[i] = String.Format("{0:F2}", temp2 - temp1);
                    numeral = true;
                }

                if (!numeral) {
                    // not a numeral 
                    if (i == 0)
                        result[i] = "DIFF: " + current[i];
                    else
                        result[i] = current[i];
                }
            }

            return result;
        }

        private string[] CreateAverages(List<string[]> src) {
            // assume that the size of each one is the same
            int colSize = src[0].Length;
            int rowSize = src.Count;

            string[] stuff = new string[colSize];
            float rowSizeFloat = rowSize;

            for (int j = 0; j < colSize; j++) {
                // not the best way to accomplish this but it is more flexible.

                float tally = 0;
                bool wasFloat = true;

                for (int i = 0; i < rowSize; i++) {
                    float val = 0.0f;
                    // One value that is not numeric makes the whole column non-numeric. The first
                    // row's text is then used, prefixed "AVG: " in column 0.
                    if (float.TryParse(src[i][j], out val))
                        tally += val;
                    else {
                        wasFloat = false;
                        break;
                    }
                }

                if (wasFloat)
                    stuff[j] = String.Format("{0:F2}", tally / rowSizeFloat);
                else if (j == 0)
                    stuff[j] = "AVG: " + src[0][j];
                else
                    stuff[j] = src[0][j];
            }

            return stuff;
        }

        public String AnalyzeAllTests(StreamingVisualize.View.ProgressView progress) {
            int frameCounter = 1;

            List<string[]> temp1 = new List<string[]>();
            List<string[]> output = new List<string[]>();
            List<string[]> averager = new List<string[]>();

            Analysis header = new Analysis();
            header.Scene = this;
            output.Add(header.CreateHeaderColumn());
            temp1.Add(header.CreateHeaderColumn());

            // Frames flagged 1024 begin a test. The inner scan moves the start forward to the
            // latest 1024 flag before a frame flagged 2048 or 4096, which ends the test.
            for (; frameCounter < this.FrameCount; frameCounter++) {
                Frame fr = GetFrame(frameCounter);

                if ((fr.Flags & 1024) != 0) {
                    if (progress.ShouldAbort())
                        break;

                    // search forwards to find other tests
                    for (int y = frameCounter; y < FrameCount; y++) {
                        Frame frameCandidate = GetFrame(y);
                        if ((frameCandidate.Flags & 1024) != 0)
                            frameCounter = y;

                        if ((frameCandidate.Flags & (2048 | 4096)) != 0) {
                            // When the start and end fall on the same frame, no column is
                            // produced.
                            if (frameCounter != y) {
                                // only want the analysis to occur if we're not at the same frame still
                                Analysis n = new Analysis();
                                n.FirstFrame = frameCounter;
                                n.LastFrame = y;
                                n.Scene = this;

                                String marker = GetFrame(y).MarkerText;
                                if (marker != null)
                                    n.TestName = marker;

                                // A marker text on the start frame takes precedence over one on
                                // the end frame.
                                marker = GetFrame(frameCounter).MarkerText;
                                if (marker != null)
                                    n.TestName = marker;

                                progress.SetStatus(n.TestName, frameCounter);

                                n.Analyze();

                                var col = n.CreateCsvColumn();
                                output.Add(col);
                                averager.Add(col);
                            }

                            // A 4096 flag also closes a group of tests. The group's average goes
                            // into the output framed by blank columns, and is added to temp1.
                            if ((frameCandidate.Flags & 4096) != 0 &&
                                averager.Count != 0) {
                                // do average thing
                                var avg = CreateAverages(averager);
                                output.Add(CreateEmptyColumn(avg));
                                output.Add(avg);
                                output.Add(CreateEmptyColumn(avg));

                                temp1.Add(avg);

                                // temp1[0] is the header and temp1[1] is the first average. From
                                // the second average on, each new average gets a diff against that
                                // first one.
                                if (temp1.Count > 2)
                                    temp1.Add(CreateDiffs(temp1[1], temp1[temp1.Count - 1]));

                                averager.Clear();
                            }

                            // Scanning resumes just after the end frame. The outer loop's
                            // increment then skips one more frame.
                            frameCounter = y + 1;
                            break;
                        }
                    }
                }
            }

            progress.SetStatus("Creating CSV Data...", FrameCount - 2);

            // Tests left after the last 4096 flag are averaged here, but without a trailing blank
            // column.
            if (averager.Count != 0) {
                // do average thing
                var avg = CreateAverages(averager);
                output.Add(CreateEmptyColumn(avg));
                output.Add(avg);

                temp1.Add(avg);
                if (temp1.Count > 2)
                    temp1.Add(CreateDiffs(temp1[1], temp1[temp1.Count - 1]));

                averager.Clear();
            }

            if (output.Count == 1)
                return "No tests found";

            StringBuilder sb = new StringBuilder(65536);

            // Columns are stored as arrays and written transposed. Each array element becomes one
            // tab-separated row, with column i becoming field i.
            for (int j = 0; j < output[0].Length; j++) {
                for (int i = 0; i < output.Count; i++) {
                    sb.Append(output[i][j]);
                    sb.Append('\t');
                }

                sb.Append('\n');
            }

            // temp1 always holds the header, so the averages section is always written.
            if (temp1.Count > 0)
                sb.Append("\nAVERAGES\n");

            // write averages
            for (int j = 0; j < temp1[0].Length; j++) {
                for (int i = 0; i < temp1.Count; i++) {
                    sb.Append(temp1[i][j]);
                    sb.Append('\t');
                }

                sb.Append('\n');
            }

            progress.SetStatus("Done.", FrameCount);
            return sb.ToString();
        }

        // Returns a list of cullboxes that "contain" the point specified
        public IList<Cullbox> GetCullboxesAt(Vector point) {
            List<Cullbox> result = new List<Cullbox>();
            foreach (Cullbox box in Cullboxes) {
                if (box.Contains(point))
                    result.Add(box);
            }

            return result;
        }

        // Returns a list of cullboxes that cull the specified mapdata streamable
        public IList<Cullbox> GetCullboxesCullingMap(IList<Cullbox> cullboxes, MapData mapData) {
            List<Cullbox> result = new List<Cullbox>();
            Streamable mapDataStreamable = GetStreamable(mapData.strIndex);

            foreach (Cullbox box in cullboxes) {
                if (box.Culls(mapDataStreamable))
                    result.Add(box);
            }

            return result;
        }

        /*
		 * lowmem
		 */

        public void DeletePriorHistory(int frame) {
            foreach (var e in CurrentFrame.Entities) {
                e.DeletePriorHistory(frame);
            }

            // Frames before the given one lose their data, but remain in the list, so frame
            // indices stay valid.
            for (int i = 0; i < frame; i++) {
                frames[i].DeleteData();
            }

            if (frames[frame].MarkerText == null)
                frames[frame].MarkerText = "PRIOR HISTORY DELETED";
            else
                frames[frame].MarkerText = "PRIOR HISTORY DELETED / " + frames[frame].MarkerText;
        }

        public void CreateMapDataHierarchy() {
            foreach (var mapData in MapDatas.Values)
                if (mapData.ParentStrIndex != -1) {
                    MapDatas[mapData.ParentStrIndex].Children.Add(mapData);
                }
        }

        public void AddMapDataChildrenRecursively(List<Streamable> mapDataList, MapData mapData) {
            var mapStreamable = GetStreamable(mapData.strIndex);
            // Streamables already in the list are skipped, which also ends cycles in the
            // hierarchy.
            if (!mapDataList.Contains(mapStreamable)) {
                mapDataList.Add(mapStreamable);
                foreach (var child in mapData.Children)
                    AddMapDataChildrenRecursively(mapDataList, child);
            }
        }

        public void FillCullboxChildren(Cullbox cullbox) {
            List<Streamable> children = new List<Streamable>();

            // A cullbox's contents grow from the listed map data to those map data plus all their
            // descendants.
            foreach (var orig in cullbox.Contents)
                AddMapDataChildrenRecursively(children, MapDatas[orig.StrIndex]);

            // The contents are replaced, so filling twice gives the same result.
            cullbox.Contents = children;
        }

        public void FillAllCullboxChildren() {
            foreach (Cullbox box in Cullboxes)
                FillCullboxChildren(box);
        }
    } // Scene
}
