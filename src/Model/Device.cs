/*
 * Device keeps an ordered list of timestamped events, each tagged with a frame number, plus a map
 * from frame number to a row in that list, so frame ranges can be turned into wall-clock times.
 * MarkFrame fills the map while events are recorded; after loading, Deserialize rebuilds it from
 * the event list because the map is never written out. The two wall-clock lookups scan the events
 * in order, so they rely on events being sorted by frame. Per-frame streaming state is serialized
 * next to the events, and PurgeFinishedEvents checks its present state for finished entries.
 */
using System;
using System.Collections.Generic;

namespace StreamingVisualize.Model {
    public class Device: IVersionedSerializable {
        public List<DeviceEvent> DeviceEvents = new List<DeviceEvent>();
        public Dictionary<int, Streamable> OpenRequests = new Dictionary<int, Streamable>();
        public Dictionary<int, int> FrameToRow = new Dictionary<int, int>();
        public PerFrameState<DeviceStreamingState> StreamingState = new PerFrameState<DeviceStreamingState>();

        public string Name { get; set; }
        /// <summary>
        /// Maps the frame to the index of the newest event recorded so far. With 5 events the frame
        /// maps to row 4; with none it maps to row 0.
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
        /// Frames skipped between two events map to the last event of the earlier frame, and the
        /// new frame maps to its own first event. For event frames [0,0,3], frame 0 maps to 0,
        /// frames 1 and 2 map to 1, and frame 3 maps to 2.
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
        /// Returns the time of the first event at or after the frame, stepping back one event when
        /// that event belongs to a later frame. Returns Single.MaxValue when no event qualifies.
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
        /// Returns the time of the event just before the first event past lastFrame, the last
        /// event's time if none is past it, or 0 when the list is empty.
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
        /// Fields must be read in the order Serialize writes them. Files of version 1 hold no
        /// streaming state.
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
        /// Scans Queued first and then Streaming, stopping at the first finished entry, and asks
        /// for writable state only when one is found.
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
}
