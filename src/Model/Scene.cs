/*
 * Keeps the in-memory model of one streaming capture: registered streamables, modules, devices,
 * entity and LOD types, map data and cullboxes, plus per-frame records. Client events become
 * RscEvents on streamables, DeviceEvents on devices, Frame entries and writes to history objects.
 * Each is stamped with PresentFrameNumber, which BeginNewFrame advances as it appends a Frame.
 * SetEntityState and SetStreamableState rewind those histories to a viewed frame. Serialize writes
 * the model in a fixed order that Deserialize reads back behind version checks. Deserialize then
 * rebuilds the lookup tables, markers and per-frame LOD lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using StreamingVisualize.View;
using StreamingVisualize.Controller;

namespace StreamingVisualize.Model
{
    /// <summary>
    /// Implements IVersionedSerializable through Serialize and Deserialize. The two must read and
    /// write fields in exactly the same sequence, with each newer field guarded by a version test
    /// on the reading side.
    /// </summary>
    public class Scene : IVersionedSerializable
    {
        /// <summary>
        /// Maps a file name to the single placeholder streamable made for it by
        /// GetOrCreateDummyStreamable. After loading, every name a dummy ever had in its identity
        /// history maps to it as well.
        /// </summary>
        public Dictionary<string, Streamable> DummyStreamables = new Dictionary<string, Streamable>();
        /// <summary>
        /// Name to streamable. A later registration under the same name replaces the entry, and a
        /// renamed streamable keeps its old key as well. Writers outside Deserialize lock on the
        /// dictionary itself.
        /// </summary>
        public Dictionary<string, Streamable> StreamableLookup = new Dictionary<string, Streamable>();
        /// <summary>
        /// Holds low-level file handles from LowLevelOpen until LowLevelClose. Read, seek, write
        /// and close events for handles that are not in it are dropped.
        /// </summary>
        public Dictionary<long, string> LowLevelHandleLookup = new Dictionary<long, string>();
        public NamedFlags SearchTypes = new NamedFlags();
        /// <summary>
        /// The only flag type that GetNamedFlagFromType maps to a flag set.
        /// </summary>
        private const int FLAGTYPE_SEARCH = 0;
        /// <summary>
        /// Maps a client strIndex to a slot in the streamables array. Dummy streamables map their
        /// negative index to itself, so the value may be negative.
        /// </summary>
        public Dictionary<int, int> StrIndexToIndex = new Dictionary<int, int>();
        public MainController controller { get; set; }
        public int CurrentFrameNumber = 0;
        public int SelectedFirstFrame = 0;
        public int SelectedLastFrame = 0;
        /// <summary>
        /// Dummy streamables count downward from -2 (-2, -3, ...). This keeps them apart from array
        /// slots, which start at 0, and from -1, which the code uses for no parent and for
        /// placeholders created by array index.
        /// </summary>
        private int nextDummyStreamableIndex = -2;
        /// <summary>
        /// Equals the frame count, not the last frame index. Because the constructor seeds one
        /// frame, it is at least 1.
        /// </summary>
        public int MaxFrame { get { return frames.Count; } }
        /// <summary>
        /// Next free slot in streamables. RegisterObject and GetOrCreateStreamable both take slots
        /// from it, so placeholders and real registrations interleave in arrival order.
        /// </summary>
        private int NextStreamableIndex = 0;
        public StringPool StringPool = new StringPool();
        public VisFlagsDef VisFlagsDef = new VisFlagsDef();
        public int PresentFrameNumber = 0;
        /// <summary>
        /// Fixed table of 1,000,000 slots indexed by Streamable.Index. MaxStreamableIndex reports
        /// this length, not how many slots are used.
        /// </summary>
        private Streamable[] streamables = new Streamable[1000000];
        /// <summary>
        /// Flat list of real and dummy streamables that ApplyFilter, SetStreamableState and the
        /// load fixup walk. Placeholders made by GetOrCreateStreamableByIndex are stored only in
        /// the array.
        /// </summary>
        private List<Streamable> AllStreamables = new List<Streamable>();
        /// <summary>
        /// Dummy streamables have negative indexes and so never live in the streamables array. This
        /// list is what Serialize writes for them and what Deserialize uses to rebuild their
        /// lookups.
        /// </summary>
        public List<Streamable> DummyStreamableFixupArray = new List<Streamable>();
        public Module DummyStreamableModule = new Module();
        /// <summary>
        /// Module slots 0-99 and device slots 0-4. Registering an index outside these ranges throws
        /// IndexOutOfRangeException.
        /// </summary>
        private Module[] modules = new Module[100];
        private Device[] devices = new Device[5];
        private List<Frame> frames = new List<Frame>();
        /// <summary>
        /// One past the highest module index seen. For example, registering modules 0 and 3 leaves
        /// it at 4.
        /// </summary>
        public int maxModuleIndex = 0;
        /// <summary>
        /// Module index of the first map data, and of the first entity archetype, whose streamable
        /// has a real module. Zero means not found yet, so later finds are ignored once either is
        /// set.
        /// </summary>
        public int MapDataModuleIndex = 0;
        public int ArchetypeModuleIndex = 0;
        /// <summary>
        /// Frame numbers that carry a marker, in ascending order. AddMarker adds each frame at most
        /// once.
        /// </summary>
        public List<int> Markers = new List<int>();
        public List<StreamDevice> StreamDevices = new List<StreamDevice>();
        public Dictionary<int, MapData> MapDatas = new Dictionary<int, MapData>();
        public Dictionary<int, MapData> MapDataFromId = new Dictionary<int, MapData>();
        public int maxDeviceIndex = 0;
        /// <summary>
        /// Entities reported by MissingLod that BeginNewFrame still has to re-check. The list is
        /// rebuilt on each new frame.
        /// </summary>
        private List<Entity> CurrentEntityLodProblems = new List<Entity>();
        public string BuildConfiguration { get; set; }
        public string Platform { get; set; }
        public string RemoteAddr { get; set; }
        public string Version { get; set; }
        public string AssetType { get; set; }
        public string RestIP { get; set; }
        public int MaxStreamableIndex { get { return streamables.Length; } }
        public object LockObj = new object();
        public int FrameCount { get { return frames.Count; } }
        public int EntityTypeCount { get { return EntityTypes.Count; } }
        public List<Cullbox> Cullboxes = new List<Cullbox>();
        /// <summary>
        /// Registry of all entities. Every id lookup goes through CurrentFrame.EntityMap, and
        /// CurrentFrame.Entities is the list that is serialized and rewound.
        /// </summary>
        public Keyframe CurrentFrame = new Keyframe();
        public Playback Playback = new Playback();
        public Filter Filter = new Filter();
        /// <summary>
        /// When true, MarkNewFrame moves CurrentFrameNumber to each new frame and BeginNewFrame
        /// copies entity LOD changes into the viewed state as well.
        /// </summary>
        public bool FollowMode = true;
        public string Filename;
        public ProgressView ProgressView;
        public bool LastSaveSuccess;

        #region Creation and registration
        /// <summary>
        /// Seeds frame 0, so GetPresentFrame works before the first BeginNewFrame. CreateFrame and
        /// BeginNewFrame always have a last frame to copy request counts from.
        /// </summary>
        public Scene()
        {
            // This module also stands in for every streamable not yet claimed by a real module.
            // CreateModuleList appends it after the real modules.
            DummyStreamableModule.Name = "(Not Managed By Module)";
            Frame frame = new Frame();
            frames.Add(frame);
        }

        /// <summary>
        /// Unknown strIndexes and empty slots are ignored. A known streamable gets an UNREGISTER
        /// event at the present frame, an UNREGISTERED status unless it already has one, and an
        /// emptied entity list.
        /// </summary>
        public void UnregisterObject(int strIndex)
        {
            int index;
            if (StrIndexToIndex.TryGetValue(strIndex, out index))
            {
                Streamable streamable = streamables[index];
                if (streamable != null)
                {
                    RscEvent evt = new RscEvent();
                    evt.Action = RscEvent.ActionType.UNREGISTER;
                    evt.FrameNumber = PresentFrameNumber;
                    evt.Context = "";
                    streamable.Events.Add(evt);
                    // Note: there may already be an UNREGISTERED status - e.g., if the first event we received
                    //   for this streamable is UNREQUEST
                    if (streamable.History.PresentState.Status != Streamable.Status.UNREGISTERED)
                    {
                        // Opens a status state for writing and sets UNREGISTERED in it, so the
                        // change shows in the streamable's history.
                        streamable.History.GetStateForWriting(this).Status = Streamable.Status.UNREGISTERED;
                        streamable.History.ValidateDupe();
                    }

                    // hack
                    if (streamable.Entities.Count > 0)
                    {
                        // Only the streamable's own list is emptied. Each entity's NewState still
                        // names this streamable until the entity is updated or deleted.
                        streamable.Entities.Clear();
                    }
                }
            }
        }


        /// <summary>
        /// Two paths. If strIndex already owns a slot, the existing streamable is updated: it is
        /// renamed at the present frame, gets a REGISTER event and has placeholder fields filled
        /// in. Otherwise a new streamable takes the next slot and is named from frame 0. Either way
        /// the name is entered into StreamableLookup.
        /// </summary>
        public void RegisterObject(int strIndex, Module module, string name, int virtSize, int physSize, int fileSize, int parentIndex)
        {
            int index;
            // double registration is OK. This happens for multiple reasons, one being module file duplication
            if (StrIndexToIndex.TryGetValue(strIndex, out index) && streamables[index] != null)
            {
                // Example: AddRequest for unknown strIndex 42 made a placeholder named "INVALID
                // STREAMABLE 42" with the dummy module and zero sizes. RegisterObject(42, m,
                // "foo", 10, 0, 5, -1) then renames it from the present frame on, sets sizes
                // 10/0/5 and module m. The old name stays as a key in StreamableLookup.
                Streamable streamable = streamables[index];

                streamable.IdentityHistory.GetStateForWriting(PresentFrameNumber, this).Name = name;
                streamable.IdentityHistory.PresentState.LodTypeId = -1;
                streamable.IdentityHistory.ValidateDupe();

                RscEvent evt = new RscEvent();
                evt.Action = RscEvent.ActionType.REGISTER;
                evt.FrameNumber = PresentFrameNumber;
                evt.Context = "";
                streamable.Events.Add(evt);
                lock (StreamableLookup)
                {
                    StreamableLookup[name] = streamable;
                }
                // Sizes are filled only if both stored sizes are zero and the new call has a
                // non-zero size. Sizes already known are never overwritten by re-registration.
                if (streamable.VirtSize == 0 && streamable.PhysSize == 0)
                {
                    if (virtSize != 0 || physSize != 0)
                    {
                        streamable.VirtSize = virtSize;
                        streamable.PhysSize = physSize;
                        streamable.FileSize = fileSize;
                    }
                }
                // An existing parent link is kept. Because parentIndex is known not to be -1 here,
                // the parent is always looked up or created by strIndex.
                if (parentIndex != -1 && streamable.ParentFile == null)
                {
                    streamable.ParentFile = parentIndex == -1 ? null : GetOrCreateStreamable(parentIndex);
                }
                // Only a placeholder's dummy module is replaced. A streamable already owned by a
                // real module keeps that module when registered again, for example from a
                // duplicated module file.
                if (streamable.Module == DummyStreamableModule)
                {
                    streamable.Module = module;
                }
                return;
            }
            // The slot is reserved before the parent is resolved. With NextStreamableIndex at 7
            // and an unknown parent, this streamable gets 7 and the parent placeholder gets 8.
            int streamableIndex = NextStreamableIndex++;
            Streamable newStreamable = new Streamable();

            // Writing the name at frame 0 makes it apply from the start of the capture, not only
            // from the registration frame.
            newStreamable.IdentityHistory.GetStateForWriting(0, this).Name = name;
            newStreamable.IdentityHistory.PresentState.LodTypeId = -1;
            newStreamable.IdentityHistory.ValidateDupe();

            newStreamable.Index = streamableIndex;
            newStreamable.StrIndex = strIndex;
            newStreamable.Module = module;
            newStreamable.VirtSize = virtSize;
            newStreamable.PhysSize = physSize;
            newStreamable.FileSize = fileSize;
            newStreamable.ParentFile = parentIndex == -1 ? null : GetOrCreateStreamable(parentIndex);
            // Each shared collection is locked separately while being written. The array slot
            // itself is written without a lock.
            lock (StrIndexToIndex)
            {
                StrIndexToIndex[strIndex] = streamableIndex;
            }
            lock (AllStreamables)
            {
                AllStreamables.Add(newStreamable);
            }
            streamables[streamableIndex] = newStreamable;
            lock (StreamableLookup)
            {
                StreamableLookup[name] = newStreamable;
            }
        }

        /// <summary>
        /// Replaces any module already in the slot. Module.Index is set from the slot so that it
        /// matches after a reload, where Deserialize restores it the same way.
        /// </summary>
        public void RegisterModule(int moduleIndex, string name)
        {
            Module module = new Module();
            module.Name = name;
            module.Index = moduleIndex;
            modules[moduleIndex] = module;
            maxModuleIndex = Math.Max(maxModuleIndex, moduleIndex + 1);
        }

        /// <summary>
        /// The high bit selects the table: with it set the flag is an option flag, without it a
        /// phase flag. For example 0x80000005 stores the name as option flag 5, and 5 stores it as
        /// phase flag 5.
        /// </summary>
        public void RegisterVisFlag(int flag, string name)
        {
            bool optionFlag = ((flag & int.MinValue) != 0);
            // Clear high bit (ugh - I probably should have just made them negative).
            flag &= int.MaxValue;
            if (optionFlag)
            {
                VisFlagsDef.OptionFlags[flag] = name;
            }
            else
            {
                VisFlagsDef.PhaseFlags[flag] = name;
            }
            // The flag registered under the name "GBUF" is also remembered in GbufFlag, after the
            // high bit has been cleared.
            if (name.Equals("GBUF"))
            {
                VisFlagsDef.GbufFlag = flag;
            }
        }

        /// <summary>
        /// The flag type must be one that GetNamedFlagFromType knows, because its result is used
        /// without a null check.
        /// </summary>
        public void RegisterNamedFlag(int flagType, int flagValue, string flagName)
        {
            GetNamedFlagFromType(flagType).RegisterFlag(flagValue, flagName);
        }

        /// <summary>
        /// Only FLAGTYPE_SEARCH maps to a flag set. Every other type returns null.
        /// </summary>
        public NamedFlags GetNamedFlagFromType(int flagType)
        {
            switch (flagType)
            {
                case FLAGTYPE_SEARCH: return SearchTypes;
            }
            return null;
        }

        /// <summary>
        /// Unknown strIndexes are ignored, because this uses GetStreamable rather than
        /// GetOrCreateStreamable. Unlike AddRequest, the flags are written to history even when
        /// they are unchanged.
        /// </summary>
        public void SetFlags(int strIndex, int flags, string context)
        {
            Streamable streamable = GetStreamable(strIndex);
            if (streamable != null)
            {
                RscEvent evt = new RscEvent();
                evt.Action = RscEvent.ActionType.FlagsChange;
                evt.Flags = flags;
                evt.FrameNumber = PresentFrameNumber;
                evt.Context = context;
                streamable.Events.Add(evt);
                streamable.History.GetStateForWriting(this).Flags = flags;
            }
        }

        /// <summary>
        /// The search is stored on whichever frame is present when the event arrives.
        /// </summary>
        public void AddBoxSearch(int searchTypeId, Box16 box)
        {
            BoxSearch search = new BoxSearch();
            search.SearchType = searchTypeId;
            search.Aabb = box;
            GetPresentFrame().BoxSearches.Add(search);
        }

        /// <summary>
        /// deviceIndex must be 0-4. The controller is told at once only if one is attached.
        /// RegisterAllDevices replays all registered devices for a controller and needs controller
        /// to be set.
        /// </summary>
        public void RegisterDevice(int deviceIndex, string name)
        {
            Device device = new Device();
            device.Name = name;
            devices[deviceIndex] = device;
            maxDeviceIndex = Math.Max(maxDeviceIndex, deviceIndex + 1);
            if (controller != null) controller.RegisterDevice(deviceIndex, device);
        }

        public void RegisterAllDevices()
        {
            for (int i = 0; i < devices.Length; i++)
            {
                if (devices[i] != null)
                {
                    controller.RegisterDevice(i, devices[i]);
                }
            }
        }

        #endregion

        #region Data Access

        /// <summary>
        /// During capture BeginNewFrame increments PresentFrameNumber together with frames.Add, so
        /// this is the last frame.
        /// </summary>
        public Frame GetPresentFrame()
        {
            return frames[PresentFrameNumber];
        }

        public Frame GetFrame(int frame)
        {
            return frames[frame];
        }

        /// <summary>
        /// Pads the list up to the requested index, and each new frame copies Reqs and RealReqs
        /// from the frame before it. With three frames, CreateFrame(5) adds frames 3, 4 and 5 and
        /// returns frame 5. An existing frame is returned unchanged.
        /// </summary>
        public Frame CreateFrame(int frame)
        {
            while (frames.Count <= frame)
            {
                Frame fr = new Frame();
                fr.Reqs = frames[frames.Count - 1].Reqs;
                fr.RealReqs = frames[frames.Count - 1].RealReqs;
                frames.Add(fr);
            }

            return frames[frame];
        }

        public Streamable GetStreamable(int strIndex)
        {
            int index;
            if (StrIndexToIndex.TryGetValue(strIndex, out index))
            {
                // Dummy streamables map to negative indexes, so this returns null for them. They
                // are only reachable through DummyStreamables or StreamableLookup.
                if (index >= 0)
                {
                    return streamables[index];
                }
            }
            return null;
        }

        /// <summary>
        /// Sets Filtered on every streamable in AllStreamables while holding its lock, so the list
        /// cannot change during the pass.
        /// </summary>
        public void ApplyFilter(Filter filter)
        {
            lock (AllStreamables)
            {
                foreach (Streamable s in AllStreamables)
                {
                    s.Filtered = filter.IsFilteredOut(s);
                }
            }
        }

        /// <summary>
        /// Raw array access: it returns null for empty slots and throws for negative or
        /// out-of-range indexes.
        /// </summary>
        public Streamable GetStreamableByIndex(int index)
        {
            return streamables[index];
        }

        /// <summary>
        /// Fills a given slot directly with a placeholder whose StrIndex is -1. It does not advance
        /// NextStreamableIndex, and it is not entered into StrIndexToIndex, StreamableLookup or
        /// AllStreamables.
        /// </summary>
        public Streamable GetOrCreateStreamableByIndex(int index)
        {
            if (streamables[index] != null)
            {
                return streamables[index];
            }

            Streamable streamable = new Streamable();
            streamable.Module = DummyStreamableModule;
            string name = "DUMMY - SHOULD HAVE BEEN REPLACED DURING LOADING (index " + index + ")";

            streamable.IdentityHistory.GetStateForWriting(0, this).Name = name;
            streamable.IdentityHistory.PresentState.LodTypeId = -1;
            streamable.IdentityHistory.ValidateDupe();

            streamable.Index = index;
            streamable.StrIndex = -1;
            streamables[index] = streamable;
            return streamable;
        }

        /// <summary>
        /// Returns the streamable for strIndex or, if none exists, a placeholder named after the
        /// strIndex with the dummy module. The placeholder takes the next slot and is entered into
        /// every lookup. A later RegisterObject for the same strIndex turns it into the real entry.
        /// </summary>
        public Streamable GetOrCreateStreamable(int strIndex)
        {
            int index = -1;
            if (StrIndexToIndex.TryGetValue(strIndex, out index))
            {
                if (streamables[index] != null)
                {
                    return streamables[index];
                }
            }

            Streamable streamable = new Streamable();
            streamable.Module = DummyStreamableModule;
            string name = StringPool.GetString("INVALID STREAMABLE " + strIndex);

            streamable.IdentityHistory.GetStateForWriting(0, this).Name = name;
            streamable.IdentityHistory.PresentState.LodTypeId = -1;
            streamable.IdentityHistory.ValidateDupe();

            streamable.Index = index = NextStreamableIndex++;
            streamable.StrIndex = strIndex;
            lock (StrIndexToIndex)
            {
                StrIndexToIndex[strIndex] = index;
            }
            streamables[index] = streamable;
            lock (StreamableLookup)
            {
                StreamableLookup[name] = streamable;
            }
            lock (AllStreamables)
            {
                AllStreamables.Add(streamable);
            }
            return streamable;
        }

        public Module GetModule(int moduleIndex)
        {
            return modules[moduleIndex];
        }

        public Device GetDevice(int deviceIndex)
        {
            return devices[deviceIndex];
        }

        #endregion

        #region Client->Visualizer event processing

        /// <summary>
        /// Records a request on the present frame and as a REQUEST event. First it collapses churn:
        /// if the streamable was load-requested in the previous frame and then unrequested and
        /// unloaded, a new request removes those three events. Example: events end with
        /// LoadRequested@99, UNREQUEST, Unloaded; a request at frame 100 removes all three and
        /// appends REQUEST@100.
        /// </summary>
        public void AddRequest(int strIndex, int flags, float time, float score, string context)
        {
            Streamable streamable = GetOrCreateStreamable(strIndex);
            Frame thisFrame = GetPresentFrame();
            thisFrame.AddRequest(streamable, PresentFrameNumber, flags, score, context);
            int evMax = streamable.Events.Count;
            int lastFrameNum = PresentFrameNumber - 1;
            // evMax > 2 guarantees at least three events, so the indexes evMax-3 to evMax-1 are
            // valid.
            if (evMax > 2 &&
                streamable.Events[evMax - 1].Action == RscEvent.ActionType.Unloaded &&
                streamable.Events[evMax - 2].Action == RscEvent.ActionType.UNREQUEST &&
                streamable.Events[evMax - 3].Action == RscEvent.ActionType.LoadRequested &&
                streamable.Events[evMax - 3].FrameNumber == lastFrameNum)
            {
                streamable.Events.RemoveRange(evMax - 3, 3);
                // Entities that recorded the drop as NOTLOADED are put back to LOADREQUESTED to
                // match the removed events. This edits their present state in place and writes no
                // new history state.
                foreach (Entity e in streamable.Entities)
                {
                    if (e.NewHistory.PresentState.LoadedState == Streamable.Status.NOTLOADED)
                    {
                        e.NewHistory.PresentState.LoadedState = Streamable.Status.LOADREQUESTED;
                    }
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
            // The flags are written to history only when they differ from the present state, so
            // repeated identical requests add no states.
            if (streamable.History.PresentState.Flags != flags)
            {
                streamable.History.GetStateForWriting(this).Flags = flags;
            }
        }

        /// <summary>
        /// When a streamable needing memory is given, the context is replaced by "For " plus that
        /// streamable's present name. An unknown strIndex there creates a placeholder just to
        /// supply the name.
        /// </summary>
        public void AddUnrequest(int strIndex, string context, int strIndexNeedingMemory, float score)
        {
            if (strIndexNeedingMemory != -1)
            {
                Streamable needingMemoryStreamable = GetOrCreateStreamable(strIndexNeedingMemory);
                context = StringPool.GetString("For " + needingMemoryStreamable.IdentityHistory.PresentState.Name);
            }
            Streamable streamable = GetOrCreateStreamable(strIndex);
            Frame thisFrame = GetPresentFrame();
            // The unrequest is stored on the present frame, and an UNREQUEST event with the score
            // is added to the streamable.
            thisFrame.AddUnrequest(streamable, PresentFrameNumber, context);
            RscEvent evt = new RscEvent();
            evt.Action = RscEvent.ActionType.UNREQUEST;
            evt.FrameNumber = PresentFrameNumber;
            evt.Score = score;
            evt.Context = StringPool.GetString(context);
            streamable.Events.Add(evt);
            // The DOOMED bit is set on every request for this streamable in the present frame.
            // The second loop does the same for the frame before it.
            foreach (Request r in thisFrame.requests)
            {
                // The same Streamable reference is matched, so every request from this streamable
                // in the frame is marked.
                if (r.Streamable == streamable)
                {
                    r.Flags |= Request.DOOMED;
                }
            }
            // Sometimes we get a PROCESS event, but not a COMPLETE, with the COMPLETE coming next frame.
            // We treat the ones with no COMPLETE as PROCESSES but should draw them as being ongoing.
            if (PresentFrameNumber > 0)
            {
                // Frame 0 has no previous frame, which is why this pass runs only when
                // PresentFrameNumber is above 0.
                Frame prevFrame = GetFrame(PresentFrameNumber - 1);
                foreach (Request r in prevFrame.requests)
                {
                    if (r.Streamable == streamable)
                    {
                        r.Flags |= Request.DOOMED;
                    }
                }
            }
        }

        /// <summary>
        /// Status values other than NOTLOADED, LOADED and LOADREQUESTED are logged as Loading, while
        /// the history receives the raw status.
        /// </summary>
        public void AddStatusChange(int strIndex, int newStatus)
        {
            Streamable streamable = GetOrCreateStreamable(strIndex);
            RscEvent evt = new RscEvent();
            evt.FrameNumber = PresentFrameNumber;
            evt.Context = "";
            switch (newStatus)
            {
                case (int)Streamable.Status.NOTLOADED:
                    evt.Action = RscEvent.ActionType.Unloaded;
                    break;
                case (int)Streamable.Status.LOADED:
                    evt.Action = RscEvent.ActionType.Loaded;
                    break;
                case (int)Streamable.Status.LOADREQUESTED:
                    evt.Action = RscEvent.ActionType.LoadRequested;
                    break;
                default:
                    evt.Action = RscEvent.ActionType.Loading;
                    break;
            }
            streamable.Events.Add(evt);
            // The raw int is cast to Status even when it names no declared member, while the event
            // for such a value is logged as Loading.
            streamable.SetStatus(PresentFrameNumber, (Streamable.Status)newStatus, this);
        }


        /// <summary>
        /// The device must already be registered at deviceIndex. The handle is bound to the
        /// streamable in OpenRequests, replacing any earlier binding of the same handle.
        /// </summary>
        public void AddIssueRequest(float time, int strIndex, int deviceIndex, int handle, int lsn, int flags)
        {
            Streamable streamable = GetOrCreateStreamable(strIndex);
            Device device = GetDevice(deviceIndex);
            DeviceEvent deventry = new DeviceEvent();
            deventry.Streamable = streamable;
            deventry.Time = time;
            deventry.Frame = PresentFrameNumber;
            deventry.LSN = lsn;
            streamable.LSN = lsn;
            deventry.Handle = handle;
            deventry.Action = DeviceEvent.ActionType.QUEUE;
            device.DeviceEvents.Add(deventry);
            device.OpenRequests[handle] = streamable;
            DeviceStreamingState state = device.StreamingState.GetStateForWriting(this);
            // The PRIORITY_LOAD bit of the request flags is passed through to the device state; the
            // same bit is read again when an orphaned PROCESS is applied.
            state.AddQueued(streamable, (flags & Request.PRIORITY_LOAD) != 0, PresentFrameNumber, time);

            // The issue time is stored on the streamable's last request event.
            RscEvent lastEvent = streamable.GetLastRequest();
            lastEvent.IssueTime = time;
            // Runs after the handle is bound, so PROCESS and FINISH events that arrived earlier
            // for this handle and device can now be applied.
            ProcessOrphanRequests(deviceIndex);
        }

        /// <summary>
        /// Treats a raw file open as a queued, non-priority read on device 0 against a dummy
        /// streamable keyed by file name. A REQUEST event with zero score and flags is added as
        /// well. Unlike AddIssueRequest, it does not run ProcessOrphanRequests.
        /// </summary>
        public void OpenRawFile(float time, int handle, string name)
        {
            Streamable streamable = GetOrCreateDummyStreamable(name, 0);
            Device dev = GetDevice(0);
            DeviceEvent devEntry = new DeviceEvent();
            devEntry.Streamable = streamable;
            devEntry.Time = time;
            devEntry.Frame = PresentFrameNumber;
            devEntry.LSN = 0;
            devEntry.Handle = handle;
            devEntry.Action = DeviceEvent.ActionType.QUEUE;
            dev.DeviceEvents.Add(devEntry);
            dev.OpenRequests[handle] = streamable;
            DeviceStreamingState state = dev.StreamingState.GetStateForWriting(this);
            state.AddQueued(streamable, false, PresentFrameNumber, time);
            RscEvent evt = new RscEvent();
            evt.Action = RscEvent.ActionType.REQUEST;
            evt.Reason = RscEvent.ReasonType.NONE;
            evt.FrameNumber = PresentFrameNumber;
            evt.StartTime = time;
            evt.Score = 0.0f;
            evt.Context =  "";
            evt.Flags = 0;
            streamable.Events.Add(evt);
        }

        /// <summary>
        /// A PROCESS or FINISH event held until its device has the handle in OpenRequests. The
        /// frame and time are stored from when the event arrived, not from when it is applied.
        /// </summary>
        private class OrphanRequest
        {
            public enum ActionType
            {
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
        /// <summary>
        /// All PROCESS and FINISH events pass through here: AddProcessRequest and AddFinishRequest
        /// queue an orphan and call this at once, so an event whose handle is already open is
        /// applied immediately. Others wait for a later issue or read on the same device.
        /// </summary>
        private void ProcessOrphanRequests(int deviceIndex)
        {
            Device dev = GetDevice(deviceIndex);
            // A request may be processed/finished before we've gotten the ISSUE.
            // Here we check to see if we can process these.
            for (int i = 0; i < orphanRequests.Count; i++)
            {
                // If an exception escapes before RemoveAt, it is logged and the orphan stays
                // queued, so it is tried again on the next call.
                try
                {
                    OrphanRequest orphan = orphanRequests[i];
                    // Example: the queue holds PROCESS h7 and then FINISH h7, both for device 1,
                    // and AddIssueRequest opens handle 7 there. PROCESS is applied and removed, i
                    // steps back to re-read the same index, and FINISH is applied and closes the
                    // handle.
                    if (orphan.DeviceIndex == deviceIndex && dev.OpenRequests.ContainsKey(orphan.Handle))
                    {
                        Streamable s = dev.OpenRequests[orphan.Handle];
                        RscEvent lastEvent = s.GetLastRequest();
                        DeviceStreamingState state = dev.StreamingState.GetStateForWriting(this);
                        switch (orphan.Type)
                        {
                            case OrphanRequest.ActionType.PROCESS:
                                {
                                    // The process time goes onto the last request event. The READ
                                    // device event carries the streamable's LSN as recorded by the
                                    // issue.
                                    lastEvent.ProcessTime = orphan.Time;
                                    try
                                    {
                                        DeviceEvent dEvent = new DeviceEvent();
                                        dEvent.Streamable = s;
                                        dEvent.Time = orphan.Time;
                                        dEvent.Frame = orphan.Frame;
                                        dEvent.Handle = orphan.Handle;
                                        dEvent.LSN = s.LSN;
                                        dEvent.Action = DeviceEvent.ActionType.READ;
                                        dev.DeviceEvents.Add(dEvent);
                                    }
                                    catch (Exception ex)
                                    {
                                        Console.WriteLine("Error in OrphanRequest.ActionType.PROCESS");
                                        Console.WriteLine("Exception : {0}", ex.ToString());
                                        Console.WriteLine("StackTrace: '{0}'", Environment.StackTrace);
                                        Console.WriteLine("StackTrace Ex: '{0}'", ex.StackTrace);
                                    }

                                    // The priority comes from the last request's PRIORITY_LOAD
                                    // bit, as the queued state's priority did in AddIssueRequest.
                                    // The frame and time are the ones stored when the event
                                    // arrived.
                                    state.AddStreaming(s, (lastEvent.Flags & Request.PRIORITY_LOAD) != 0, orphan.Frame, orphan.Time);
                                }
                                break;
                            case OrphanRequest.ActionType.FINISH:
                                {
                                    lastEvent.LoadTime = orphan.Time;
                                    try
                                    {
                                        // Closing the handle here means any later orphan for the
                                        // same handle waits for a new issue. Queue order therefore
                                        // matters: a PROCESS queued after a FINISH for the same
                                        // handle is not applied by this issue.
                                        dev.OpenRequests.Remove(orphan.Handle);

                                        state.FinishStreaming(s);
                                    }
                                    catch (Exception ex)
                                    {
                                        Console.WriteLine("Error in OrphanRequest.ActionType.FINISH");
                                        Console.WriteLine("Exception : {0}", ex.ToString());
                                        Console.WriteLine("StackTrace: '{0}'", Environment.StackTrace);
                                        Console.WriteLine("StackTrace Ex: '{0}'", ex.StackTrace);
                                    }
                                }
                                break;
                        }
                        // Stepping i back after the removal makes the next iteration read the
                        // element that moved into this index, so no orphan is skipped.
                        orphanRequests.RemoveAt(i);
                        i--;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("StackTrace: '{0}'", Environment.StackTrace);
                    Console.WriteLine("StackTrace Ex: '{0}'", ex.StackTrace);
                    Console.WriteLine("Error in ProcessOrphanRequests");
                    Console.WriteLine("x {0}", i);
                    Console.WriteLine("orphanRequests.Count {0}", orphanRequests.Count);
                    Console.WriteLine("orphanRequests.Count {0}", deviceIndex);
                }
            }
        }

        // Processing can (rarely) happen before an issue because of async loading
        public void AddProcessRequest(float time, int deviceIndex, int handle)
        {
            Device dev = GetDevice(deviceIndex);

            // Every process event is queued first, even if the handle is open.
            // ProcessOrphanRequests applies it at once in that case.
            OrphanRequest orphan = new OrphanRequest();
            orphan.Time = time;
            orphan.Frame = PresentFrameNumber;
            orphan.DeviceIndex = deviceIndex;
            orphan.Handle = handle;
            orphan.Type = OrphanRequest.ActionType.PROCESS;
            orphanRequests.Add(orphan);
            this.ProcessOrphanRequests(deviceIndex);
        }

        // Again finishes can happen before an issue because of async loading
        public void AddFinishRequest(float time, int deviceIndex, int handle)
        {
            OrphanRequest orphan = new OrphanRequest();
            orphan.Time = time;
            orphan.Frame = PresentFrameNumber;
            orphan.DeviceIndex = deviceIndex;
            orphan.Handle = handle;
            orphan.Type = OrphanRequest.ActionType.FINISH;
            orphanRequests.Add(orphan);
            this.ProcessOrphanRequests(deviceIndex);
        }

        /// <summary>
        /// One dummy per file name. The lsn is stored only when the dummy is created, so later
        /// calls with another lsn keep the first one. The first dummy gets index and StrIndex -2,
        /// the next -3.
        /// </summary>
        private Streamable GetOrCreateDummyStreamable(string filename, int lsn)
        {
            Streamable streamable;
            if (DummyStreamables.ContainsKey(filename))
            {
                streamable = DummyStreamables[filename];
            }
            else
            {
                streamable = new Streamable();
                streamable.Module = DummyStreamableModule;

                streamable.IdentityHistory.GetStateForWriting(0, this).Name = filename;
                streamable.IdentityHistory.PresentState.LodTypeId = -1;
                streamable.IdentityHistory.ValidateDupe();

                // Index and StrIndex are the same negative number, and StrIndexToIndex maps it to
                // itself. The dummy is tracked through DummyStreamableFixupArray instead of the
                // array.
                streamable.Index = nextDummyStreamableIndex--;
                streamable.StrIndex = streamable.Index;
                lock (StrIndexToIndex)
                {
                    StrIndexToIndex[streamable.StrIndex] = streamable.Index;
                }
                streamable.LSN = lsn;
                lock (StreamableLookup)
                {
                    StreamableLookup[filename] = streamable;
                }
                DummyStreamableFixupArray.Add(streamable);
                DummyStreamables[filename] = streamable;
                lock (AllStreamables)
                {
                    AllStreamables.Add(streamable);
                }
            }
            return streamable;
        }

        /// <summary>
        /// A streamer read is queued as a priority load against a dummy keyed by file name and
        /// binds the handle in OpenRequests. The streamable also gets an RscEvent with score -1 and
        /// the issue time. The DeviceEvent's and RscEvent's Action fields are left at their
        /// defaults.
        /// </summary>
        public void AddStreamerRead(float time, int deviceIndex, int handle, string filename, int lsn)
        {
            Device device = GetDevice(deviceIndex);
            Streamable streamable = GetOrCreateDummyStreamable(filename, lsn);
            DeviceEvent deventry = new DeviceEvent();
            deventry.Streamable = streamable;
            deventry.Time = time;
            deventry.Frame = PresentFrameNumber;
            deventry.Handle = handle;
            deventry.LSN = lsn;
            device.DeviceEvents.Add(deventry);
            device.OpenRequests[handle] = streamable;
            DeviceStreamingState state = device.StreamingState.GetStateForWriting(this);
            state.AddQueued(streamable, true, PresentFrameNumber, time);
            RscEvent evt = new RscEvent();
            evt.Score = -1f;
            evt.IssueTime = time;
            evt.Context = "";
            streamable.Events.Add(evt);
            // Lets a PROCESS or FINISH that arrived before this read, for the same device and
            // handle, be applied now.
            ProcessOrphanRequests(deviceIndex);
        }

        /// <summary>
        /// The handle must already be open on the device, because the streamable is read from
        /// OpenRequests for the DECOMPRESS or DECOMPRESSEND event.
        /// </summary>
        public void AddStreamerDecompress(float time, int deviceIndex, int handle, bool starting)
        {
            Device device = GetDevice(deviceIndex);
            DeviceEvent deventry = new DeviceEvent();
            deventry.Streamable = device.OpenRequests[handle];
            deventry.Time = time;
            deventry.Frame = PresentFrameNumber;
            deventry.Handle = handle;
            deventry.Action = starting ? DeviceEvent.ActionType.DECOMPRESS : DeviceEvent.ActionType.DECOMPRESSEND;
            device.DeviceEvents.Add(deventry);
        }
        /// <summary>
        /// Only a CANCEL event is recorded. Device state, frame requests and history are left as
        /// they are.
        /// </summary>
        public void AddCancelRequest(float time, int strIndex)
        {
            Streamable streamable = GetOrCreateStreamable(strIndex);
            RscEvent evt = new RscEvent();
            evt.Action = RscEvent.ActionType.CANCEL;
            evt.Reason = RscEvent.ReasonType.NONE;
            evt.FrameNumber = PresentFrameNumber;
            evt.StartTime = time;
            streamable.Events.Add(evt);
        }

        #endregion

        #region Rendering

        /// <summary>
        /// Advances the present frame and appends a Frame that inherits the last frame's Reqs and
        /// RealReqs. Devices purge finished events, and then the LOD watch list is re-checked.
        /// </summary>
        public Frame BeginNewFrame()
        {
            PresentFrameNumber++;
            Frame newFrame = new Frame();
            newFrame.Reqs = frames[frames.Count - 1].Reqs;
            newFrame.RealReqs = frames[frames.Count - 1].RealReqs;
            frames.Add(newFrame);

            foreach (Device dev in devices)
            {
                if (dev != null)
                {
                    dev.PurgeFinishedEvents(this);
                }
            }
            
            if (frames.Count > 1)
            {
                List<Entity> newEntityAlertList = new List<Entity>();
                // Each watched entity's state from the frame just ended becomes PrevLodState and
                // its current state is reset to LOD_OK. A MissingLod call in the new frame sets it
                // again. Entities not reported in the ended frame leave the watch list.
                foreach (Entity e in CurrentEntityLodProblems)
                {
                    e.PrevLodState = e.CurrentLodState;
                    e.CurrentLodState = Entity.NewState.LodStates.LOD_OK;
                    if (e.PrevLodState == Entity.NewState.LodStates.LOD_OK)
                    {
                        e.IsOnWatchList = false;
                    }
                    else
                    {
                        newEntityAlertList.Add(e);
                    }

                    // Example: MissingLod at frame 10 writes LOD_LOW. Moving to 11 keeps the
                    // entity watched with no write. If frame 11 has no report, moving to 12 drops
                    // it from the list and writes LOD_OK at frame 12, because OK differs from the
                    // stored LOD_LOW.
                    if (e.PrevLodState != e.NewHistory.PresentState.LodState)
                    {
                        Entity.NewState newState = e.NewHistory.GetStateForWriting(PresentFrameNumber, this);
                        newState.LodState = e.PrevLodState;
                        e.NewHistory.ValidateDupe();

                        if (FollowMode)
                        {
                            // In follow mode the viewed state tracks the newest state, so the
                            // display shows the LOD change without a rewind.
                            e.NewHistory.CurrentState = e.NewHistory.PresentState;
                        }
                    }
                }
                CurrentEntityLodProblems = newEntityAlertList;
            }

            return newFrame;
        }

        /// <summary>
        /// Marks the frame on every registered device. In follow mode it also moves the view to
        /// this frame and notifies the controller, which must then be attached.
        /// </summary>
        public void MarkNewFrame(int frame)
        {
            for (int i = 0; i < maxDeviceIndex; i++)
            {
                Device dev = devices[i];
                if (dev != null)
                {
                    dev.MarkFrame(frame);
                }
            }
            if (FollowMode)
            {
                CurrentFrameNumber = frame;
                controller.OnNewFrame(frame);
            }
        }
        #endregion

        #region Entities

        /// <summary>
        /// The frame number is added once even if several markers arrive in the same frame. Bit 1
        /// and the caller's bits are ORed into the frame flags. Example: AddMarker(256) twice in
        /// frame 30 gives Markers one entry of 30 and flags 1|256.
        /// </summary>
        public void AddMarker(int flags)
        {
            if (Markers.Count == 0 || Markers[Markers.Count - 1] != PresentFrameNumber)
            {
                Markers.Add(PresentFrameNumber);
            }
            Frame thisFrame = GetPresentFrame();
            thisFrame.Flags |= 1 | flags;
        }

        /// <summary>
        /// Creates an entity with two position states and two NewStates. The first of each is
        /// written at frame 0 and marked deleted, and the second holds the real data, so rewinding
        /// to earlier frames shows the entity as deleted. The entity is added to EntityMap by id;
        /// UpdateEntity and AddMapDataEntity look the id up before calling here.
        /// </summary>
        public Entity AddEntity(int entityId, Streamable streamable, Vector16 boxMin, Vector16 boxMax, int lodTypeId,
            Streamable mapDataStreamable, int guid, int entityType, int entityFlags, Vector16 sphereCenter, float sphereRadius,
            float lodDistance, int parentLodEntityId)
        {
            Entity entity = new Entity();

            entity.EntityId = entityId;

            {
                Entity.PositionState state = entity.PositionHistory.GetStateForWriting(0, this);
                state.BoxMin = new Vector16(Vector16.Zero);
                state.BoxMax = new Vector16(Vector16.Zero);
                state.SetDeleted();
                entity.PositionHistory.ValidateDupe();
            }

            {
                Entity.PositionState state = entity.PositionHistory.GetStateForWriting(this);
                state.BoxMin = boxMin;
                state.BoxMax = boxMax;
                state.AdjustPosition();
                state.SphereCenter = sphereCenter;
                state.SphereRadius = sphereRadius;
                entity.PositionHistory.ValidateDupe();
            }

            {
                Entity.NewState state = entity.NewHistory.GetStateForWriting(0, this);
                state.SetDeleted();
            }
            {
                Entity.NewState state = entity.NewHistory.GetStateForWriting(this);
                state.LodType = (byte)lodTypeId;
                state.EntityType = (byte)entityType;
                state.EntityFlags = entityFlags;

                state.Streamable = streamable;
                state.MapDataStreamable = mapDataStreamable;
                state.GUID = guid;
                state.LodDistance = lodDistance;
                state.ParentLodEntityId = parentLodEntityId;
                // The entity's loaded state starts from the streamable's present status, or
                // NOTLOADED when it has no streamable.
                state.LoadedState = streamable != null ? streamable.History.PresentState.Status : Streamable.Status.NOTLOADED;
                entity.NewHistory.ValidateDupe();
            }

            // Only the first entity whose streamable has a real module sets ArchetypeModuleIndex.
            // Later entities leave it unchanged.
            if (ArchetypeModuleIndex == 0 && streamable != null && streamable.Module != DummyStreamableModule)
            {
                ArchetypeModuleIndex = streamable.Module.Index;
            }

            // Establish link from streamable to entity
            if (streamable != null)
            {
                // Associate LOD type with streamable
                streamable.IdentityHistory.PresentState.LodTypeId = lodTypeId;
                // This back-link is what UnregisterObject clears and what UpdateEntity and
                // DeleteEntity remove when the entity changes streamable or is deleted.
                streamable.Entities.Add(entity);
            }
            CurrentFrame.EntityMap.Add(entityId, entity);
            CurrentFrame.Entities.Add(entity);
            return entity;
        }

        /// <summary>
        /// A state is written only when the parent id changes. Unknown child ids are logged and
        /// ignored.
        /// </summary>
        public void SetLodParent(int entityId, int parentEntityId)
        {
            Entity entity;
            if (CurrentFrame.EntityMap.TryGetValue(entityId, out entity))
            {
                if (entity.NewHistory.PresentState.ParentLodEntityId != parentEntityId)
                {
                    Entity.NewState newState = entity.NewHistory.GetStateForWriting(PresentFrameNumber, this);
                    newState.ParentLodEntityId = parentEntityId;
                }
            }
            else
            {
                Console.WriteLine("Unknown child entity " + entityId);
            }
        }

        /// <summary>
        /// Unknown ids are created through AddEntity with no map data and GUID 0. For known
        /// entities, position and NewState are compared separately, and a new state is written only
        /// for the part that changed.
        /// </summary>
        public void UpdateEntity(int entityId, Streamable streamable, int lodType, int entityFlags,
            Vector16 boxMin, Vector16 boxMax, int entityType, Vector16 sphereCenter, float sphereRadius,
            float lodDistance, int parentLodEntityId)
        {
            Entity entity;
            if (!CurrentFrame.EntityMap.TryGetValue(entityId, out entity))
            {
                AddEntity(entityId, streamable, boxMin, boxMax, lodType, null/*mapdata*/, 0/*guid*/,
                    entityType, entityFlags, sphereCenter, sphereRadius, lodDistance, parentLodEntityId);
                return;
            }

            {
                Entity.PositionState state = entity.PositionHistory.PresentState;
                // Any difference in sphere radius, sphere center or either box corner writes one
                // new position state at the present frame.
                if (state.SphereRadius != sphereRadius || !state.SphereCenter.Equals(sphereCenter) ||
                    !state.BoxMin.Equals(boxMin) || !state.BoxMax.Equals(boxMax))
                {
                    state = entity.PositionHistory.GetStateForWriting(PresentFrameNumber, this);
                    state.BoxMin = boxMin;
                    state.BoxMax = boxMax;
                    state.AdjustPosition();
                    state.SphereRadius = sphereRadius;
                    state.SphereCenter = sphereCenter;
                    entity.PositionHistory.ValidateDupe();
                }
            }

            Streamable.Status streamableStatus = streamable != null ? streamable.History.PresentState.Status : Streamable.Status.NOTLOADED;
            Entity.NewState prevNewState = entity.NewHistory.PresentState;
            // Only streamable, LOD type, entity type and loaded state are compared. A call that
            // changes only flags, LOD distance or parent id returns here without recording them.
            if (prevNewState != null &&
                prevNewState.Streamable == streamable && prevNewState.LodType == lodType &&
                prevNewState.EntityType == entityType && prevNewState.LoadedState == streamableStatus)
            {
                // AABB has been updated above, no need to write this state.
                return;
            }

            Entity.NewState newState = entity.NewHistory.GetStateForWriting(PresentFrameNumber, this);
            newState.LodType = (byte)lodType;
            newState.EntityType = (byte)entityType;
            newState.EntityFlags = entityFlags;
            newState.ParentLodEntityId = parentLodEntityId;
            newState.LodDistance = lodDistance;


            // Re-associate streamable with entity, if the object has changed
            if (streamable != null)
                streamable.IdentityHistory.PresentState.LodTypeId = lodType;
            // When the streamable changed, the entity moves from the old streamable's entity list
            // to the new one's.
            Streamable oldStreamable = entity.NewHistory.PresentState.Streamable;
            if (oldStreamable != streamable)
            {
                if (oldStreamable != null)
                {
                    oldStreamable.Entities.Remove(entity);
                }
                if (streamable != null)
                {
                    newState.LoadedState = streamable.History.PresentState.Status;
                    streamable.Entities.Add(entity);
                }
            }
            newState.Streamable = streamable;
            newState.LoadedState = streamableStatus;
            entity.NewHistory.ValidateDupe();
        }

        /// <summary>
        /// The entity stays in EntityMap and Entities, and both histories get a deleted state at
        /// the present frame. A later AddMapDataEntity for the same id finds it and links it again.
        /// Unknown ids are ignored.
        /// </summary>
        public void DeleteEntity(int entityId)
        {
            Entity entity;
            if (CurrentFrame.EntityMap.TryGetValue(entityId, out entity))
            {
                Streamable oldStreamable = entity.NewHistory.PresentState.Streamable;
                if (oldStreamable != null)
                {
                    oldStreamable.Entities.Remove(entity);
                }
                {
                    Entity.NewState newState = entity.NewHistory.GetStateForWriting(PresentFrameNumber, this);
                    newState.SetDeleted();
                    entity.NewHistory.ValidateDupe();
                }
                {
                    Entity.PositionState state = entity.PositionHistory.GetStateForWriting(PresentFrameNumber, this);
                    state.SetDeleted();
                    entity.PositionHistory.ValidateDupe();
                }
            }
        }

        /// <summary>
        /// Reports a LOD problem for the present frame. A missing parent LOD adds marker bits 512
        /// and LOD_MISSING; otherwise bits 256 and LOD_LOW. The entity is put on the frame's
        /// matching list and on the watch list that BeginNewFrame checks.
        /// </summary>
        public void MissingLod(int entityId, bool parentLodMissing)
        {
            // The marker is added even when the entity id is unknown.
            AddMarker(parentLodMissing ? 512 : 256);
            Entity entity;
            if (CurrentFrame.EntityMap.TryGetValue(entityId, out entity))
            {
                Entity.NewState.LodStates lodState = parentLodMissing ? Entity.NewState.LodStates.LOD_MISSING : Entity.NewState.LodStates.LOD_LOW;
                if (entity.NewHistory.PresentState.LodState != lodState)
                {
                    Entity.NewState newState = entity.NewHistory.GetStateForWriting(PresentFrameNumber, this);
                    newState.LodState = lodState;
                    entity.NewHistory.ValidateDupe();
                }
                // CurrentLodState is set on every report, even when history is unchanged.
                // BeginNewFrame reads it to decide whether the entity stays on the watch list.
                entity.CurrentLodState = lodState;
                // This is the last frame, which during capture is the present one.
                Frame thisFrame = this.frames[this.frames.Count - 1];
                if (parentLodMissing)
                {
                    thisFrame.AddMissingLodEntity(entity);
                }
                else
                {
                    thisFrame.AddLowLodEntity(entity);
                }
                if (!entity.IsOnWatchList)
                {
                    entity.IsOnWatchList = true;
                    CurrentEntityLodProblems.Add(entity);
                }
            }
        }

        #endregion

        #region Vis Flags / Archetype Flags
        /// <summary>
        /// Writes both flag sets in one new state only if either differs from the present state.
        /// Unknown ids are ignored.
        /// </summary>
        public void UpdateVisFlags(int entityId, int phaseFlags, int optionFlags)
        {
            Entity entity;
            if (CurrentFrame.EntityMap.TryGetValue(entityId, out entity))
            {
                if (entity.NewHistory.PresentState.PhaseFlags != phaseFlags || entity.NewHistory.PresentState.OptionFlags != optionFlags)
                {
                    Entity.NewState state = entity.NewHistory.GetStateForWriting(PresentFrameNumber, this);
                    state.PhaseFlags = phaseFlags;
                    state.OptionFlags = optionFlags;
                    entity.NewHistory.ValidateDupe();
                }
            }
        }

        #endregion

        #region Client Info
        /// <summary>
        /// The controller must be attached, because it is notified without a null check. The same
        /// holds for SetClientInfo.
        /// </summary>
        public void SetExtraClientInfo(string version, string assetType)
        {
            this.Version = version;
            this.AssetType = assetType;
            controller.ClientInfoUpdated();
        }

        public void SetClientInfo(string config, string platform, string remoteAddr, string restIP)
        {
            this.BuildConfiguration = config;
            this.Platform = platform;
            this.RemoteAddr = remoteAddr;
            this.RestIP = restIP;
            controller.ClientInfoUpdated();
        }
        #endregion

        #region State Management

        /// <summary>
        /// Rewinds every known entity, including those marked deleted, to the given frame.
        /// </summary>
        public void SetEntityState(int frameNumber)
        {
            foreach (Entity entity in CurrentFrame.Entities)
            {
                entity.SetToState(frameNumber);
            }
        }

        /// <summary>
        /// Rewinds both the status history and the identity history of each streamable in
        /// AllStreamables while holding its lock.
        /// </summary>
        public void SetStreamableState(int frameNumber)
        {
            lock (AllStreamables)
            {
                foreach (Streamable streamable in AllStreamables)
                {
                    streamable.History.SetToState(frameNumber);
                    streamable.IdentityHistory.SetToState(frameNumber);
                }
            }
        }

        #endregion
        #region Map Data / Cull Boxes

        /// <summary>
        /// One MapData per strIndex. A second call reuses it and overwrites its boxes and parent.
        /// Several ids can map to the same MapData.
        /// </summary>
        public void RegisterMapData(int strIndex, int mapDataId, Box physicsBox, Box streamingBox, int parentStrIndex)
        {
            MapData mapData;
            if (!MapDatas.ContainsKey(strIndex))
            {
                mapData = new MapData();
                mapData.strIndex = strIndex;
                MapDatas.Add(strIndex, mapData);
            }
            else
            {
                mapData = MapDatas[strIndex];
            }
            MapDataFromId[mapDataId] = mapData;
            mapData.PhysicsBox = physicsBox;
            mapData.StreamingBox = streamingBox;
            mapData.ParentStrIndex = parentStrIndex;
            Streamable str = GetStreamable(strIndex);
            if (MapDataModuleIndex == 0 && str != null && str.Module != DummyStreamableModule)
            {
                MapDataModuleIndex = str.Module.Index;
            }
            // The child link is made only if the parent is already registered, and never twice.
            // After loading, CreateMapDataHierarchy builds the links from ParentStrIndex instead.
            if (parentStrIndex != -1)
            {
                MapData parentData;
                if (MapDatas.TryGetValue(parentStrIndex, out parentData))
                {
                    if (!parentData.Children.Contains(mapData))
                    {
                        parentData.Children.Add(mapData);
                    }
                }
            }

        }

        /// <summary>
        /// Entries of -1 are skipped. FillCullboxChildren then replaces the listed map data with
        /// each map plus all its descendants, so every listed strIndex must have a MapDatas entry.
        /// </summary>
        public void AddCullbox(string name, Box aabb, List<int> mapDatas)
        {
            Cullbox cb = new Cullbox();
            cb.Name = name;
            cb.Extents = aabb;
            foreach (int mapDataStrIndex in mapDatas)
            {
                if (mapDataStrIndex != -1)
                {
                    cb.Contents.Add(GetStreamable(mapDataStrIndex));
                }
            }
            Cullboxes.Add(cb);
            FillCullboxChildren(cb);
        }

        /// <summary>
        /// The id must already be registered through RegisterMapData. Only the call's effect is
        /// needed: it opens a writable history state whose entity list AddMapDataEntity then fills.
        /// </summary>
        public void InstantiateMapData(int mapDataId)
        {
            MapData md = MapDataFromId[mapDataId];
            md.History.GetStateForWriting(this);
        }

        /// <summary>
        /// Places an entity in a map data's present state, creating the entity if its id is
        /// unknown. Dependency links between the entity's streamable and the map data streamable
        /// are recorded once in each direction. NewState and position are rewritten only where they
        /// differ.
        /// </summary>
        public void AddMapDataEntity(int strIndex, int entityId, int entityStrIndex, Box16 entityBox,
            int lodTypeId, int guid, int entityType, int entityFlags, Vector16 sphereCenter, float sphereRadius, float lodDistance, int parentLodEntityId)
        {
            // strIndex must already be registered through RegisterMapData.
            MapData md = MapDatas[strIndex];
            Streamable mapDataStreamable = GetStreamable(strIndex);
            Entity entity;
            if (!CurrentFrame.EntityMap.TryGetValue(entityId, out entity))
            {
                entity = AddEntity(entityId, GetStreamable(entityStrIndex), entityBox.BoxMin, entityBox.BoxMax, lodTypeId,
                    mapDataStreamable, guid, entityType, entityFlags, sphereCenter, sphereRadius, lodDistance, parentLodEntityId);
            }
            md.History.PresentState.Entities.Add(entity);

            Streamable entityStreamable = GetStreamable(entityStrIndex);
            if (entityStreamable != null)
            {
                // The Contains check keeps each dependency pair from being recorded twice across
                // repeated placements.
                if (!entityStreamable.IdentityHistory.PresentState.Dependencies.Contains(mapDataStreamable))
                {
                    entityStreamable.IdentityHistory.PresentState.Dependencies.Add(mapDataStreamable);
                    mapDataStreamable.IdentityHistory.PresentState.Dependents.Add(entityStreamable);
                }
                entityStreamable.IdentityHistory.PresentState.LodTypeId = lodTypeId;
            }
            Entity.NewState newState = entity.NewHistory.PresentState;
            // A new state is written when the streamable, GUID or owning map data differs. LOD
            // type and flags are written along with it but do not cause a write by themselves.
            if (newState.Streamable != entityStreamable || newState.GUID != guid || newState.MapDataStreamable != mapDataStreamable)
            {
                newState = entity.NewHistory.GetStateForWriting(this);
                // An entity placed again after DeleteEntity is linked to its streamable anew.
                if (entityStreamable != null && !entityStreamable.Entities.Contains(entity))
                {
                    entityStreamable.Entities.Add(entity);
                    newState.LoadedState = entityStreamable.History.PresentState.Status;
                }
                newState.Streamable = entityStreamable;
                newState.GUID = guid;
                newState.MapDataStreamable = mapDataStreamable;
                newState.LodType = (byte)lodTypeId;
                newState.EntityFlags = entityFlags;
                entity.NewHistory.ValidateDupe();
            }
            // Only the box corners are compared and written here. Sphere data is left as AddEntity
            // or UpdateEntity stored it.
            if (!entity.PositionHistory.PresentState.BoxMin.Equals(entityBox.BoxMin) ||
                !entity.PositionHistory.PresentState.BoxMax.Equals(entityBox.BoxMax))
            {
                Entity.PositionState ps = entity.PositionHistory.GetStateForWriting(this);
                ps.BoxMin = entityBox.BoxMin;
                ps.BoxMax = entityBox.BoxMax;
                ps.AdjustPosition();
                entity.PositionHistory.ValidateDupe();
            }
        }

        /// <summary>
        /// Adds an entry to the present frame's needed list. An unknown id gets a bare entity whose
        /// NewState and position are marked deleted at frame 0, so the list can refer to it before
        /// the entity is placed.
        /// </summary>
        public void AddToNeededList(int entityId, float score, int flags)
        {
            NeededList.Entry entry = new NeededList.Entry();
            Entity entity;
            if (!CurrentFrame.EntityMap.TryGetValue(entityId, out entity))
            {
                entity = new Entity();
                entity.EntityId = entityId;
                CurrentFrame.EntityMap.Add(entityId, entity);
                CurrentFrame.Entities.Add(entity);
                entity.NewHistory.GetStateForWriting(0, this).SetDeleted();
                entity.PositionHistory.GetStateForWriting(0, this).SetDeleted();
            }

            entry.entity = entity;
            // The needed list is locked on itself. The flags are cut to a byte, so 0x1FF is stored
            // as 0xFF.
            lock (GetPresentFrame().NeededList)
            {
                entry.score = score;
                entry.flags = (byte)flags;
                GetPresentFrame().NeededList.List.Add(entry);
            }
        }

        public Dictionary<int, EntityType> EntityTypes = new Dictionary<int, EntityType>();

        /// <summary>
        /// Replaces any type with the same id and passes the new one to the controller, which must
        /// be attached.
        /// </summary>
        public void RegisterEntityType(int entityType, string name, int color, bool visible)
        {
            EntityType et = new EntityType();
            et.SetColor(color);
            et.Name = name;
            et.Visible = visible;
            this.EntityTypes[entityType] = et;
            controller.OnNewEntityType(entityType, et);
        }

        public Dictionary<int, LodType> LodTypes = new Dictionary<int, LodType>();
        /// <summary>
        /// Returned by GetLodType for ids that were never registered.
        /// </summary>
        public LodType DummyLodType = new LodType();

        /// <summary>
        /// Replaces any LOD type with the same id and stores the id in the type, as Deserialize
        /// does after reading.
        /// </summary>
        public void RegisterLodType(int lodType, string name)
        {
            LodType lt = new LodType();
            lt.Name = name;
            lt.LodTypeId = lodType;
            this.LodTypes[lodType] = lt;

            // Hack to make the entity types refresh
            Dictionary<int, EntityType>.KeyCollection.Enumerator keys = EntityTypes.Keys.GetEnumerator();
            // Only the first entity type in dictionary order is re-sent. With no entity types
            // nothing is sent.
            if (keys.MoveNext())
            {
                int key = keys.Current;
                controller.OnNewEntityType(key, EntityTypes[key]);
            }
        }
        /// <summary>
        /// Unknown ids throw KeyNotFoundException, unlike GetLodType, which falls back to
        /// DummyLodType.
        /// </summary>
        public EntityType GetEntityType(int entityTypeId)
        {
            return EntityTypes[entityTypeId];
        }

        #endregion

        public LodType GetLodType(int lodTypeId)
        {
            LodType result;
            if (!LodTypes.TryGetValue(lodTypeId, out result))
            {
                result = DummyLodType;
            }
            return result;
        }


        /// <summary>
        /// Several texts in the same frame are joined with " / ", so "A" then "B" gives "A / B".
        /// Each registered device also gets a MARKER event. Markers and frame flags are not changed
        /// here.
        /// </summary>
        public void SetMarkerText(float time, string markerText)
        {
            Frame currentFrame = GetPresentFrame();
            if (currentFrame.MarkerText == null)
            {
                currentFrame.MarkerText = markerText;
            }
            else
            {
                currentFrame.MarkerText = currentFrame.MarkerText + " / " + markerText;
            }

            for (int i = 0; i < devices.Length; i++)
            {
                Device dev = devices[i];
                if (dev != null)
                {
                    DeviceEvent deventry = new DeviceEvent();
                    deventry.Streamable = null;
                    deventry.Action = DeviceEvent.ActionType.MARKER;
                    deventry.Time = time;
                    deventry.Frame = PresentFrameNumber;
                    deventry.Size = 0;
                    deventry.Handle = 0;
                    deventry.Marker = markerText;
                    deventry.LSN = 0;
                    dev.DeviceEvents.Add(deventry);
                }
            }
        }

        /// <summary>
        /// Every failure is stored on the present frame. OOM, FRAGMENTED and CHURN_PROTECTION also
        /// set frame flag bits 4, 2 and 8. Other reason values set no bit.
        /// </summary>
        public void FailedAllocation(Streamable streamable, int reason)
        {
            Frame frame = GetPresentFrame();
            FailedAlloc alloc = new FailedAlloc();
            alloc.Reason = (FailedAlloc.ReasonType)reason;
            alloc.Streamable = streamable;

            frame.FailedAllocs.Add(alloc);
            switch (alloc.Reason)
            {
                case FailedAlloc.ReasonType.OOM: frame.Flags |= 4; break;
                case FailedAlloc.ReasonType.FRAGMENTED: frame.Flags |= 2; break;
                case FailedAlloc.ReasonType.CHURN_PROTECTION: frame.Flags |= 8; break;
            }
        }

        #region Serialization

        /// <summary>
        /// Writes the scene in a fixed section order that Deserialize reads back. ProgressView must
        /// be set. LastSaveSuccess stays false unless every section is written; when ShouldAbort
        /// returns early, the output is only partly written.
        /// </summary>
        public void Serialize(VersionedWriter writer)
        {
            long lastBytesWritten = 0;
            writer.scene = this;

            LastSaveSuccess = false;
            ProgressView.SetStatus("Writing file header...", 0);

            // The header holds five strings. RestIP is not written.
            writer.Write(this.BuildConfiguration);
            writer.Write(this.Platform);
            writer.Write(this.RemoteAddr);
            writer.Write(this.Version);
            writer.Write(this.AssetType);
            Console.WriteLine("Header cost: " + (writer.BytesWritten - lastBytesWritten));
            lastBytesWritten = writer.BytesWritten;

            if (ProgressView.ShouldAbort()) return;

            ProgressView.SetStatus("Writing string pool...", 0);
            writer.Write(StringPool);
            Console.WriteLine("String pool: {0:N0}", writer.BytesWritten - lastBytesWritten);
            lastBytesWritten = writer.BytesWritten;

            if (ProgressView.ShouldAbort()) return;

            ProgressView.SetStatus("Writing modules...", 1);
            writer.WriteSparseArray<Module>(modules);
            Console.WriteLine("Modules: {0:N0}", writer.BytesWritten - lastBytesWritten);
            lastBytesWritten = writer.BytesWritten;

            if (ProgressView.ShouldAbort()) return;

            VisFlagsDef.Serialize(writer);
            this.SearchTypes.Serialize(writer);
            ProgressView.SetStatus("Writing streamables...", 2);
            // All 1,000,000 slots go through WriteSparseArray. The count loop after it only feeds
            // the log line.
            writer.WriteSparseArray<Streamable>(streamables);
            int count = 0;
            for (int i = 0; i < streamables.Length; i++)
            {
                if (streamables[i] != null) count++;
            }
            Console.WriteLine("Streamables: {0:N0} ({1:N0} objects)", writer.BytesWritten - lastBytesWritten, count);
            lastBytesWritten = writer.BytesWritten;

            if (ProgressView.ShouldAbort()) return;

            ProgressView.SetStatus("Writing dummy streamables...", 3);
            // Dummies are not in the array, so they are written as a separate list.
            writer.Write<Streamable>(DummyStreamableFixupArray);
            Console.WriteLine("Dummy streamable fixup: {0:N0}", writer.BytesWritten - lastBytesWritten);
            lastBytesWritten = writer.BytesWritten;

            if (ProgressView.ShouldAbort()) return;
            // Cullboxes sit between the dummy list and the devices. Deserialize reads them there
            // only for version 41 and later.
            writer.Write<Cullbox>(Cullboxes);

            ProgressView.SetStatus("Writing devices...", 4);
            writer.WriteSparseArray<Device>(devices);
            Console.WriteLine("Devices: {0:N0}", writer.BytesWritten - lastBytesWritten);
            lastBytesWritten = writer.BytesWritten;

            if (ProgressView.ShouldAbort()) return;

            ProgressView.SetStatus("Writing meta info...", 5);
            writer.Write(EntityTypes);
            Console.WriteLine("Entity Types: {0:N0}", writer.BytesWritten - lastBytesWritten);
            lastBytesWritten = writer.BytesWritten;

            writer.Write(LodTypes);
            Console.WriteLine("LOD Types: {0:N0}", writer.BytesWritten - lastBytesWritten);
            lastBytesWritten = writer.BytesWritten;
            // Checkpoints follow LOD types, entities, frames and map data. Deserialize checks each
            // with VerifyCheckpoint at the same point.
            writer.WriteCheckpoint();
            if (ProgressView.ShouldAbort()) return;

            ProgressView.SetStatus("Writing entities...", 6);
            writer.Write<Entity>(CurrentFrame.Entities);
            writer.WriteCheckpoint();
            Console.WriteLine("Entities: {0:N0} ({1:N0} objects)", writer.BytesWritten - lastBytesWritten, CurrentFrame.Entities.Count);
            lastBytesWritten = writer.BytesWritten;

            if (ProgressView.ShouldAbort()) return;

            ProgressView.SetStatus("Writing frames...", 7);
            writer.Write<Frame>(frames);
            writer.WriteCheckpoint();
            Console.WriteLine("Frames: {0:N0}", writer.BytesWritten - lastBytesWritten);
            lastBytesWritten = writer.BytesWritten;

            if (ProgressView.ShouldAbort()) return;

            ProgressView.SetStatus("Writing map data...", 8);
            writer.Write<MapData>(MapDatas);
            writer.WriteCheckpoint();

            if (ProgressView.ShouldAbort()) return;
            ProgressView.SetStatus("Writing additional information...", 9);
            Console.WriteLine("MapDatas: {0:N0} bytes ({1:N0} objects)", writer.BytesWritten - lastBytesWritten, MapDatas.Count);
            lastBytesWritten = writer.BytesWritten;

            writer.Write(this.MapDataModuleIndex);
            writer.Write(this.ArchetypeModuleIndex);
            ProgressView.SetStatus("DONE.", 10);
            LastSaveSuccess = true;
        }

        /// <summary>
        /// Reads sections in Serialize's order and skips the ones a file version predates. It then
        /// rebuilds everything derived from them: module indexes, entity map, streamable lookups,
        /// markers, device count, per-frame bad-LOD lists, request counts for old files, map data
        /// hierarchy and cullbox contents. Finally it rewinds to frame 0.
        /// </summary>
        public void Deserialize(VersionedReader reader, int version)
        {
            this.BuildConfiguration = reader.ReadString();
            this.Platform = reader.ReadString();
            this.RemoteAddr = reader.ReadString();
            if (version >= 30)
            {
                this.Version = reader.ReadString();
                this.AssetType = reader.ReadString();
            }
            if (version >= 26)
            {
                reader.Read<StringPool>(StringPool);
            }
            // Module.Index is restored from the slot. maxModuleIndex ends one past the highest
            // filled slot.
            reader.ReadSparseArray<Module>(modules);
            for (int i = 0; i < modules.Length; i++)
            {
                if (modules[i] != null)
                {
                    modules[i].Index = i;
                    maxModuleIndex = i + 1;
                }
            }
            if (version >= 35)
            {
                VisFlagsDef.Deserialize(reader, version);
            }
            else
            {
                // Files older than version 35 carry no flag definitions, so a built-in
                // compatibility set is used.
                VisFlagsDef.CreateCompatibilitySet();
            }

            if (version >= 37)
            {
                this.SearchTypes.Deserialize(reader, version);
            }

            reader.ReadSparseArray<Streamable>(streamables);
            reader.HandleDelayedRefs();
            reader.ReadList<Streamable>(DummyStreamableFixupArray);

            if (version >= 41)
            {
                reader.ReadList<Cullbox>(Cullboxes);
            }

            reader.ReadSparseArray<Device>(devices);
            reader.ReadIntDictionary<EntityType>(EntityTypes);
            if (version >= 20)
            {
                reader.ReadIntDictionary<LodType>(LodTypes);
                // LodTypeId is restored from each dictionary key.
                foreach (int i in LodTypes.Keys)
                {
                    LodTypes[i].LodTypeId = i;
                }
            }
            reader.VerifyCheckpoint();
            reader.ReadList<Entity>(CurrentFrame.Entities);
            reader.VerifyCheckpoint();
            
            if (version >= 19)
            {
                // From version 19 on, the map is rebuilt from the entity list so that id lookups
                // work after loading.
                foreach (Entity entity in CurrentFrame.Entities)
                {
                    // Recreate entity map
                    CurrentFrame.EntityMap[entity.EntityId] = entity;
                }
            }

            reader.ReadList<Frame>(frames);
            reader.VerifyCheckpoint();

            if (version >= 14)
            {
                reader.ReadIntDictionary<MapData>(MapDatas);
                reader.VerifyCheckpoint();
            }

            if (version >= 17)
            {
                MapDataModuleIndex = reader.ReadInt();
                ArchetypeModuleIndex = reader.ReadInt();
            }

            // Fixup dummy streamables
            foreach (Streamable streamable in DummyStreamableFixupArray)
            {
                // Every name a dummy ever had is mapped to it, not only its present name.
                for (int j = 0; j < streamable.IdentityHistory.StateCount; j++)
                {
                    string name = streamable.IdentityHistory.GetStateByIndex(j).Name;
                    DummyStreamables[name] = streamable;
                    StreamableLookup[name] = streamable;
                }
                AllStreamables.Add(streamable);
                // The dummy's negative index is mapped to itself, matching
                // GetOrCreateDummyStreamable.
                StrIndexToIndex[streamable.StrIndex] = streamable.Index;
                // Dummies belong to the dummy module, whose index 0 reads back as module 0.
                streamable.Module = DummyStreamableModule;
            }

            for (int i = 0; i < streamables.Length; i++)
            {
                if (streamables[i] != null)
                {
                    AllStreamables.Add(streamables[i]);
                    // A strIndex held by two slots is logged, and the later slot wins.
                    if (StrIndexToIndex.ContainsKey(streamables[i].StrIndex))
                    {
                        Console.WriteLine("ERROR - index " + streamables[i].StrIndex + " used twice");
                    }
                    StrIndexToIndex[streamables[i].StrIndex] = i;
                }
            }

            // Dummies were added to AllStreamables before the real streamables. When a name is
            // shared, the real streamable written later is the one StreamableLookup keeps.
            foreach (Streamable streamable in AllStreamables)
            {
                for (int j = 0; j < streamable.IdentityHistory.StateCount; j++)
                {
                    string name = streamable.IdentityHistory.GetStateByIndex(j).Name;
                    StreamableLookup[name] = streamable;
                }
            }

            for (int i = 0; i < frames.Count; i++)
            {
                if (GetFrame(i).HasMarker)
                {
                    Markers.Add(i);
                }
            }

            // Recomputed as one past the highest filled device slot, as RegisterDevice would have
            // left it.
            maxDeviceIndex = 0;
            for (int i = 0; i < devices.Length; i++)
            {
                if (devices[i] != null)
                {
                    maxDeviceIndex = i + 1;
                }
            }

            foreach (Entity entity in CurrentFrame.Entities)
            {
                for (int k = 0; k < entity.NewHistory.StateCount; k++)
                {
                    Entity.NewState state = entity.NewHistory.GetStateByIndex(k);
                    // A non-OK LOD state covers frames from its own frame up to the next state's
                    // frame, exclusive, or to the end of the capture. Example: LOD_LOW at 5 and
                    // LOD_OK at 9 list the entity in frames 5-8.
                    if (state.LodState != Entity.NewState.LodStates.LOD_OK)
                    {
                        int end = (k < entity.NewHistory.StateCount - 1) ? entity.NewHistory.GetStateByIndex(k + 1).Frame : frames.Count;
                        for (int j = state.Frame; j < end; j++)
                        {
                            Frame frame = frames[j];
                            if (frame.BadLodEntities == null)
                            {
                                frame.BadLodEntities = new List<Entity>();
                            }
                            frame.BadLodEntities.Add(entity);
                        }
                    }
                }
            }

            // Files before version 40 are assumed to lack stored request counts, so they are
            // recomputed from streamable histories.
            if (version < 40)
            {
                ComputeReqs();
            }

            // Needs MapDatas and Cullboxes loaded. The last two calls rewind entities and
            // streamables to frame 0 to match CurrentFrameNumber.
            CreateMapDataHierarchy();
            FillAllCullboxChildren();

            SetEntityState(0);
            SetStreamableState(0);
            CurrentFrameNumber = 0;
        }

        /// <summary>
        /// For each streamable, finds runs of states whose status is LOADREQUESTED or LOADING and
        /// adds one to Reqs in every frame of each run. RealReqs is raised over the same range only
        /// for streamables whose virtual and physical sizes are both zero.
        /// </summary>
        private void ComputeReqs()
        {
            foreach (Streamable streamable in streamables)
            {
                if (streamable != null)
                {
                    int startState = 0;
                    bool reqStateNow = false;
                    bool reqStateThen = false;
                    bool isRealObject = ((streamable.VirtSize > 0) || (streamable.PhysSize > 0));

                    for (int i = 0, n = streamable.History.StateCount; i < n; i++)
                    {
                        Streamable.State state = streamable.History.GetStateByIndex(i);
                        reqStateNow = state.Status == Streamable.Status.LOADREQUESTED || state.Status == Streamable.Status.LOADING;

                        if (reqStateNow != reqStateThen)
                        {
                            // Entering a run records its first frame. Leaving it counts frames
                            // from that start up to, but not including, the frame of the state
                            // that ended it.
                            int stateFrame = state.GetFrameNumber();
                            if (reqStateNow)
                            {
                                startState = stateFrame;
                            }
                            else
                            {
                                // Ending a REQ period
                                for (int j = startState; j < stateFrame; j++)
                                {
                                    // Example: LOADREQUESTED at frame 3 and LOADED at frame 7 add
                                    // one to Reqs in frames 3-6.
                                    frames[j].Reqs++;
                                }
                                if (!isRealObject)
                                {
                                    for (int j = startState; j < stateFrame; j++)
                                    {
                                        frames[j].RealReqs++;
                                    }
                                }
                            }
                            reqStateThen = reqStateNow;
                        }
                    }
                    // A run still open after the last state counts to frames.Count - 1, exclusive.
                    // With 10 frames and a run starting at 3, frames 3-8 are counted.
                    if (reqStateNow)
                    {
                        // Req until end of capture
                        for (int j = startState; j < frames.Count - 1; j++)
                        {
                            frames[j].Reqs++;
                        }
                        if (!isRealObject)
                        {
                            for (int j = startState; j < frames.Count - 1; j++)
                            {
                                frames[j].RealReqs++;
                            }
                        }
                    }
                }
            }
        }
        #endregion

        #region Module List
        /// <summary>
        /// Lists the registered modules in index order, followed by the dummy module.
        /// </summary>
        public IList<Module> CreateModuleList()
        {
            List<Module> resultModules = new List<Module>();
            foreach (Module m in modules)
            {
                if (m != null)
                {
                    resultModules.Add(m);
                }
            }
            resultModules.Add(DummyStreamableModule);
            return resultModules;
        }
        #endregion


        #region Low-Level Streamer

        /// <summary>
        /// Dictionary.Add throws ArgumentException if the handle is already open. The OPEN event
        /// always goes to device 0, against a dummy streamable named by the file.
        /// </summary>
        public void LowLevelOpen(long handle, float time, string filename)
        {
            LowLevelHandleLookup.Add(handle, filename);
            Device dev = GetDevice(0);
            Streamable streamable = GetOrCreateDummyStreamable(LowLevelHandleLookup[handle], 0);
            DeviceEvent deventry = new DeviceEvent();
            deventry.Streamable = streamable;
            deventry.Time = time;
            deventry.Frame = PresentFrameNumber;
            deventry.LSN = 0;
            deventry.Action = DeviceEvent.ActionType.OPEN;
            dev.DeviceEvents.Add(deventry);
        }

        /// <summary>
        /// Adds the offset in whole 2048-byte units, rounded down, to the streamable's LSN. With
        /// LSN 100 and offset 5000 the result is 100 + 2 = 102.
        /// </summary>
        private int ComputeLsn(long offset, Streamable streamable)
        {
            return streamable.LSN + (int)(offset / 2048);
        }

        /// <summary>
        /// The queue number selects the device, which must be registered. The event records the
        /// computed LSN, the size and the streamer handle.
        /// </summary>
        public void LowLevelRead(long handle, float time, int size, int streamerHandle, int queue, long offset)
        {
            if (!LowLevelHandleLookup.ContainsKey(handle)) return;			// opened before hooking in.
            Device dev = GetDevice(queue);
            Streamable streamable = GetOrCreateDummyStreamable(LowLevelHandleLookup[handle], 0);
            DeviceEvent deventry = new DeviceEvent();
            deventry.Streamable = streamable;
            deventry.Time = time;
            deventry.Frame = PresentFrameNumber;
            deventry.LSN = ComputeLsn(offset, streamable);
            deventry.Size = size;
            deventry.Handle = streamerHandle;
            deventry.Action = DeviceEvent.ActionType.LOWREAD;
            dev.DeviceEvents.Add(deventry);
        }

        /// <summary>
        /// Records a LOWREADEND event on the device chosen by the queue number, with no size or
        /// LSN.
        /// </summary>
        public void LowLevelReadEnd(long handle, float time, int streamerHandle, int queue)
        {
            if (!LowLevelHandleLookup.ContainsKey(handle)) return;			// opened before hooking in.
            Device dev = GetDevice(queue);
            Streamable streamable = GetOrCreateDummyStreamable(LowLevelHandleLookup[handle], 0);
            DeviceEvent deventry = new DeviceEvent();
            deventry.Streamable = streamable;
            deventry.Time = time;
            deventry.Frame = PresentFrameNumber;
            deventry.Handle = streamerHandle;
            deventry.Action = DeviceEvent.ActionType.LOWREADEND;
            dev.DeviceEvents.Add(deventry);
        }

        public void LowLevelSeek(long handle, float time, long offset, int streamerHandle, int queue)
        {
            if (!LowLevelHandleLookup.ContainsKey(handle)) return;			// opened before hooking in.
            Device dev = GetDevice(queue);
            Streamable streamable = GetOrCreateDummyStreamable(LowLevelHandleLookup[handle], 0);
            DeviceEvent deventry = new DeviceEvent();
            deventry.Streamable = streamable;
            deventry.Time = time;
            deventry.Frame = PresentFrameNumber;
            deventry.LSN = (int)offset;//for the seek event, we just want the raw offset - can't compute LSN until seek is processed.
            deventry.Size = 0;
            deventry.Handle = streamerHandle;
            deventry.Action = DeviceEvent.ActionType.LOWSEEK;
            dev.DeviceEvents.Add(deventry);
        }

        /// <summary>
        /// Records a LOWWRITE event with its size. The LSN is always stored as 0.
        /// </summary>
        public void LowLevelWrite(long handle, float time, int size, int streamerHandle, int queue)
        {
            if (!LowLevelHandleLookup.ContainsKey(handle)) return;			// opened before hooking in.
            Device dev = GetDevice(queue);
            Streamable streamable = GetOrCreateDummyStreamable(LowLevelHandleLookup[handle], 0);
            DeviceEvent deventry = new DeviceEvent();
            deventry.Streamable = streamable;
            deventry.Action = DeviceEvent.ActionType.LOWWRITE;
            deventry.Time = time;
            deventry.Frame = PresentFrameNumber;
            deventry.Size = size;
            deventry.Handle = streamerHandle;
            deventry.LSN = 0;
            dev.DeviceEvents.Add(deventry);
        }

        /// <summary>
        /// The handle is not checked here, but the queue's device must be registered.
        /// </summary>
        public void DeviceIdle(float time, int queue)
        {
            Device dev = GetDevice(queue);
            DeviceEvent deventry = new DeviceEvent();
            deventry.Streamable = null;
            deventry.Action = DeviceEvent.ActionType.IDLE;
            deventry.Time = time;
            deventry.Frame = PresentFrameNumber;
            deventry.Size = 0;
            deventry.Handle = 0;
            deventry.LSN = 0;
            dev.DeviceEvents.Add(deventry);

        }

        /// <summary>
        /// Logged on device 0 like LowLevelOpen. Removing the handle afterwards makes any later
        /// event for it be dropped.
        /// </summary>
        public void LowLevelClose(long handle, float time)
        {
            if (!LowLevelHandleLookup.ContainsKey(handle)) return;			// opened before hooking in.
            Device dev = GetDevice(0);
            Streamable streamable = GetOrCreateDummyStreamable(LowLevelHandleLookup[handle], 0);
            DeviceEvent deventry = new DeviceEvent();
            deventry.Streamable = streamable;
            deventry.Action = DeviceEvent.ActionType.CLOSE;
            deventry.Time = time;
            deventry.Frame = PresentFrameNumber;
            deventry.LSN = 0;
            dev.DeviceEvents.Add(deventry);
            LowLevelHandleLookup.Remove(handle);
        }


        #endregion

        #region Analysis Support

        /// <summary>
        /// A spacer column with as many rows as the source, every cell empty.
        /// </summary>
        private string[] CreateEmptyColumn(string[] src)
        {
            string[] column = new string[src.Length];
            for (int i = 0; i < column.Length; i++)
            {
                column[i] = "";
            }
            return column;
        }

        /// <summary>
        /// Rows where both cells parse as floats become current minus baseline with two decimals,
        /// so "12.5" against "10" gives "2.50". Other rows copy the current cell, and row 0 is
        /// prefixed "DIFF: ".
        /// </summary>
        private string[] CreateDiffs(string[] baseline, string[] current)
        {
            string[] column = new string[baseline.Length];
            for (int i = 0; i < column.Length; i++)
            {
                float baseNum, currentNum;
                bool isNum = false;
                if (float.TryParse(baseline[i], out baseNum) &&
                    float.TryParse(current[i], out currentNum))
                {
                    column[i] = String.Format("{0:F2}", currentNum - baseNum);
                    isNum = true;
                }

                if (!isNum)
                {
                    if (i == 0)
                    {
                        column[i] = "DIFF: " + current[i];
                    }
                    else
                    {
                        column[i] = current[i];
                    }
                }
            }
            return column;
        }

        /// <summary>
        /// src must hold at least one column. A row is averaged only if every column's cell parses,
        /// so "2", "4" and "6" give "4.00". Otherwise the first column's cell is copied, with row 0
        /// prefixed "AVG: ".
        /// </summary>
        private string[] CreateAverages(List<string[]> src)
        {
            int len = src[0].Length;
            int count = src.Count;
            string[] column = new string[len];
            float fcount = (float)count;
            for (int i = 0; i < len; i++)
            {
                float sum = 0;
                bool isNum = true;
                for (int j = 0; j < count; j++)
                {
                    float num;
                    if (float.TryParse(src[j][i], out num))
                    {
                        sum += num;
                    }
                    else
                    {
                        isNum = false;
                        break;
                    }
                }
                if (isNum)
                {
                    column[i] = String.Format("{0:F2}", sum / fcount);
                }
                else
                {
                    if (i == 0)
                    {
                        column[i] = "AVG: " + src[0][i];
                    }
                    else
                    {
                        column[i] = src[0][i];
                    }
                }
            }
            return column;
        }

        /// <summary>
        /// Scans frames from 1 on. Flag 1024 starts a test, and flag 2048 or 4096 ends it. Each
        /// test is analysed into one column. Flag 4096 also closes a group, inserting its average
        /// column and, after the first group, a diff against the first average. The columns are
        /// written transposed as tab-separated text, so each column becomes a spreadsheet column.
        /// </summary>
        public string AnalyzeAllTests(ProgressView progress)
        {
            int i = 1;
            List<string[]> averages = new List<string[]>();
            List<string[]> sourceData = new List<string[]>();
            List<string[]> thisTestSourceData = new List<string[]>();

            Analysis analysis = new Analysis();
            analysis.Scene = this;

            sourceData.Add(analysis.CreateHeaderColumn());
            averages.Add(analysis.CreateHeaderColumn());

            for (; i < this.FrameCount; i++)
            {
                // Find marker start

                Frame fr = GetFrame(i);
                // Example: 1024 at frames 10 and 12, 2048 at 20, 1024 at 25, 4096 at 30. This
                // gives tests 12-20 and 25-30 and, at 30, one average column of both.
                if ((fr.Flags & 1024) != 0)
                {
                    if (progress.ShouldAbort()) break;

                    // The inner scan starts at the start frame itself, so a frame carrying both
                    // start and end bits yields i == j and no test.
                    for (int j = i; j < this.FrameCount; j++)
                    {
                        Frame fr2 = GetFrame(j);
                        // A later start bit moves the start forward, so only the last start before
                        // an end is used.
                        if ((fr2.Flags & 1024) != 0)
                        {
                            // Ensure we get the last start marker
                            i = j;
                        }
                        if ((fr2.Flags & (2048 | 4096)) != 0)
                        {
                            // End of test
                            if (i != j)
                            {
                                // The test is named from the end frame's marker text, and the
                                // start frame's text replaces it when present.
                                Analysis a = new Analysis();
                                a.FirstFrame = i;
                                a.LastFrame = j;
                                a.Scene = this;
                                String text = GetFrame(j).MarkerText;
                                if (text != null)
                                {
                                    a.TestName = text;
                                }
                                text = GetFrame(i).MarkerText;
                                if (text != null)
                                {
                                    a.TestName = text;
                                }
                                progress.SetStatus(a.TestName, i);
                                a.Analyze();
                                string[] column = a.CreateCsvColumn();
                                sourceData.Add(column);
                                thisTestSourceData.Add(column);
                            }
                            // Emit a checkpoint column
                            if ((fr2.Flags & 4096) != 0 && thisTestSourceData.Count != 0)
                            {
                                // The average sits between two empty spacer columns in the source
                                // block. averages[0] is the header column, so more than two
                                // entries means this is at least the second group and can be
                                // diffed against averages[1].
                                string[] column = CreateAverages(thisTestSourceData);
                                sourceData.Add(CreateEmptyColumn(column));
                                sourceData.Add(column);
                                sourceData.Add(CreateEmptyColumn(column));
                                averages.Add(column);
                                if (averages.Count > 2)
                                {
                                    // Compute a diff
                                    averages.Add(CreateDiffs(averages[1], averages[averages.Count - 1]));
                                }
                                thisTestSourceData.Clear();
                            }
                            // End of this test matters only.
                            i = j;
                            // Setting i to the end frame before breaking makes the outer loop
                            // continue just after this test.
                            break;
                        }
                    }
                }
            }
            progress.SetStatus("Creating CSV Data...", FrameCount - 2);
            if (thisTestSourceData.Count != 0)
            {
                // The last checkpoint was never closed with a 'measure end', so let's dump what we have so far.
                string[] column = CreateAverages(thisTestSourceData);
                // A group left open at the end is averaged the same way, with only a leading
                // spacer column.
                sourceData.Add(CreateEmptyColumn(column));
                sourceData.Add(column);
                averages.Add(column);
                if (averages.Count > 2)
                {
                    // Compute a diff
                    averages.Add(CreateDiffs(averages[1], averages[averages.Count - 1]));
                }
                thisTestSourceData.Clear();
            }
            // Only the header column means no test was found.
            if (sourceData.Count == 1)
            {
                return "No tests found";
            }
            StringBuilder builder = new StringBuilder(65536);

            // Row x is written across all columns y, which turns each column array into a row of
            // text.
            for (int x = 0; x < sourceData[0].Length; x++)
            {
                for (int y = 0; y < sourceData.Count; y++)
                {
                    builder.Append(sourceData[y][x]);
                    builder.Append('\t');
                }
                builder.Append('\n');
            }
            // averages always holds at least the header column, so the AVERAGES block is written
            // whenever tests were found.
            if (averages.Count > 0)
            {
                builder.Append("\nAVERAGES\n");
            }
            for (int x = 0; x < averages[0].Length; x++)
            {
                for (int y = 0; y < averages.Count; y++)
                {
                    builder.Append(averages[y][x]);
                    builder.Append('\t');
                }
                builder.Append('\n');
            }
            progress.SetStatus("Done.", FrameCount);
            return builder.ToString();
        }

        #endregion

        #region Cullboxes and Mapdata Culling

        /// <summary>
        /// Returns every cullbox whose Contains accepts the point, in registration order.
        /// </summary>
        public IList<Cullbox> GetCullboxesAt(Vector point)
        {
            List<Cullbox> list = new List<Cullbox>();
            foreach (Cullbox c in Cullboxes)
            {
                if (c.Contains(point))
                {
                    list.Add(c);
                }
            }
            return list;
        }

        /// <summary>
        /// Keeps the cullboxes from the given list whose Culls accepts the map data's streamable.
        /// </summary>
        public IList<Cullbox> GetCullboxesCullingMap(IList<Cullbox> cullboxes, MapData mapData)
        {
            List<Cullbox> list = new List<Cullbox>();
            Streamable mapStreamable = GetStreamable(mapData.strIndex);
            foreach (Cullbox cb in cullboxes)
            {
                if (cb.Culls(mapStreamable))
                {
                    list.Add(cb);
                }
            }
            return list;
        }

        #endregion

        #region History Clipping
        /// <summary>
        /// Entities drop history before the frame, and earlier frames drop their data but stay in
        /// the list, so frame numbers are unchanged. The frame must exist, because its marker text
        /// is prefixed with a note.
        /// </summary>
        public void DeletePriorHistory(int frame)
        {
            foreach (Entity entity in CurrentFrame.Entities)
            {
                entity.DeletePriorHistory(frame);
            }
            for (int i = 0; i < frame; i++)
            {
                frames[i].DeleteData();
            }
            if (frames[frame].MarkerText == null)
            {
                frames[frame].MarkerText = "PRIOR HISTORY DELETED";
            }
            else
            {
                frames[frame].MarkerText = "PRIOR HISTORY DELETED / " + frames[frame].MarkerText;
            }
        }
        #endregion

        #region Map Data Recursion

        /// <summary>
        /// Rebuilds child links from each map data's ParentStrIndex. Every parent id other than -1
        /// must be a key in MapDatas.
        /// </summary>
        public void CreateMapDataHierarchy()
        {
            foreach (MapData mapData in MapDatas.Values)
            {
                if (mapData.ParentStrIndex != -1)
                {
                    MapDatas[mapData.ParentStrIndex].Children.Add(mapData);
                }
            }
        }

        /// <summary>
        /// Depth-first, with each map data before its children. The Contains check adds shared or
        /// repeated descendants once and stops at cycles. Example: A with children B and C, where B
        /// also has child C, gives A, B, C.
        /// </summary>
        public void AddMapDataChildrenRecursively(List<Streamable> mapDataList, MapData mapData)
        {
            Streamable sv = GetStreamable(mapData.strIndex);
            if (!mapDataList.Contains(sv))
            {
                mapDataList.Add(sv);
                foreach (MapData child in mapData.Children)
                {
                    AddMapDataChildrenRecursively(mapDataList, child);
                }
            }
        }

        /// <summary>
        /// Replaces the cullbox contents with each listed map data followed by its descendants. A
        /// map already reached through an earlier entry is not added again.
        /// </summary>
        public void FillCullboxChildren(Cullbox cullbox)
        {
            List<Streamable> contents = new List<Streamable>();
            foreach (Streamable streamable in cullbox.Contents)
            {
                AddMapDataChildrenRecursively(contents, MapDatas[streamable.StrIndex]);
            }
            cullbox.Contents = contents;
        }

        /// <summary>
        /// Used after loading, once MapDatas and the hierarchy exist, to expand every cullbox's
        /// stored map data list.
        /// </summary>
        public void FillAllCullboxChildren()
        {
            foreach (Cullbox cullbox in Cullboxes)
            {
                FillCullboxChildren(cullbox);
            }
        }

        #endregion
    }
}
