using System;
using System.Text;
using System.Collections.Generic;

namespace StreamingVisualize.Model
{
    /**
     * This class implements a pool of strings. A string is an reference value type
     * and generally consumes more data than a basic type like int. GetOrCreateStringId returns a unique ID,
     * which always resolves to one object.
     */
    public class StringPool : IVersionedSerializable
    {
        /// <summary>
        /// A string's id is its index in this list. The map gives the reverse lookup, so both must
        /// always be updated together.
        /// </summary>
        private List<String> StringList = new List<String>();
        private Dictionary<String, int> StringHashMap = new Dictionary<String, int>();
        
        /// <summary>
        /// Returns the unique ID of a string. If the string has never been returned before, a
        /// new ID is created. If the string was already known, the existing ID is returned.
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public int GetOrCreateStringId(string text)
        {
            // Null is never pooled and always maps to -1.
            if (text == null)
                return -1;

            lock (this)
            {
                int result;

                if (!StringHashMap.TryGetValue(text, out result))
                {
                    StringList.Add(text);
                    // Ids are handed out in sequence starting at 0. For example, the third
                    // distinct string gets id 2.
                    result = StringList.Count-1;
                    StringHashMap.Add(text, result);
                }

                return result;
            }
        }

        public int GetStringId(string text)
        {
            if (text == null)
                return -1;

            lock (this)
            {
                // Throws KeyNotFoundException for a string that has not been pooled yet. Use
                // GetOrCreateStringId to add it.
                return StringHashMap[text];
            }
        }

        /// <summary>
        /// Returns the unique string instance for a string value. The returned instance
        /// is always the same for equal strings.
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public string GetString(string text)
        {
            if (text == null)
                return null;

            int id = GetOrCreateStringId(text);
            return StringList[id];
        }

        public string GetStringFromId(int id)
        {
            // -1 is the id returned for null, so it resolves back to null.
            if (id == -1)
                return null;
            else
                return StringList[id];
        }

		public void Serialize(VersionedWriter writer)
		{
			writer.Write(StringList.Count);

			for (int i = 0; i < StringList.Count; ++i)
			{
                byte[] stringData = System.Text.Encoding.UTF8.GetBytes(StringList[i]);

                // The length is stored in bytes of UTF-8, which can differ from the character
                // count.
                writer.Write((short)stringData.Length);
                writer.Write(stringData);
			}
		}

		public void Deserialize(VersionedReader reader, int version)
		{
			int count = reader.ReadInt();

			// This sets the capacity only. The loop below still adds every entry.
			StringList.Capacity = count;

			for (int i = 0; i < count; ++i)
			{
				int			length = reader.ReadShort();
                byte[]      stringData = new byte[length];

				reader.ReadBytes(stringData, length);

                string      value = Encoding.UTF8.GetString(stringData);
				StringList.Add(value);
				// Ids are restored as file positions, which matches how GetOrCreateStringId
				// assigned them. This assumes the pool is empty before loading.
				StringHashMap.Add(value, i);
			}
		}
    }
}
