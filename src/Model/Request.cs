/*
 * Holds one streaming request for a streamable in a given frame: its bit flags, context text and
 * score. It also turns the request to and from the versioned binary format. The request flag
 * constants and ShortReqFlags share the same low bit values, so CreateFlagString can name any of
 * the low eight bits by a short name. Serialize and Deserialize must keep the same field order.
 */
using System;
using System.Collections.Generic;

namespace StreamingVisualize.Model {
    public class Request: IVersionedSerializable {

        /// <summary>
        /// Maps single flag bits to display names; each key is one of the constants below.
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
        public const int INTERIOR = 1 << 30;
        public const int EXTERIOR = 1 << 29;

        /// <summary>
        /// Covers bits 16 to 30, so it includes INTERIOR and EXTERIOR but none of the eight low
        /// request bits.
        /// </summary>
        public const int SV_FLAG_MASK = 0x7FFF0000;

        /// <summary>
        /// Each value equals the request constant of the same bit; for example, PRIO = 4 =
        /// PRIORITY_LOAD.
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
            // From version 26 on, Context is an int index into the string pool, which is the form
            // Serialize writes. Older data holds the text inline, and that text is added to the
            // pool as it is read.
            if (version >= 26) {
                Context = reader.ReadStringRef();
            } else {
                Context = reader.ReadAndRegisterString();
            }
            Score = reader.ReadFloat();
        }

        public static string CreateFlagString(int flags)
        {
            string outcome = "";

            // Enum.GetValues yields the values in ascending order, so flags 5 gives "DONT PRIO "
            // with a trailing space, and 0 gives "".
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
