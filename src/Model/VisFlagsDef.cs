/*
 * Holds named bit masks for phase flags and option flags, and turns a pair of flag words into
 * readable text. CreateString checks each key of each dictionary against the matching word and
 * appends the names whose bits are set, phase names before option names. Serialize and Deserialize
 * handle both dictionaries and then GbufFlag, in the same order.
 */
using System.Text;
using System.Collections.Generic;

namespace StreamingVisualize.Model
{
    public class VisFlagsDef
    {
        public Dictionary<int, string> PhaseFlags = new Dictionary<int, string>();
        public Dictionary<int, string> OptionFlags = new Dictionary<int, string>();
        public int GbufFlag = 1;

        /// <summary>
        /// For example, with PhaseFlags {4: "Shadow"} and phaseFlags 6, bit 4 is set, so "Shadow "
        /// is appended. Each name is followed by a space.
        /// </summary>
        public string CreateString(int phaseFlags, int optionFlags)
        {
            StringBuilder str = new StringBuilder(512);

            foreach (int i in PhaseFlags.Keys)
            {
                if ((phaseFlags & i) != 0)
                {

                    str.Append(PhaseFlags[i]);
                    str.Append(' ');
                }
            }

            foreach (int i in OptionFlags.Keys)
            {
                if ((optionFlags & i) != 0)
                {
                    str.Append(OptionFlags[i]);
                    str.Append(' ');
                }
            }

            return str.ToString();
        }

        private void SerializeFlags(VersionedWriter writer, Dictionary<int, string> flags)
        {
            // The count is stored as a single byte, so only sets of up to 255 entries keep their
            // true count.
            writer.Write((byte)flags.Count);

            foreach (int i in flags.Keys)
            {
                writer.Write(i);
                writer.Write(flags[i]);
            }
        }

        private void DeserializeFlags(VersionedReader reader, Dictionary<int, string> flags)
        {
            int count = reader.ReadByte();

            for (int i = 0; i < count; ++i)
            {
                int key = reader.ReadInt();
                string val = reader.ReadString();

                // Adds to whatever is already present; a key that is already there makes
                // Dictionary.Add throw ArgumentException.
                flags.Add(key, val);
            }
        }

        public void Serialize(VersionedWriter writer)
        {
            SerializeFlags(writer, PhaseFlags);
            SerializeFlags(writer, OptionFlags);
            writer.Write(GbufFlag);
        }

        public void Deserialize(VersionedReader reader, int version)
        {
            DeserializeFlags(reader, PhaseFlags);
            DeserializeFlags(reader, OptionFlags);
            GbufFlag = reader.ReadInt();
        }

        /// <summary>
        /// Fills a minimal set: a single phase bit 1 named "(Visible)", with GbufFlag also 1.
        /// </summary>
        public void CreateCompatibilitySet()
        {
            PhaseFlags.Add(1, "(Visible)");
            GbufFlag = 1;
        }
    }
}
