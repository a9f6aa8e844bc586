/*
 * Computes streaming statistics for the inclusive frame range FirstFrame..LastFrame of a Scene,
 * then flattens them into a header column and a matching value column for CSV output. Analyze must
 * run after Scene, FirstFrame and LastFrame are set; it calls Reset and then works in passes:
 * wallclock bounds, per-frame request and bad-LOD counts, per-device idle and stream time,
 * per-streamable entity visibility, a per-streamable event scan for churns, double loads and
 * unused archetypes, and finally map-data lookups for each bad-LOD run. Later passes read what
 * earlier passes stored, such as BadLods and StreamableEntityInfos. CreateHeaderColumn and
 * CreateCsvColumn must add their entries in the same order so that each value sits beside its
 * header.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using StreamingVisualize.Model;

namespace StreamingVisualize.Model
{
    public class Analysis
    {
        /// <summary>
        /// Inputs that Analyze reads; both frame bounds are inclusive, so frames FirstFrame through
        /// LastFrame are walked.
        /// </summary>
        public Scene Scene;
        public int FirstFrame, LastFrame;

        /// <summary>
        /// Set by Analyze to the smallest earliest time and the largest latest time over all
        /// present devices; with no device they stay at float.MaxValue and float.MinValue.
        /// </summary>
        public float WallclockStart;
        public float WallclockEnd;
        /// <summary>
        /// Requests flagged DOOMED go to DoomedRequestCount and all others to RequestCount.
        /// MissingLod grows once per bad-LOD entity per frame, so an entity listed for 10 frames
        /// adds 10.
        /// </summary>
        public int RequestCount;
        public int DoomedRequestCount;
        public int MissingLod;
        public int LowLod;
        /// <summary>
        /// Counts UNREQUEST events whose context starts with "GARBAGE"; the test runs before the
        /// frame-range check, so events earlier than FirstFrame are included.
        /// </summary>
        public int GarbageCollected;
        public string TestName { get; set; }

        public BadLod[] FrameCountBadLods;
        /// <summary>
        /// Second index is a device slot: 0 holds the sum over all devices and d + 1 holds device
        /// d. The first index is a module index or a LOD type id.
        /// </summary>
        public float[,] StreamTimePerModule;
        public float[,] StreamTimePerLod;
        public float[] IdleTime;
                
        /// <summary>
        /// Keyed by streamable and rebuilt by Reset. CurrentLodStates holds only streamables whose
        /// bad-LOD run is still open in the current frame, and StreamableEntityInfos holds
        /// per-frame visibility gathered in the entity lookup and read in the streamable lookup.
        /// </summary>
        Dictionary<Streamable, StreamableState> CurrentStates = new Dictionary<Streamable, StreamableState>();
        Dictionary<Streamable, BadLod> CurrentLodStates = new Dictionary<Streamable, BadLod>();
        Dictionary<Streamable, StreamableEntityInfo> StreamableEntityInfos = new Dictionary<Streamable, StreamableEntityInfo>();

        public List<FrameState> FrameStates = new List<FrameState>();
        /// <summary>
        /// Every bad-LOD run in the order it started; null until Reset allocates it.
        /// </summary>
        public List<BadLod> BadLods;
        
        /// <summary>
        /// Summarises positive scores carried on UNREQUEST events, again including events before
        /// FirstFrame.
        /// </summary>
        public NumberOverview DeletedScores = new NumberOverview();

        /// <summary>
        /// Indexed by LOD type id, so ids must stay below 16.
        /// </summary>
        public int[] MissingEntityByLod = new int[16];
        public int[] MissingLodByLod = new int[16];
        public int[] LowLodByLod = new int[16];

        /// <summary>
        /// Churns hold loads that were unloaded within 100 frames; DoubleLoads reuse the Churn type
        /// for reloads within 5000 frames of an unload.
        /// </summary>
        public List<Churn> Churns = new List<Churn>();
        public List<Churn> DoubleLoads = new List<Churn>();

        public List<UnusedArchetype> UnusedArchetypes = new List<UnusedArchetype>();

        /// <summary>
        /// Only slot 0 is filled by Analyze, with the mean frames from LoadRequested to LOADED.
        /// </summary>
        public float[] AvgReqToLoaded = new float[2];
        
        /// <summary>
        /// Histograms with the span in frames as the slot. For BadLodFrameCount the span is capped
        /// at 127; churn spans are always under 100, so they fit too.
        /// </summary>
        public int[] BadLodFrameCount = new int[128];
        public int[] ChurnFrameCount = new int[128];

        /// <summary>
        /// Indexed as [LOD type id, range bucket], where the bucket comes from GetFrameRangeIndex
        /// with the matching FrameRange table.
        /// </summary>
        public int[,] DoubleLoadByLod = new int[16, 16];
        public int[,] ChurnByLod = new int[16, 16];
        public int[,] BadLodByLod = new int[16, 16];
                
        /// <summary>
        /// Bucket tables for GetFrameRangeIndex: a span lands in the first entry whose FrameCount
        /// exceeds it, and the last entry takes every other span. The last entry's FrameCount only
        /// feeds the "N+ frames" header text. Example with this table: span 10 fails 3 and 8,
        /// passes 15, so bucket 2; span 50 gets the last bucket, 5.
        /// </summary>
        private static FrameRange[] BadLodFrameRanges = { new FrameRange(3, "Very Short"), new FrameRange(8, "Short"), new FrameRange(15, "Medium"), new FrameRange(25, "Long"), new FrameRange(40, "Very Long"), new FrameRange(40, "Well, Fuck") };
        private static FrameRange[] ChurnFrameRanges = { new FrameRange(3, "Super Short"), new FrameRange(12, "Short"), new FrameRange(25, "Medium"), new FrameRange(50, "Long"), new FrameRange(80, "Very Long"), new FrameRange(80, "Borderline Churn") };
        private static FrameRange[] DoubleLoadFrameRanges = { new FrameRange(3, "Super Short"), new FrameRange(20, "Short"), new FrameRange(100, "Medium"), new FrameRange(500, "Long"), new FrameRange(1000, "Very Long"), new FrameRange(2000, "Borderline Churn") };


        /// <summary>
        /// One load/unload pair. For a churn the unload follows the load; for a double load
        /// LoadFrame is the reload and UnloadFrame the unload before it.
        /// </summary>
        public class Churn
        {
            public const int HISTORY_SIZE = 5;
            public const int REPORTING_THRESHOLD = 2;
            public const int TIMESPAN_THRESHOLD = 1000;
            public Streamable Streamable { get; set; }
            public int LoadFrame { get; set; }
            public int UnloadFrame { get; set; }
            public string LoadContext { get; set; }
            public string UnloadContext { get; set; }
        }

        /// <summary>
        /// One unbroken run of frames in which a streamable appeared in a frame's BadLodEntities;
        /// FirstFrame and LastFrame are inclusive. The map-data fields and FirstRequest are filled
        /// in the final pass of Analyze.
        /// </summary>
        public class BadLod
        {
            public Streamable Streamable { get; set; }
            public int FirstFrame { get; set; }
            public int LastFrame { get; set; }
            public int FirstRequest { get; set; }
            public LodType LodType { get; set; }
            public Streamable LastResidentMapData { get; set; }
            public int LastMapDataFrameNumber { get; set; }
        }

        /// <summary>
        /// A load inside the range at a frame where no entity using the streamable was visible.
        /// UsedFrameNumber is the first later visible frame while still resident, or -1.
        /// </summary>
        public class UnusedArchetype
        {
            public Streamable Streamable { get; set; }
            public int StreamedFrameNumber { get; set; }
            public int UsedFrameNumber { get; set; }
            public LodType LodType { get; set; }
            public string Context { get; set; }
        }

        public class MissingImaps
        {
            public Streamable EntityStreamable { get; set; }
            public Streamable MapDataStreamable { get; set; }
            public int ImapStreamData { get; set; }
        }

        /// <summary>
        /// Per-streamable timeline record; the frame pass creates one with FrameRequested for a
        /// non-doomed request.
        /// </summary>
        public class StreamableState
        {
            public Streamable Streamable { get; set; }
            public int FrameRequested { get; set; }
            public int FrameLoaded { get; set; }
            public int FrameUnloaded { get; set; }
            public int FrameVisibleSinceLoaded { get; set; } // Was the char within range of the streamable's map sector while it was loaded?
            public int FrameNeeded { get; set; }
        }

        /// <summary>
        /// Running sum, count and peak of added numbers. Peak starts at 0, so only values above 0
        /// raise it. Example: adding 2 and 6 gives Sum 8, Count 2, Average 4, Peak 6; with no
        /// numbers Average is 0, not a division by zero.
        /// </summary>
        public class NumberOverview
        {
            public float Sum;
            public float Count;
            public float Peak;
            public float Average { get { return Count == 0 ? 0 : Sum / Count; } }
            public void AddNumber(float number)
            {
                Sum += number;
                ++Count;
                Peak = Math.Max(Peak, number);
            }
            public void Reset()
            {
                Sum = Count = Peak = 0f;
            }
        }

        /// <summary>
        /// WasVisible has one slot per analysed frame, at index frame - FirstFrame, and is true
        /// when any entity using the streamable was visible in that frame.
        /// </summary>
        private class StreamableEntityInfo
        {
            public bool[] WasVisible;
        }

        private class FrameRange
        {
            public int FrameCount;
            public string Name;

            public FrameRange(int frameCount, string name)
            {
                FrameCount = frameCount;
                Name = name;
            }
        }

        /// <summary>
        /// Linear scan that skips the last entry, so the last index is returned for any span not
        /// below an earlier bound. Example with ChurnFrameRanges and span 30: 30 is not below 3, 12
        /// or 25 but is below 50, giving 3.
        /// </summary>
        private int GetFrameRangeIndex(FrameRange[] frameRange, int frameCount)
        {
            for (int i = 0; i < frameRange.Length - 1; ++i)
                if (frameCount < frameRange[i].FrameCount)
                    return i;
            return frameRange.Length - 1;
        }

        public class FrameState
        {
            public List<StreamableState> Streamables;
        }

        /// <summary>
        /// Reallocates the collections and zeroes the counters filled by Analyze. The per-LOD range
        /// tables and frame-count histograms are cleared inside Analyze right before they are
        /// filled instead.
        /// </summary>
        public void Reset()
        {
            Churns = new List<Churn>();
            DoubleLoads = new List<Churn>();
            RequestCount = 0;
            DoomedRequestCount = 0;
            MissingLod = 0;
            LowLod = 0;
            GarbageCollected = 0;
            CurrentStates = new Dictionary<Streamable, StreamableState>();
            CurrentLodStates = new Dictionary<Streamable, BadLod>();
            UnusedArchetypes = new List<UnusedArchetype>();
            StreamableEntityInfos = new Dictionary<Streamable, StreamableEntityInfo>();
            BadLods = new List<BadLod>();
            Array.Clear(LowLodByLod, 0, LowLodByLod.Length);
            Array.Clear(MissingLodByLod, 0, MissingLodByLod.Length);
            Array.Clear(RequestByModule, 0, RequestByModule.Length);
            DeletedScores.Reset();
        }


        /// <summary>
        /// TestName fills the first row of the CSV column until a caller replaces it.
        /// </summary>
        public Analysis()
        {
            TestName = "Custom Test";
        }

        /// <summary>
        /// Runs every pass in order and overwrites all results; progress goes to the console. Scene
        /// must hold devices, frames, streamables and LOD types for the range, and every frame from
        /// FirstFrame to LastFrame is fetched.
        /// </summary>
        public void Analyze()
        {
            Reset();
            Console.WriteLine("Creating Analysis...");

            // Summed frames from request to load, and the loads counted, for the mean stored in
            // AvgReqToLoaded.
            int totalRequestWaitTime = 0;
            int requestCount = 0;

            #region WallclockTime
            Console.WriteLine("Getting wallclock times...");
            // Extreme seeds so the first present device sets both bounds through Math.Min and
            // Math.Max.
            WallclockStart = float.MaxValue;
            WallclockEnd = float.MinValue;
            // Device slots can be empty, so each GetDevice result is checked for null.
            for (int deviceIndex = 0; deviceIndex < Scene.maxDeviceIndex; ++deviceIndex)
            {
                Device device = Scene.GetDevice(deviceIndex);
                if (device != null)
                {
                    WallclockStart = Math.Min(WallclockStart, device.GetEarliestWallclockTime(FirstFrame));
                    WallclockEnd = Math.Max(WallclockEnd, device.GetLatestWallclockTime(LastFrame));
                }
            }
            #endregion

            // One extra device column holds the all-devices total at index 0.
            StreamTimePerModule = new float[Scene.maxModuleIndex, Scene.maxDeviceIndex + 1];
            StreamTimePerLod = new float[Scene.LodTypes.Count, Scene.maxDeviceIndex + 1];
            IdleTime = new float[Scene.maxDeviceIndex + 1];
            Array.Clear(StreamTimePerModule, 0, Scene.maxModuleIndex * (Scene.maxDeviceIndex + 1));
            Array.Clear(StreamTimePerLod, 0, Scene.LodTypes.Count * (Scene.maxDeviceIndex + 1));
            Array.Clear(IdleTime, 0, Scene.maxDeviceIndex + 1);

            Console.WriteLine("Creating Frame Map...");
            
            // Inclusive loop, so a range of 100..199 walks 100 frames.
            for (int frameNumber = FirstFrame; frameNumber <= LastFrame; ++frameNumber)
            {
                FrameState state = new FrameState(); // unused right now

                Frame frame = Scene.GetFrame(frameNumber);

                #region Requests

                // Only non-doomed requests are tallied per module, and requests whose streamable
                // belongs to the dummy module are left out of the per-module counts but still
                // counted in RequestCount.
                for (int i = 0; i < frame.requests.Count; ++i)
                {
                    if ((frame.requests[i].Flags & Request.DOOMED) != 0)
                    {
                        DoomedRequestCount++;
                    }
                    else
                    {
                        RequestCount++;
                        Module module = frame.requests[i].Streamable.Module;
                        if (module != Scene.DummyStreamableModule)
                            RequestByModule[module.Index]++;
                    }
                }
                #endregion

                #region Bad/LowLOD Entities

                if (frame.BadLodEntities != null)
                {
                    for (int i = 0; i < frame.BadLodEntities.Count; ++i)
                    {
                        Entity entity = frame.BadLodEntities[i];
                        // The LOD type is taken from the entity's state at this frame, so an
                        // entity whose LOD type changes is counted under the type it had at each
                        // frame.
                        Entity.NewState entityState = entity.NewHistory.GetStateAt(frameNumber);

                        int lodTypeId = entityState.LodType;

                        MissingLod++;
                        MissingLodByLod[lodTypeId]++;
                    }
                }

                #endregion

                #region FrameState Extraction

                // A non-doomed request whose streamable has no entry in CurrentStates gets a
                // StreamableState that records this frame as its request frame.
                foreach (Request request in frame.requests)
                {
                    if ((request.Flags & Request.DOOMED) == 0)
                    {
                        Streamable streamable = request.Streamable;
                        StreamableState streamableState;
                        if (!this.CurrentStates.TryGetValue(streamable, out streamableState))
                        {
                            streamableState = new StreamableState();
                            streamableState.Streamable = streamable;
                            streamableState.FrameRequested = frameNumber;
                        }
                    }
                }
                #endregion

                #region BadLodState Analysis

                // Builds bad-LOD runs: a streamable already in CurrentLodStates extends its open
                // run, otherwise a new run starts here.
                if (frame.BadLodEntities != null)
                {
                    foreach (Entity entity in frame.BadLodEntities)
                    {
                        Entity.NewState entityState = entity.NewHistory.GetStateAt(frameNumber);
                        Streamable streamable = entityState.Streamable;
                        // An entity deleted in this frame has no streamable left.
                        if (streamable == null)
                            continue;

                        BadLod lodState;
                        // A missing entry means no run is open, either because this is the first
                        // sighting or because the run closed in an earlier frame.
                        if (!CurrentLodStates.TryGetValue(streamable, out lodState))
                        {
                            lodState = new BadLod();
                            lodState.Streamable = streamable;
                            lodState.FirstFrame = frameNumber;
                            // The LOD type is read from the streamable's identity at the run's
                            // first frame and not updated as the run grows.
                            lodState.LodType = Scene.GetLodType(streamable.IdentityHistory.GetStateAt(frameNumber).LodTypeId);

                            BadLods.Add(lodState);
                            CurrentLodStates[streamable] = lodState;
                        }
                        // Moving LastFrame to the current frame marks the run as seen this frame,
                        // which the close-out loop below relies on.
                        lodState.LastFrame = frameNumber;
                    }
                }

                // Values are copied because removing from a Dictionary while enumerating it
                // throws. Any run not seen this frame is closed, so a streamable seen in frames
                // 10, 11 and 13 gives two runs: 10-11 and 13-13.
                List<BadLod> copy = new List<BadLod>(CurrentLodStates.Values);
                foreach (BadLod lodState in copy)
                {
                    if (lodState.LastFrame != frameNumber)
                        CurrentLodStates.Remove(lodState.Streamable);
                }

                #endregion
            }
            
            #region Stream Time Calculation

            // Per device, walks its events in list order and splits time between idle gaps and
            // READ-to-end stream spans.
            Console.WriteLine("Creating Stream Time Map...");

            // Create a stream time histogram by streamable
            for (int deviceIndex = 0; deviceIndex < Scene.maxDeviceIndex; ++deviceIndex)
            {
                Device device = Scene.GetDevice(deviceIndex);
                if (device != null)
                {
                    int eventCount = device.DeviceEvents.Count;
                    int eventIndex = 0;

                    // Events before FirstFrame are skipped; the scan stops at the first event at
                    // or past it, relying on list order.
                    while (eventIndex < eventCount && device.DeviceEvents[eventIndex].Frame < FirstFrame)
                    {
                        eventIndex++;
                    }

                    // A device with no events from FirstFrame on is charged the whole wallclock
                    // span as idle, both in its own slot and in the total.
                    if (eventIndex == eventCount)
                    {
                        // no device activity in the analyzed range -- all of it is dead time
                        IdleTime[0] += WallclockEnd - WallclockStart;
                        IdleTime[deviceIndex + 1] += WallclockEnd - WallclockStart;
                        continue;
                    }

                    // Idle time is measured from the first in-range event's time, not from
                    // WallclockStart.
                    float lastTime = device.DeviceEvents[eventIndex].Time;

                    Streamable lastStreamable = null;

                    while (eventIndex < eventCount)
                    {
                        // Only READ events start a stream span; all other actions are passed over.
                        while (eventIndex < eventCount && device.DeviceEvents[eventIndex].Action != DeviceEvent.ActionType.READ)
                        {
                            eventIndex++;
                        }

                        // When no READ is left, or the next one starts after WallclockEnd, the
                        // time from the last stream end to WallclockEnd is idle.
                        if (eventIndex == eventCount || device.DeviceEvents[eventIndex].Time > WallclockEnd)
                        {
                            // end of stream or finished analysis -- add dead time
                            IdleTime[0] += WallclockEnd - lastTime;
                            IdleTime[deviceIndex + 1] += WallclockEnd - lastTime;
                            break;
                        }

                        // We have finally found a streamable being processed by the device
                        float nextTime = device.DeviceEvents[eventIndex].Time;
                        // The gap since the previous stream ended is idle. Example: a stream ended
                        // at 4.0 and this READ starts at 4.5, adding 0.5 to both slots.
                        IdleTime[0] += nextTime - lastTime;
                        IdleTime[deviceIndex + 1] += nextTime - lastTime;

                        Streamable streamable = device.DeviceEvents[eventIndex].Streamable;

                        // Logs every nonzero gap after the first READ, naming the streamables on
                        // each side at the READ's frame.
                        if (nextTime != lastTime && lastStreamable != null)
                        {
                            int readFrame = device.DeviceEvents[eventIndex].Frame;
                            Console.WriteLine("{0:F} Idle time between {1:F} and {2:F}, cumulative {3:F}, between {4} and {5}", (nextTime - lastTime), lastTime, nextTime, (IdleTime[deviceIndex + 1]), lastStreamable.GetNameAt(readFrame), streamable.GetNameAt(readFrame));
                        }

                        lastStreamable = streamable;

                        // The streamable's own event history is searched for the LoadTime that
                        // ends this READ.
                        var events = streamable.Events;
                        int historySize = events.Count;
                        // fetch associated LoadTime from RscEvent, but fallback in case it's missing
                        float loadEndTime = -1.0f;


                        // The stream ends at the LoadTime of the REQUEST event whose
                        // ProcessTime equals this READ's time. This is an exact float match, so
                        // both times must be recorded with the same value.
                        for (int j = 0; j < historySize; j++)
                        {
                            if (events[j].Action == RscEvent.ActionType.REQUEST && events[j].ProcessTime == nextTime)
                            {
                                loadEndTime = events[j].LoadTime;
                                break;
                            }
                        }

                        // then we need to find the next READ, or use the Load Time we found
                        eventIndex++;
                        // eventIndex already points past the READ, so this scan finds the next
                        // READ on the device before WallclockEnd, if any.
                        int nextReadIndex = eventIndex;
                        while (nextReadIndex < eventCount && device.DeviceEvents[nextReadIndex].Time < WallclockEnd && device.DeviceEvents[nextReadIndex].Action != DeviceEvent.ActionType.READ) nextReadIndex++;

                        // If another READ starts on this device before that LoadTime, or no
                        // LoadTime was found, the stream ends there instead. This keeps busy spans
                        // on one device from overlapping.
                        if (nextReadIndex < eventCount && device.DeviceEvents[nextReadIndex].Time < WallclockEnd && device.DeviceEvents[nextReadIndex].Action == DeviceEvent.ActionType.READ)
                        {
                            // Example: READ at 2.0 with LoadTime 2.6 and the next READ at 2.4
                            // gives an end of 2.4 and a stream time of 0.4; with the next READ at
                            // 3.0 the LoadTime 2.6 is kept, giving 0.6.
                            if (loadEndTime == -1.0f || device.DeviceEvents[nextReadIndex].Time < loadEndTime)
                            {
                                loadEndTime = device.DeviceEvents[nextReadIndex].Time;
                            }
                            // but we can choose from READ or Estimated LoadTime
                        }

                        // Added to both the per-module and the per-LOD tables, each in the total
                        // slot and the device slot.
                        float streamTime = loadEndTime - nextTime;


                        // As in the request counts above, a file of no module counts toward no module.
                        if (streamable.Module != Scene.DummyStreamableModule)
                        {
                            StreamTimePerModule[streamable.Module.Index, 0] += streamTime;
                            StreamTimePerModule[streamable.Module.Index, deviceIndex + 1] += streamTime;
                        }
                        // eventIndex - 1 is the READ itself after the increment above, so the LOD
                        // type is read at the READ's frame; -1 means no LOD type and that table is
                        // skipped.
                        int lodTypeId = streamable.IdentityHistory.GetStateAt(device.DeviceEvents[eventIndex - 1].Frame).LodTypeId;
                        if (lodTypeId != -1)
                        {
                            StreamTimePerLod[lodTypeId, 0] += streamTime;
                            StreamTimePerLod[lodTypeId, deviceIndex + 1] += streamTime;
                        }

                        // The next idle gap is measured from where this stream ended, not from the
                        // READ time.
                        lastTime = loadEndTime;
                    }
                }
            }
            #endregion

            #region Entity Lookup
            // For each entity in the scene's current frame, walks its state history from the state
            // in effect at FirstFrame and marks the frames where it was visible in the WasVisible
            // array of the streamable it used then. Several entities may share one streamable, and
            // any of them marks the frame.
            Console.WriteLine("Looking up entities...");
            for (int index = 0; index < Scene.CurrentFrame.Entities.Count; ++index)
            {
                Entity entity = Scene.CurrentFrame.Entities[index];
                // A result of -1 means no state at FirstFrame, and the entity is skipped.
                int entityStateIndex = entity.NewHistory.GetStateIndexAt(FirstFrame);
                if (entityStateIndex != -1)
                {
                    Entity.NewState entityState = entity.NewHistory.GetStateByIndex(entityStateIndex);
                    Streamable currentStreamable = entityState.Streamable;
                    StreamableEntityInfo info = null;
                    // A null streamable leaves info null, so visibility in that state is not
                    // recorded anywhere.
                    if (currentStreamable != null && !StreamableEntityInfos.TryGetValue(currentStreamable, out info))
                    {
                        info = new StreamableEntityInfo();
                        info.WasVisible = new bool[LastFrame - FirstFrame + 1];
                        Array.Clear(info.WasVisible, 0, info.WasVisible.Length);
                        StreamableEntityInfos[currentStreamable] = info;
                    }

                    int states = entity.NewHistory.StateCount;
                    // A state may have begun before the range, so marking starts no earlier than
                    // FirstFrame.
                    int stateStartFrame = Math.Max(entityState.Frame, FirstFrame);
                    while (++entityStateIndex < states)
                    {
                        Entity.NewState nextState = entity.NewHistory.GetStateByIndex(entityStateIndex);

                        if (entityState.IsVisible(Scene) && info != null)
                        {
                            // Marks frames from stateStartFrame up to but not including the next
                            // state's frame, capped at LastFrame. Example: FirstFrame 100, a
                            // visible state since 90 and the next state at 105 mark frames
                            // 100-104, indexes 0-4.
                            for (int f = Math.Min(nextState.Frame, LastFrame), sF = stateStartFrame; sF < f; ++sF)
                            {
                                info.WasVisible[sF - FirstFrame] = true;
                            }
                        }

                        // When the next state uses a different streamable, later marks go to that
                        // streamable's info, created on first use.
                        if (nextState.Streamable != currentStreamable)
                        {
                            currentStreamable = nextState.Streamable;
                            if (currentStreamable != null)
                            {
                                if (!StreamableEntityInfos.TryGetValue(currentStreamable, out info))
                                {
                                    info = new StreamableEntityInfo();
                                    info.WasVisible = new bool[LastFrame - FirstFrame + 1];
                                    Array.Clear(info.WasVisible, 0, info.WasVisible.Length);
                                    StreamableEntityInfos[currentStreamable] = info;
                                }
                            }
                            else
                            {
                                info = null;
                            }
                        }
                        // The next state becomes current and its own frame is where its marking
                        // will begin.
                        entityState = nextState;
                        stateStartFrame = nextState.Frame;
                    }

                    // The last state has no successor, so if visible it marks from its start up to
                    // but not including LastFrame.
                    if (entityState.IsVisible(Scene) && info != null)
                    {
                        for (int dF = stateStartFrame; dF < LastFrame; ++dF)
                        {
                            info.WasVisible[dF - FirstFrame] = true;
                        }
                    }
                }
            }
            #endregion

            #region Streamable Lookup

            // Replays each streamable's events in order, tracking its status to find loads,
            // unloads, request wait times, churns, double loads and unused archetypes.
            Console.WriteLine("Looking up Streamables...");

            Array.Clear(ChurnFrameCount, 0, this.ChurnFrameCount.Length);
            Array.Clear(ChurnByLod, 0, this.ChurnByLod.Length);
            Array.Clear(DoubleLoadByLod, 0, this.DoubleLoadByLod.Length);

            // Every registered id is visited, and ids with no streamable are skipped.
            foreach (int id in Scene.StrIndexToIndex.Keys)
            {
                Streamable streamable = Scene.GetStreamable(id);
                if (streamable != null)
                {
                    int eventCount = streamable.Events.Count;
                    // -1 in these frames means nothing pending. lastStatus is the status after the
                    // previous event that changed it and starts as NOTLOADED.
                    int loadedFrame = -1;
                    int requestedFrame = -1;
                    int unloadedFrame = -1;
                    string lastUnloadContext = "";
                    Streamable.Status lastStatus = Streamable.Status.NOTLOADED;

                    for (int j = 0; j < eventCount; j++)
                    {
                        RscEvent evt = streamable.Events[j];

                        // The first LoadRequested opens a wait, including one before FirstFrame;
                        // Unloaded drops it, and a LOADED in range consumes it.
                        if (requestedFrame == -1 && evt.Action == RscEvent.ActionType.LoadRequested)
                        {
                            requestedFrame = evt.FrameNumber;
                        }
                        else if (requestedFrame != -1 && evt.Action == RscEvent.ActionType.Unloaded)
                        {
                            requestedFrame = -1;
                        }

                        // Deleted scores and garbage collections are tallied before the range
                        // check, so they include events before FirstFrame.
                        if (evt.Score > 0.0f && evt.Action == RscEvent.ActionType.UNREQUEST)
                        {
                            DeletedScores.AddNumber(evt.Score);
                        }
                        if (evt.Action == RscEvent.ActionType.UNREQUEST && evt.Context.StartsWith("GARBAGE"))
                        {
                            GarbageCollected++;
                        }

                        // Events before the range still set the status an unload in it starts from.
                        if (evt.FrameNumber < FirstFrame)
                        {
                            if (evt.GetStatusChange() != Streamable.Status.INVALID)
                                lastStatus = evt.GetStatusChange();
                            continue;
                        }

                        // The scan ends at the first event at or past LastFrame, so events on
                        // LastFrame itself are not analysed.
                        if (evt.FrameNumber >= LastFrame)
                            break;

                        Streamable.Status changeType = evt.GetStatusChange();
                        if (changeType == Streamable.Status.LOADED)
                        {
                            // LOADED events drive request wait time, double-load detection and
                            // unused-archetype detection.
                            loadedFrame = evt.FrameNumber;

                            #region Request Processing

                            // Example: requested at frame 40 and loaded at 46 adds 6 frames to the
                            // wait total.
                            totalRequestWaitTime += loadedFrame - requestedFrame;
                            requestCount++;

                            requestedFrame = -1;

                            #endregion

                            #region Doubleload
                            // Double Loads / Churn

                            if (unloadedFrame != -1 && loadedFrame - unloadedFrame < 5000)
                            {
                                // A reload less than 5000 frames after the last unload in range is
                                // a double load. Example: unloaded at 200 and reloaded at 260
                                // gives a span of 60, which fails 3 and 20 and passes 100 in
                                // DoubleLoadFrameRanges, so bucket 2.
                                Churn churn = new Churn();
                                churn.Streamable = streamable;
                                churn.LoadFrame = loadedFrame;
                                churn.UnloadFrame = unloadedFrame;
                                churn.LoadContext = "";
                                churn.UnloadContext = lastUnloadContext;

                                // LoadContext is the nearest earlier REQUEST whose context does
                                // not start with "DEPENDENCY", searched back through all events,
                                // even those before the range.
                                for (int j2 = j - 1; j2 >= 0; j2--)
                                {
                                    RscEvent evt2 = streamable.Events[j2];
                                    if (evt2.Action == RscEvent.ActionType.REQUEST && !evt2.Context.StartsWith("DEPENDENCY"))
                                    {
                                        churn.LoadContext = evt2.Context;
                                        break;
                                    }
                                }

                                int timeSpan = loadedFrame - unloadedFrame;
                                int spanIndex = GetFrameRangeIndex(DoubleLoadFrameRanges, timeSpan);
                                // The LOD type at the reload frame picks the row; -1 skips the
                                // table but the double load is still listed.
                                int lodTypeId = streamable.IdentityHistory.GetStateAt(loadedFrame).LodTypeId;
                                if (lodTypeId != -1)
                                {
                                    DoubleLoadByLod[lodTypeId, spanIndex]++;
                                }
                                DoubleLoads.Add(churn);
                            }

                            #endregion 

                            // Clearing the unload frame pairs each unload with at most one later
                            // reload.
                            unloadedFrame = -1;

                            #region UnusedArchetypes
                            StreamableEntityInfo info;
                            // Only streamables reached by the entity lookup have visibility data;
                            // others never produce unused archetypes.
                            if (StreamableEntityInfos.TryGetValue(streamable, out info))
                            {
                                bool[] wasVisible = info.WasVisible;
                                // The event lies in FirstFrame..LastFrame - 1 here, so the index
                                // is inside WasVisible.
                                if (!wasVisible[evt.FrameNumber - FirstFrame])
                                {
                                    UnusedArchetype archetype = new UnusedArchetype();
                                    archetype.Streamable = streamable;
                                    archetype.StreamedFrameNumber = evt.FrameNumber;
                                    int usedFrame = -1;
                                    // Searches forward from the load for the first visible frame,
                                    // stopping before LastFrame; none found leaves -1.
                                    for (int i = evt.FrameNumber - FirstFrame; i < LastFrame - FirstFrame; ++i)
                                    {
                                        if (wasVisible[i])
                                        {
                                            usedFrame = i + FirstFrame;
                                            break;
                                        }
                                    }

                                    // Example: loaded at 120, first visible at 150, but a
                                    // NOTLOADED change at 140 sets usedFrame back to -1; with no
                                    // such change before 150 it stays 150.
                                    if (usedFrame != -1)
                                    {
                                        // If the streamable unloads or unregisters before that
                                        // frame, the load was never used while resident, so
                                        // usedFrame goes back to -1.
                                        for (int i = j + 1; i < eventCount; ++i)
                                        {
                                            RscEvent streamEvent = streamable.Events[i];
                                            if (streamEvent.FrameNumber >= usedFrame)
                                                break;

                                            Streamable.Status status = streamEvent.GetStatusChange();

                                            if (status == Streamable.Status.UNREGISTERED || status == Streamable.Status.NOTLOADED)
                                            {
                                                usedFrame = -1;
                                                break;
                                            }
                                        }
                                    }

                                    string context = "";
                                    // Unlike the double-load search, any REQUEST counts here,
                                    // dependency contexts included.
                                    for (int i = j - 1; i >= 0; --i)
                                    {
                                        RscEvent requestEvent = streamable.Events[i];
                                        if (requestEvent.Action == RscEvent.ActionType.REQUEST)
                                        {
                                            context = requestEvent.Context;
                                            break;
                                        }
                                    }

                                    // The LOD type is looked up at the load frame.
                                    archetype.LodType = Scene.GetLodType(streamable.IdentityHistory.GetStateAt(loadedFrame).LodTypeId);
                                    archetype.Context = context;
                                    archetype.UsedFrameNumber = usedFrame;

                                    UnusedArchetypes.Add(archetype);
                                }
                            }
                            #endregion
                        }
                        else if (evt.Action == RscEvent.ActionType.UNREQUEST && lastStatus == Streamable.Status.LOADED)
                        {
                            // An UNREQUEST while loaded records the context that a later double
                            // load reports as its UnloadContext.
                            lastUnloadContext = evt.Context;
                        }
                        else if (changeType == Streamable.Status.NOTLOADED)
                        {
                            // Only an unload from LOADED or LOADING counts, so a NOTLOADED change
                            // from another status is ignored here.
                            if (lastStatus == Streamable.Status.LOADED || lastStatus == Streamable.Status.LOADING)
                            {
                                unloadedFrame = evt.FrameNumber;

                                #region Churn
                                // churn
                                if (loadedFrame != -1)
                                {
                                    // A load undone in under 100 frames is a churn. Example:
                                    // loaded at 500 and unloaded at 530 gives span 30, bucket 3 of
                                    // ChurnFrameRanges and ChurnFrameCount slot 30.
                                    int timeSpan = evt.FrameNumber - loadedFrame;
                                    if (timeSpan < 100)
                                    {
                                        Churn churn = new Churn();
                                        churn.Streamable = streamable;
                                        churn.LoadFrame = loadedFrame;
                                        churn.UnloadFrame = evt.FrameNumber;
                                        churn.LoadContext = "";
                                        churn.UnloadContext = "";

                                        // Walks back to the nearest REQUEST for LoadContext; each
                                        // UNREQUEST passed overwrites UnloadContext, so it ends as
                                        // the one nearest that REQUEST. Example: REQUEST a,
                                        // UNREQUEST b, UNREQUEST c, unload gives LoadContext a and
                                        // UnloadContext b.
                                        for (int j2 = j - 1; j2 >= 0; j2--)
                                        {
                                            RscEvent evt2 = streamable.Events[j2];
                                            if (evt2.Action == RscEvent.ActionType.REQUEST)
                                            {
                                                churn.LoadContext = evt2.Context;
                                                break;
                                            }
                                            else if (evt2.Action == RscEvent.ActionType.UNREQUEST)
                                            {
                                                churn.UnloadContext = evt2.Context;
                                            }
                                        }

                                        int timeSpanBucketIndex = GetFrameRangeIndex(ChurnFrameRanges, timeSpan);
                                        ChurnFrameCount[Math.Min(timeSpan, ChurnFrameCount.Length)]++;
                                        // The LOD type at the load frame picks the row; -1 skips
                                        // the table but the churn is still listed.
                                        int lodTypeId = streamable.IdentityHistory.GetStateAt(loadedFrame).LodTypeId;
                                        if (lodTypeId != -1)
                                        {
                                            ChurnByLod[lodTypeId, timeSpanBucketIndex]++;
                                        }
                                        Churns.Add(churn);
                                    }
                                    // The load frame is cleared even when the span is 100 or more,
                                    // so each load pairs with at most one unload.
                                    loadedFrame = -1;
                                }
                                #endregion
                            }
                        }

                        // INVALID means the event changes no status, so lastStatus keeps the
                        // previous value.
                        if (changeType != Streamable.Status.INVALID)
                        {
                            lastStatus = changeType;
                        }
                    }
                }
            }

            #region Avg Request to Loaded Time
            // With no loads in range the mean is 0 instead of a division by zero.
            if (requestCount > 0)
            {
                AvgReqToLoaded[0] = (float)totalRequestWaitTime / requestCount;
            }
            else { AvgReqToLoaded[0] = 0f; }
            #endregion
            #endregion


            #region Bad Lod Frame Count & MapData

            Array.Clear(BadLodFrameCount, 0, BadLodFrameCount.Length);
            Array.Clear(BadLodByLod, 0, BadLodByLod.Length);

            // Dependencies in this module are treated as map data for each bad-LOD run.
            Module mapDataModule = Scene.GetModule(Scene.MapDataModuleIndex);

            Console.WriteLine("Creating MapData dependency table...");

            foreach (BadLod badLod in BadLods)
            {
                Streamable streamable = badLod.Streamable;

                // When the lookup returns -1, the run's first frame stands in as the resident
                // frame.
                int residentFrame = streamable.GetFrameBecameOrWillBeResident(badLod.FirstFrame);

                if (residentFrame == -1)
                    residentFrame = badLod.FirstFrame;

                Streamable.Identity entityIdentity = streamable.IdentityHistory.GetStateAt(badLod.FirstFrame);
                Streamable closestMapData = null;
                int lastFrame = 0;
                // Picks the map-data dependency with the largest GetFrameBecameOrWasResident
                // result. A -1 result replaces the current pick and a later result above -1
                // replaces it again, so dependency order matters: results 30, 50 pick 50; 30, -1
                // pick -1; -1, 30 pick 30.
                foreach (Streamable dependency in entityIdentity.Dependencies)
                {
                    if (dependency.Module == mapDataModule)
                    {
                        int newLastFrame = dependency.GetFrameBecameOrWasResident(residentFrame);
                        if (newLastFrame > lastFrame || newLastFrame == -1)
                        {
                            lastFrame = newLastFrame;
                            closestMapData = dependency;
                        }
                    }
                }

                badLod.LastMapDataFrameNumber = lastFrame;
                badLod.LastResidentMapData = closestMapData;
                badLod.FirstRequest = streamable.GetFirstRequestBefore(badLod.FirstFrame);

                // The span counts frames after the first, so a one-frame run is 0; it is capped at
                // 127 for the histogram and the capped value also picks the range bucket.
                int badLodSpan = badLod.LastFrame - badLod.FirstFrame;
                badLodSpan = Math.Min(badLodSpan, BadLodFrameCount.Length - 1);
                BadLodFrameCount[badLodSpan]++;
                int entityLodTypeId = streamable.IdentityHistory.GetStateAt(badLod.FirstFrame).LodTypeId;

                // Runs whose streamable has LOD type -1 enter the histogram but not the per-LOD
                // table.
                if (entityLodTypeId != -1)
                {
                    int spanIndex = GetFrameRangeIndex(BadLodFrameRanges, badLodSpan);
                    BadLodByLod[entityLodTypeId, spanIndex]++;
                }
            }

            Console.WriteLine("Done.");

            #endregion
        }

        public int[] RequestByModule = new int[128];

        /// <summary>
        /// Iterates LodTypes.Values in the same order as CreateLodResultList, which keeps header
        /// and value rows aligned.
        /// </summary>
        private void CreateLodHeaderList(string prefix, List<string> result)
        {
            foreach (LodType lod in Scene.LodTypes.Values)
            {
                result.Add(string.Format("{0} - {1}", prefix, lod));
            }
        }

        /// <summary>
        /// Reads data at each LOD type id, so the array must be at least as long as the largest id
        /// plus one.
        /// </summary>
        private void CreateLodResultList(List<string> result, int[] data)
        {
            foreach (LodType lod in Scene.LodTypes.Values)
            {
                result.Add(string.Format("{0}", data[lod.LodTypeId]));
            }
        }

        /// <summary>
        /// Null module slots are skipped here and in both module result lists, so all three emit
        /// the same count in the same order.
        /// </summary>
        private void CreateModuleHeaderList(string prefix, List<string> result)
        {
            for (int i = 0; i < Scene.maxModuleIndex; ++i)
            {
                Module module = Scene.GetModule(i);
                if (module != null)
                    result.Add(string.Format("{0} - {1}", prefix, module.Name));
            }
        }

        private void CreateModuleResultList(List<string> result, int[] data)
        {
            for (int i = 0; i < Scene.maxModuleIndex; ++i)
            {
                Module module = Scene.GetModule(i);
                if (module != null)
                    result.Add(string.Format("{0}", data[module.Index]));
            }
        }

        /// <summary>
        /// Per-frame average with two decimals; frameCountf is the inclusive frame count.
        /// </summary>
        private void CreateModuleAverageResultList(List<string> result, int[] data, float frameCountf)
        {
            for (int i = 0; i < Scene.maxModuleIndex; ++i)
            {
                Module module = Scene.GetModule(i);
                if (module != null)
                    result.Add(string.Format("{0:F2}", data[module.Index] / frameCountf));
            }
        }


        /// <summary>
        /// All but the last range read "&lt;N frames"; the last reads "N+ frames" using its own
        /// FrameCount.
        /// </summary>
        private void CreateFrameRangeLodHeaderList(string prefix, FrameRange[] frameRanges, List<string> result)
        {
            foreach (LodType lod in Scene.LodTypes.Values)
            {
                int count = frameRanges.Length;
                for (int i = 0; i < count - 1; ++i)
                    result.Add(string.Format("{0} - {1} {2} (<{3} frames)", prefix, lod, frameRanges[i].Name, frameRanges[i].FrameCount));
                result.Add(string.Format("{0} - {1} {2} ({3}+ frames)", prefix, lod, frameRanges[count - 1].Name, frameRanges[count - 1].FrameCount));

            }
        }

        /// <summary>
        /// Emits every bucket of every LOD type, the same count and order the matching header list
        /// adds.
        /// </summary>
        private void CreateFrameRangeLodResultList(FrameRange[] frameRanges, List<string> result, int[,] data)
        {
            foreach (LodType lodType in Scene.LodTypes.Values)
            {
                int lodIndex = lodType.LodTypeId;
                int count = frameRanges.Length;
                for (int i = 0; i < count; ++i)
                    result.Add(string.Format("{0}", data[lodIndex, i]));

            }
        }

        /// <summary>
        /// Must follow Analyze; the nth entry here belongs to the nth entry of CreateHeaderColumn,
        /// so any addition needs a matching header at the same position.
        /// </summary>
        public string[] CreateCsvColumn()
        {
            List<string> column = new List<string>();

            column.Add(TestName); //test
            column.Add(string.Format("{0} - {1}", FirstFrame, LastFrame)); // frame range
            // Computed in float so per-frame averages are not truncated; the range 100..199 gives
            // 100 frames, and 250 requests then show as 2.50.
            float frameCountf = ((float)LastFrame) - ((float)FirstFrame) + 1;
            float secondCountf = WallclockEnd - WallclockStart;
            column.Add(string.Format("{0:F2}", secondCountf)); // seconds

            column.Add(string.Format("{0}", MissingLod)); // total missing entities
            column.Add(string.Format("{0:F}", MissingLod / frameCountf)); // missing entities per frame
            CreateLodResultList(column, MissingLodByLod);
            column.Add(string.Format("{0}", RequestCount)); // requests
            column.Add(string.Format("{0:F2}", RequestCount / frameCountf)); // requests per frame
            column.Add(string.Format("{0:F}", AvgReqToLoaded[0])); // Avg req-to-load

            // Slot 0 is the all-devices total, and slot i is device i - 1. Missing devices and
            // modules are skipped here and in the header alike, which keeps the rows aligned.
            for (int i = 0; i <= Scene.maxDeviceIndex; ++i)
            {
                // Device slot i maps to device i - 1, matching the second index of the stream-time
                // tables.
                if (i == 0 || Scene.GetDevice(i - 1) != null)
                {
                    column.Add(string.Format("{0:F}", IdleTime[i]));
                    // LOD stream times go in order of index 0 to Count - 1, the same order the
                    // header names them by LodTypes[j].
                    for (int j = 0; j < Scene.LodTypes.Count; ++j)
                        column.Add(string.Format("{0:F}", StreamTimePerLod[j, i]));
                    for (int j = 0; j < Scene.maxModuleIndex; ++j)
                        if (Scene.GetModule(j) != null)
                            column.Add(string.Format("{0:F}", StreamTimePerModule[j, i]));
                }
            }

            // Totals and per-frame rates for churns, double loads and unused archetypes, in the
            // order of their headers.
            column.Add(string.Format("{0}", Churns.Count));
            column.Add(string.Format("{0}", Churns.Count / frameCountf));

            column.Add(string.Format("{0}", DoubleLoads.Count));
            column.Add(string.Format("{0}", DoubleLoads.Count / frameCountf));

            column.Add(string.Format("{0}", UnusedArchetypes.Count));
            column.Add(string.Format("{0:F}", UnusedArchetypes.Count / frameCountf));

            CreateModuleResultList(column, RequestByModule);
            CreateModuleAverageResultList(column, RequestByModule, frameCountf);
            column.Add(string.Format("{0}", DoomedRequestCount));
            column.Add(string.Format("{0:F2}", DoomedRequestCount / frameCountf));
            column.Add(string.Format("{0:F}", DeletedScores.Average));
            column.Add(string.Format("{0:F}", DeletedScores.Peak));
            // The count is stored as float in NumberOverview and is shown as a whole number.
            column.Add(string.Format("{0}", (int)DeletedScores.Count));
            column.Add(string.Format("{0}", GarbageCollected));

            // Range tables go in the order churn, double load, bad LOD, which must match the
            // header's order.
            CreateFrameRangeLodResultList(ChurnFrameRanges, column, this.ChurnByLod);
            CreateFrameRangeLodResultList(DoubleLoadFrameRanges, column, this.DoubleLoadByLod);
            CreateFrameRangeLodResultList(BadLodFrameRanges, column, this.BadLodByLod);

            return column.ToArray();
        }

        /// <summary>
        /// Needs only Scene to be set, since it reads device, module and LOD type names but no
        /// results.
        /// </summary>
        public string[] CreateHeaderColumn()
        {
            List<string> column = new List<string>();
            column.Add("Test");
            column.Add("Frame Range");
            column.Add("Seconds");
            column.Add("Total Missing Entities");
            column.Add("Missing Entities (Avg per frame)");
            CreateLodHeaderList("Missing Entities", column);
            column.Add("Total Requests");
            column.Add("Requests (Avg per frame)");
            column.Add("Avg req-to-load");

            for (int i = 0; i <= Scene.maxDeviceIndex; ++i)
            {
                if (i == 0 || Scene.GetDevice(i - 1) != null)
                {
                    // Slot 0 is named "All devices" and later slots take the present device's
                    // name.
                    string deviceName = (i == 0) ? "All devices" : Scene.GetDevice(i - 1).Name;
                    column.Add(string.Format("{0} Idle Time", deviceName));
                    for (int j = 0; j < Scene.LodTypes.Count; ++j)
                        column.Add(string.Format("{0} {1} Stream Time", deviceName, Scene.LodTypes[j].Name));
                    for (int j = 0; j < Scene.maxModuleIndex; ++j)
                        if (Scene.GetModule(j) != null)
                            column.Add(string.Format("{0} {1} Stream Time", deviceName, Scene.GetModule(j).Name));
                }
            }

            column.Add("Total Churns");
            column.Add("Churns (Avg per frame)");
            column.Add("Total Double Loads");
            column.Add("Double Loads (Avg per frame)");
            column.Add("Total Unused Archetypes");
            column.Add("Unused Archetypes (Avg per frame)");
            CreateModuleHeaderList("Total Requests", column);
            CreateModuleHeaderList("Total Requests (Avg/frame)", column);
            column.Add("Total Doomed Requests");
            column.Add("Doomed Requests (Avg per frame)");

            column.Add("Average Deleted Scores");
            column.Add("Peak Deleted Scores");
            column.Add("Deleted Objects With Score");
            column.Add("Garbage Collected");

            // The bad-LOD range table is labelled "Missing Entities", matching the last value
            // table of CreateCsvColumn.
            CreateFrameRangeLodHeaderList("Churn", ChurnFrameRanges, column);
            CreateFrameRangeLodHeaderList("Double Load", DoubleLoadFrameRanges, column);
            CreateFrameRangeLodHeaderList("Missing Entities", BadLodFrameRanges, column);

            return column.ToArray();
        }
    }

}
