using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using StreamingVisualize.Algorithm;


namespace StreamingVisualize.Model
{
    /// <summary>
    /// Filters streamables by module and by case-insensitive regular expressions on the current
    /// name. After changing the two pattern fields, call Update(), because matching uses only the
    /// compiled regexes.
    /// </summary>
    public class Filter
    {
		#region Filter properties
		/// <summary>
		/// This is a regular expression, not a plain substring. Regex metacharacters are
		/// interpreted.
		/// </summary>
		public string	ResourceNamePattern;
		public string	ResourceNameExcludePattern;
		private Regex   InclusionRegex;
		private Regex   ExclusionRegex;
		public Module Module
		{
			get;
			set;
		}
		#endregion

		/// <summary>
		/// A name is filtered out when an inclusion pattern exists and doesn't match, or when an
		/// exclusion pattern matches. With no patterns compiled, nothing is filtered out.
		/// </summary>
		public bool IsNameFilteredOut (string name)
		{
			// inclusion
			if (InclusionRegex != null && !InclusionRegex.IsMatch(name))
				return true;

			// exclusion
			if (ExclusionRegex != null && ExclusionRegex.IsMatch(name))
				return true;

			return false;
		}

		public bool IsFilteredOut(Streamable streamable)
		{
			// Modules are compared by reference, so an equal but distinct Module instance counts
			// as a different module.
			if (Module != null && streamable.Module != Module)
				return true;

			string	name = streamable.CurrentName;

			if (IsNameFilteredOut(name))
				return true;

			return false;
		}

		/// <summary>
		/// Empty or null pattern strings clear the matching regex. An invalid pattern throws
		/// ArgumentException from the Regex constructor, and the regexes set before that call are
		/// kept.
		/// </summary>
		public void Update()
		{
			// inclusion regex
			if (ResourceNamePattern!=null && ResourceNamePattern.Length>0) 
				InclusionRegex	=	new Regex(ResourceNamePattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
			else
				InclusionRegex	=	null;

			// exclusion regex
			if (ResourceNameExcludePattern!=null && ResourceNameExcludePattern.Length>0)
				ExclusionRegex	=	new Regex(ResourceNameExcludePattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
			else
				ExclusionRegex	=	null; 
		}

		/// <summary>
		/// This checks for null only, so an empty pattern string still counts as active even though
		/// Update() compiles no regex for it.
		/// </summary>
		public bool IsActive() 
		{ 
			return Module != null || ResourceNamePattern != null || ResourceNameExcludePattern != null; 
		}
    }

	public class MapData : IVersionedSerializable
	{
		/// <summary>
		/// The entity set of one map cell at one frame, stored as per-frame history.
		/// </summary>
		public class Contents : IFrameState, ICloneable, IComparable<Contents>, IVersionedSerializable
		{
			#region IFrameState Members
			public int Frame { get; set; }
			#endregion

			public void Serialize(VersionedWriter writer)
			{
                int count = Entities.Count;
				writer.Write((short)count);

				for (int i = 0; i < count; ++i)
				{
					writer.WriteEntityRef(Entities[i]);
				}
			}

			/// <summary>
			/// Files before version 18 store a list in an older layout. It is read only to advance
			/// the stream and is then discarded, so those frames load with no entities.
			/// </summary>
			public void Deserialize(VersionedReader reader, int version)
			{
				if (version < 18)
				{   //--- old code path ---
					List<Entity> dummyList = new List<Entity>();
					reader.ReadList(dummyList);
				}
				else
				{
					int numEntries = reader.ReadShort();

					for (int i = 0; i < numEntries; ++i)
					{
						Entities.Add(reader.ReadEntityRef());
					}
				}
			}

			#region IFrameState Members
			public int GetFrameNumber()
			{
				return Frame;
			}

			public void SetFrameNumber(int frameNumber)
			{
				Frame = frameNumber;
			}
			#endregion

			/// <summary>
			/// The clone starts with an empty entity list and frame 0. Nothing is copied from this
			/// instance.
			/// </summary>
			public object Clone()
			{
				Contents	clone = new Contents();

				return clone;
			}

			/// <summary>
			/// This is an equality test, not an ordering: 0 means the same entity instances in the
			/// same order, and 1 means anything else. Entities are compared by reference.
			/// </summary>
			public int CompareTo(Contents o)
			{
				if (Entities.Count == o.Entities.Count)
				{
					for (int i = 0; i < Entities.Count; ++i)
					{
						if (Entities[i] != o.Entities[i])
							return 1;
					}

					return 0;
				}

				return 1;
			}

			public List<Entity> Entities = new List<Entity>();
		};

        public Box PhysicsBox { get; set; }
		public Box StreamingBox { get; set; }
		/// <summary>
		/// An id from a StringPool; compare with ParentStrIndex.
		/// </summary>
		public int strIndex { get; set; }
		public int ParentStrIndex { get; set; }

		public List<MapData>		Children = new List<MapData>();
		public PerFrameState<Contents>	History = new PerFrameState<Contents>();

		public MapData()
		{
			// -1 means no parent, which matches the id StringPool uses for null.
			ParentStrIndex = -1;
		}

		public float GetBoundingBoxSize()
		{
			return StreamingBox.GetSize();
		}

		/// <summary>
		/// The field order must match Deserialize. ParentStrIndex is written last so that readers
		/// older than version 42 can stop before it.
		/// </summary>
		public void Serialize(VersionedWriter writer)
		{
			writer.Write(PhysicsBox);
			writer.Write(StreamingBox);
            writer.Write(strIndex);
			History.Serialize(writer);
			writer.Write(ParentStrIndex);
		}

		public void Deserialize(VersionedReader reader, int version)
		{
            PhysicsBox = reader.ReadBox();
            StreamingBox = reader.ReadBox();
            strIndex = reader.ReadInt();
            reader.ReadPerFrameState(History);

			// ParentStrIndex is only stored from version 42 onward. Older files keep the -1 set by
			// the constructor.
			if (version >= 42)
				ParentStrIndex = reader.ReadInt();
		}
	}
    
    public class NamedFlags
    {
        public Dictionary<int, string> Flags = new Dictionary<int, string>();

        public void Serialize(VersionedWriter writer)
        {
            // Writes the count first, then a key and name pair for each flag. Deserialize reads
            // them back in the same order.
            writer.Write(Flags.Count);

            foreach (int flag in Flags.Keys)
            {
                writer.Write(flag);
                writer.Write(Flags[flag]);
            }
        }

        public void Deserialize(VersionedReader reader, int version)
        {
			int numFlags = reader.ReadInt();

			for (int i = 0; i < numFlags; ++i)
			{
				int	flagValue = reader.ReadInt();

				// Dictionary.Add throws if a file repeats a key, and also if this instance already
				// holds that key.
				Flags.Add(flagValue, reader.ReadString());
			}
        }

        public void RegisterFlag(int flagValue, string flagName)
        {
            // Registering the same value twice throws ArgumentException.
            Flags.Add(flagValue, flagName);
        }

        public string GetFlag(int flagValue)
        {
            // Throws KeyNotFoundException for a value that was never registered.
            return Flags[flagValue];
        }
    }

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

	/// <summary>
	/// A position stored as fixed-point shorts. Each component ranges from -8192 to about 8191.75
	/// meters, in steps of 0.25.
	/// </summary>
	public class Vector16
	{
		public short	iX, iY, iZ;

		public const float FACTOR = 4.0f; // 4 units = 1 meter. That's the precision of this vector.

		public static Vector16 Zero = new Vector16((short)0, (short)0, (short)0);

		public float X
		{
			get { return iX / FACTOR; }
			// The conversion to short truncates toward zero. For example, 1.3 becomes 5.2, then 5,
			// which reads back as 1.25. Values outside the short range do not keep their
			// magnitude.
			set { iX = (short)(value * FACTOR); }
		}

		public float Y
		{
			get { return iY / FACTOR; }
			set { iY = (short)(value * FACTOR); }
		}

		public float Z
		{
			get { return iZ / FACTOR; }
			set { iZ = (short)(value * FACTOR); }
		}

		public override string ToString()
		{
			return string.Format("{0:F2}, {1:F2}, {2:F2}", X, Y, Z);
		}

		public Vector16()
		{
		}

		public static float Unpack(short value)
		{
			return value / FACTOR;
		}

		public Vector16(Vector16 v)
		{
			iX = v.iX;
			iY = v.iY;
			iZ = v.iZ;
		}

		public Vector16(float x, float y, float z)
		{
			X = x;
			Y = y;
			Z = z;
		}


		public Vector16(short x, short y, short z)
		{
			iX = x;
			iY = y;
			iZ = z;
		}

		public Vector16 Add(Vector16 o)
		{
			// Integer addition on shorts is unchecked by default, so a sum past 32767 wraps to a
			// negative value rather than throwing.
			return new Vector16() {iX = (short)(iX+o.iX), iY=(short)(iY+o.iY), iZ=(short)(iZ+o.iZ) };
		}

		public Vector16 Sub(Vector16 o)
		{
			return new Vector16() { iX = (short)(iX - o.iX), iY = (short)(iY - o.iY), iZ = (short)(iZ - o.iZ) };
		}

		// scales to floating point numbers. The idea here is that numbers never get as big as to overflow the 16 bit
		public Vector16 Scale(float factor)
		{
			// Scaling goes through floats, so each result is truncated to the 0.25 grid again.
			return new Vector16() { X=X*factor, Y=Y*factor, Z=Z*factor};
		}

		public float GetHighestComponent()
		{
			return Math.Max(Math.Max(X, Y), Z);
		}

		public Vector16 Min(Vector16 o)
		{
			return new Vector16() { iX = Math.Min(iX, o.iX), iY = Math.Min(iY, o.iY), iZ = Math.Min(iZ, o.iZ) };
		}

		public Vector16 Max(Vector16 o)
		{
			return new Vector16() { iX = Math.Max(iX, o.iX), iY = Math.Max(iY, o.iY), iZ = Math.Max(iZ, o.iZ) };
		}
		
		/// <summary>
		/// Returns the distance between two vectors
		/// </summary>
		/// <param name="o"></param>
		/// <returns></returns>
		public float Dist(Vector16 o)
		{
			return (float)Math.Sqrt((X-o.X)*(X-o.X) + (Y-o.Y)*(Y-o.Y) + (Z-o.Z)*(Z-o.Z));
		}

		/// <summary>
		/// Compares our vector to another, and returns "1" if not equal
		/// </summary>
		/// <param name="s"></param>
		/// <returns></returns>
		public int CompareTo(Vector16 s)
		{
			// This only tests equality: 1 means different, 0 means equal. It is not an ordering.
			if (iX != s.iX || iY != s.iY || iZ != s.iZ)
				return 1;

			return 0;
		}

		public bool Equals(Vector16 s)
		{
			return (iX == s.iX && iY == s.iY && iZ == s.iZ);
		}
	}

    public class VisFlagsDef
    {
        public Dictionary<int, string> PhaseFlags = new Dictionary<int, string>();
        public Dictionary<int, string> OptionFlags = new Dictionary<int, string>();
        public int GbufFlag = 1;

        public string CreateString(int phaseFlags, int optionFlags)
        {
            // The flag names that are set are joined with a trailing space, in dictionary
            // enumeration order. Phase names come before option names.
            StringBuilder str = new StringBuilder(512);

            foreach (int i in PhaseFlags.Keys)
            {
                // A key with several bits matches when any one of them is set.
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
            // The count is stored as one byte, so only 0 to 255 entries round-trip.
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
        /// Used when the file carries no flag definitions, so that bit 1 still shows as visible.
        /// </summary>
        public void CreateCompatibilitySet()
        {
            PhaseFlags.Add(1, "(Visible)");
            GbufFlag = 1;
        }
    }
    
    /// <summary>
    /// Each member locks the inner list on its own. A sequence of calls, such as Count followed by
    /// an indexer, is not atomic.
    /// </summary>
    public class ConcurrentList<T> : IList<T>
    {
        private List<T> m_List;
        private Object m_Lock = new Object();

        public ConcurrentList() { m_List = new List<T>(); }
        public ConcurrentList(IEnumerable<T> enm) { m_List = new List<T>(enm); }
        public Int32 IndexOf(T item) { lock (m_Lock) { return m_List.IndexOf(item); } }
        public void Insert(Int32 index, T item) { lock (m_Lock) { m_List.Insert(index, item); } }
        public void RemoveAt(Int32 index) { lock (m_Lock) { m_List.RemoveAt(index); } }
        public T this[Int32 index] { get { lock (m_Lock) { return m_List[index]; } } set { lock (m_Lock) { m_List[index] = value; } } }
        public void Add(T item) { lock (m_Lock) { m_List.Add(item); } }
        public void Clear() { lock (m_Lock) { m_List.Clear(); } }
        public Boolean Contains(T item) { lock (m_Lock) { return m_List.Contains(item); } }
        public void CopyTo(T[] array, Int32 arrayIndex) { lock (m_Lock) { m_List.CopyTo(array, arrayIndex); } }
        public Int32 Count { get { lock (m_Lock) { return m_List.Count; } } }
        public Boolean IsReadOnly { get { lock (m_Lock) { return false; } } }
        public Boolean Remove(T item) { lock (m_Lock) { return m_List.Remove(item); } }
        public IEnumerator<T> GetEnumerator() { return new Enumerator(this); }

        IEnumerator IEnumerable.GetEnumerator() { return new Enumerator(this); }

        private class Enumerator : IEnumerator<T>
        {
            private ConcurrentList<T> m_Owner;
            private Int32 m_Index;
            private T m_Current;

            public Enumerator(ConcurrentList<T> lst) { m_Owner = lst; Reset(); }
            public T Current { get { return m_Current; } }
            public void Dispose() { m_Owner = null; Reset(); }
            Object IEnumerator.Current { get { return m_Current; } }

            /// <summary>
            /// The lock is held only for each step, not for the whole enumeration. Inserts or
            /// removals between steps can skip or repeat items, but never throw as List's own
            /// enumerator would.
            /// </summary>
            public Boolean MoveNext()
            {
                lock (m_Owner.m_Lock)
                {
                    m_Index++;

                    if (m_Index < m_Owner.m_List.Count)
                    {
                        m_Current = m_Owner.m_List[m_Index];
                        return true;
                    }
                    else
                    {
                        m_Current = default(T); return false;
                    }
                }
            }
            public void Reset() { m_Index = -1; m_Current = default(T); }
        }
    }

	/// <summary>
	/// Tracks which streamables are queued and which are streaming on a device during one frame.
	/// </summary>
	public class DeviceStreamingState : IFrameState, IVersionedSerializable, ICloneable, IComparable<DeviceStreamingState>
	{
		#region IFrameState Members

		public int FrameNumber { get; set; }

		#endregion

		public class StreamableEntry
		{
			public Streamable Streamable { get; set; }
			public bool Finished { get; set; }
			public bool Priority { get; set; }

			public int RequestedAtFrame { get; set; }
			public float RequestedAtTime { get; set; }
		}

		public List<StreamableEntry> Streaming = new List<StreamableEntry>();
		public List<StreamableEntry> Queued = new List<StreamableEntry>();

		/// <summary>
		/// Finished entries are dropped, so a cloned frame carries over only work that is still
		/// pending. The request frame and time are left at 0 in the copies.
		/// </summary>
		public List<StreamableEntry> CloneStreamableList(List<StreamableEntry> src)
		{
			List<StreamableEntry>    res = new List<StreamableEntry>();

			foreach (StreamableEntry se in src)
			{
				// skip finished ones
				if (se.Finished)
					continue;

				StreamableEntry	    clone = new StreamableEntry();

				clone.Streamable = se.Streamable;
				clone.Priority = se.Priority;
				clone.Finished = false;

				res.Add(clone);
			}

			return res;
		}

		#region IFrameState Members

		public int GetFrameNumber()
		{
			return FrameNumber;
		}

		public void SetFrameNumber(int frameNumber)
		{
			FrameNumber = frameNumber;
		}
		#endregion 

		/// <summary>
		/// An entry is found by streamable reference. Re-queuing the same streamable reuses its
		/// entry and keeps its first request frame and time.
		/// </summary>
		public void AddQueued(Streamable streamable, bool priority, int requestFrame, float requestTime)
		{
			StreamableEntry		e = Queued.Find((StreamableEntry	query) => query.Streamable == streamable);

			if (e != null)
			{
				e.Finished = false;	// in case the Finish message was sent e.g. by locked triangles even though really the stream wasn't there yet.
				// Priority can only be raised here, never cleared.
				e.Priority |= priority;
            }
			else
			{
				e = new StreamableEntry();

				e.Streamable = streamable;
				e.Finished = false;
				e.Priority = priority;
                e.RequestedAtFrame = requestFrame;
                e.RequestedAtTime = requestTime;

				Queued.Add(e);
			}
		}

		/// <summary>
		/// Moves a streamable from the queue into streaming. The entry is marked finished in Queued
		/// rather than removed, so it drops out on the next Clone.
		/// </summary>
		public void AddStreaming(Streamable streamable, bool priority, int requestFrame, float requestTime)
		{
            StreamableEntry e = Streaming.Find((StreamableEntry query) => query.Streamable == streamable);

			if (e != null)
			{
				e.Finished = false;	// in case the Finish message was sent e.g. by locked triangles even though really the stream wasn't there yet.

                // in case the streaming task was given a different priority while it is already active - do this before removing from the queue!
                e.Priority |= priority;
			}
			else
			{
				e = new StreamableEntry();

				e.Streamable = streamable;
				e.Finished = false;
                e.Priority = priority;
				e.RequestedAtFrame = requestFrame;
				e.RequestedAtTime = requestTime;

				Streaming.Add(e);
			}

			// Expects the streamable to be in Queued already. Find returns null otherwise, and the
			// next line would throw NullReferenceException.
			e = Queued.Find((StreamableEntry query) => query.Streamable == streamable);

			e.Finished = true;
		}

		/// <summary>
		/// Expects an existing Streaming entry for this streamable. Otherwise this throws
		/// NullReferenceException.
		/// </summary>
		public void FinishStreaming(Streamable streamable)
		{
            StreamableEntry e = Streaming.Find((StreamableEntry query) => query.Streamable == streamable);

            e.Finished = true;
		}

		public object Clone()
		{
			DeviceStreamingState	clone = new DeviceStreamingState();

			clone.Streaming = CloneStreamableList(Streaming);
			clone.Queued    = CloneStreamableList(Queued);
			clone.FrameNumber  = FrameNumber;

			return clone;
		}

		/// <summary>
		/// Only the Streaming list is compared, and only shallowly. Queued differences alone still
		/// count as equal. 1 means different, not greater.
		/// </summary>
		public int CompareTo(DeviceStreamingState o)
		{
			if (ListHelper.IsEqualShallow(Streaming, o.Streaming))
				return 0;

			return 1;
		}

		public void WriteStreamableList(VersionedWriter writer, List<StreamableEntry> list)
		{
			// The count is written as a short. The request frame and time are not stored, so they
			// read back as 0.
			writer.Write((short)list.Count);

			foreach (StreamableEntry se in list)
			{
				writer.WriteStreamableRef(se.Streamable);
				writer.Write(se.Finished);
				writer.Write(se.Priority);
			}
		}

		public void ReadStreamableList(VersionedReader reader, int version, List<StreamableEntry> list)
		{
			int count = reader.ReadShort();

			for (int i = 0; i < count; ++i)
			{
				StreamableEntry	se = new StreamableEntry();

				se.Streamable = reader.ReadStreamableRef();				
				se.Finished = reader.ReadBool();
				// Files of version 1 have no priority flag, and those entries load as not
				// prioritized.
				if (version > 1)
					se.Priority = reader.ReadBool();

				list.Add(se);
			}
		}

		public void Serialize(VersionedWriter writer)
		{
			// Queued is written before Streaming. Deserialize must read them in the same order.
			WriteStreamableList(writer, Queued);
			WriteStreamableList(writer, Streaming);
		}

		public void Deserialize(VersionedReader reader, int version)
		{
			ReadStreamableList(reader, version, Queued);
			ReadStreamableList(reader, version, Streaming);
		}
	}
}
