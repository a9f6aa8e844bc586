/*
 * VersionedReader reads the binary file format through a BinaryReader. ReadHeader checks the magic
 * value and stores the file version, which every Deserialize call made through Read, ReadList,
 * ReadIntDictionary, ReadSparseArray and ReadPerFrameState receives, so the header must be read
 * first. String, streamable, entity and module references are resolved through the Scene given to
 * the constructor; the constructor that takes only a BinaryReader leaves it unset. References to
 * streamables that are not loaded yet are queued and appended later by HandleDelayedRefs.
 */
using System;
using System.Collections.Generic;

namespace StreamingVisualize.Model {
    public class VersionedReader
    {
        private System.IO.BinaryReader Reader;
        private int Version;
        private Scene scene;
        private List<DelayedStrRef> DelayedRefs = new List<DelayedStrRef>();

        public VersionedReader(System.IO.BinaryReader reader)
        {
            this.Reader = reader;
        }

        public VersionedReader(Scene scene, System.IO.Stream stream)
        {
            this.scene = scene;
            this.Reader = new System.IO.BinaryReader(stream);
        }

        /// <summary>
        /// Files of version 6 and later count as compressed.
        /// </summary>
        public bool IsCompressed() {
            return this.Version > 5;
        }

        /// <summary>
        /// Only the stream changes; the stored version and the queued delayed references stay, so
        /// reading can go on across stream changes.
        /// </summary>
        public void SetStream(System.IO.Stream stream)
        {
            this.Reader = new System.IO.BinaryReader(stream);
        }

        public void Close()
        {
            this.Reader.Close();
        }

        /// <summary>
        /// Rejects negative counts and counts above 536870911 before any loop or allocation uses
        /// them, so a corrupted length fails early instead of running away.
        /// </summary>
        private void VerifyCount(int count)
        {
            if (count < 0 || count > 536870911)
            {
                throw new System.Exception("Count value seems invalid (" + count + ") - is the file corrupted?");
            }
        }

        public bool ReadHeader()
        {
            if (ReadInt() != VersionedWriter.MAGIC_HEADER)
            {
                throw new System.Exception("Bad file header - is this really a StreamingVisualize(TM) file?");
            }
            this.Version = ReadInt();
            // Accepts versions 1 through VersionedWriter.FILE_VERSION, so files newer than this
            // build are refused.
            if (this.Version < 1 || this.Version > VersionedWriter.FILE_VERSION)
            {
                throw new System.Exception("Unknown file version (" + this.Version + ") - you may need to update your StreamingVisualize(TM) client.");
            }
            return true;
        }

        public int ReadInt()
        {
            return this.Reader.ReadInt32();
        }

        /// <summary>
        /// Returns the number of bytes actually read, which can be less than size near the end of
        /// the stream.
        /// </summary>
        public int ReadBytes(byte[] result, int size)
        {
            return this.Reader.Read(result, 0, size);
        }

        public uint ReadUint()
        {
            return this.Reader.ReadUInt32();
        }

        public float ReadFloat()
        {
            return this.Reader.ReadSingle();
        }

        public short ReadShort()
        {
            return this.Reader.ReadInt16();
        }

        public byte ReadByte()
        {
            return this.Reader.ReadByte();
        }

        /// <summary>
        /// Any nonzero byte reads as true.
        /// </summary>
        public bool ReadBool()
        {
            return this.Reader.ReadByte() != 0;
        }

        public void Read<T>(T value) where T: IVersionedSerializable
        {
            value.Deserialize(this, this.Version);
        }

        /// <summary>
        /// The file stores an integer id, and the scene's string pool turns it back into the
        /// string.
        /// </summary>
        public string ReadStringRef()
        {
            int stringId = ReadInt();
            return scene.StringPool.GetStringFromId(stringId);
        }

        /// <summary>
        /// Clears the list first, so it holds only the items read. Each item is built with new T()
        /// and then fills itself.
        /// </summary>
        public void ReadList<T>(IList<T> value) where T : IVersionedSerializable, new()
        {
            int count = ReadInt();
            VerifyCount(count);
            value.Clear();
            for (int i = 0; i < count; i++)
            {
                T item = new T();
                item.Deserialize(this, Version);
                value.Add(item);
            }
        }

        /// <summary>
        /// Does not clear the dictionary; a key read twice keeps the last value.
        /// </summary>
        public void ReadIntDictionary<T>(Dictionary<int, T> value) where T: IVersionedSerializable, new() {
            int count = ReadInt();
            VerifyCount(count);
            for (int i = 0; i < count; i++) {
                int key = ReadInt();
                T newValue = new T();
                Read(newValue);
                value[key] = newValue;
            }
        }

        /// <summary>
        /// Format: capacity, count, then count pairs of offset and element. Slots that are not
        /// listed keep their current contents. A capacity of 10 for an array of length 8 is refused
        /// before any element is read.
        /// </summary>
        public void ReadSparseArray<T>(T[] value) where T : IVersionedSerializable, new()
	    {
            int capacity = ReadInt();
            VerifyCount(capacity);
            if (capacity > value.Length)
            {
                throw new System.Exception("Capacity of type " + value.GetType().FullName + " array is " + capacity + ", exceeds " + value.Length);
            }
		    int count = ReadInt();
            VerifyCount(count);
            for (int i = 0; i < count; i++)
		    {
			    int offset = ReadInt();
                if (offset < 0 || offset >= capacity)
                {
                    throw new System.Exception("Invalid index in sparse array - " + offset + " out of " + capacity + ", at " + i);
                }
			    T newElement = new T();
                newElement.Deserialize(this, Version);
			    value[offset] = newElement;
		    }
	    }

        public Vector ReadVector()
        {
            return new Vector { X = ReadFloat(), Y = ReadFloat(), Z = ReadFloat() };
        }

        public Vector16 ReadVector16()
        {
            return new Vector16 { iX = ReadShort(), iY = ReadShort(), iZ = ReadShort() };
        }

        public Box ReadBox()
        {
            return new Box { BoxMin = ReadVector(), BoxMax = ReadVector() };
        }

        public Box16 ReadBox16()
        {
            return new Box16 { BoxMin = ReadVector16(), BoxMax = ReadVector16() };
        }

        /// <summary>
        /// -1 means no reference and adds nothing. Other negative values index the scene's dummy
        /// fixup array at -2 - index, so -2 gives slot 0 and -3 gives slot 1.
        /// </summary>
        public void AddStreamableRefNowOrLater(IList<Streamable> StrList)
        {
            int index = ReadInt();
            if (index != -1)
            {
                if (index < 0) {
                    StrList.Add(scene.DummyStreamableFixupArray[-2 - index]);
                } else {
                    // A streamable that is found is added at once and keeps its place in the list.
                    Streamable streamable = scene.GetStreamableByIndex(index);
                    if (streamable != null) {
                        StrList.Add(streamable);
                    } else {
                        // If we refer to a streamable that hasn't been loaded; delay looking it up until after we've read all remaining streamables.
                        DelayedStrRef delayed = new DelayedStrRef();
                        delayed.Index = index;
                        delayed.List = StrList;
                        DelayedRefs.Add(delayed);
                    }
                }
            }
        }

        /// <summary>
        /// Delayed items are appended after everything already in their list, so their final
        /// position can differ from their position in the file. GetOrCreateStreamableByIndex is
        /// used here, so each delayed index gets an entry.
        /// </summary>
        public void HandleDelayedRefs()
        {
            foreach (DelayedStrRef delayed in DelayedRefs) {
                delayed.List.Add(scene.GetOrCreateStreamableByIndex(delayed.Index));
            }
            DelayedRefs.Clear();
        }

        /// <summary>
        /// Uses the same encoding as AddStreamableRefNowOrLater but creates the streamable at once,
        /// so nothing is delayed.
        /// </summary>
        public Streamable ReadStreamableRef()
        {
            int index = ReadInt();
            if (index == -1) {
                return null;
            }
            if (index < 0) {
                return scene.DummyStreamableFixupArray[-2 - index];
            }
            return scene.GetOrCreateStreamableByIndex(index);
        }

        /// <summary>
        /// Both -1 and 0 mean no entity; other indices are looked up in the current frame's entity
        /// map.
        /// </summary>
        public Entity ReadEntityRef()
        {
            int index = ReadInt();
            if (index == -1 || index == 0) {
                return null;
            }
            return scene.CurrentFrame.EntityMap[index];
        }

        public void ReadPerFrameState<T>(PerFrameState<T> state) where T: class, IFrameState, ICloneable, IComparable<T>, IVersionedSerializable, new()
        {
            state.Deserialize(this, Version);
        }

        /// <summary>
        /// Module indices are stored as 16-bit values and widened here, so -1 still reads as no
        /// module.
        /// </summary>
        public Module ReadModuleRef()
        {
            int index = ReadShort();
            if (index == -1) {
                return null;
            }
            return scene.GetModule(index);
        }

        /// <summary>
        /// Reads a length-prefixed string in BinaryReader's format.
        /// </summary>
        public string ReadString()
        {
            return this.Reader.ReadString();
        }

        /// <summary>
        /// Passes the string read through the scene's string pool before returning it.
        /// </summary>
        public string ReadAndRegisterString()
        {
            return scene.StringPool.GetString(this.Reader.ReadString());
        }

        /// <summary>
        /// Any value other than the writer's checkpoint marker means the stream is out of step, and
        /// reading stops with an exception.
        /// </summary>
        public void VerifyCheckpoint()
        {
            if (ReadInt() != VersionedWriter.MAGIC_CHECKPOINT)
            {
                throw new System.Exception("Checkpoint verification failed - is the file corrupted?");
            }
        }

        /// <summary>
        /// Holds the list waiting for a streamable and the index to resolve once all streamables
        /// are loaded.
        /// </summary>
        public class DelayedStrRef
        {
            public IList<Streamable> List;
            public int Index;
        }
    }
}
