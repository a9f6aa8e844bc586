/*
 * Maps flag values to display names and saves them as a count followed by value and name pairs.
 */
using System.Collections.Generic;

namespace StreamingVisualize.Model
{
    public class NamedFlags
    {
        public Dictionary<int, string> Flags = new Dictionary<int, string>();

        public void Serialize(VersionedWriter writer)
        {
            writer.Write(Flags.Count);

            foreach (int flag in Flags.Keys)
            {
                writer.Write(flag);
                writer.Write(Flags[flag]);
            }
        }

        /// <summary>
        /// Entries are added with Dictionary.Add, so a value already present throws
        /// ArgumentException; RegisterFlag does the same, and GetFlag throws KeyNotFoundException
        /// for a value never registered.
        /// </summary>
        public void Deserialize(VersionedReader reader, int version)
        {
			int numFlags = reader.ReadInt();

			for (int i = 0; i < numFlags; ++i)
			{
				int	flagValue = reader.ReadInt();

				Flags.Add(flagValue, reader.ReadString());
			}
        }

        public void RegisterFlag(int flagValue, string flagName)
        {
            Flags.Add(flagValue, flagName);
        }

        public string GetFlag(int flagValue)
        {
            return Flags[flagValue];
        }
    }
}
