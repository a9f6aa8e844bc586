/*
 * Writes the capture format through a BinaryWriter and adds to BytesWritten as each value goes
 * out. There is a Write overload for each kind of value. Streamables, entities, modules, pooled
 * strings and indexed objects are written as int or short indices instead of their contents, with
 * -1 for null. WriteStringRef looks the id up in scene.StringPool, so scene must be set, and every
 * non-null string it gets must already be pooled. WriteHeader puts the magic number and
 * FILE_VERSION at the start; WriteCheckpoint writes a marker value.
 */
using System;
using System.Collections.Generic;

namespace StreamingVisualize.Model {
    public class VersionedWriter
    {
        public const int MAGIC_HEADER = 1398036058;
        public const int MAGIC_CHECKPOINT = 168889505;
        public const int FILE_VERSION = 42;

        private System.IO.BinaryWriter Writer;
        /// <summary>
        /// A running total kept by the Write methods. It is advanced by fixed amounts per call, not
        /// read back from the stream.
        /// </summary>
        public long BytesWritten;
        /// <summary>
        /// Read only by WriteStringRef, which needs its StringPool.
        /// </summary>
        public Scene scene = null;

        public VersionedWriter(System.IO.BinaryWriter writer)
        {
            this.Writer = writer;
            this.BytesWritten = 0L;
        }

        public VersionedWriter(System.IO.Stream stream)
        {
            this.Writer = new System.IO.BinaryWriter(stream);
            this.BytesWritten += 1L;
        }

        /// <summary>
        /// Flushes the old writer so its buffered bytes reach the old stream before the switch. The
        /// old writer is not closed, so the old stream stays open.
        /// </summary>
        public void SetStream(System.IO.Stream stream)
        {
            if (this.Writer != null)
            {
                this.Writer.Flush();
            }
            this.Writer = new System.IO.BinaryWriter(stream);
            this.BytesWritten += 1L;
        }

        public void Close()
        {
            this.Writer.Close();
        }

        public void Write(int value)
        {
            this.Writer.Write(value);
            this.BytesWritten += 4L;
        }

        public void Write(byte[] bytes)
        {
            this.Writer.Write(bytes);
            this.BytesWritten += bytes.Length;
        }

        public void Write(uint value)
        {
            this.Writer.Write(value);
            this.BytesWritten += 4L;
        }

        public void Write(float value)
        {
            this.Writer.Write(value);
            this.BytesWritten += 4L;
        }

        public void Write(short value)
        {
            this.Writer.Write(value);
            this.BytesWritten += 2L;
        }

        public void Write(byte value)
        {
            this.Writer.Write(value);
            this.BytesWritten += 1L;
        }

        /// <summary>
        /// The bool is written as an explicit 1 or 0 byte.
        /// </summary>
        public void Write(bool value)
        {
            this.Writer.Write(value ? ((byte)1) : ((byte)0));
            this.BytesWritten += 1L;
        }

        /// <summary>
        /// Writes the string's pool index: null gives -1. A non-null string that was never pooled
        /// makes GetStringId's dictionary lookup throw KeyNotFoundException.
        /// </summary>
        public void WriteStringRef(string text)
        {
            Write(scene.StringPool.GetStringId(text));
        }

        public void Write(IVersionedSerializable value)
        {
            value.Serialize(this);
        }

        /// <summary>
        /// Writes the element count as an int, then lets each element serialize itself in list
        /// order.
        /// </summary>
        public void Write<T>(IList<T> value) where T : IVersionedSerializable
        {
            this.Writer.Write(value.Count);
            for (int i = 0; i < value.Count; i++)
            {
                value[i].Serialize(this);
            }
        }

        /// <summary>
        /// Each value is preceded by its int key, so the reader gets count, then key and value
        /// pairs.
        /// </summary>
        public void Write<T>(Dictionary<int, T> value) where T: IVersionedSerializable
        {
            this.Writer.Write(value.Count);
            foreach (KeyValuePair<int, T> pair in value) {
                this.Writer.Write(pair.Key);
                Write(pair.Value);
                this.BytesWritten += 4L;
            }
        }

        public void Write<T>(PerFrameState<T> state) where T: class, IFrameState, ICloneable, IComparable<T>, IVersionedSerializable, new()
        {
            state.Serialize(this);
        }

        /// <summary>
        /// Only the count and the values are written; the keys are not stored.
        /// </summary>
        public void WriteValuesOnly<U, T>(Dictionary<U, T> value) where T: IVersionedSerializable
        {
            this.Writer.Write(value.Count);
            this.BytesWritten += 4L;
            foreach(KeyValuePair<U, T> pair in value) {
                this.Write(pair.Value);
            }
        }

        /// <summary>
        /// Writes the object's int index from GetIndex in place of its contents.
        /// </summary>
        public void WriteRef(IReferenced value)
        {
            this.Writer.Write(value.GetIndex());
            this.BytesWritten += 4L;
        }

        /// <summary>
        /// The layout is total length, non-null count, then an index and element for each non-null
        /// slot. For example, [a, null, b] writes 3, 2, 0, a, 2, b, so the reader can rebuild the
        /// gaps.
        /// </summary>
        public void WriteSparseArray<T>(T[] value) where T : IVersionedSerializable
	    {
            this.Writer.Write(value.Length);
            this.BytesWritten += 4L;
		    int count = 0;
            for (int i = 0; i < value.Length; i++)
		    {
			    if (value[i] != null) {
                    count++;
                }
            }
		    this.Writer.Write(count);
            this.BytesWritten += 4L;
            for (int j = 0; j < value.Length; j++)
		    {
			    if (value[j] != null) {
				    this.Writer.Write(j);
                    this.BytesWritten += 4L;
				    value[j].Serialize(this);
			    }
		    }
	    }

        public void WriteStreamableRef(Streamable streamable)
        {
            if (streamable == null) {
                this.Writer.Write(-1);
            } else {
                this.Writer.Write(streamable.Index);
            }
            this.BytesWritten += 4L;
        }

        public void WriteEntityRef(Entity entity)
        {
            if (entity == null) {
                this.Writer.Write(-1);
            } else {
                this.Writer.Write(entity.EntityId);
            }
            this.BytesWritten += 4L;
        }

        /// <summary>
        /// Writes a 16-bit short, so module indices must fit in short range; -1 marks null.
        /// </summary>
        public void WriteModuleRef(Module module)
        {
            if (module == null) {
                this.Writer.Write((short)(-1));
            } else {
                this.Writer.Write((short)module.Index);
            }
            this.BytesWritten += 2L;
        }

        /// <summary>
        /// BinaryWriter writes the string as UTF-8 with a 7-bit encoded length prefix.
        /// </summary>
        public void Write(string value)
        {
            this.Writer.Write(value);
            this.BytesWritten += 4L;
            this.BytesWritten += 4L;
        }

        public void Write(Vector value)
        {
            Write(value.X);
            Write(value.Y);
            Write(value.Z);
            this.BytesWritten += 12L;
        }

        public void Write(Vector16 value)
        {
            Write(value.iX);
            Write(value.iY);
            Write(value.iZ);
            this.BytesWritten += 6L;
        }

        public void Write(Box value)
        {
            Write(value.BoxMin);
            Write(value.BoxMax);
        }

        public void Write(Box16 value)
        {
            Write(value.BoxMin);
            Write(value.BoxMax);
        }

        /// <summary>
        /// Must be the first thing written, so a reader can check the magic value and learn the
        /// version before anything else.
        /// </summary>
        public void WriteHeader()
        {
            this.Writer.Write(MAGIC_HEADER);
            this.Writer.Write(FILE_VERSION);
            this.BytesWritten += 8L;
        }

        public void WriteCheckpoint()
        {
            this.Writer.Write(MAGIC_CHECKPOINT);
            this.BytesWritten += 4L;
        }
    }
}
