/*
 * Holds one device event, which has a frame, time, LSN, size, handle, action, streamable and
 * marker text. It saves itself through the versioned writer and reads older formats according to
 * their version. It also maps each action to a layer.
 */
namespace StreamingVisualize.Model {
    public class DeviceEvent: IVersionedSerializable {
        public int Frame { get; set; }
        public float Time { get; set; }
        public int LSN { get; set; }
        public int Size { get; set; }
        public int Handle { get; set; }
        public ActionType Action { get; set; }
        public Streamable Streamable { get; set; }
        public string Marker { get; set; }

        public DeviceEvent() {
            // Starts empty, so events read from versions before 33, which have no marker, still
            // have a non-null Marker.
            Marker = "";
        }

        public void Serialize(VersionedWriter writer) {
            writer.Write(Frame);
            writer.Write(Time);
            writer.Write(LSN);
            // The action is stored as one byte; the enum has twelve values.
            writer.Write((byte)Action);
            // The write order differs from the property order, and Deserialize must read in
            // exactly this order.
            writer.WriteStreamableRef(Streamable);
            writer.Write(Size);
            writer.Write(Handle);
            writer.Write(Marker);
        }

        public void Deserialize(VersionedReader reader, int version) {
            Frame = reader.ReadInt();
            Time = reader.ReadFloat();
            LSN = reader.ReadInt();
            Action = (ActionType)reader.ReadByte();
            Streamable = reader.ReadStreamableRef();
            
            // Files below version 4 carry no size and files below version 5 no handle; both then
            // stay 0.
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

            // A READ event for a streamable whose LSN is still 0 gives the streamable this event's
            // LSN, so the first such event read sets it.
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
        /// QUEUE and MARKER map to MAIN. READ and the two DECOMPRESS actions map to STREAMER. OPEN,
        /// CLOSE and the four LOW actions map to PHYSICAL, and IDLE maps to META.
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
                    // Reached by byte values outside the enum, which casting a read byte can
                    // produce.
                    default: return LayerType.META;
                }
            }
        }
    }
}
