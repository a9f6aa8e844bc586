using System;
using System.Collections.Generic;

namespace StreamingVisualize.Model {
    /// <summary>
    /// A storage device's event log, the requests still open on it, and its per-frame streaming
    /// state.
    /// </summary>
    public class Device: IVersionedSerializable {
        public List<DeviceEvent> DeviceEvents = new List<DeviceEvent>();
        public Dictionary<int, Streamable> OpenRequests = new Dictionary<int, Streamable>();
        public Dictionary<int, int> FrameToRow = new Dictionary<int, int>();
        public PerFrameState<DeviceStreamingState> StreamingState = new PerFrameState<DeviceStreamingState>();

        public string Name { get; set; }
        /// <summary>
        /// Call at the start of a frame, before that frame's events are added. With 5 events
        /// logged, the new frame maps to row 4.
        /// </summary>
        public void MarkFrame(int frameNumber) {
            int pos = DeviceEvents.Count;

            // Point to last event on the previous frame
            if (pos > 0) {
                pos--;
            }
            
            FrameToRow[frameNumber] = pos;
        }

        /// <summary>
        /// Assumes events are sorted by frame. Skipped frames are filled in too: events on frames 0
        /// and 3 map frames 0 to 2 to row 0 and frame 3 to row 1.
        /// </summary>
        private void RecreateFrameToRow() {
            int lastFrame = -1;
            for (int i = 0; i < DeviceEvents.Count; i++) {
                int frame = DeviceEvents[i].Frame;
                if (frame != lastFrame) {
                    for (int j = lastFrame + 1; j <= frame; j++) {
                        FrameToRow[j] = (j < frame && i > 0) ? i - 1 : i;
                    }
                    lastFrame = frame;
                }
            }
        }

        /// <summary>
        /// Steps back one event when the first match is past firstFrame, so the time starts at the
        /// last event before the gap. Returns Single.MaxValue when no event qualifies.
        /// </summary>
        public float GetEarliestWallclockTime(int firstFrame) {
            for (int i = 0; i < DeviceEvents.Count; i++) {
                if (DeviceEvents[i].Frame >= firstFrame) {
                    if (i > 0 && DeviceEvents[i].Frame > firstFrame) {
                        i--;
                    }
                    return DeviceEvents[i].Time;
                }
            }
            return Single.MaxValue;
        }

        /// <summary>
        /// Returns the time of the last event at or before lastFrame, or 0 when the list is empty.
        /// </summary>
        public float GetLatestWallclockTime(int lastFrame) {
            for (int i = 1; i < DeviceEvents.Count; i++) {
                if (DeviceEvents[i].Frame > lastFrame) {
                    return DeviceEvents[i-1].Time;
                }
            }
            if (DeviceEvents.Count > 0) {
                return DeviceEvents[DeviceEvents.Count - 1].Time;
            }
            return 0.0f;
        }

        public void Serialize(VersionedWriter writer) {
            writer.Write(Name);
            writer.Write(DeviceEvents);
            writer.Write(StreamingState);
        }

        /// <summary>
        /// Version 1 files have no streaming state. FrameToRow is rebuilt from the events because
        /// it is not stored in the file.
        /// </summary>
        public void Deserialize(VersionedReader reader, int version) {
            Name = reader.ReadString();
            reader.ReadList(DeviceEvents);

            if (version > 1) {
                reader.ReadPerFrameState(StreamingState);
            }

            RecreateFrameToRow();
        }

        /// <summary>
        /// Asks for the writable state only when some queued or streaming entry has finished. The
        /// purge itself is done by GetStateForWriting.
        /// </summary>
        public void PurgeFinishedEvents(Scene scene)
        {
            bool purgeNeeded = false;
            DeviceStreamingState state = StreamingState.PresentState;
            foreach (DeviceStreamingState.StreamableEntry entry in state.Queued) {
                if (entry.Finished) {
                    purgeNeeded = true;
                    break;
                }
            }
            if (!purgeNeeded) {
                foreach (DeviceStreamingState.StreamableEntry entry in state.Streaming) {
                    if (entry.Finished) {
                        purgeNeeded = true;
                        break;
                    }
                }
            }
            if (purgeNeeded) {
                StreamingState.GetStateForWriting(scene);
            }
        }
    }

    public class DeviceEvent: IVersionedSerializable {
        public int Frame { get; set; }
        public float Time { get; set; }
        public int LSN { get; set; }
        public int Size { get; set; }
        public int Handle { get; set; }
        public ActionType Action { get; set; }
        public Streamable Streamable { get; set; }
        public string Marker { get; set; }

        /// <summary>
        /// An empty Marker keeps Write(string) from receiving null, and it is also the value for
        /// files older than version 33.
        /// </summary>
        public DeviceEvent() {
            Marker = "";
        }

        /// <summary>
        /// The field order here must match Deserialize: Size and Handle come after the streamable
        /// reference.
        /// </summary>
        public void Serialize(VersionedWriter writer) {
            writer.Write(Frame);
            writer.Write(Time);
            writer.Write(LSN);
            writer.Write((byte)Action);
            writer.WriteStreamableRef(Streamable);
            writer.Write(Size);
            writer.Write(Handle);
            writer.Write(Marker);
        }

        public void Deserialize(VersionedReader reader, int version) {
            Frame = reader.ReadInt();
            Time = reader.ReadFloat();
            LSN = reader.ReadInt();
            // Stored as one byte, so ActionType must stay under 256 values, and reordering the
            // enum changes what existing files mean.
            Action = (ActionType)reader.ReadByte();
            Streamable = reader.ReadStreamableRef();
            
            if (version > 3) {
                Size = reader.ReadInt();
            }

            if (version > 4) {
                Handle = reader.ReadInt();
            }

            // Markers had no presence at all until version 33:
            if (version >= 33) {
                Marker = reader.ReadString();
            }

            // The first READ event fills in the streamable's LSN only while it is still 0, so
            // later reads leave it unchanged.
            if (Action == ActionType.READ && Streamable != null && Streamable.LSN == 0)
            {
                Streamable.LSN = LSN;
            }
        }

        public enum ActionType {
            QUEUE,
            READ,
            OPEN,
            CLOSE,
            LOWREAD,
            LOWWRITE,
            LOWSEEK,
            LOWREADEND,
            DECOMPRESS,
            DECOMPRESSEND,
            IDLE,
            MARKER
        };

        public enum LayerType {
            PHYSICAL,
            STREAMER,
            MAIN,
            META
        };

        /// <summary>
        /// Actions with no case of their own fall back to META.
        /// </summary>
        public LayerType Layer {
            get {
                switch (Action) {
                    case ActionType.QUEUE: return LayerType.MAIN;
                    case ActionType.READ: return LayerType.STREAMER;
                    case ActionType.MARKER: return LayerType.MAIN;
                    case ActionType.OPEN: return LayerType.PHYSICAL;
                    case ActionType.CLOSE: return LayerType.PHYSICAL;
                    case ActionType.LOWREAD: return LayerType.PHYSICAL;
                    case ActionType.LOWWRITE: return LayerType.PHYSICAL;
                    case ActionType.LOWSEEK: return LayerType.PHYSICAL;
                    case ActionType.LOWREADEND: return LayerType.PHYSICAL;
                    case ActionType.DECOMPRESS: return LayerType.STREAMER;
                    case ActionType.DECOMPRESSEND: return LayerType.STREAMER;
                    case ActionType.IDLE: return LayerType.META;
                    default: return LayerType.META;
                }
            }
        }
    }

    public class Request: IVersionedSerializable {

        /// <summary>
        /// Only lists the named request bits; FORCE_LOAD and the high bits have no label here.
        /// </summary>
        public static Dictionary<int, string> FlagTypes = new Dictionary<int, string>() {
            { DONTDELETE, "DONT DELETE" },
            { PRIORITY_LOAD, "PRIORITY" },
            { LOADSCENE, "LOADSCENE" },
            { MISSION_REQUIRED, "MISSION REQUIRED" },
            { CUTSCENE_REQUIRED, "CUTSCENE REQUIRED" },
            { INTERIOR_REQUIRED, "INTERIOR REQUIRED" },
            { ZONEDASSET_REQUIRED, "ZONEDASSET REQUIRED" }
        };

        public const int DONTDELETE = 1 << 0;
        public const int FORCE_LOAD = 1 << 1;
        public const int PRIORITY_LOAD = 1 << 2;
        public const int LOADSCENE = 1 << 3;
        public const int MISSION_REQUIRED = 1 << 4;
        public const int CUTSCENE_REQUIRED = 1 << 5;
        public const int INTERIOR_REQUIRED = 1 << 6;
        public const int ZONEDASSET_REQUIRED = 1 << 7;
        /// <summary>
        /// INTERIOR and DOOMED share bit 30 and both fall inside SV_FLAG_MASK.
        /// </summary>
        public const int INTERIOR = 1 << 30;
        public const int EXTERIOR = 1 << 29;

        public const int SV_FLAG_MASK = 0x7FFF0000;

        /// <summary>
        /// Short labels for the low eight request bits, in the same bit order as the constants
        /// above.
        /// </summary>
        public enum ShortReqFlags {
            DONT = 1,
            FORCE = 2,
            PRIO = 4,
            LOAD = 8,
            MISS = 16,
            CUT = 32,
            INT = 64,
            ZONE = 128
        }

        public const int DOOMED = 1 << 30;

        public int Frame { get; set; }
        public Streamable Streamable { get; set; }
        public int Flags { get; set; }
        public string Context { get; set; }
        public float Score { get; set; }

        public void Serialize(VersionedWriter writer) {
            writer.Write(Frame);
            writer.WriteStreamableRef(Streamable);
            writer.Write(Flags);
            writer.WriteStringRef(Context);
            writer.Write(Score);
        }

        public void Deserialize(VersionedReader reader, int version) {
            Frame = reader.ReadInt();
            Streamable = reader.ReadStreamableRef();
            Flags = reader.ReadInt();
            // Before version 26 the context was an inline string; it is added to the pool here so
            // later code can treat both layouts alike.
            if (version >= 26) {
                Context = reader.ReadStringRef();
            } else {
                Context = reader.ReadAndRegisterString();
            }
            Score = reader.ReadFloat();
        }

        /// <summary>
        /// Walks ShortReqFlags in value order and ignores the higher bits. For example, 5 gives
        /// "DONT PRIO " with a trailing space, and 0 gives an empty string.
        /// </summary>
        public static string CreateFlagString(int flags)
        {
            string outcome = "";

            foreach (ShortReqFlags k in Enum.GetValues(typeof(ShortReqFlags)))
            {
                if ((flags & Convert.ToInt32(k)) != 0)
                {
                    outcome += k.ToString() + " ";
                }
            }

            return outcome;
        }
    }
}
